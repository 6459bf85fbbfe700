/*
 * Immutable records that carry sleep and training results: per-year sleep averages, a full sleep
 * analysis with trend, stage and per-night lists, single workout rows, and per-year training
 * totals. They only hold values, apart from one derived route label.
 */
namespace HealthDesk.Domain.Analytics;

public sealed record SleepYearSummary(
    int Year,
    int Nights,
    double AverageAsleepHours,
    double AverageDeepHours,
    double AverageRemHours);

public sealed record SleepAnalysis(
    AnalysisContext Context,
    DateOnly? LatestNight,
    double LatestNightHours,
    double AverageSleepHours,
    double AverageDeepHours,
    double AverageRemHours,
    IReadOnlyList<MetricPoint> SleepTrend,
    IReadOnlyList<MetricPoint> StageDistribution,
    IReadOnlyList<SleepYearSummary> Years,
    IReadOnlyList<SleepNightSummary> Nights)
{
    /// <summary>
    /// Built once and shared by every reader; the latest night is null, every number is zero and
    /// every list is empty.
    /// </summary>
    public static SleepAnalysis Empty { get; } = new(
        Context: AnalysisContext.Empty,
        LatestNight: null,
        LatestNightHours: 0,
        AverageSleepHours: 0,
        AverageDeepHours: 0,
        AverageRemHours: 0,
        SleepTrend: [],
        StageDistribution: [],
        Years: [],
        Nights: []);
}

public sealed record WorkoutSummaryItem(
    DateTimeOffset StartDate,
    string ActivityType,
    string ActivityName,
    double DurationMinutes,
    double DistanceKm,
    double EnergyKcal,
    string SourceName,
    long Id = 0,
    bool HasRoute = false)
{
    /// <summary>
    /// Computed from HasRoute on each read: "GPS" when true, otherwise a dash.
    /// </summary>
    public string RouteStatus => HasRoute ? "GPS" : "—";
}

public sealed record TrainingYearSummary(
    int Year,
    int WorkoutCount,
    double DistanceKm,
    double DurationHours,
    double EnergyKcal);
