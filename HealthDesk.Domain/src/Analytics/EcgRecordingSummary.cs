namespace HealthDesk.Domain.Analytics;

/// <summary>Displayable summary of an ECG recording.</summary>
/// <param name="Id">Internal recording id; <c>0</c> means not stored.</param>
/// <param name="RecordedAt">Start of the recording (with its UTC offset), <c>null</c> when unknown.</param>
/// <param name="Classification">Apple's rhythm classification, such as sinus rhythm, atrial fibrillation or poor recording.</param>
/// <param name="Symptoms">Symptoms or feelings chosen on the watch while recording.</param>
/// <param name="Device">Description of the recording device.</param>
/// <param name="SampleRateHz">Sample rate in Hz, <c>null</c> when unknown.</param>
/// <param name="SampleCount">Number of waveform samples.</param>
/// <param name="SourceFile">Name of the source file.</param>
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
    /// <summary>Local time as text, <c>—</c> when unknown.</summary>
    public string RecordedAtText => RecordedAt?.LocalDateTime.ToString("g") ?? "—";

    /// <summary>Sample rate as text, such as 512 Hz; <c>—</c> when unknown.</summary>
    public string SampleRateText => SampleRateHz is double hz ? $"{hz:N0} Hz" : "—";
}
