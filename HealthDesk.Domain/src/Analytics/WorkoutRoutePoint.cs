namespace HealthDesk.Domain.Analytics;

/// <summary>
/// Describes a workout route point in display order with cumulative distance from the start.
/// </summary>
/// <param name="Sequence">The point sequence in the imported route.</param>
/// <param name="Latitude">The latitude in decimal degrees.</param>
/// <param name="Longitude">The longitude in decimal degrees.</param>
/// <param name="ElevationMeters">The vertical position in meters when measured.</param>
/// <param name="RecordedAt">The recording instant for the point when present in the source.</param>
/// <param name="DistanceFromStartKm">The cumulative route distance from the first point in kilometers.</param>
public sealed record WorkoutRoutePoint(
    int Sequence,
    double Latitude,
    double Longitude,
    double? ElevationMeters,
    DateTimeOffset? RecordedAt,
    double DistanceFromStartKm);
