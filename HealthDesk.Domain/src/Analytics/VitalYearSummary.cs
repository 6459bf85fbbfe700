/*
 * Vital values for one year, each nullable so any measure can be absent for that year.
 */
namespace HealthDesk.Domain.Analytics;

public sealed record VitalYearSummary(
    int Year,
    double? SystolicMmHg,
    double? DiastolicMmHg,
    double? OxygenPercent,
    double? RespiratoryRate,
    double? TemperatureC,
    double? BloodGlucoseMgDl,
    double? WristTemperatureC);
