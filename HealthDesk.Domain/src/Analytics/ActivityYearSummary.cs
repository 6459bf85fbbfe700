/*
 * Immutable value record holding one year's activity figures, compared by value.
 */
namespace HealthDesk.Domain.Analytics;

public sealed record ActivityYearSummary(
    int Year,
    double AverageStepsPerDay,
    double DistanceKm,
    double ActiveEnergyKcal,
    double ExerciseHours);
