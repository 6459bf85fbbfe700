using HealthDesk.Application.Analytics;
using HealthDesk.Domain.Analytics;
using Microsoft.Data.Sqlite;

namespace HealthDesk.Infrastructure.Analytics;

public sealed partial class HealthAnalyticsService : IHealthAnalyticsService
{
    /// <summary>
    /// Sleep of the latest completed import, night by night; each night counts the one source with
    /// the most sleep, so a phone and a watch are not added up.
    /// </summary>
    public async Task<SleepAnalysis> GetSleepAsync(AnalysisPeriod? period = null, CancellationToken cancellationToken = default)
    {
        await EnsureDatabaseAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        // Only the latest completed import is read; without one the result is Empty before any
        // sleep data is loaded.
        var importId = await GetLatestCompletedImportIdAsync(connection, cancellationToken);
        if (importId is null)
            return SleepAnalysis.Empty;
        var nights = await ReadSleepNightsAsync(connection, importId.Value, cancellationToken);
        // The available range comes from all nights, while the averages below use only the nights
        // inside the selected period.
        var context = BuildContext(nights.Select(x => x.Date), period);
        if (context.SelectedPeriod is null)
            return SleepAnalysis.Empty;
        var selected = context.SelectedPeriod;
        var periodNights = nights.Where(x => IsInPeriod(x.Date, selected)).ToArray();
        // Nights come back ordered by date, so the last one in the period is the most recent.
        var latest = periodNights.LastOrDefault();
        // Each stage average divides by all period nights, including nights where that stage has
        // zero minutes.
        var stages = new MetricPoint[]
        {
            new("core", "Kernschlaf", AverageOrZero(periodNights.Select(x => x.CoreHours))),
            new("deep", "Tiefschlaf", AverageOrZero(periodNights.Select(x => x.DeepHours))),
            new("rem", "REM-Schlaf", AverageOrZero(periodNights.Select(x => x.RemHours))),
            new("awake", "Wach", AverageOrZero(periodNights.Select(x => x.AwakeHours)))
        };
        // Yearly figures use every night whatever period is selected. Each group holds at least
        // one night, so Average never sees an empty group.
        var years = nights
            .GroupBy(x => x.Date.Year)
            .OrderBy(g => g.Key)
            .Select(g => new SleepYearSummary(g.Key, g.Count(), g.Average(x => x.AsleepHours), g.Average(x => x.DeepHours), g.Average(x => x.RemHours)))
            .ToArray();
        // With no night in the period the latest date is null, and its hours and every average
        // fall back to 0.
        return new SleepAnalysis(
            context,
            latest?.Date,
            latest?.AsleepHours ?? 0,
            AverageOrZero(periodNights.Select(x => x.AsleepHours)),
            AverageOrZero(periodNights.Select(x => x.DeepHours)),
            AverageOrZero(periodNights.Select(x => x.RemHours)),
            BuildTrend(nights, x => x.Date, x => x.AsleepHours, selected, context.Granularity, TrendAggregation.Average),
            stages,
            years,
            periodNights);
    }

