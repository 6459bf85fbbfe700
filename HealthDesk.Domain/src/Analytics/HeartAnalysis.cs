/*
 * Immutable heart-metric results: latest and average values, three trend series and per-year
 * summaries, each with an empty default.
 */
namespace HealthDesk.Domain.Analytics;

/// <summary>
/// Each value is nullable, so a year may lack any of the three readings.
/// </summary>
public sealed record HeartYearSummary(
    int Year,
    double? RestingHeartRate,
    double? HrvMs,
    double? Vo2Max);

public sealed record HeartAnalysis(
    AnalysisContext Context,
    double? LatestRestingHeartRate,
    double? AverageRestingHeartRate,
    double? AverageHrvMs,
    double? LatestVo2Max,
    IReadOnlyList<MetricPoint> RestingHeartRateTrend,
    IReadOnlyList<MetricPoint> HrvTrend,
    IReadOnlyList<MetricPoint> Vo2MaxTrend,
    IReadOnlyList<HeartYearSummary> Years)
{
    /// <summary>
    /// Every scalar is null and every list empty, paired with the empty context.
    /// </summary>
    public static HeartAnalysis Empty { get; } = new(
        AnalysisContext.Empty,
        null,
        null,
        null,
        null,
        Array.Empty<MetricPoint>(),
        Array.Empty<MetricPoint>(),
        Array.Empty<MetricPoint>(),
        Array.Empty<HeartYearSummary>());
}

/// <summary>
/// A keyed, labelled number; the three trend lists hold these.
/// </summary>
public sealed record MetricPoint(string Key, string Label, double Value);
