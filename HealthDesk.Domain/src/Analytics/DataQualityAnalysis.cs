using System;
using System.Collections.Generic;

namespace HealthDesk.Domain.Analytics;

/// <param name="SourceCount">识别到的数据来源总数。</param>
/// <param name="EnabledSourceCount">其中的启用数。</param>
/// <param name="HealthTypeCount">出现过的去重「区分类型」数。</param>
/// <param name="MultiSourceTypeCount">被 ≥ 2 个来源汇报过的「区分类型」数。</param>
/// <param name="Sources">来源质量概览。</param>
/// <param name="MultiSourceTypes">逐类型并集透视，按记录数降序。</param>
public sealed record DataQualityAnalysis(
    int SourceCount,
    int EnabledSourceCount,
    int HealthTypeCount,
    int MultiSourceTypeCount,
    IReadOnlyList<DataSourceQualityItem> Sources,
    IReadOnlyList<MultiSourceHealthTypeItem> MultiSourceTypes)
{
    /// <summary>无数据时的空结果。</summary>
    public static DataQualityAnalysis Empty { get; } =
        new(0, 0, 0, 0, Array.Empty<DataSourceQualityItem>(),
            Array.Empty<MultiSourceHealthTypeItem>());
}