    /// <summary>
    /// Sleep, HRV, resting heart rate, respiratory rate and training side by side: 7- and 30-day
    /// figures up to the period's last day, trends, daily series and how the series move together.
    /// </summary>
    public async Task<RecoveryAnalysis> GetRecoveryAsync(AnalysisPeriod? period = null, CancellationToken cancellationToken = default)
    {
        await EnsureDatabaseAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        var importId = await GetLatestCompletedImportIdAsync(connection, cancellationToken);
        if (importId is null)
            return RecoveryAnalysis.Empty;
        // Sleep comes from the same cached nights as GetSleepAsync, reduced to asleep hours per
        // date.
        var sleep = (await ReadSleepNightsAsync(connection, importId.Value, cancellationToken))
            .Select(x => new DailyMetric(x.Date, x.AsleepHours)).ToArray();
        var hrv = await ReadDailyAverageAsync(connection, importId.Value, "HKQuantityTypeIdentifierHeartRateVariabilitySDNN", MetricConversion.HrvMilliseconds, cancellationToken);
        var resting = await ReadDailyAverageAsync(connection, importId.Value, "HKQuantityTypeIdentifierRestingHeartRate", MetricConversion.None, cancellationToken);
        var respiratory = await ReadDailyAverageAsync(connection, importId.Value, "HKQuantityTypeIdentifierRespiratoryRate", MetricConversion.None, cancellationToken);
        // Workouts are summed per date and turned into hours: 45 and 30 minutes on one day give
        // 1.25.
        var training = (await ReadWorkoutsAsync(connection, importId.Value, cancellationToken))
            .GroupBy(ToDateOnly)
            .OrderBy(g => g.Key)
            .Select(g => new DailyMetric(g.Key, g.Sum(x => x.DurationMinutes) / 60d))
            .ToArray();
        // All five series together set the available range, so one series with data is enough to
        // select a period.
        var context = BuildContext(
            sleep.Concat(hrv).Concat(resting).Concat(respiratory).Concat(training).Select(x => x.Date),
            period);
        if (context.SelectedPeriod is null)
            return RecoveryAnalysis.Empty;
        var selected = context.SelectedPeriod;
        // Both windows are counted back from the period's last day only. For a last day of 31
        // January, last7 starts on 25 January and last30 on 2 January, so last30 can reach before
        // the period's start.
        var last7 = new AnalysisPeriod(selected.To.AddDays(-6), selected.To);
        var last30 = new AnalysisPeriod(selected.To.AddDays(-29), selected.To);
        double? Average(IEnumerable<DailyMetric> series, AnalysisPeriod window) => AverageOrNull(Filter(series, window).Select(x => x.Value));

        // Relate refers to these entries by position, so reordering them changes which pairs the
        // relationships compare.
        var series = new (string Key, string Name, string Unit, IReadOnlyList<DailyMetric> Days)[]
        {
            ("sleep", "Schlaf", "h", sleep),
            ("hrv", "HRV", "ms", hrv),
            ("restingHeartRate", "Ruhepuls", "bpm", resting),
            ("respiratoryRate", "Atemfrequenz", "/min", respiratory),
            ("training", "Training", "h", training)
        };
        var metricSeries = series
            .Select(x => new RecoveryMetricSeries(x.Key, x.Name, x.Unit, Filter(x.Days, selected)
                .Select(day => new MetricPoint(BucketKey(day.Date, AnalysisGranularity.Day), BucketLabel(day.Date, AnalysisGranularity.Day), day.Value))
                .ToArray()))
            .ToArray();
        RecoveryRelationship Relate(int first, int second)
        {
            // ToDictionary throws on a repeated date, so each series must hold at most one value
            // per day. Only dates present in both series form a pair.
            var byDate = Filter(series[second].Days, selected).ToDictionary(x => x.Date, x => x.Value);
            var pairs = Filter(series[first].Days, selected)
                .Where(x => byDate.ContainsKey(x.Date))
                .Select(x => (X: x.Value, Y: byDate[x.Date]))
                .ToArray();
            return new RecoveryRelationship(series[first].Name, series[second].Name, pairs.Length, PearsonOrNull(pairs));
        }

        // Training windows are sums, so a window without workouts gives 0 where the averaged
        // metrics give null.
        return new RecoveryAnalysis(
            context,
            Average(sleep, last7),
            Average(sleep, last30),
            Average(hrv, last7),
            Average(hrv, last30),
            Average(resting, last7),
            Average(resting, last30),
            Average(respiratory, last7),
            Average(respiratory, last30),
            Filter(training, last7).Sum(x => x.Value),
            Filter(training, last30).Sum(x => x.Value),
            BuildTrend(sleep, x => x.Date, x => x.Value, selected, context.Granularity, TrendAggregation.Average),
            BuildTrend(hrv, x => x.Date, x => x.Value, selected, context.Granularity, TrendAggregation.Average),
            BuildTrend(resting, x => x.Date, x => x.Value, selected, context.Granularity, TrendAggregation.Average),
            BuildTrend(training, x => x.Date, x => x.Value, selected, context.Granularity, TrendAggregation.Sum),
            metricSeries,
            [Relate(0, 1), Relate(0, 2), Relate(4, 1), Relate(4, 2), Relate(1, 2)]);
    }

    /// <summary>
    /// Pearson's r; null below seven pairs or when either side does not vary.
    /// </summary>
    private static double? PearsonOrNull(IReadOnlyList<(double X, double Y)> pairs)
    {
        // Under seven pairs no coefficient is reported. A side holding one repeated value would
        // make the denominator zero, so that case also returns null.
        if (pairs.Count < 7 || pairs.All(p => p.X == pairs[0].X) || pairs.All(p => p.Y == pairs[0].Y))
            return null;
        var meanX = pairs.Average(p => p.X);
        var meanY = pairs.Average(p => p.Y);
        var covariance = pairs.Sum(p => (p.X - meanX) * (p.Y - meanY));
        var varianceX = pairs.Sum(p => (p.X - meanX) * (p.X - meanX));
        var varianceY = pairs.Sum(p => (p.Y - meanY) * (p.Y - meanY));
        // The sums are not divided by the count because that factor cancels. With X = 1..7 and Y =
        // 2X the result is 1.
        return covariance / Math.Sqrt(varianceX * varianceY);
    }

