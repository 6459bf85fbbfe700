/*
 * Immutable ECG result records: one recording with its samples, and a dated overview of many
 * recordings.
 */
namespace HealthDesk.Domain.Analytics;

public sealed record EcgRecordingDetails(
    EcgRecordingSummary Recording,
    IReadOnlyList<EcgSample> Samples);

public sealed record EcgAnalysis(
    int RecordingCount,
    DateTimeOffset? FirstRecording,
    DateTimeOffset? LastRecording,
    IReadOnlyList<EcgRecordingSummary> Recordings)
{
    /// <summary>
    /// Zero-recording default with null dates and an empty list, so callers need not build one.
    /// </summary>
    public static EcgAnalysis Empty { get; } = new(0, null, null, Array.Empty<EcgRecordingSummary>());
}
