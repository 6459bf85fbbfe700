/*
 * Immutable quality row for one source family: counts, date range, priority and enabled flag.
 */
namespace HealthDesk.Domain.Analytics;

public sealed record DataSourceQualityItem(
    long FamilyId,
    string Name,
    int VersionCount,
    string VersionsSummary,
    long RecordCount,
    int HealthTypeCount,
    DateOnly? FirstDate,
    DateOnly? LastDate,
    int Priority,
    bool IsEnabled);