    /// <summary>
    /// An empty sequence gives 0, so an empty period reads as zero hours rather than null.
    /// </summary>
    private static double AverageOrZero(IEnumerable<double> values) => AverageOrNull(values) ?? 0;

    /// <summary>
    /// The import's nights from enabled families, built once per import. An interval counts for
    /// the night of its local start plus twelve hours, so an evening start belongs to the next
    /// morning; each night keeps the source with the most asleep minutes (in bed is not sleep).
    /// </summary>
    private async Task<IReadOnlyList<SleepNightSummary>> ReadSleepNightsAsync(SqliteConnection connection, long importId, CancellationToken cancellationToken)
    {
        // Fast path without the gate. The check is repeated under the gate so callers that queued
        // behind a build reuse its result instead of reading again.
        if (_sleepCacheImportId == importId && _sleepCache is { } cached)
            return cached;
        // WaitAsync sits outside try, so a cancelled wait never releases a gate it did not take.
        await _cacheBuildGate.WaitAsync(cancellationToken);
        try
        {
            if (_sleepCacheImportId == importId && _sleepCache is { } built)
                return built;
            var intervals = new List<SleepInterval>();
            var typeId = await GetHealthTypeIdAsync(connection, "HKCategoryTypeIdentifierSleepAnalysis", cancellationToken);
            await using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    SELECT r.value_text, r.start_date, r.end_date, s.family_id
                    FROM records r
                    JOIN sources s ON s.id=r.source_id
                    JOIN source_families f ON f.id=s.family_id
                    WHERE r.import_id=$importId AND r.type_id=$typeId AND r.value_text IS NOT NULL AND f.is_enabled=1;
                    """;
                command.Parameters.AddWithValue("$importId", importId);
                command.Parameters.AddWithValue("$typeId", typeId ?? -1);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    // Rows whose start or end is missing or does not parse are skipped rather than
                    // counted as zero minutes.
                    if (ParseDate(reader.GetString(1)) is not { } start || ParseDate(reader.IsDBNull(2) ? null : reader.GetString(2)) is not { } end)
                        continue;
                    // A start at 22:30 local on 3 May gives 10:30 on 4 May, so it counts for 4
                    // May. A start at 11:59 stays on its own day, while one at 12:00 moves to the
                    // next.
                    var night = DateOnly.FromDateTime(start.LocalDateTime.AddHours(12));
                    intervals.Add(new SleepInterval(night, reader.GetInt64(3), ParseSleepStage(reader.GetString(0)), (end - start).TotalMinutes));
                }
            }

            double Minutes(IEnumerable<SleepInterval> items, params SleepStage[] stages) => items.Where(x => stages.Contains(x.Stage)).Sum(x => x.Minutes);
            // Asleep time sums Core, Deep, Rem and Asleep; Awake is kept apart and other stages
            // count nowhere. If a phone reports 6.5 h and a watch 7.2 h for one night, only the
            // watch's 7.2 h is kept. On a tie MaxBy keeps the first source in the group. Nights
            // whose best source has no asleep minutes are dropped.
            var nights = intervals
                .GroupBy(x => (x.Date, x.SourceId))
                .Select(g => (g.Key.Date, Night: new SleepSourceNight(
                    g.Key.SourceId,
                    Minutes(g, SleepStage.Core, SleepStage.Deep, SleepStage.Rem, SleepStage.Asleep),
                    Minutes(g, SleepStage.Awake),
                    Minutes(g, SleepStage.Core),
                    Minutes(g, SleepStage.Deep),
                    Minutes(g, SleepStage.Rem),
                    Minutes(g, SleepStage.Asleep))))
                .GroupBy(x => x.Date)
                .Select(g => (Date: g.Key, g.MaxBy(x => x.Night.AsleepMinutes).Night))
                .Where(x => x.Night.AsleepMinutes > 0)
                .OrderBy(x => x.Date)
                .Select(x => new SleepNightSummary(
                    x.Date,
                    x.Night.AsleepMinutes / 60d,
                    x.Night.AwakeMinutes / 60d,
                    x.Night.CoreMinutes / 60d,
                    x.Night.DeepMinutes / 60d,
                    x.Night.RemMinutes / 60d,
                    x.Night.UnspecifiedMinutes / 60d))
                .ToArray();
            // Both cache fields are written only here, while the gate is held.
            _sleepCache = nights;
            _sleepCacheImportId = importId;
            return nights;
        }
        finally
        {
            // Released in finally so a failed or cancelled build does not block later callers.
            _cacheBuildGate.Release();
        }
    }
}
