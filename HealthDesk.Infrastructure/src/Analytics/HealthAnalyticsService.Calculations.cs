using System.Globalization;
using HealthDesk.Application.Analytics;
using HealthDesk.Domain.Analytics;
using HealthDesk.Infrastructure.Imports;

namespace HealthDesk.Infrastructure.Analytics;

public sealed partial class HealthAnalyticsService : IHealthAnalyticsService
{
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// The available range of the dates and the period to show: the requested one, or the twelve
    /// months that end on the last date. Day buckets up to 62 days, months up to three years,
    /// years beyond.
    /// </summary>
    private static AnalysisContext BuildContext(IEnumerable<DateOnly> dates, AnalysisPeriod? period)
    {
        DateOnly? first = null;
        DateOnly? last = null;
        foreach (var date in dates)
        {
            if (first is null || date < first) first = date;
            if (last is null || date > last) last = date;
        }

        if (first is null || last is null)
            return AnalysisContext.Empty;
        var yearStart = last.Value.AddMonths(-12).AddDays(1);
        var selected = period?.Normalize() ?? new AnalysisPeriod(yearStart > first.Value ? yearStart : first.Value, last.Value);
        var granularity = selected.InclusiveDays <= 62
            ? AnalysisGranularity.Day
            : selected.InclusiveDays <= 3 * 365 + 1 ? AnalysisGranularity.Month : AnalysisGranularity.Year;
        return new AnalysisContext(first, last, selected, granularity);
    }

    private static IEnumerable<T> Filter<T>(IEnumerable<T> items, AnalysisPeriod period) where T : IDateValue =>
        items.Where(x => IsInPeriod(x.Date, period));

    /// <summary>Both ends count.</summary>
    private static bool IsInPeriod(DateOnly date, AnalysisPeriod period) => date >= period.From && date <= period.To;

    private static DateOnly ToDateOnly(WorkoutSummaryItem workout) => DateOnly.FromDateTime(workout.StartDate.LocalDateTime);

    /// <summary>
    /// One point per bucket of the period, in order. An empty bucket is NaN when averaging, so a
    /// chart leaves a gap, and 0 when summing.
    /// </summary>
    private static IReadOnlyList<MetricPoint> BuildTrend<T>(
        IEnumerable<T> items,
        Func<T, DateOnly> dateSelector,
        Func<T, double> valueSelector,
        AnalysisPeriod period,
        AnalysisGranularity granularity,
        TrendAggregation aggregation)
    {
        var buckets = items
            .Select(x => (Date: dateSelector(x), Value: valueSelector(x)))
            .Where(x => IsInPeriod(x.Date, period) && double.IsFinite(x.Value))
            .GroupBy(x => BucketStart(x.Date, granularity))
            .ToDictionary(g => g.Key, g => aggregation == TrendAggregation.Sum ? g.Sum(x => x.Value) : g.Average(x => x.Value));
        return EnumerateBuckets(period, granularity)
            .Select(bucket => new MetricPoint(
                BucketKey(bucket, granularity),
                BucketLabel(bucket, granularity),
                buckets.TryGetValue(bucket, out var value) ? value : aggregation == TrendAggregation.Sum ? 0 : double.NaN))
            .ToArray();
    }

    private static DateOnly BucketStart(DateOnly date, AnalysisGranularity granularity) => granularity switch
    {
        AnalysisGranularity.Day => date,
        AnalysisGranularity.Month => new DateOnly(date.Year, date.Month, 1),
        _ => new DateOnly(date.Year, 1, 1)
    };

    private static IEnumerable<DateOnly> EnumerateBuckets(AnalysisPeriod period, AnalysisGranularity granularity)
    {
        for (var bucket = BucketStart(period.From, granularity); bucket <= period.To;)
        {
            yield return bucket;
            bucket = granularity switch
            {
                AnalysisGranularity.Day => bucket.AddDays(1),
                AnalysisGranularity.Month => bucket.AddMonths(1),
                _ => bucket.AddYears(1)
            };
        }
    }

