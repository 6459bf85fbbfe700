using HealthDesk.Domain.Analytics;
using HealthDesk.Domain.Reports;
using HealthDesk.Application.Analytics;
using HealthDesk.Application.Reports;

namespace HealthDesk.Infrastructure.Reporting;

/// <summary>
/// Builds normalized report snapshots and exports them as PDF, Excel and CSV files.
/// </summary>
public sealed class HealthReportService : IHealthReportService
{
    private readonly IHealthAnalyticsService _analytics;

    /// <summary>
    /// Initializes a new instance of the <see cref="HealthReportService"/> class.
    /// </summary>
    /// <param name="analytics">The shared health analytics service used for report data.</param>
    public HealthReportService(IHealthAnalyticsService analytics)
    {
        _analytics = analytics;
    }

    /// <summary>
    /// Builds a report snapshot for the requested period and selected sections.
    /// </summary>
    /// <param name="request">The requested report period and section selection.</param>
    /// <param name="cancellationToken">Token used to cancel the report build.</param>
    /// <returns>A normalized report snapshot ready for export.</returns>
    /// <exception cref="InvalidOperationException">
    /// Thrown when the request contains no report sections.
    /// </exception>
    public async Task<HealthReportSnapshot> BuildReportAsync(
        HealthReportRequest request,
        CancellationToken cancellationToken = default)
    {
        // The period is normalized before anything else so both the section fetches and the
        // prior-year shift work from the same bounds; the normalized request is also what the
        // snapshot stores.
        var normalized = request with { Period = request.Period.Normalize() };

        // Sections is a flags enum, so this rejects only the empty combination; any single chapter
        // is enough to continue.
        if (normalized.Sections == HealthReportSection.None)
        {
            throw new InvalidOperationException("Bitte mindestens ein Berichtskapitel auswählen.");
        }

        // A null previous period is what turns off every comparison fetch below, so no "previous"
        // field can be set unless the request asked for it.
        var previousPeriod = normalized.ComparePreviousYear
            ? normalized.Period.ShiftYears(-1)
            : null;

        ActivityAnalysis? activity = null;
        ActivityAnalysis? activityPrevious = null;
        TrainingAnalysis? training = null;
        TrainingAnalysis? trainingPrevious = null;
        HeartAnalysis? heart = null;
        HeartAnalysis? heartPrevious = null;
        SleepAnalysis? sleep = null;
        SleepAnalysis? sleepPrevious = null;
        BodyAnalysis? body = null;
        BodyAnalysis? bodyPrevious = null;
        VitalsAnalysis? vitals = null;
        VitalsAnalysis? vitalsPrevious = null;
        MobilityAnalysis? mobility = null;
        MobilityAnalysis? mobilityPrevious = null;
        RecoveryAnalysis? recovery = null;
        RecoveryAnalysis? recoveryPrevious = null;

        if (normalized.Sections.HasFlag(HealthReportSection.Activity))
        {
            activity = await _analytics.GetActivityAsync(normalized.Period, cancellationToken);

            // The prior-year fetch is skipped when the current result reports no data range
            // overlapping last year, leaving the previous value null instead of an empty analysis.
            if (previousPeriod is not null && CanCompare(activity.Context, previousPeriod))
            {
                activityPrevious = await _analytics.GetActivityAsync(previousPeriod, cancellationToken);
            }
        }

        if (normalized.Sections.HasFlag(HealthReportSection.Training))
        {
            // Training is called with a named cancellation argument, unlike the other sections, so
            // the call binds past the optional parameters that come before it.
            training = await _analytics.GetTrainingAsync(normalized.Period, cancellationToken: cancellationToken);

            if (previousPeriod is not null && CanCompare(training.Context, previousPeriod))
            {
                trainingPrevious = await _analytics.GetTrainingAsync(previousPeriod, cancellationToken: cancellationToken);
            }
        }

        if (normalized.Sections.HasFlag(HealthReportSection.Heart))
        {
            heart = await _analytics.GetHeartAsync(normalized.Period, cancellationToken);

            if (previousPeriod is not null && CanCompare(heart.Context, previousPeriod))
            {
                heartPrevious = await _analytics.GetHeartAsync(previousPeriod, cancellationToken);
            }
        }

        if (normalized.Sections.HasFlag(HealthReportSection.Sleep))
        {
            sleep = await _analytics.GetSleepAsync(normalized.Period, cancellationToken);

            if (previousPeriod is not null && CanCompare(sleep.Context, previousPeriod))
            {
                sleepPrevious = await _analytics.GetSleepAsync(previousPeriod, cancellationToken);
            }
        }

        if (normalized.Sections.HasFlag(HealthReportSection.Body))
        {
            body = await _analytics.GetBodyAsync(normalized.Period, cancellationToken);

            if (previousPeriod is not null && CanCompare(body.Context, previousPeriod))
            {
                bodyPrevious = await _analytics.GetBodyAsync(previousPeriod, cancellationToken);
            }
        }

        if (normalized.Sections.HasFlag(HealthReportSection.Vitals))
        {
            vitals = await _analytics.GetVitalsAsync(normalized.Period, cancellationToken);

            if (previousPeriod is not null && CanCompare(vitals.Context, previousPeriod))
            {
                vitalsPrevious = await _analytics.GetVitalsAsync(previousPeriod, cancellationToken);
            }
        }

        if (normalized.Sections.HasFlag(HealthReportSection.Mobility))
        {
            mobility = await _analytics.GetMobilityAsync(normalized.Period, cancellationToken);

            if (previousPeriod is not null && CanCompare(mobility.Context, previousPeriod))
            {
                mobilityPrevious = await _analytics.GetMobilityAsync(previousPeriod, cancellationToken);
            }
        }

        if (normalized.Sections.HasFlag(HealthReportSection.Recovery))
        {
            recovery = await _analytics.GetRecoveryAsync(normalized.Period, cancellationToken);

            if (previousPeriod is not null && CanCompare(recovery.Context, previousPeriod))
            {
                recoveryPrevious = await _analytics.GetRecoveryAsync(previousPeriod, cancellationToken);
            }
        }

        // Sections that were not selected stay null in the snapshot, and a previous value can only
        // be non-null when its current value is.
        return new HealthReportSnapshot(
            normalized,
            DateTimeOffset.Now,
            activity,
            activityPrevious,
            training,
            trainingPrevious,
            heart,
            heartPrevious,
            sleep,
            sleepPrevious,
            body,
            bodyPrevious,
            vitals,
            vitalsPrevious,
            mobility,
            mobilityPrevious,
            recovery,
            recoveryPrevious);
    }

