/*
 * Tests HealthDataStore and HealthBackupService on the database file. The tests cover where the
 * file is created and which tables it holds, the dashboard statistics and type list after an
 * import, and a backup, reset and restore cycle that keeps a safety copy of the state it replaces.
 */
using HealthDesk.Infrastructure.Data;
using Microsoft.Data.Sqlite;

namespace HealthDesk.Tests;

public sealed class DatabaseTests
{
    [Fact]
    public async Task InitializeAsync_CreatesTheFileWithAllTables()
    {
        var folder = TestExport.UseFreshDatabase();

        await new HealthDataStore().InitializeAsync();

        // The database path is built under the folder that UseFreshDatabase returns, so the tests
        // never touch the user's own database.
        Assert.Equal(Path.Combine(folder, "HealthDesk", "healthdesk.db"), new HealthDataStore().DatabasePath);
        Assert.True(File.Exists(AppPaths.DatabasePath));
        // All eleven tables exist right after initialization, listed here in name order.
        Assert.Equal(
            ["activity_summaries", "ecg_recordings", "ecg_samples", "health_types", "imports", "records", "source_families", "sources", "workout_route_points", "workout_routes", "workouts"],
            await ImportTests.QueryAsync("SELECT name FROM sqlite_master WHERE type='table' ORDER BY name"));
        var empty = await new HealthDataStore().GetDashboardStatsAsync();
        // An empty store reports 0 records and no import time instead of throwing.
        Assert.Equal((0L, null), (empty.RecordCount, empty.LastImportAt));
    }

    [Fact]
    public async Task DashboardAndTypes_DescribeTheLatestImport()
    {
        TestExport.UseFreshDatabase();
        await SampleData.Standard().ImportAsync();
        var store = new HealthDataStore();

        var stats = await store.GetDashboardStatsAsync();
        var types = await store.GetHealthTypesAsync();

        // These are the standard sample's totals: 26 records, 3 workouts, 2 activity summaries and
        // 12 types.
        Assert.Equal((26L, 3L, 2L, 12), (stats.RecordCount, stats.WorkoutCount, stats.ActivitySummaryCount, stats.TypeCount));
        Assert.Equal((TestExport.At("2024-03-01T06:00:00"), TestExport.At("2024-03-03T10:00:00")), (stats.FirstDate, stats.LastDate));
        Assert.NotNull(stats.LastImportAt);
        Assert.Equal(12, types.Count);
        // In the activity category, walking distance is listed ahead of steps.
        Assert.Equal(("Aktivität", "Geh-/Laufdistanz"), (types[0].Category, types[0].Name));
        var steps = types.Single(x => x.Identifier == SampleData.Steps);
        Assert.Equal(("Schritte", 7L, TestExport.At("2024-03-03T10:00:00")), (steps.Name, steps.RecordCount, steps.LastDate));
    }

    [Fact]
    public async Task BackupResetRestore_BringsTheDataBack()
    {
        var folder = TestExport.UseFreshDatabase();
        await SampleData.Standard().ImportAsync();
        var backups = new HealthBackupService();
        var store = new HealthDataStore();

        var backup = await backups.CreateBackupAsync(Path.Combine(folder, "sicherung", "backup.db"));
        await store.ResetAsync();
        Assert.Equal(0, (await store.GetDashboardStatsAsync()).RecordCount);
        // One record is imported after the reset, so the state just before the restore differs
        // from the backup and the safety copy can be told apart.
        await new TestExport().Record(SampleData.Steps, "iPhone", "5", "count", "2024-04-01T10:00:00").ImportAsync();
        var restored = await backups.RestoreBackupAsync(backup.FilePath);

        Assert.True(backup.SizeBytes > 0);
        Assert.Equal(backup.FilePath, restored.RestoredFrom);
        Assert.Equal(26, (await store.GetDashboardStatsAsync()).RecordCount);
        // The safety copy holds the state from just before the restore.
        await using var safety = new SqliteConnection($"Data Source={restored.SafetyBackupPath};Pooling=False");
        await safety.OpenAsync();
        await using var command = safety.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM records";
        // The safety copy holds exactly the one record imported after the reset.
        Assert.Equal(1L, await command.ExecuteScalarAsync());
        // Restoring from a path that does not exist throws FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => backups.RestoreBackupAsync(Path.Combine(folder, "fehlt.db")));
    }
}
