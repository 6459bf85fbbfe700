/*
 * Immutable bundle of activity results: headline step, distance, exercise and energy figures, step
 * and distance trend series, and per-year summaries.
 */
namespace HealthDesk.Domain.Analytics;

public sealed record ActivityAnalysis(
    AnalysisContext Context,
    DateOnly? LatestDay,
    double LatestSteps,
    double AverageStepsPerDay,
    double DistanceKm,
    double AverageExerciseMinutesPerDay,
    double AverageActiveEnergyKcalPerDay,
    IReadOnlyList<MetricPoint> StepsTrend,
    IReadOnlyList<MetricPoint> DistanceTrend,
    IReadOnlyList<ActivityYearSummary> Years)
{
    /// <summary>
    /// Shared instance with no latest day, all figures zero and every list empty.
    /// </summary>
    public static ActivityAnalysis Empty { get; } = new(
        AnalysisContext.Empty,
        null,
        0,
        0,
        0,
        0,
        0,
        [],
        [],
        []);
}
