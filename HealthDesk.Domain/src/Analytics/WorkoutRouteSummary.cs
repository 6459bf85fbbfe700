/*
 * Describes one recorded route: its source file, time span, point count, distance, elevation
 * change and points.
 */
namespace HealthDesk.Domain.Analytics;

public sealed record WorkoutRouteSummary(
    long RouteId,
    string SourceFile,
    DateTimeOffset? StartTime,
    DateTimeOffset? EndTime,
    int PointCount,
    double DistanceKm,
    double AscentMeters,
    double DescentMeters,
    IReadOnlyList<WorkoutRoutePoint> Points);
