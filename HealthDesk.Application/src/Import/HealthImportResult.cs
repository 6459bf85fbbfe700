/*
 * Immutable summary of a finished health import: counts, date span, duration and warnings.
 */
namespace HealthDesk.Application.Import;

/// <summary>
/// The six route counts default to zero, so a caller may omit them; FirstDate and LastDate are
/// nullable.
/// </summary>
public sealed record HealthImportResult
(
    long RecordCount,
    long WorkoutCount,
    long ActivitySummaryCount,
    int TypeCount,
    DateTimeOffset? FirstDate,
    DateTimeOffset? LastDate,
    TimeSpan Duration,
    IReadOnlyList<string> Warnings,

    // Workout routes
    long RouteReferenceCount = 0,
    long RouteFileCount = 0,
    long RouteCount = 0,
    long RouteMatchedCount = 0,
    long RoutePointCount = 0,
    long RouteWarningCount = 0
);
