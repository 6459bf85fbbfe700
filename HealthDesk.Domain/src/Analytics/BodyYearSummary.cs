/*
 * One year's weight, BMI, body-fat and lean-mass figures, each of which may be null.
 */
namespace HealthDesk.Domain.Analytics;

public sealed record BodyYearSummary(
    int Year,
    double? AverageWeightKg,
    double? LastWeightKg,
    double? AverageBmi,
    double? AverageBodyFatPercent,
    double? AverageLeanMassKg);
