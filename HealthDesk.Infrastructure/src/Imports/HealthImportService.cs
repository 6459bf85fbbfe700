using System.Diagnostics;
using System.Globalization;
using HealthDesk.Application.Import;
using HealthDesk.Domain.Analytics;
using HealthDesk.Infrastructure.Data;
using HealthDesk.Infrastructure.Database;
using Microsoft.Data.Sqlite;

namespace HealthDesk.Infrastructure.Imports;

/// <summary>
/// Brings an Apple Health export into the local database: a full import, its ECG recordings, and
/// a repair of stored workouts from the same export.
/// </summary>
public sealed class HealthImportService : IHealthImportService
{
    /// <summary>
    /// Progress is reported once per this many elements, or per this many workouts during a repair.
    /// </summary>
    private const int ProgressInterval = 5000;

    /// <summary>
    /// Imports export.zip or export.xml as a new import in one transaction. On an error or
    /// cancellation nothing of it stays but its import row, marked 'Failed'.
    /// </summary>
    public async Task<HealthImportResult> ImportAsync(
        string sourcePath,
        IProgress<HealthImportProgress> progress,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        // The source is opened before the database is touched, so a bad path fails without leaving
        // an import row.
        using var source = HealthExportSource.Open(sourcePath);
        await new HealthDataStore().InitializeAsync(cancellationToken);
        await using var connection = await HealthDataStore.OpenConnectionAsync(cancellationToken);
        // This row is written outside the import transaction, so it survives that transaction's
        // rollback and can then be marked 'Failed'.
        var importId = Convert.ToInt64(await ExecuteAsync(connection, null,
            "INSERT INTO imports (status, source_path, started_at) VALUES ('Running', $path, $now) RETURNING id;",
            cancellationToken, ("$path", Path.GetFullPath(sourcePath)), ("$now", HealthDatabaseSchema.FormatDate(DateTimeOffset.Now))));
        try
        {
            return await ImportRowsAsync(connection, importId, source, progress, stopwatch, cancellationToken);
        }
        catch
        {
            // The transaction is rolled back by now, so only the import row is left to mark.
            await ExecuteAsync(connection, null, "UPDATE imports SET status='Failed', completed_at=$now WHERE id=$id;",
                CancellationToken.None, ("$now", HealthDatabaseSchema.FormatDate(DateTimeOffset.Now)), ("$id", importId));
            // The update above uses CancellationToken.None so it still runs after a cancellation;
            // throw keeps the original exception.
            throw;
        }
    }

    /// <summary>
    /// Stores each ECG CSV of the export that is not stored yet; a null path means the export of
    /// the latest completed import.
    /// </summary>
    public async Task<EcgImportResult> ImportEcgAsync(
        string? sourcePath = null,
        IProgress<HealthImportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        await new HealthDataStore().InitializeAsync(cancellationToken);
        await using var connection = await HealthDataStore.OpenConnectionAsync(cancellationToken);
        // A null path falls back to the source of the latest 'Completed' import;
        // GetLatestSourcePathAsync throws when there is none.
        sourcePath ??= await GetLatestSourcePathAsync(connection, cancellationToken);
        using var source = HealthExportSource.Open(sourcePath);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        await using var insertSample = Prepare(connection, transaction,
            "INSERT INTO ecg_samples (recording_id, sequence, value_mv) VALUES ($recording, $sequence, $value);",
            "$recording", "$sequence", "$value");
        var warnings = new List<string>();
        long files = 0, recordings = 0, samples = 0;
        foreach (var (name, open) in source.Files("electrocardiograms", ".csv"))
        {
            files++;
            progress?.Report(new HealthImportProgress(0, source.BytesRead, source.TotalBytes, recordings, 0, 0, name, $"EKG {files} wird gelesen …"));
            // Recordings are keyed by file name only. A CSV whose name is already stored is
            // skipped unread, also when it comes from another export. The check runs inside the
            // transaction, so it also sees recordings inserted earlier in this run.
            if (await ExecuteAsync(connection, transaction, "SELECT 1 FROM ecg_recordings WHERE source_file=$file;", cancellationToken, ("$file", name)) is not null)
                continue;
            ExportEcg ecg;
            await using (var stream = open())
                ecg = HealthExportReader.ReadEcgCsv(stream);
            // An empty recording is reported as a warning but is not counted in recordings.
            if (ecg.SamplesMv.Count == 0)
            {
                warnings.Add($"EKG {name} enthält keine Messwerte und wurde übersprungen.");
                continue;
            }

            var recordingId = await ExecuteAsync(connection, transaction,
                """
                INSERT INTO ecg_recordings (recorded_at, classification, symptoms, device, sample_rate_hz, sample_count, source_file)
                VALUES ($recorded, $classification, $symptoms, $device, $rate, $count, $file) RETURNING id;
                """,
                cancellationToken,
                ("$recorded", HealthDatabaseSchema.FormatDate(ecg.RecordedAt)), ("$classification", ecg.Classification), ("$symptoms", ecg.Symptoms),
                ("$device", ecg.Device), ("$rate", ecg.SampleRateHz), ("$count", ecg.SamplesMv.Count), ("$file", name));
            // The sample sequence is the zero-based position in the CSV.
            for (var i = 0; i < ecg.SamplesMv.Count; i++)
                await RunAsync(insertSample, cancellationToken, recordingId, i, ecg.SamplesMv[i]);
            recordings++;
            samples += ecg.SamplesMv.Count;
        }

        // Nothing is kept unless every file succeeds. An exception or cancellation leaves the
        // transaction to roll back on dispose.
        await transaction.CommitAsync(cancellationToken);
        progress?.Report(new HealthImportProgress(100, source.TotalBytes, source.TotalBytes, recordings, 0, 0, string.Empty, "EKG-Import abgeschlossen."));
        return new EcgImportResult(files, recordings, samples, warnings.Count, stopwatch.Elapsed, sourcePath, warnings);
    }

