namespace HealthDesk.Domain.Analytics;

/// <param name="TypeId">The id of the health type.</param>
/// <param name="DisplayName">The name shown to the user.</param>
/// <param name="Category">The health data category it belongs to.</param>
/// <param name="Unit">The unit shown.</param>
/// <param name="RecordCount">All samples of this type.</param>
/// <param name="SourceCount">The number of distinct sources that reported this type.</param>
/// <param name="SourcesSummary">The sources by record count, descending (such as "Apple Watch × 1423, iPhone × 41").</param>
public sealed record MultiSourceHealthTypeItem(
    long TypeId,
    string DisplayName,
    string Category,
    string Unit,
    long RecordCount,
    int SourceCount,
    string SourcesSummary);
