namespace HealthDesk.Domain.Analytics;

/// <param name="TypeId">识别到的 <see cref="HealthTypeFamily.TypeId"/>。</param>
/// <param name="DisplayName">面向用户的中文名称。</param>
/// <param name="Category">所属健康数据类别。</param>
/// <param name="Unit">展示单位。</param>
/// <param name="RecordCount">该类型下的全部采样数。</param>
/// <param name="SourceCount">贡献了该类型数据的去重来源数。</param>
/// <param name="SourcesSummary">按记录数降序列出的来源摘要（如 "Apple Watch × 1423，iPhone × 41"）。</param>
public sealed record MultiSourceHealthTypeItem(
    long TypeId,
    string DisplayName,
    string Category,
    string Unit,
    long RecordCount,
    int SourceCount,
    string SourcesSummary);
