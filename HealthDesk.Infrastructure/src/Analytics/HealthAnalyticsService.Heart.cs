/*
 * Builds heart-health analysis from the import id returned by GetLatestCompletedImportIdAsync.
 * Daily averages of resting heart rate, HRV and VO2 max are read, a period context is built from
 * all their dates, and the series are filtered to the selected period for latest values, averages
 * and trends. Yearly summaries span every year with data, regardless of the period.
 */
using HealthDesk.Application.Analytics;
using HealthDesk.Domain.Analytics;

namespace HealthDesk.Infrastructure.Analytics;

public sealed partial class HealthAnalyticsService : IHealthAnalyticsService
{
    /// <summary>
    /// Groups workouts by activity type and name together. Minutes become hours by dividing by
    /// 60.0, so 90 minutes gives 1.5. Groups are ordered by workout count, highest first, and ties
    /// are ordered by name.
    /// </summary>
    private static IReadOnlyList<TrainingTypeSummary> BuildTrainingTypeSummaries(IEnumerable<WorkoutSummaryItem> workouts) =>
        workouts
            .GroupBy(x => new { x.ActivityType, x.ActivityName })
            .Select(g => new TrainingTypeSummary(
                g.Key.ActivityType,
                g.Key.ActivityName,
                g.Count(),
                g.Sum(x => x.DistanceKm),
                g.Sum(x => x.DurationMinutes) / 60.0))
            .OrderByDescending(x => x.WorkoutCount)
            .ThenBy(x => x.ActivityName)
            .ToArray();

    public async Task<HeartAnalysis> GetHeartAsync(
        AnalysisPeriod? period = null,
        CancellationToken cancellationToken = default)
    {
        await EnsureDatabaseAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);

        // With no import id there is nothing to read, so the empty analysis is returned.
        var importId = await GetLatestCompletedImportIdAsync(connection, cancellationToken);
        if (importId is null)
            return HeartAnalysis.Empty;

        var resting = await ReadDailyAverageAsync(
            connection, importId.Value, "HKQuantityTypeIdentifierRestingHeartRate", MetricConversion.None, cancellationToken);

        var hrv = await ReadDailyAverageAsync(
            connection, importId.Value, "HKQuantityTypeIdentifierHeartRateVariabilitySDNN", MetricConversion.HrvMilliseconds, cancellationToken);

        var vo2 = await ReadDailyAverageAsync(
            connection, importId.Value, "HKQuantityTypeIdentifierVO2Max", MetricConversion.None, cancellationToken);

        // Dates from all three series are combined so the context covers any day on which at least
        // one metric has data.
        var context = BuildContext(
            resting.Select(x => x.Date).Concat(hrv.Select(x => x.Date)).Concat(vo2.Select(x => x.Date)),
            period);

        // Without a selected period, no figures can be filtered, so the empty analysis is
        // returned.
        if (context.SelectedPeriod is null)
            return HeartAnalysis.Empty;

        var selected = context.SelectedPeriod;

        var restingSelected = Filter(resting, selected).ToArray();
        var hrvSelected = Filter(hrv, selected).ToArray();
        var vo2Selected = Filter(vo2, selected).ToArray();

        // A year gets a row if any metric has data in it. A metric with no readings that year
        // passes an empty sequence to AverageOrNull.
        var yearly = resting
            .Select(x => x.Date.Year)
            .Concat(hrv.Select(x => x.Date.Year))
            .Concat(vo2.Select(x => x.Date.Year))
            .Distinct()
            .OrderBy(x => x)
            .Select(year => new HeartYearSummary(
                year,
                AverageOrNull(resting.Where(x => x.Date.Year == year).Select(x => x.Value)),
                AverageOrNull(hrv.Where(x => x.Date.Year == year).Select(x => x.Value)),
                AverageOrNull(vo2.Where(x => x.Date.Year == year).Select(x => x.Value))))
            .ToArray();

        // LastOrDefault returns null when no readings fall in the period, so the latest values
        // become null. The trends get the full series along with the selected period.
        return new HeartAnalysis(
            context,
            restingSelected.LastOrDefault()?.Value,
            AverageOrNull(restingSelected.Select(x => x.Value)),
            AverageOrNull(hrvSelected.Select(x => x.Value)),
            vo2Selected.LastOrDefault()?.Value,
            BuildTrend(resting, x => x.Date, x => x.Value, selected, context.Granularity, TrendAggregation.Average),
            BuildTrend(hrv, x => x.Date, x => x.Value, selected, context.Granularity, TrendAggregation.Average),
            BuildTrend(vo2, x => x.Date, x => x.Value, selected, context.Granularity, TrendAggregation.Average),
            yearly);
    }
}
