/*
 * Holds the outcome of a recovery analysis: 7- and 30-day averages that stay null without data,
 * training hours, trend points, metric series and pairwise correlations. Each correlation gets a
 * German label by strength and sign.
 */
namespace HealthDesk.Domain.Analytics;

public sealed record RecoveryRelationship(
    string FirstMetric,
    string SecondMetric,
    int PairedDays,
    double? Correlation)
{
    /// <summary>
    /// Arms are tested top to bottom, so each band ends where the previous begins. For example,
    /// -0.5 fails the first three arms and reads as moderate negative. A null Correlation matches
    /// no relational arm or not null, and falls to the last arm.
    /// </summary>
    public string Interpretation => Correlation switch
    {
        >= 0.7 => "starker positiver Zusammenhang",
        >= 0.4 => "moderater positiver Zusammenhang",
        > -0.4 => "schwacher oder kein linearer Zusammenhang",
        > -0.7 => "moderater negativer Zusammenhang",
        not null => "starker negativer Zusammenhang",
        _ => "zu wenige gemeinsame Werte"
    };
}

public sealed record RecoveryAnalysis(
    AnalysisContext Context,
    double? SleepAverage7Days,
    double? SleepAverage30Days,
    double? HrvAverage7Days,
    double? HrvAverage30Days,
    double? RestingHeartRateAverage7Days,
    double? RestingHeartRateAverage30Days,
    double? RespiratoryRateAverage7Days,
    double? RespiratoryRateAverage30Days,
    double TrainingHours7Days,
    double TrainingHours30Days,
    IReadOnlyList<MetricPoint> SleepTrend,
    IReadOnlyList<MetricPoint> HrvTrend,
    IReadOnlyList<MetricPoint> RestingHeartRateTrend,
    IReadOnlyList<MetricPoint> TrainingTrend,
    IReadOnlyList<RecoveryMetricSeries> MetricSeries,
    IReadOnlyList<RecoveryRelationship> Relationships)
{
    /// <summary>
    /// Shared instance with null averages, zero training hours and empty lists.
    /// </summary>
    public static RecoveryAnalysis Empty { get; } = new(
        AnalysisContext.Empty,
        null,
        null,
        null,
        null,
        null,
        null,
        null,
        null,
        0,
        0,
        Array.Empty<MetricPoint>(),
        Array.Empty<MetricPoint>(),
        Array.Empty<MetricPoint>(),
        Array.Empty<MetricPoint>(),
        Array.Empty<RecoveryMetricSeries>(),
        Array.Empty<RecoveryRelationship>());
}
