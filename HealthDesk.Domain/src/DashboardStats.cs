namespace HealthDesk.Domain;

/// <summary>
/// Counts and record span of the latest completed import; the dates are null when there is none.
/// </summary>
public sealed record DashboardStats(
    long RecordCount,
    long WorkoutCount,
    long ActivitySummaryCount,
    int TypeCount,
    DateTimeOffset? FirstDate,
    DateTimeOffset? LastDate,
    DateTimeOffset? LastImportAt);
