/*
 * Immutable summary of one import run's counts, elapsed time, source path and warning texts.
 */
namespace HealthDesk.Application.Import;

public sealed record EcgImportResult(
    long FilesFound,
    long RecordingsImported,
    long SamplesImported,
    long WarningCount,
    TimeSpan Duration,
    string SourcePath,
    IReadOnlyList<string> WarningMessages);