    private static string BucketKey(DateOnly bucket, AnalysisGranularity granularity) => granularity switch
    {
        AnalysisGranularity.Day => bucket.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        AnalysisGranularity.Month => bucket.ToString("yyyy-MM", CultureInfo.InvariantCulture),
        _ => bucket.ToString("yyyy", CultureInfo.InvariantCulture)
    };

    private static string BucketLabel(DateOnly bucket, AnalysisGranularity granularity) => granularity switch
    {
        AnalysisGranularity.Day => bucket.ToString("dd.MM.yyyy", German),
        AnalysisGranularity.Month => bucket.ToString("MMM yyyy", German),
        _ => bucket.ToString("yyyy", German)
    };

    /// <summary>
    /// BMI for each weight day: kg / m² with the latest height on or before that day, else the
    /// earliest height; none without heights.
    /// </summary>
    private static IReadOnlyList<DailyMetric> BuildCalculatedBmi(IReadOnlyList<DailyMetric> weight, IReadOnlyList<DailyMetric> heights)
    {
        if (heights.Count == 0)
            return [];
        return weight
            .Select(day =>
            {
                var height = heights.LastOrDefault(x => x.Date <= day.Date) ?? heights[0];
                return new DailyMetric(day.Date, day.Value / (height.Value * height.Value));
            })
            .Where(x => double.IsFinite(x.Value))
            .ToArray();
    }

    /// <summary>One value per date in date order; a stored value wins over a calculated one.</summary>
    private static IReadOnlyList<DailyMetric> MergeDailyMetrics(IReadOnlyList<DailyMetric> calculated, IReadOnlyList<DailyMetric> stored)
    {
        var byDate = calculated.ToDictionary(x => x.Date);
        foreach (var value in stored)
            byDate[value.Date] = value;
        return byDate.Values.OrderBy(x => x.Date).ToArray();
    }

    /// <summary>
    /// One split per full kilometre of the route and a shorter last one. Time figures need point
    /// times at both edges; heart rates are the samples inside the split's time span.
    /// </summary>
    private static IReadOnlyList<WorkoutSplit> BuildWorkoutSplits(
        IReadOnlyList<WorkoutRoutePoint> points,
        double routeDistanceKm,
        double durationMinutes,
        IReadOnlyList<TimedMetric> heartRates)
    {
        var splits = new List<WorkoutSplit>();
        var startIndex = 0;
        for (var i = 1; i < points.Count; i++)
        {
            // A split closes at the first point that reaches the next full kilometre, or at the end.
            if (points[i].DistanceFromStartKm < splits.Count + 1 && i < points.Count - 1)
                continue;
            var start = points[startIndex];
            var end = points[i];
            var (ascent, descent) = HealthExportReader.Climb(points, startIndex, i);
            var distance = end.DistanceFromStartKm - start.DistanceFromStartKm;
            double? minutes = start.RecordedAt is { } startTime && end.RecordedAt is { } endTime && endTime > startTime
                ? (endTime - startTime).TotalMinutes
                : null;
            var samples = start.RecordedAt is null || end.RecordedAt is null
                ? []
                : heartRates.Where(x => x.Time >= start.RecordedAt && x.Time <= end.RecordedAt).Select(x => x.Value).ToArray();
            splits.Add(new WorkoutSplit(
                splits.Count + 1,
                start.DistanceFromStartKm,
                end.DistanceFromStartKm,
                distance,
                minutes,
                minutes is { } paceMinutes && distance > 0 ? paceMinutes / distance : null,
                minutes is { } speedMinutes && distance > 0 ? distance / (speedMinutes / 60d) : null,
                ascent,
                descent,
                samples.Length == 0 ? null : samples.Average(),
                samples.Length == 0 ? null : samples.Max(),
                start.RecordedAt,
                end.RecordedAt));
            startIndex = i;
        }

        return splits;
    }
}
