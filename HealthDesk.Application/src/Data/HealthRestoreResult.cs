/*
 * Immutable restore outcome: the source path and a safety backup path.
 */
namespace HealthDesk.Application.Data;

public sealed record HealthRestoreResult(string RestoredFrom, string SafetyBackupPath);