    /// <summary>
    /// True when the period overlaps the available range, ends inclusive; for example data from
    /// 2023-03-01 to 2024-06-30 overlaps a 2023 period but not a 2022 one. An unknown bound on
    /// either side means no comparison.
    /// </summary>
    private static bool CanCompare(AnalysisContext context, AnalysisPeriod period) =>
        context.AvailableFrom is not null
        && context.AvailableTo is not null
        && period.To >= context.AvailableFrom.Value
        && period.From <= context.AvailableTo.Value;

    /// <summary>
    /// Writes a report snapshot as a PDF file.
    /// </summary>
    /// <param name="report">The report snapshot to write.</param>
    /// <param name="filePath">The target PDF file path.</param>
    /// <param name="cancellationToken">Token used to cancel the export task before work starts.</param>
    /// <returns>A task that completes after the PDF file has been written.</returns>
    public Task ExportPdfAsync(
        HealthReportSnapshot report,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        // The token is checked both before scheduling and at the start of the work item; once
        // writing has begun it is not observed again.
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            HealthReportPdfRenderer.Write(report, filePath);
        }, cancellationToken);
    }

    /// <summary>
    /// Writes a report snapshot as an Excel workbook.
    /// </summary>
    /// <param name="report">The report snapshot to write.</param>
    /// <param name="filePath">The target XLSX file path.</param>
    /// <param name="cancellationToken">Token used to cancel the export task before work starts.</param>
    /// <returns>A task that completes after the Excel workbook has been written.</returns>
    public Task ExportExcelAsync(
        HealthReportSnapshot report,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            SimpleXlsxWriter.Write(filePath, HealthReportExportData.BuildSheets(report));
        }, cancellationToken);
    }

    /// <summary>
    /// Writes a report snapshot as a CSV file.
    /// </summary>
    /// <param name="report">The report snapshot to write.</param>
    /// <param name="filePath">The target CSV file path.</param>
    /// <param name="cancellationToken">Token used to cancel the export task before work starts.</param>
    /// <returns>A task that completes after the CSV file has been written.</returns>
    public Task ExportCsvAsync(
        HealthReportSnapshot report,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            HealthReportExportData.WriteCsv(report, filePath);
        }, cancellationToken);
    }

    /// <summary>
    /// Writes an ECG recording as a PDF document.
    /// </summary>
    public Task ExportEcgPdfAsync(
        EcgRecordingDetails recording,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            HealthReportPdfRenderer.WriteEcg(recording, filePath);
        }, cancellationToken);
    }
}
