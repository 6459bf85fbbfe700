/*
 * Builds activity and training analyses from the most recent completed import in a local SQLite
 * database. Each public query follows the same path: ensure the database, open a connection,
 * resolve the latest completed import id, read that import's rows, and derive an analysis context
 * from the dates present. Rows are then filtered to the selected period, aggregated into period
 * totals and per-year summaries, and bucketed into trends at the context's granularity. In-memory
 * caches are stored beside the import id they came from, and InvalidateCaches clears them all.
 */
using Microsoft.Data.Sqlite;
using HealthDesk.Application;
using HealthDesk.Application.Analytics;
using HealthDesk.Domain.Analytics;
using HealthDesk.Infrastructure.Data;

namespace HealthDesk.Infrastructure.Analytics;

public sealed partial class HealthAnalyticsService : IHealthAnalyticsService
{
    private bool _databaseInitialized;
    /// <summary>
    /// Each cache is stored beside a nullable import id, and InvalidateCaches nulls both halves of
    /// every pair together.
    /// </summary>
    private long? _workoutCacheImportId;
    private IReadOnlyList<WorkoutSummaryItem>? _workoutCache;
    private long? _sleepCacheImportId;
    private IReadOnlyList<SleepNightSummary>? _sleepCache;
    private long? _dataQualityMemoryCacheImportId;
    private DataQualityAnalysis? _dataQualityMemoryCache;

