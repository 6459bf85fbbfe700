/*
 * Immutable snapshot of an import in progress: bytes read against the total, running counts,
 * current type and status text.
 */
namespace HealthDesk.Application.Import;

public sealed record HealthImportProgress
(
    double Percent,
    long BytesRead,
    long TotalBytes,
    long RecordCount,
    long WorkoutCount,
    long ActivitySummaryCount,
    string CurrentType,
    string StatusText
);
