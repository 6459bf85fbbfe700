/*
 * Bundles one workout with its optional route, derived pace, speed and heart-rate figures, and its
 * distance splits.
 */
namespace HealthDesk.Domain.Analytics;

public sealed record WorkoutDetails(
    WorkoutSummaryItem Workout,
    WorkoutRouteSummary? Route,
    double? PaceMinutesPerKm,
    double? AverageSpeedKmh,
    double? AverageHeartRateBpm,
    double? MaximumHeartRateBpm,
    double? RouteDistanceDifferenceKm,
    IReadOnlyList<WorkoutSplit> Splits)
{
    /// <summary>
    /// A route that has zero points counts as no route.
    /// </summary>
    public bool HasRoute => Route is not null && Route.PointCount > 0;
    public bool HasSplits => Splits.Count > 0;
}
