/*
 * Builds the body-composition analysis from the latest completed import. It reads daily averages
 * for weight, stored BMI, body fat, lean mass and height, derives BMI from weight and height, and
 * merges that with the stored BMI. The period to show is chosen from the dates of all five series.
 * Values inside that period give the latest readings, the average weight and the weight change,
 * while the trends get the full series along with the selected period. Any failure after the
 * database check is caught, the connection is disposed, and the exception is then rethrown with
 * its original stack trace.
 */
using System.Runtime.ExceptionServices;
using HealthDesk.Application.Analytics;
using HealthDesk.Domain.Analytics;
using Microsoft.Data.Sqlite;

namespace HealthDesk.Infrastructure.Analytics;

public sealed partial class HealthAnalyticsService : IHealthAnalyticsService
{
    /// <summary>
    /// Returns BodyAnalysis.Empty when there is no completed import or when BuildContext selects no
    /// period; the optional period is passed straight to BuildContext.
    /// </summary>
    public async Task<BodyAnalysis> GetBodyAsync(
        AnalysisPeriod? period = null,
        CancellationToken cancellationToken = default)
    {
        // This runs outside the try block, so a failure here propagates directly rather than
        // through the capture-and-rethrow path below.
        await EnsureDatabaseAsync(cancellationToken);

        // The connection and any exception are declared outside the try block so the finally block
        // can dispose the connection before the error is rethrown.
        SqliteConnection? connection = null;
        Exception? exception = null;
        var value = BodyAnalysis.Empty;

        try
        {
            connection = await OpenConnectionAsync(cancellationToken);
            // A null id means no import has completed, and the result is the empty analysis.
            var importId = await GetLatestCompletedImportIdAsync(connection, cancellationToken);

            if (importId is null)
            {
                value = BodyAnalysis.Empty;
            }
            else
            {
                // The five reads run one after another on the same connection, and each conversion
                // argument sets the unit of its series: kilograms, percentage or meters.
                var weight = await ReadDailyAverageAsync(connection, importId.Value, "HKQuantityTypeIdentifierBodyMass", MetricConversion.MassKilograms, cancellationToken);
                var storedBmi = await ReadDailyAverageAsync(connection, importId.Value, "HKQuantityTypeIdentifierBodyMassIndex", MetricConversion.None, cancellationToken);
                var bodyFat = await ReadDailyAverageAsync(connection, importId.Value, "HKQuantityTypeIdentifierBodyFatPercentage", MetricConversion.Percentage, cancellationToken);
                var leanMass = await ReadDailyAverageAsync(connection, importId.Value, "HKQuantityTypeIdentifierLeanBodyMass", MetricConversion.MassKilograms, cancellationToken);
                var heights = await ReadDailyAverageAsync(connection, importId.Value, "HKQuantityTypeIdentifierHeight", MetricConversion.HeightMeters, cancellationToken);
                var calculatedBmi = BuildCalculatedBmi(weight, heights);
                var bmi = MergeDailyMetrics(calculatedBmi, storedBmi);

                // Dates from all five series are combined, so the chosen period can include days
                // that only have height or body-fat readings.
                var context = BuildContext(
                    weight.Select(x => x.Date)
                        .Concat(bmi.Select(x => x.Date))
                        .Concat(bodyFat.Select(x => x.Date))
                        .Concat(leanMass.Select(x => x.Date))
                        .Concat(heights.Select(x => x.Date)),
                    period);

                // Data can exist and still produce the empty analysis if no period is selected.
                if (context.SelectedPeriod is null)
                {
                    value = BodyAnalysis.Empty;
                }
                else
                {
                    var selectedPeriod = context.SelectedPeriod;
                    var selectedWeight = Filter(weight, selectedPeriod).ToArray();
                    var selectedBmi = Filter(bmi, selectedPeriod).ToArray();
                    var selectedBodyFat = Filter(bodyFat, selectedPeriod).ToArray();
                    var selectedLeanMass = Filter(leanMass, selectedPeriod).ToArray();
                    var selectedHeights = Filter(heights, selectedPeriod).ToArray();

                    var latestWeight = selectedWeight.LastOrDefault();
                    var latestBmi = selectedBmi.LastOrDefault();
                    // The latest BMI is marked as calculated when no stored BMI exists on its
                    // date; for example, if stored values stop on Jan 1 and the latest BMI is on
                    // Jan 5, the flag is true.
                    var isLatestBmiCalculated = latestBmi is not null && !storedBmi.Any(x => x.Date == latestBmi.Date);
                    // The change is the last value minus the first, so 82.0 followed by 79.5 gives
                    // -2.5; with fewer than two readings it is null.
                    var weightDelta = selectedWeight.Length < 2
                        ? (double?)null
                        : selectedWeight[^1].Value - selectedWeight[0].Value;

                    // Yearly summaries cover every year in the import, ignoring the selected
                    // period: the average and the last daily weight of that year, and the average
                    // daily BMI, body fat and lean mass. Height has no column here.
                    var yearlySummaries = weight.Select(x => x.Date.Year)
                        .Concat(bmi.Select(x => x.Date.Year))
                        .Concat(bodyFat.Select(x => x.Date.Year))
                        .Concat(leanMass.Select(x => x.Date.Year))
                        .Distinct()
                        .OrderBy(x => x)
                        .Select(year => new BodyYearSummary(
                            year,
                            AverageOrNull(weight.Where(x => x.Date.Year == year).Select(x => x.Value)),
                            weight.Where(x => x.Date.Year == year).LastOrDefault()?.Value,
                            AverageOrNull(bmi.Where(x => x.Date.Year == year).Select(x => x.Value)),
                            AverageOrNull(bodyFat.Where(x => x.Date.Year == year).Select(x => x.Value)),
                            AverageOrNull(leanMass.Where(x => x.Date.Year == year).Select(x => x.Value))))
                        .ToArray();

                    // If the period has no height reading, the last height anywhere in the import
                    // is used. It is multiplied by 100 below, so 1.78 m becomes 178, and a null
                    // height stays null.
                    var latestHeight = selectedHeights.LastOrDefault()?.Value
                        ?? heights.LastOrDefault()?.Value;

                    value = new BodyAnalysis(
                        context,
                        latestWeight?.Date,
                        latestWeight?.Value,
                        AverageOrNull(selectedWeight.Select(x => x.Value)),
                        weightDelta,
                        latestBmi?.Value,
                        isLatestBmiCalculated,
                        selectedBodyFat.LastOrDefault()?.Value,
                        selectedLeanMass.LastOrDefault()?.Value,
                        latestHeight * 100d,
                        BuildTrend(weight, x => x.Date, x => x.Value, selectedPeriod, context.Granularity, TrendAggregation.Average),
                        BuildTrend(bmi, x => x.Date, x => x.Value, selectedPeriod, context.Granularity, TrendAggregation.Average),
                        BuildTrend(bodyFat, x => x.Date, x => x.Value, selectedPeriod, context.Granularity, TrendAggregation.Average),
                        BuildTrend(leanMass, x => x.Date, x => x.Value, selectedPeriod, context.Granularity, TrendAggregation.Average),
                        yearlySummaries);
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is stored instead of rethrown here so it can be raised after disposal
            // with its stack trace kept.
            exception = ex;
        }
        finally
        {
            if (connection is not null)
                await connection.DisposeAsync();
        }

        // The connection has already been disposed by this point, whether the body succeeded or
        // failed.
        if (exception is not null)
            ExceptionDispatchInfo.Capture(exception).Throw();

        // This is reached only when no exception was captured.
        return value;
    }
}
