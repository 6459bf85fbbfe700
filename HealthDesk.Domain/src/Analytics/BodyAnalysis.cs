/*
 * Immutable body-measurement analysis result: latest weight, BMI, body fat, lean mass and height,
 * weight average and change, four metric trends and yearly summaries, with its AnalysisContext.
 */
namespace HealthDesk.Domain.Analytics;

public sealed record BodyAnalysis(
    AnalysisContext Context,
    DateOnly? LatestWeightDate,
    double? LatestWeightKg,
    double? AverageWeightKg,
    double? WeightChangeKg,
    double? LatestBmi,
    bool BmiCalculated,
    double? LatestBodyFatPercent,
    double? LatestLeanMassKg,
    double? LatestHeightCm,
    IReadOnlyList<MetricPoint> WeightTrend,
    IReadOnlyList<MetricPoint> BmiTrend,
    IReadOnlyList<MetricPoint> BodyFatTrend,
    IReadOnlyList<MetricPoint> LeanMassTrend,
    IReadOnlyList<BodyYearSummary> Years)
{
    /// <summary>
    /// Reused empty result: nullable values null, BmiCalculated false, lists empty arrays, so
    /// enumerating needs no null checks.
    /// </summary>
    public static BodyAnalysis Empty { get; } = new(
        AnalysisContext.Empty,
        null,
        null,
        null,
        null,
        null,
        false,
        null,
        null,
        null,
        Array.Empty<MetricPoint>(),
        Array.Empty<MetricPoint>(),
        Array.Empty<MetricPoint>(),
        Array.Empty<MetricPoint>(),
        Array.Empty<BodyYearSummary>());
}
