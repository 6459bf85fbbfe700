/*
 * Immutable per-year record of mobility metrics, each nullable so any metric can be absent for
 * that year.
 */
namespace HealthDesk.Domain.Analytics;

/// <summary>
/// Being a record, two summaries with identical values compare equal.
/// </summary>
public sealed record MobilityYearSummary(
    int Year,
    double? WalkingSpeedKmh,
    double? StepLengthCm,
    double? AsymmetryPercent,
    double? DoubleSupportPercent,
    double? WalkingSteadinessPercent,
    double? StairAscentSpeedMs,
    double? StairDescentSpeedMs,
    double? SixMinuteWalkDistanceM);
