/*
 * Builds a mobility report from the most recent completed import. It reads per-day averages for
 * eight walking and stair measures and derives one shared analysis context from every date that
 * any of them covers. Each series is then narrowed to the selected period for its latest reading,
 * while the full series feed the yearly summaries and trend inputs. All reads share one
 * connection, which is disposed in the finally block on every exit path.
 */
using HealthDesk.Application.Analytics;
using HealthDesk.Domain.Analytics;

namespace HealthDesk.Infrastructure.Analytics;

public sealed partial class HealthAnalyticsService : IHealthAnalyticsService
{
    /// <summary>
    /// The period argument is passed straight to BuildContext, so a null value leaves the choice of
    /// period to it.
    /// </summary>
    public async Task<MobilityAnalysis> GetMobilityAsync(AnalysisPeriod? period = null, CancellationToken cancellationToken = default)
    {
        await EnsureDatabaseAsync(cancellationToken);
        var connection = await OpenConnectionAsync(cancellationToken);
        try
        {
            // Only the latest completed import is read, and earlier imports are ignored. When none
            // exists, the method returns Empty before any measure is queried.
            var importId = await GetLatestCompletedImportIdAsync(connection, cancellationToken);
            if (importId is null)
                return MobilityAnalysis.Empty;

            // Each call reads one identifier's daily averages and converts them with the given
            // conversion. Later steps take LastOrDefault as the latest reading, which is the most
            // recent day only if these series come back in date order.
            var walkingSpeed = await ReadDailyAverageAsync(connection, importId.Value, "HKQuantityTypeIdentifierWalkingSpeed", MetricConversion.SpeedKmh, cancellationToken);
            var stepLength = await ReadDailyAverageAsync(connection, importId.Value, "HKQuantityTypeIdentifierWalkingStepLength", MetricConversion.LengthCentimeters, cancellationToken);
            var asymmetry = await ReadDailyAverageAsync(connection, importId.Value, "HKQuantityTypeIdentifierWalkingAsymmetryPercentage", MetricConversion.Percentage, cancellationToken);
            var doubleSupport = await ReadDailyAverageAsync(connection, importId.Value, "HKQuantityTypeIdentifierWalkingDoubleSupportPercentage", MetricConversion.Percentage, cancellationToken);
            var steadiness = await ReadDailyAverageAsync(connection, importId.Value, "HKQuantityTypeIdentifierAppleWalkingSteadiness", MetricConversion.Percentage, cancellationToken);
            // Steadiness falls back to the category identifier only when the quantity identifier
            // yields no days. Both are converted as a percentage, and the two are never merged.
            if (steadiness.Count == 0)
                steadiness = await ReadDailyAverageAsync(connection, importId.Value, "HKCategoryTypeIdentifierAppleWalkingSteadiness", MetricConversion.Percentage, cancellationToken);
            var ascent = await ReadDailyAverageAsync(connection, importId.Value, "HKQuantityTypeIdentifierStairAscentSpeed", MetricConversion.SpeedMetersPerSecond, cancellationToken);
            var descent = await ReadDailyAverageAsync(connection, importId.Value, "HKQuantityTypeIdentifierStairDescentSpeed", MetricConversion.SpeedMetersPerSecond, cancellationToken);
            var sixMinuteWalk = await ReadDailyAverageAsync(connection, importId.Value, "HKQuantityTypeIdentifierSixMinuteWalkTestDistance", MetricConversion.DistanceMeters, cancellationToken);

            // Dates from all eight series are concatenated unchanged, duplicates included. A day
            // present in any single measure therefore counts towards the context.
            var context = BuildContext(
                walkingSpeed.Select(x => x.Date)
                .Concat(stepLength.Select(x => x.Date))
                .Concat(asymmetry.Select(x => x.Date))
                .Concat(doubleSupport.Select(x => x.Date))
                .Concat(steadiness.Select(x => x.Date))
                .Concat(ascent.Select(x => x.Date))
                .Concat(descent.Select(x => x.Date))
                .Concat(sixMinuteWalk.Select(x => x.Date)),
                period);

            // Even when some series hold data, a context with no selected period produces Empty.
            if (context.SelectedPeriod is null)
                return MobilityAnalysis.Empty;

            var selectedPeriod = context.SelectedPeriod;
            // Filtering is materialised into arrays, so the latest-value and average steps below
            // each enumerate a fixed result.
            var selectedWalking = Filter(walkingSpeed, selectedPeriod).ToArray();
            var selectedStepLength = Filter(stepLength, selectedPeriod).ToArray();
            var selectedAsymmetry = Filter(asymmetry, selectedPeriod).ToArray();
            var selectedDoubleSupport = Filter(doubleSupport, selectedPeriod).ToArray();
            var selectedSteadiness = Filter(steadiness, selectedPeriod).ToArray();
            var selectedAscent = Filter(ascent, selectedPeriod).ToArray();
            var selectedDescent = Filter(descent, selectedPeriod).ToArray();
            var selectedSixMinute = Filter(sixMinuteWalk, selectedPeriod).ToArray();

            // Yearly summaries ignore the selected period and cover every year found in any
            // series, in ascending order. A measure with no days in a year gets null from
            // AverageOrNull. For example, walking speed in 2022 and 2023 plus steadiness only in
            // 2023 gives two rows, with 2022 steadiness null.
            var yearlySummaries = walkingSpeed.Select(x => x.Date.Year)
                .Concat(stepLength.Select(x => x.Date.Year))
                .Concat(asymmetry.Select(x => x.Date.Year))
                .Concat(doubleSupport.Select(x => x.Date.Year))
                .Concat(steadiness.Select(x => x.Date.Year))
                .Concat(ascent.Select(x => x.Date.Year))
                .Concat(descent.Select(x => x.Date.Year))
                .Concat(sixMinuteWalk.Select(x => x.Date.Year))
                .Distinct()
                .OrderBy(x => x)
                .Select(year => new MobilityYearSummary(
                    year,
                    AverageOrNull(walkingSpeed.Where(x => x.Date.Year == year).Select(x => x.Value)),
                    AverageOrNull(stepLength.Where(x => x.Date.Year == year).Select(x => x.Value)),
                    AverageOrNull(asymmetry.Where(x => x.Date.Year == year).Select(x => x.Value)),
                    AverageOrNull(doubleSupport.Where(x => x.Date.Year == year).Select(x => x.Value)),
                    AverageOrNull(steadiness.Where(x => x.Date.Year == year).Select(x => x.Value)),
                    AverageOrNull(ascent.Where(x => x.Date.Year == year).Select(x => x.Value)),
                    AverageOrNull(descent.Where(x => x.Date.Year == year).Select(x => x.Value)),
                    AverageOrNull(sixMinuteWalk.Where(x => x.Date.Year == year).Select(x => x.Value))))
                .ToArray();

            // Walking speed is the only measure given both a latest value and a period average;
            // the others report only their last day in the period. Every trend receives the full
            // series, the selected period and the context granularity, and uses average
            // aggregation.
            return new MobilityAnalysis(
                context,
                selectedWalking.LastOrDefault()?.Value,
                AverageOrNull(selectedWalking.Select(x => x.Value)),
                selectedStepLength.LastOrDefault()?.Value,
                selectedAsymmetry.LastOrDefault()?.Value,
                selectedDoubleSupport.LastOrDefault()?.Value,
                selectedSteadiness.LastOrDefault()?.Value,
                selectedAscent.LastOrDefault()?.Value,
                selectedDescent.LastOrDefault()?.Value,
                selectedSixMinute.LastOrDefault()?.Value,
                BuildTrend(walkingSpeed, x => x.Date, x => x.Value, selectedPeriod, context.Granularity, TrendAggregation.Average),
                BuildTrend(stepLength, x => x.Date, x => x.Value, selectedPeriod, context.Granularity, TrendAggregation.Average),
                BuildTrend(asymmetry, x => x.Date, x => x.Value, selectedPeriod, context.Granularity, TrendAggregation.Average),
                BuildTrend(doubleSupport, x => x.Date, x => x.Value, selectedPeriod, context.Granularity, TrendAggregation.Average),
                BuildTrend(steadiness, x => x.Date, x => x.Value, selectedPeriod, context.Granularity, TrendAggregation.Average),
                BuildTrend(ascent, x => x.Date, x => x.Value, selectedPeriod, context.Granularity, TrendAggregation.Average),
                BuildTrend(descent, x => x.Date, x => x.Value, selectedPeriod, context.Granularity, TrendAggregation.Average),
                BuildTrend(sixMinuteWalk, x => x.Date, x => x.Value, selectedPeriod, context.Granularity, TrendAggregation.Average),
                yearlySummaries);
        }
        finally
        {
            // Reaching here covers both early Empty returns and any exception, so the connection
            // is released on every path.
            if (connection is not null)
                await connection.DisposeAsync();
        }
    }
}