    /// <summary>
    /// Reads the export's workouts again and fills, for the matching stored workouts of the
    /// latest completed import, a missing distance or energy and a missing route.
    /// </summary>
    public async Task<WorkoutRepairResult> RepairWorkoutDetailsAsync(
        string? sourcePath = null,
        IProgress<HealthImportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        await new HealthDataStore().InitializeAsync(cancellationToken);
        await using var connection = await HealthDataStore.OpenConnectionAsync(cancellationToken);
        sourcePath ??= await GetLatestSourcePathAsync(connection, cancellationToken);
        using var source = HealthExportSource.Open(sourcePath);
        // The stored workouts always come from the latest 'Completed' import, also when sourcePath
        // names another export.
        var importId = await ExecuteAsync(connection, null, "SELECT id FROM imports WHERE status='Completed' ORDER BY id DESC LIMIT 1;", cancellationToken)
            ?? throw new InvalidOperationException("Es gibt noch keinen abgeschlossenen Import, dessen Workouts ergänzt werden könnten.");

        // Stored workouts by type and start; the start is compared as the stored UTC text.
        var stored = new Dictionary<(string, string), (long Id, double? Distance, double? Energy, bool HasRoute)>();
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT w.id, w.activity_type, w.start_date, w.total_distance, w.total_energy,
                       EXISTS(SELECT 1 FROM workout_routes wr WHERE wr.workout_id=w.id)
                FROM workouts w WHERE w.import_id=$import;
                """;
            command.Parameters.AddWithValue("$import", importId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // Two stored workouts with the same type and start share a key, and the later row read
            // replaces the earlier one.
            while (await reader.ReadAsync(cancellationToken))
                stored[(reader.GetString(1), reader.GetString(2))] = (reader.GetInt64(0),
                    reader.IsDBNull(3) ? null : reader.GetDouble(3), reader.IsDBNull(4) ? null : reader.GetDouble(4), reader.GetBoolean(5));
        }

        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        var counts = new RouteCounts();
        var wanted = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        long workouts = 0, matched = 0, distanceUpdated = 0, energyUpdated = 0;
        await using (var xml = source.OpenExportXml())
        {
            await foreach (var element in HealthExportReader.ReadAsync(xml, cancellationToken))
            {
                if (element is not ExportWorkout workout)
                    continue;
                workouts++;
                counts.References += workout.RouteFiles.Count;
                // The start must go through the same FormatDate as at insert, or the text keys
                // never match.
                if (!stored.TryGetValue((workout.ActivityType, HealthDatabaseSchema.FormatDate(workout.StartDate)!), out var target))
                    continue;
                matched++;
                // Only a missing or zero stored value is replaced, and only by a positive one.
                // target is the snapshot read above, so it does not see updates made in this loop.
                if (target.Distance is null or 0 && workout.Distance > 0)
                {
                    await ExecuteAsync(connection, transaction, "UPDATE workouts SET total_distance=$value, total_distance_unit=$unit WHERE id=$id;",
                        cancellationToken, ("$value", workout.Distance), ("$unit", workout.DistanceUnit), ("$id", target.Id));
                    distanceUpdated++;
                }

                if (target.Energy is null or 0 && workout.Energy > 0)
                {
                    await ExecuteAsync(connection, transaction, "UPDATE workouts SET total_energy=$value, total_energy_unit=$unit WHERE id=$id;",
                        cancellationToken, ("$value", workout.Energy), ("$unit", workout.EnergyUnit), ("$id", target.Id));
                    energyUpdated++;
                }

                // Routes are collected only for workouts without one. If two workouts name the
                // same file, the later one wins.
                if (!target.HasRoute)
                    foreach (var file in workout.RouteFiles)
                        wanted[file] = target.Id;
                if (workouts % ProgressInterval == 0)
                    progress?.Report(new HealthImportProgress(Percent(source), source.BytesRead, source.TotalBytes, 0, workouts, 0, workout.ActivityType, $"{workouts:N0} Workouts geprüft …"));
            }
        }

        // Routes are read after the whole XML so that every reference is known. Warning texts go
        // to a discarded list; only counts.Warnings records them.
        await ImportRoutesAsync(connection, transaction, source, wanted, onlyWanted: true, counts, [], cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        progress?.Report(new HealthImportProgress(100, source.TotalBytes, source.TotalBytes, 0, workouts, 0, string.Empty, "Workouts ergänzt."));
        return new WorkoutRepairResult(workouts, matched, distanceUpdated, energyUpdated, counts.References, counts.Files, counts.Stored,
            counts.Matched, counts.Points, counts.Warnings, stopwatch.Elapsed, sourcePath);
    }

    private static async Task<HealthImportResult> ImportRowsAsync(
        SqliteConnection connection,
        long importId,
        HealthExportSource source,
        IProgress<HealthImportProgress> progress,
        Stopwatch stopwatch,
        CancellationToken cancellationToken)
    {
        // Disposing without a commit rolls everything back, which ImportAsync relies on when it
        // marks the row 'Failed'.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        var catalog = await SourceCatalog.LoadAsync(connection, transaction, cancellationToken);
        // These commands are declared after the transaction, so they are disposed before it.
        await using var insertRecord = Prepare(connection, transaction,
            """
            INSERT INTO records (import_id, type_id, source_id, unit, value, value_text, start_date, end_date)
            VALUES ($import, $type, $source, $unit, $value, $text, $start, $end);
            """,
            "$import", "$type", "$source", "$unit", "$value", "$text", "$start", "$end");
        await using var insertSummary = Prepare(connection, transaction,
            """
            INSERT INTO activity_summaries (import_id, date, active_energy, active_energy_unit, exercise_minutes, stand_hours)
            VALUES ($import, $date, $energy, $unit, $exercise, $stand);
            """,
            "$import", "$date", "$energy", "$unit", "$exercise", "$stand");
        await using var insertWorkout = Prepare(connection, transaction,
            """
            INSERT INTO workouts (import_id, activity_type, source_name, start_date, end_date, duration, duration_unit,
                                  total_distance, total_distance_unit, total_energy, total_energy_unit)
            VALUES ($import, $type, $source, $start, $end, $duration, $durationUnit, $distance, $distanceUnit, $energy, $energyUnit)
            RETURNING id;
            """,
            "$import", "$type", "$source", "$start", "$end", "$duration", "$durationUnit", "$distance", "$distanceUnit", "$energy", "$energyUnit");

        var warnings = new List<string>();
        var references = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var types = new HashSet<long>();
        var counts = new RouteCounts();
        long records = 0, workouts = 0, summaries = 0, elements = 0;
        DateTimeOffset? first = null, last = null;
        var currentType = string.Empty;
        await using (var xml = source.OpenExportXml())
        {
            await foreach (var element in HealthExportReader.ReadAsync(xml, cancellationToken))
            {
                switch (element)
                {
                    case ExportRecord record:
                        var typeId = await catalog.GetTypeIdAsync(record.Type, cancellationToken);
                        var sourceId = await catalog.GetSourceIdAsync(record.SourceName, record.SourceVersion, cancellationToken);
                        // Parsing uses invariant culture with NumberStyles.Float. "72.5" is stored
                        // as value 72.5, while text that does not parse, such as "1,000", goes to
                        // value_text with value null. A null Value leaves both null.
                        var number = double.TryParse(record.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : (double?)null;
                        await RunAsync(insertRecord, cancellationToken, importId, typeId, sourceId, record.Unit, number,
                            number is null ? record.Value : null, HealthDatabaseSchema.FormatDate(record.StartDate), HealthDatabaseSchema.FormatDate(record.EndDate));
                        types.Add(typeId);
                        records++;
                        currentType = record.Type;
                        // The date range covers records only, by start date; workouts and
                        // summaries do not widen it.
                        if (first is null || record.StartDate < first) first = record.StartDate;
                        if (last is null || record.StartDate > last) last = record.StartDate;
                        break;
                    case ExportActivitySummary summary:
                        await RunAsync(insertSummary, cancellationToken, importId, summary.Date, summary.ActiveEnergy,
                            summary.ActiveEnergyUnit, summary.ExerciseMinutes, summary.StandHours);
                        summaries++;
                        break;
                    case ExportWorkout workout:
                        var workoutId = Convert.ToInt64(await RunAsync(insertWorkout, cancellationToken, importId, workout.ActivityType,
                            workout.SourceName, HealthDatabaseSchema.FormatDate(workout.StartDate), HealthDatabaseSchema.FormatDate(workout.EndDate), workout.Duration, workout.DurationUnit,
                            workout.Distance, workout.DistanceUnit, workout.Energy, workout.EnergyUnit));
                        // File names map to the latest workout naming them, compared without case.
                        foreach (var file in workout.RouteFiles)
                            references[file] = workoutId;
                        counts.References += workout.RouteFiles.Count;
                        workouts++;
                        currentType = workout.ActivityType;
                        break;
                }

                // Every element counts here, including those of kinds the switch passes over.
                if (++elements % ProgressInterval == 0)
                    progress.Report(new HealthImportProgress(Percent(source), source.BytesRead, source.TotalBytes, records, workouts, summaries,
                        currentType, $"{elements:N0} Einträge importiert …"));
            }
        }

        // Routes are read after the XML so that all references are known. Files that no workout
        // names are still stored, with a null workout.
        await ImportRoutesAsync(connection, transaction, source, references, onlyWanted: false, counts, warnings, cancellationToken);
        // 'Completed' is set inside the transaction, so it is committed only together with the
        // data. If the commit fails, the catch in ImportAsync marks the row 'Failed'.
        await ExecuteAsync(connection, transaction, "UPDATE imports SET status='Completed', completed_at=$now WHERE id=$id;",
            cancellationToken, ("$now", HealthDatabaseSchema.FormatDate(DateTimeOffset.Now)), ("$id", importId));
        await transaction.CommitAsync(cancellationToken);
        progress.Report(new HealthImportProgress(100, source.TotalBytes, source.TotalBytes, records, workouts, summaries, currentType, "Import abgeschlossen."));
        return new HealthImportResult(records, workouts, summaries, types.Count, first, last, stopwatch.Elapsed, warnings,
            counts.References, counts.Files, counts.Stored, counts.Matched, counts.Points, counts.Warnings);
    }

    /// <summary>
    /// Stores each GPX route of the export with its points, linked to the workout whose
    /// FileReference names it. With onlyWanted, files that no such reference names are passed over.
    /// </summary>
    private static async Task ImportRoutesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HealthExportSource source,
        IReadOnlyDictionary<string, long> references,
        bool onlyWanted,
        RouteCounts counts,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        await using var insertPoint = Prepare(connection, transaction,
            """
            INSERT INTO workout_route_points (route_id, sequence, latitude, longitude, elevation_m, recorded_at, distance_from_start_km)
            VALUES ($route, $sequence, $latitude, $longitude, $elevation, $recorded, $distance);
            """,
            "$route", "$sequence", "$latitude", "$longitude", "$elevation", "$recorded", "$distance");
        foreach (var (name, open) in source.Files("workout-routes", ".gpx"))
        {
            counts.Files++;
            // counts.Files counts every GPX file found, including the ones skipped below.
            long? workoutId = references.TryGetValue(name, out var id) ? id : null;
            if (onlyWanted && workoutId is null)
                continue;
            IReadOnlyList<WorkoutRoutePoint> points;
            try
            {
                await using var stream = open();
                points = HealthExportReader.ReadGpx(stream);
            }
            catch (Exception ex) when (ex is System.Xml.XmlException or InvalidDataException)
            {
                // Unreadable XML or zip data becomes an empty route and a warning. Any other
                // exception ends the whole run.
                points = [];
            }

            if (points.Count == 0)
            {
                counts.Warnings++;
                warnings.Add($"Route {name} konnte nicht gelesen werden.");
                continue;
            }

            // points is non-empty here, so points[^1] and the range 0..Count-1 are valid.
            var (ascent, descent) = HealthExportReader.Climb(points, 0, points.Count - 1);
            // Start and end are the first and last points with a timestamp, or null when none has
            // one. The distance is the last point's distance from the start.
            var routeId = await ExecuteAsync(connection, transaction,
                """
                INSERT INTO workout_routes (workout_id, source_file, start_time, end_time, point_count, distance_km, ascent_m, descent_m)
                VALUES ($workout, $file, $start, $end, $count, $distance, $ascent, $descent) RETURNING id;
                """,
                cancellationToken,
                ("$workout", workoutId), ("$file", name),
                ("$start", HealthDatabaseSchema.FormatDate(points.FirstOrDefault(x => x.RecordedAt is not null)?.RecordedAt)),
                ("$end", HealthDatabaseSchema.FormatDate(points.LastOrDefault(x => x.RecordedAt is not null)?.RecordedAt)),
                ("$count", points.Count), ("$distance", points[^1].DistanceFromStartKm), ("$ascent", ascent), ("$descent", descent));
            foreach (var point in points)
                await RunAsync(insertPoint, cancellationToken, routeId, point.Sequence, point.Latitude, point.Longitude,
                    point.ElevationMeters, HealthDatabaseSchema.FormatDate(point.RecordedAt), point.DistanceFromStartKm);
            counts.Stored++;
            counts.Points += points.Count;
            if (workoutId is not null)
                counts.Matched++;
        }
    }

    private static async Task<string> GetLatestSourcePathAsync(SqliteConnection connection, CancellationToken cancellationToken) =>
        await ExecuteAsync(connection, null, "SELECT source_path FROM imports WHERE status='Completed' ORDER BY id DESC LIMIT 1;", cancellationToken) as string
            ?? throw new InvalidOperationException("Es gibt noch keinen abgeschlossenen Import. Bitte zuerst einen Apple-Health-Export importieren.");

    /// <summary>
    /// An empty export.xml gives TotalBytes 0, so 0 is reported instead of dividing. For example,
    /// 30 MB read of 120 MB gives 25.
    /// </summary>
    private static double Percent(HealthExportSource source) =>
        source.TotalBytes == 0 ? 0 : Math.Min(100, source.BytesRead * 100d / source.TotalBytes);

    private static SqliteCommand Prepare(SqliteConnection connection, SqliteTransaction transaction, string sql, params string[] names)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        // Parameters are added in the order named, and RunAsync sets them by index, so its values
        // must follow this order.
        foreach (var name in names)
            command.Parameters.Add(new SqliteParameter { ParameterName = name });
        command.Prepare();
        return command;
    }

    /// <summary>Runs a prepared command with these values in parameter order; returns its first value.</summary>
    private static async Task<object?> RunAsync(SqliteCommand command, CancellationToken cancellationToken, params object?[] values)
    {
        // Pass one value per parameter; with fewer, the rest keep the previous row's values.
        // Unlike ExecuteAsync, the result is not mapped from DBNull.
        for (var i = 0; i < values.Length; i++)
            command.Parameters[i].Value = values[i] ?? DBNull.Value;
        return await command.ExecuteScalarAsync(cancellationToken);
    }

    /// <summary>Runs one parameterised statement and returns its first value, if any.</summary>
    internal static async Task<object?> ExecuteAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string sql,
        CancellationToken cancellationToken,
        params (string Name, object? Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        var result = await command.ExecuteScalarAsync(cancellationToken);
        // DBNull becomes null so that callers can treat no row and a NULL value alike with is
        // null, ?? or as.
        return result is DBNull ? null : result;
    }

    /// <summary>Route counts shared by the import and the repair.</summary>
    private sealed class RouteCounts
    {
        /// <summary>
        /// This is a class rather than a struct so that ImportRoutesAsync, an async method that
        /// cannot take ref parameters, updates the caller's counts.
        /// </summary>
        public long References;
        public long Files;
        public long Stored;
        public long Matched;
        public long Points;
        public long Warnings;
    }
}
