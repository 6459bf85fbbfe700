/*
 * Records the span of data available, the period chosen and the grouping granularity used for an
 * analysis.
 */
namespace HealthDesk.Domain.Analytics;

public sealed record AnalysisContext(
    DateOnly? AvailableFrom,
    DateOnly? AvailableTo,
    AnalysisPeriod? SelectedPeriod,
    AnalysisGranularity Granularity)
{
    /// <summary>
    /// Defaults to month granularity with no range or period set.
    /// </summary>
    public static AnalysisContext Empty { get; } = new(
        null,
        null,
        null,
        AnalysisGranularity.Month);
}
