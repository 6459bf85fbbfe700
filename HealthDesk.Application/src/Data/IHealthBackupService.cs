/*
 * Asynchronous backup and restore by file path, each returning its matching result record.
 */
namespace HealthDesk.Application.Data;

public interface IHealthBackupService
{
    Task<HealthBackupResult> CreateBackupAsync(string destinationPath, CancellationToken cancellationToken = default);

    Task<HealthRestoreResult> RestoreBackupAsync(string backupPath, CancellationToken cancellationToken = default);
}
