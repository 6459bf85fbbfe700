/*
 * Immutable backup outcome: file path, size in bytes and creation time.
 */
namespace HealthDesk.Application.Data;

public sealed record HealthBackupResult(string FilePath, long SizeBytes, DateTimeOffset CreatedAt);
