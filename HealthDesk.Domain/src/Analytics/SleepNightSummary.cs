/*
 * Durations for one night in hours: asleep, awake and per sleep stage.
 */
namespace HealthDesk.Domain.Analytics;

public sealed record SleepNightSummary(
    DateOnly Date,
    double AsleepHours,
    double AwakeHours,
    double CoreHours,
    double DeepHours,
    double RemHours,
    double UnspecifiedHours);
