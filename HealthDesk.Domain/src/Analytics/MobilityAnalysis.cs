/*
 * Holds the outcome of a mobility analysis: a latest value for each gait, steadiness, stair and
 * six-minute-walk measure plus an average walking speed, one point list per measure, and per-year
 * summaries, all tied to the analysis context.
 */
namespace HealthDesk.Domain.Analytics;

public sealed record MobilityAnalysis(
    AnalysisContext Context,
    double? LatestWalkingSpeedKmh,
    double? AverageWalkingSpeedKmh,
    double? LatestStepLengthCm,
    double? LatestAsymmetryPercent,
    double? LatestDoubleSupportPercent,
    double? LatestWalkingSteadinessPercent,
    double? LatestStairAscentSpeedMs,
    double? LatestStairDescentSpeedMs,
    double? LatestSixMinuteWalkDistanceM,
    IReadOnlyList<MetricPoint> WalkingSpeedTrend,
    IReadOnlyList<MetricPoint> StepLengthTrend,
    IReadOnlyList<MetricPoint> AsymmetryTrend,
    IReadOnlyList<MetricPoint> DoubleSupportTrend,
    IReadOnlyList<MetricPoint> WalkingSteadinessTrend,
    IReadOnlyList<MetricPoint> StairAscentTrend,
    IReadOnlyList<MetricPoint> StairDescentTrend,
    IReadOnlyList<MetricPoint> SixMinuteWalkTrend,
    IReadOnlyList<MobilityYearSummary> Years)
{
    /// <summary>
    /// Shared instance with the empty context, every reading null and every list empty, for when
    /// there is nothing to report.
    /// </summary>
    public static MobilityAnalysis Empty { get; } = new(
        AnalysisContext.Empty,
        null,
        null,
        null,
        null,
        null,
        null,
        null,
        null,
        null,
        [],
        [],
        [],
        [],
        [],
        [],
        [],
        [],
        []);
}
