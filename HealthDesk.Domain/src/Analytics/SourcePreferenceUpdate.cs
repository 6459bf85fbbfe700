namespace HealthDesk.Domain.Analytics;

/// <summary>从 UI 写回去重首选偏好的一条更改。</summary>
/// <param name="FamilyId">被修改的 <see cref="HealthTypeFamily.FamilyId"/>。</param>
/// <param name="Priority">该来源的优先级（越小越优先）。</param>
/// <param name="IsEnabled">该来源是否启用。</param>
public sealed record SourcePreferenceUpdate(long FamilyId, int Priority, bool IsEnabled);
