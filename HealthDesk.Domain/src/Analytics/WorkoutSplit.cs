/*
 * Holds one distance segment of a workout with its timing, pace, elevation and heart-rate figures.
 */
namespace HealthDesk.Domain.Analytics;

public sealed record WorkoutSplit(
    int Number,
    double StartDistanceKm,
    double EndDistanceKm,
    double DistanceKm,
    double? DurationMinutes,
    double? PaceMinutesPerKm,
    double? AverageSpeedKmh,
    double AscentMeters,
    double DescentMeters,
    double? AverageHeartRateBpm,
    double? MaximumHeartRateBpm,
    DateTimeOffset? StartTime,
    DateTimeOffset? EndTime)
{
    /// <summary>
    /// A split of at least 0.99 km is labelled by its number, such as "3. km"; a shorter one, such
    /// as 5.0 to 5.4, shows its range as "5.0–5.4 km".
    /// </summary>
    public string Label => DistanceKm >= 0.99
        ? $"{Number}. km"
        : $"{StartDistanceKm:N1}–{EndDistanceKm:N1} km";
}
