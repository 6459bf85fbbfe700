/*
 * Immutable record for one training analysis result: workout count, distance, duration and energy
 * totals, three metric trends with a named performance metric and unit, per-year and per-type
 * summaries, and recent workouts.
 */
namespace HealthDesk.Domain.Analytics;

public sealed record TrainingAnalysis(
    AnalysisContext Context,
    string? SelectedActivityType,
    string? SelectedActivityName,
    int WorkoutCount,
    double TotalDistanceKm,
    double TotalDurationHours,
    double TotalEnergyKcal,
    IReadOnlyList<MetricPoint> WorkoutCountTrend,
    IReadOnlyList<MetricPoint> DistanceTrend,
    IReadOnlyList<MetricPoint> PerformanceTrend,
    string PerformanceMetricName,
    string PerformanceUnit,
    IReadOnlyList<TrainingYearSummary> Years,
    IReadOnlyList<TrainingTypeSummary> AvailableTypes,
    IReadOnlyList<TrainingTypeSummary> Types,
    IReadOnlyList<WorkoutSummaryItem> RecentWorkouts)
{
    /// <summary>
    /// Shared zero-valued instance: null activity type named "Alle Sportarten", zero totals, empty
    /// lists and empty metric name and unit, so no collection is null.
    /// </summary>
    public static TrainingAnalysis Empty { get; } = new(
        AnalysisContext.Empty,
        SelectedActivityType: null,
        SelectedActivityName: "Alle Sportarten",
        WorkoutCount: 0,
        TotalDistanceKm: 0,
        TotalDurationHours: 0,
        TotalEnergyKcal: 0,
        WorkoutCountTrend: [],
        DistanceTrend: [],
        PerformanceTrend: [],
        PerformanceMetricName: string.Empty,
        PerformanceUnit: string.Empty,
        Years: [],
        AvailableTypes: [],
        Types: [],
        RecentWorkouts: []);
}
