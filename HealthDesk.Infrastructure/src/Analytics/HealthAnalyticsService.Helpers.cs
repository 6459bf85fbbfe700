using System.Globalization;
using HealthDesk.Application.Analytics;
using HealthDesk.Infrastructure.Data;
using Microsoft.Data.Sqlite;

namespace HealthDesk.Infrastructure.Analytics;

/// <summary>
/// Health analytics service.
/// </summary>
public sealed partial class HealthAnalyticsService : IHealthAnalyticsService
{
    private readonly SemaphoreSlim _initializeGate = new(1, 1);
    private readonly SemaphoreSlim _cacheBuildGate = new(1, 1);

    // Lock used to fill the data quality caches.
    private readonly SemaphoreSlim _dataQualityCacheGate = new(1, 1);

    /// <summary>
    /// Builds a dated pair from two sorted series.
    ///
    /// Algorithm:
    /// 1. the values of the second series are indexed by date;
    /// 2. the first series is walked back from its end;
    /// 3. the first exact pair found is returned;
    /// 4. if no exact pair is found, the last available values are returned, without a date.
    /// </summary>
    private static (DateOnly? Date, double? FirstValue, double? SecondValue) FindLatestCommonPair(
        IReadOnlyList<DailyMetric> first,
        IReadOnlyList<DailyMetric> second)
    {
        // ToDictionary throws on a duplicate date, so the second series must hold at most one
        // value per date.
        var bySecondDate = second.ToDictionary(x => x.Date, x => x.Value);

        // Walking backwards returns the most recent date both series share, assuming the first
        // series is sorted by date.
        for (var i = first.Count - 1; i >= 0; i--)
        {
            if (bySecondDate.TryGetValue(first[i].Date, out var value))
            {
                return (first[i].Date, first[i].Value, value);
            }
        }

        var firstPoint = first.LastOrDefault();
        var secondPoint = second.LastOrDefault();

        // With no common date the two values may come from different days, so the date is null to
        // signal an unpaired result; both are null when the series are empty.
        return (null, firstPoint?.Value, secondPoint?.Value);
    }

    /// <summary>
    /// Robust average:
    /// - ignores NaN and Infinity;
    /// - returns null if nothing is left.
    /// </summary>
    private static double? AverageOrNull(IEnumerable<double> values)
    {
        // Non-finite values are dropped so that one NaN or Infinity cannot poison the average; an
        // empty or all-invalid input gives null rather than an exception.
        var usableValues = values.Where(double.IsFinite).ToArray();

        return usableValues.Length == 0
            ? null
            : usableValues.Average();
    }

    /// <summary>
    /// Looks up the id of a health data type from its technical identifier.
    /// </summary>
    private static async Task<long?> GetHealthTypeIdAsync(
        SqliteConnection connection,
        string identifier,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();

        command.CommandText = """
            SELECT id FROM health_types WHERE identifier=$identifier LIMIT 1;
            """;

        command.Parameters.AddWithValue("$identifier", identifier);

        var value = await command.ExecuteScalarAsync(cancellationToken);

        // A missing row gives null and a NULL column gives DBNull; both become null.
        return value is null or DBNull
            ? null
            : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Finds the latest successfully completed import.
    /// </summary>
    private static async Task<long?> GetLatestCompletedImportIdAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();

        // The highest id is taken as the latest import, so ids are assumed to grow with import
        // order.
        command.CommandText = """
            SELECT id FROM imports WHERE status='Completed' ORDER BY id DESC LIMIT 1;
            """;

        var value = await command.ExecuteScalarAsync(cancellationToken);

        return value is null or DBNull
            ? null
            : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Initializes the database through HealthDataStore on first access.
    /// </summary>
    private async Task EnsureDatabaseAsync(CancellationToken cancellationToken)
    {
        // Fast path without the lock once initialization has succeeded; the flag is only set after
        // InitializeAsync completes, so a failed attempt is retried on the next call.
        if (_databaseInitialized)
        {
            return;
        }

        // Prevents two simultaneous initializations on the first run.
        await _initializeGate.WaitAsync(cancellationToken);

        try
        {
            // Checked again after taking the lock.
            if (_databaseInitialized)
            {
                return;
            }

            await new HealthDataStore().InitializeAsync(cancellationToken);
            _databaseInitialized = true;
        }
        finally
        {
            _initializeGate.Release();
        }
    }

    /// <summary>
    /// Opens a SQLite connection.
    ///
    /// A few PRAGMAs for fast reading are set after opening.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync(
        CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(ConnectionString);

        try
        {
            await connection.OpenAsync(cancellationToken);

            await using var command = connection.CreateCommand();

            // cache_size is negative, so it is read as KiB (65536 KiB, i.e. 64 MiB); mmap_size is in
            // bytes (268435456 = 256 MiB).
            command.CommandText = """
                PRAGMA temp_store=MEMORY;
                PRAGMA cache_size=-65536;
                PRAGMA mmap_size=268435456;
                """;

            await command.ExecuteNonQueryAsync(cancellationToken);

            return connection;
        }
        catch
        {
            // The caller never receives a connection that failed to open or configure, so it is
            // released here.
            await connection.DisposeAsync();
            throw;
        }
    }

