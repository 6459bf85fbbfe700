using System;

namespace HealthDesk.Domain.Analytics;

/// <summary>ECG 记录的可呈现概要。</summary>
/// <param name="Id">内部记录 id；<c>0</c> 表示未入库。</param>
/// <param name="RecordedAt">记录开始时间（UTC 偏移时间），未知时为 <c>null</c>。</param>
/// <param name="Classification">Apple 心律分类，如窦性心律 / 房颤 / 标准 / 差。</param>
/// <param name="Symptoms">记录时手表端选择的症状/自我感觉短语。</param>
/// <param name="Device">录制设备描述。</param>
/// <param name="SampleRateHz">采样率 Hz，未知为 <c>null</c>。</param>
/// <param name="SampleCount">波形采样点数。</param>
/// <param name="SourceFile">源文件名。</param>
public sealed record EcgRecordingSummary(
    long Id,
    DateTimeOffset? RecordedAt,
    string Classification,
    string Symptoms,
    string Device,
    double? SampleRateHz,
    int SampleCount,
    string SourceFile)
{
    /// <summary>本机时间文本，未知时 <c>—</c>。</summary>
    public string RecordedAtText => RecordedAt?.LocalDateTime.ToString("g") ?? "—";

    /// <summary>采样率文本，如 512 Hz；未知时 <c>—</c>。</summary>
    public string SampleRateText => SampleRateHz is double hz ? $"{hz:N0} Hz" : "—";
}
