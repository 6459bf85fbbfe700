/*
 * Pairs a metric's key, name and unit with its daily points.
 */
namespace HealthDesk.Domain.Analytics;

public sealed record RecoveryMetricSeries(
    string Key,
    string Name,
    string Unit,
    IReadOnlyList<MetricPoint> DailyPoints);
