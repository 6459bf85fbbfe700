namespace HealthDesk.Domain;

/// <summary>
/// One stored health type with its display name, category, record count and date span.
/// </summary>
public sealed record HealthTypeSummary(
    string Identifier,
    string Name,
    string Category,
    long RecordCount,
    DateTimeOffset? FirstDate,
    DateTimeOffset? LastDate);
