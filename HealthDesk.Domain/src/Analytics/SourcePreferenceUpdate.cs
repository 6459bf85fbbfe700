namespace HealthDesk.Domain.Analytics;

/// <summary>One change to the source preferences, written back from the UI.</summary>
/// <param name="FamilyId">The id of the source family that is changed.</param>
/// <param name="Priority">The priority of this source (smaller wins).</param>
/// <param name="IsEnabled">Whether this source is enabled.</param>
public sealed record SourcePreferenceUpdate(long FamilyId, int Priority, bool IsEnabled);
