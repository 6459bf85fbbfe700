namespace HealthDesk.Domain.Analytics;

/// <param name="SourceCount">The number of data sources found.</param>
/// <param name="EnabledSourceCount">How many of them are enabled.</param>
/// <param name="HealthTypeCount">The number of distinct health types seen.</param>
/// <param name="MultiSourceTypeCount">The number of health types reported by two or more sources.</param>
/// <param name="Sources">Quality overview of the sources.</param>
/// <param name="MultiSourceTypes">Per-type view across sources, by record count descending.</param>
public sealed record DataQualityAnalysis(
    int SourceCount,
    int EnabledSourceCount,
    int HealthTypeCount,
    int MultiSourceTypeCount,
    IReadOnlyList<DataSourceQualityItem> Sources,
    IReadOnlyList<MultiSourceHealthTypeItem> MultiSourceTypes)
{
    /// <summary>The empty result when there is no data.</summary>
    public static DataQualityAnalysis Empty { get; } =
        new(0, 0, 0, 0, Array.Empty<DataSourceQualityItem>(),
            Array.Empty<MultiSourceHealthTypeItem>());
}