    /// <summary>
    /// The string is rebuilt on every access from AppPaths.DatabasePath. ReadWriteCreate creates
    /// the file if it is missing, and shared-cache mode lets connections in this process share one
    /// SQLite page cache.
    /// </summary>
    private string ConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = AppPaths.DatabasePath,
        Mode = SqliteOpenMode.ReadWriteCreate,
        Cache = SqliteCacheMode.Shared
    }.ToString();

    /// <summary>
    /// After this call, the next reads must rebuild all three caches instead of reusing data from
    /// an earlier import.
    /// </summary>
    public void InvalidateCaches()
    {
        _workoutCacheImportId = null;
        _workoutCache = null;
        _sleepCacheImportId = null;
        _sleepCache = null;
        _dataQualityMemoryCacheImportId = null;
        _dataQualityMemoryCache = null;
    }
    public async Task<ActivityAnalysis> GetActivityAsync(AnalysisPeriod? period = null, CancellationToken cancellationToken = default)
    {
        await EnsureDatabaseAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        var importId = await GetLatestCompletedImportIdAsync(connection, cancellationToken);
        // With no completed import there is nothing to analyse, so the empty result is returned
        // before any metric is read.
        if (importId is null) return ActivityAnalysis.Empty;
        var steps = await ReadCleanedDailyMetricAsync(connection, importId.Value, "HKQuantityTypeIdentifierStepCount", false, cancellationToken);
        var distance = await ReadCleanedDailyMetricAsync(connection, importId.Value, "HKQuantityTypeIdentifierDistanceWalkingRunning", true, cancellationToken);
        var summaries = await ReadActivitySummariesAsync(connection, importId.Value, cancellationToken);
        // The context is built from the union of dates in all three series, so the available range
        // covers any day that has steps, distance or summary data.
        var context = BuildContext(steps.Select(x => x.Date).Concat(distance.Select(x => x.Date)).Concat(summaries.Select(x => x.Date)), period);
        if (context.SelectedPeriod is null) return ActivityAnalysis.Empty;
        var selected = context.SelectedPeriod;
        var periodSteps = Filter(steps, selected).ToArray();
        var periodDistance = Filter(distance, selected).ToArray();
        var periodSummaries = Filter(summaries, selected).ToArray();
        // If the period has no step rows, this is null, and the result carries a null date and a
        // value of 0.
        var latestSteps = periodSteps.LastOrDefault();
        // Average throws on an empty sequence, so each average is guarded, while Sum already
        // returns 0 for empty input.
        var averageSteps = periodSteps.Length == 0 ? 0 : periodSteps.Average(x => x.Value);
        var totalDistance = periodDistance.Sum(x => x.Value);
        var activeEnergy = periodSummaries.Length == 0 ? 0 : periodSummaries.Average(x => x.ActiveEnergyKcal);
        var averageExercise = periodSummaries.Length == 0 ? 0 : periodSummaries.Average(x => x.ExerciseMinutes);
        // Year summaries span all imported data, not just the selected period. Steps are averaged
        // per year, while distance, energy and exercise are summed, and exercise minutes are
        // converted to hours (1,500 min → 25 h).
        var years = steps.Select(x => x.Date.Year)
            .Concat(distance.Select(x => x.Date.Year))
            .Concat(summaries.Select(x => x.Date.Year)).Distinct().OrderBy(x => x).Select(year =>
            {
                var yearSteps = steps.Where(x => x.Date.Year == year).ToArray();
                var yearDistance = distance.Where(x => x.Date.Year == year).ToArray();
                var yearSummaries = summaries.Where(x => x.Date.Year == year).ToArray();
                return new ActivityYearSummary(
                    year,
                    yearSteps.Length == 0 ? 0 : yearSteps.Average(x => x.Value),
                    yearDistance.Sum(x => x.Value),
                    yearSummaries.Sum(x => x.ActiveEnergyKcal),
                    yearSummaries.Sum(x => x.ExerciseMinutes) / 60d);
            }).ToArray();
        return new ActivityAnalysis(
            context,
            latestSteps?.Date,
            latestSteps?.Value ?? 0,
            averageSteps,
            totalDistance,
            averageExercise,
            activeEnergy,
            BuildTrend(steps, x => x.Date, x => x.Value, selected, context.Granularity, TrendAggregation.Average),
            BuildTrend(distance, x => x.Date, x => x.Value, selected, context.Granularity, TrendAggregation.Sum),
            years);
    }
    public async Task<TrainingAnalysis> GetTrainingAsync(
        AnalysisPeriod? period = null,
        string? activityType = null,
        CancellationToken cancellationToken = default)
    {
        await EnsureDatabaseAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        var importId = await GetLatestCompletedImportIdAsync(connection, cancellationToken);
        if (importId is null) return TrainingAnalysis.Empty;
        var allWorkouts = await ReadWorkoutsAsync(connection, importId.Value, cancellationToken);
        // Type summaries are built from every workout, before the type filter and the period are
        // applied.
        var typeSummaries = BuildTrainingTypeSummaries(allWorkouts);
        // A blank or whitespace activity type counts as no filter. Otherwise the match is ordinal
        // and therefore case-sensitive.
        var normalizedActivityType = string.IsNullOrWhiteSpace(activityType) ? null : activityType;
        var workouts = normalizedActivityType is null
            ? allWorkouts
            : allWorkouts.Where(x => string.Equals(x.ActivityType, normalizedActivityType, StringComparison.Ordinal)).ToArray();
        var activityLabel = normalizedActivityType is null ? "Alle Sportarten" : WorkoutTypeCatalog.Describe(normalizedActivityType);
        var context = BuildContext(workouts.Select(ToDateOnly), period);
        // Without a selectable period, totals and trends are zero or empty, but the all-time type
        // summaries are still returned.
        if (context.SelectedPeriod is null)
            return new TrainingAnalysis(context, normalizedActivityType, activityLabel, 0, 0, 0, 0, [], [], [], string.Empty, string.Empty, [], typeSummaries, [], []);
        var selected = context.SelectedPeriod;
        var periodWorkouts = workouts.Where(x => IsInPeriod(ToDateOnly(x), selected)).OrderBy(x => x.StartDate).ToArray();
        // Yearly totals use the type-filtered workouts across every year, not only the selected
        // period.
        var years = workouts.GroupBy(x => ToDateOnly(x).Year).OrderBy(g => g.Key).Select(g => new TrainingYearSummary(
            g.Key, g.Count(), g.Sum(x => x.DistanceKm), g.Sum(x => x.DurationMinutes) / 60d, g.Sum(x => x.EnergyKcal))).ToArray();
        // Period type summaries deliberately use allWorkouts, so the breakdown by type ignores the
        // current type filter.
        var periodTypeSummaries = BuildTrainingTypeSummaries(allWorkouts.Where(x => IsInPeriod(ToDateOnly(x), selected)));
        var performanceLabel = string.Empty;
        var performanceUnit = string.Empty;
        IReadOnlyList<MetricPoint> performanceTrend = [];
        // A performance trend is produced only for a single activity type that prefers pace or
        // speed. Pace is checked first when choosing the label and unit.
        if (normalizedActivityType is not null)
        {
            var preferPace = WorkoutTypeCatalog.PreferPace(normalizedActivityType);
            var preferSpeed = WorkoutTypeCatalog.PreferSpeed(normalizedActivityType);
            if (preferPace || preferSpeed)
            {
                performanceLabel = preferPace ? "Pace" : "Ø Geschwindigkeit";
                performanceUnit = preferPace ? " min/km" : " km/h";
                performanceTrend = BuildWorkoutPerformanceTrend(workouts, selected, context.Granularity, preferPace);
            }
        }
        return new TrainingAnalysis(
            context,
            normalizedActivityType,
            activityLabel,
            periodWorkouts.Length,
            periodWorkouts.Sum(x => x.DistanceKm),
            periodWorkouts.Sum(x => x.DurationMinutes) / 60d,
            periodWorkouts.Sum(x => x.EnergyKcal),
            BuildTrend(workouts, ToDateOnly, _ => 1d, selected, context.Granularity, TrendAggregation.Sum),
            BuildTrend(workouts, ToDateOnly, x => x.DistanceKm, selected, context.Granularity, TrendAggregation.Sum),
            performanceTrend,
            performanceLabel,
            performanceUnit,
            years,
            typeSummaries,
            periodTypeSummaries,
            periodWorkouts.OrderByDescending(x => x.StartDate).Take(200).ToArray());
    }
    /// <summary>
    /// Distance and duration are summed per bucket before dividing, which weights the result by
    /// distance. For example, 5 km in 30 min plus 10 km in 50 min gives a pace of 80/15 ≈ 5.33
    /// min/km, or a speed of 15/(80/60) = 11.25 km/h.
    /// </summary>
    private static IReadOnlyList<MetricPoint> BuildWorkoutPerformanceTrend(
        IEnumerable<WorkoutSummaryItem> workouts,
        AnalysisPeriod period,
        AnalysisGranularity granularity,
        bool pace)
    {
        var values = workouts
            .Where(x => IsInPeriod(ToDateOnly(x), period) && x.DistanceKm > 0 && x.DurationMinutes > 0)
            .GroupBy(x => BucketStart(ToDateOnly(x), granularity))
            .ToDictionary(g => g.Key, g => (DistanceKm: g.Sum(x => x.DistanceKm), DurationMinutes: g.Sum(x => x.DurationMinutes)));
        var points = new List<MetricPoint>();
        // One point is emitted for every bucket in the period, so the trend has a continuous axis
        // even where there were no workouts.
        foreach (var bucket in EnumerateBuckets(period, granularity))
        {
            if (!values.TryGetValue(bucket, out var total) || total.DistanceKm <= 0 || total.DurationMinutes <= 0)
            {
                // Empty buckets get NaN rather than 0, so a gap can be told apart from a measured
                // value.
                points.Add(new(BucketKey(bucket, granularity), BucketLabel(bucket, granularity), double.NaN));
                continue;
            }
            var value = pace ? total.DurationMinutes / total.DistanceKm : total.DistanceKm / (total.DurationMinutes / 60d);
            points.Add(new(BucketKey(bucket, granularity), BucketLabel(bucket, granularity), value));
        }
        return points;
    }
}
