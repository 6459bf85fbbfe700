using HealthDesk.Application.Data;
using Microsoft.Data.Sqlite;

namespace HealthDesk.Infrastructure.Data;

/// <summary>
/// Copies the live database to a file and back through SQLite's online backup, so a copy is
/// consistent even while other connections are open.
/// </summary>
public sealed class HealthBackupService : IHealthBackupService
{
    /// <summary>Writes a copy of the live database to <paramref name="destinationPath"/>.</summary>
    public async Task<HealthBackupResult> CreateBackupAsync(string destinationPath, CancellationToken cancellationToken = default)
    {
        await new HealthDataStore().InitializeAsync(cancellationToken);
        var fullPath = Path.GetFullPath(destinationPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        await using (var live = await HealthDataStore.OpenConnectionAsync(cancellationToken))
        await using (var target = await OpenFileAsync(fullPath, SqliteOpenMode.ReadWriteCreate, cancellationToken))
        {
            live.BackupDatabase(target);
        }

        return new HealthBackupResult(fullPath, new FileInfo(fullPath).Length, DateTimeOffset.Now);
    }

    /// <summary>
    /// Saves the current state beside the live database first, then copies the backup's contents
    /// into the live database.
    /// </summary>
    public async Task<HealthRestoreResult> RestoreBackupAsync(string backupPath, CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(backupPath);
        if (!File.Exists(fullPath))
            throw new FileNotFoundException($"Die Sicherung wurde nicht gefunden: {fullPath}", fullPath);

        var safetyPath = Path.Combine(AppPaths.DataDirectory, $"healthdesk-vor-wiederherstellung-{DateTime.Now:yyyyMMdd-HHmmss}.db");
        await CreateBackupAsync(safetyPath, cancellationToken);
        await using (var source = await OpenFileAsync(fullPath, SqliteOpenMode.ReadOnly, cancellationToken))
        await using (var live = await HealthDataStore.OpenConnectionAsync(cancellationToken))
        {
            source.BackupDatabase(live);
        }

        return new HealthRestoreResult(fullPath, safetyPath);
    }

    /// <summary>Unpooled, so the file is closed as soon as the copy is done.</summary>
    private static async Task<SqliteConnection> OpenFileAsync(string path, SqliteOpenMode mode, CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
            Pooling = false
        }.ToString());
        await connection.OpenAsync(cancellationToken);
        return connection;
    }
}