    private static DateOnly? ParseDateOnly(string? value)
    {
        var date = ParseDate(value);
        // The parsed instant is converted to the machine's local time before taking the date, so a
        // UTC timestamp near midnight can land on the neighbouring day.
        return date is null
            ? null
            : DateOnly.FromDateTime(date.Value.LocalDateTime);
    }

    private static DateTimeOffset? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // RoundtripKind keeps the offset or UTC marker of the source string; unparsable text
        // yields null instead of throwing.
        return DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var date)
                ? date
                : null;
    }

    /// <summary>
    /// Converts source durations to minutes.
    /// Unrecognized units are kept as they are.
    /// </summary>
    private static double ConvertDurationToMinutes(
        double value,
        string? unit)
    {
        // Minutes and unknown units pass through unchanged; 90 s gives 1.5 and 2 h gives 120.
        return unit?.Trim().ToLowerInvariant() switch
        {
            "s" or "sec" => value / 60d,
            "h" or "hr" or "hour" => value * 60d,
            _ => value
        };
    }

    /// <summary>
    /// Converts source distances to kilometres.
    /// </summary>
    private static double ConvertDistanceToKm(
        double value,
        string? unit)
    {
        // Kilometres and unknown units pass through unchanged; 5000 m gives 5 and 1 mi gives
        // 1.609344.
        return unit?.Trim().ToLowerInvariant() switch
        {
            "m" => value / 1000d,
            "mi" or "mile" or "miles" => value * 1.609344d,
            "yd" => value * 0.0009144d,
            _ => value
        };
    }

    /// <summary>
    /// Converts source energies to kcal.
    /// Values in kJ or J are converted, the others are kept.
    /// </summary>
    private static double ConvertEnergyToKcal(
        double value,
        string? unit)
    {
        // 1 kcal = 4.184 kJ = 4184 J, so 418.4 kJ gives 100 kcal; units are matched
        // case-insensitively.
        return unit?.Trim().ToLowerInvariant() switch
        {
            "kj" => value / 4.184d,
            "j" => value / 4184d,
            _ => value
        };
    }

    /// <summary>
    /// Normalizes the sleep stage from the suffix of the source value
    /// (AsleepCore, AsleepDeep, AsleepREM, Awake, InBed, Asleep, AsleepUnspecified).
    /// </summary>
    private static SleepStage ParseSleepStage(string value)
    {
        // Order matters: the specific suffixes are tested before the general ones, so "AsleepCore"
        // never falls into the generic "Asleep" case. Unknown values give SleepStage.Unknown
        // instead of throwing.
        if (value.EndsWith("AsleepCore", StringComparison.OrdinalIgnoreCase)) return SleepStage.Core;
        if (value.EndsWith("AsleepDeep", StringComparison.OrdinalIgnoreCase)) return SleepStage.Deep;
        if (value.EndsWith("AsleepREM", StringComparison.OrdinalIgnoreCase)) return SleepStage.Rem;
        if (value.EndsWith("Awake", StringComparison.OrdinalIgnoreCase)) return SleepStage.Awake;
        if (value.EndsWith("InBed", StringComparison.OrdinalIgnoreCase)) return SleepStage.InBed;
        // Plain "Asleep" matches the first test; "AsleepUnspecified" ends in neither of the
        // suffixes above, so the second test catches it.
        if (value.EndsWith("Asleep", StringComparison.OrdinalIgnoreCase) ||
            value.EndsWith("AsleepUnspecified", StringComparison.OrdinalIgnoreCase))
        {
            return SleepStage.Asleep;
        }

        return SleepStage.Unknown;
    }

    private sealed record TimedMetric(DateTimeOffset Time, double Value);

    private sealed record DailyMetric(DateOnly Date, double Value) : IDateValue;

    private sealed record ActivityDay(
        DateOnly Date,
        double ActiveEnergyKcal,
        double ExerciseMinutes,
        double StandHours) : IDateValue;

    private sealed record SleepInterval(DateOnly Date, long SourceId, SleepStage Stage, double Minutes);

    private sealed record SleepSourceNight(
        long SourceId,
        double AsleepMinutes,
        double AwakeMinutes,
        double CoreMinutes,
        double DeepMinutes,
        double RemMinutes,
        double UnspecifiedMinutes);
}
