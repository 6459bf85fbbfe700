/*
 * Immutable summary of a workout repair run: matched workouts, distance and energy updates, route
 * statistics, duration and source path.
 */
namespace HealthDesk.Application.Import;

/// <summary>
/// Every parameter is positional and required, unlike HealthImportResult, whose route counts have
/// defaults.
/// </summary>
public sealed record WorkoutRepairResult
(
    long WorkoutCount,
    long MatchedWorkoutCount,
    long DistanceUpdatedCount,
    long EnergyUpdatedCount,
    long RouteReferenceCount,
    long RouteFileCount,
    long RouteImportedCount,
    long RouteMatchedCount,
    long RoutePointCount,
    long RouteWarningCount,
    TimeSpan Duration,
    string SourcePath
);
