using System.Globalization;
using Microsoft.Data.Sqlite;

namespace HealthDesk.Infrastructure.Database;

/// <summary>
/// The tables of the local database. Every statement is idempotent, so it runs on each start.
/// </summary>
internal static class HealthDatabaseSchema
{
    /// <summary>Instants are UTC ISO-8601 text, so text order is time order.</summary>
    private const string Sql = """
        CREATE TABLE IF NOT EXISTS imports (
            id INTEGER PRIMARY KEY,
            status TEXT NOT NULL,
            source_path TEXT,
            started_at TEXT,
            completed_at TEXT);
        CREATE TABLE IF NOT EXISTS health_types (
            id INTEGER PRIMARY KEY,
            identifier TEXT NOT NULL UNIQUE);
        CREATE TABLE IF NOT EXISTS source_families (
            id INTEGER PRIMARY KEY,
            name TEXT NOT NULL UNIQUE,
            priority INTEGER NOT NULL,
            is_enabled INTEGER NOT NULL DEFAULT 1);
        CREATE TABLE IF NOT EXISTS sources (
            id INTEGER PRIMARY KEY,
            family_id INTEGER NOT NULL REFERENCES source_families(id),
            name TEXT NOT NULL,
            version TEXT NOT NULL,
            UNIQUE (name, version));
        CREATE TABLE IF NOT EXISTS records (
            import_id INTEGER NOT NULL,
            type_id INTEGER NOT NULL,
            source_id INTEGER NOT NULL,
            unit TEXT,
            value REAL,
            value_text TEXT,
            start_date TEXT NOT NULL,
            end_date TEXT);
        CREATE INDEX IF NOT EXISTS ix_records_import_type_start ON records (import_id, type_id, start_date);
        CREATE TABLE IF NOT EXISTS activity_summaries (
            import_id INTEGER NOT NULL,
            date TEXT NOT NULL,
            active_energy REAL,
            active_energy_unit TEXT,
            exercise_minutes REAL,
            stand_hours REAL);
        CREATE TABLE IF NOT EXISTS workouts (
            id INTEGER PRIMARY KEY,
            import_id INTEGER NOT NULL,
            activity_type TEXT NOT NULL,
            source_name TEXT,
            start_date TEXT NOT NULL,
            end_date TEXT,
            duration REAL,
            duration_unit TEXT,
            total_distance REAL,
            total_distance_unit TEXT,
            total_energy REAL,
            total_energy_unit TEXT);
        CREATE TABLE IF NOT EXISTS workout_routes (
            id INTEGER PRIMARY KEY,
            workout_id INTEGER REFERENCES workouts(id),
            source_file TEXT NOT NULL,
            start_time TEXT,
            end_time TEXT,
            point_count INTEGER NOT NULL,
            distance_km REAL,
            ascent_m REAL,
            descent_m REAL);
        CREATE TABLE IF NOT EXISTS workout_route_points (
            route_id INTEGER NOT NULL,
            sequence INTEGER NOT NULL,
            latitude REAL NOT NULL,
            longitude REAL NOT NULL,
            elevation_m REAL,
            recorded_at TEXT,
            distance_from_start_km REAL);
        CREATE INDEX IF NOT EXISTS ix_workout_route_points_route ON workout_route_points (route_id, sequence);
        CREATE TABLE IF NOT EXISTS ecg_recordings (
            id INTEGER PRIMARY KEY,
            recorded_at TEXT,
            classification TEXT,
            symptoms TEXT,
            device TEXT,
            sample_rate_hz REAL,
            sample_count INTEGER NOT NULL,
            source_file TEXT NOT NULL UNIQUE);
        CREATE TABLE IF NOT EXISTS ecg_samples (
            recording_id INTEGER NOT NULL,
            sequence INTEGER NOT NULL,
            value_mv REAL NOT NULL);
        CREATE INDEX IF NOT EXISTS ix_ecg_samples_recording ON ecg_samples (recording_id, sequence);
        """;

    /// <summary>Creates whatever is missing.</summary>
    public static async Task EnsureCreatedAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = Sql;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>How an instant is stored: UTC ISO-8601 text, so text order is time order.</summary>
    public static string? FormatDate(DateTimeOffset? value) => value?.UtcDateTime.ToString("o", CultureInfo.InvariantCulture);
}
