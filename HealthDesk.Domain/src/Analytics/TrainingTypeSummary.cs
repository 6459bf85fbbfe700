/*
 * Totals for one activity type: workout count, distance in kilometres and duration in hours.
 */
namespace HealthDesk.Domain.Analytics;

public sealed record TrainingTypeSummary(
    string ActivityType,
    string ActivityName,
    int WorkoutCount,
    double DistanceKm,
    double DurationHours);
