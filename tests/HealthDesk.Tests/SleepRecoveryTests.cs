/*
 * Checks sleep and recovery analytics against a synthetic fortnight of Apple Health data whose
 * totals are known in advance. ImportFortnightAsync resets the database and imports fourteen
 * nights of stages, HRV and resting pulse, plus two runs. Each test then reads the imported data
 * through HealthAnalyticsService. The recovery test also builds a report over the same span and
 * checks the lines of its CSV export.
 */
using System.Globalization;
using HealthDesk.Domain.Analytics;
using HealthDesk.Domain.Reports;
using HealthDesk.Infrastructure.Analytics;
using HealthDesk.Infrastructure.Reporting;

namespace HealthDesk.Tests;

public sealed class SleepRecoveryTests
{
    /// <summary>
    /// Nights 1–14 March 2024. The watch sleeps 3 h core, 1 h + i·6 min deep and 1 h REM from
    /// 23:00 the evening before, so 5 + 0.1·i h asleep; the phone's 4 h of unspecified sleep and
    /// its time in bed lose to it. HRV is 20 + 10 × sleep, resting heart rate stays 60, and two
    /// one-hour runs end the fortnight.
    /// </summary>
    private static async Task ImportFortnightAsync()
    {
        TestExport.UseFreshDatabase();
        var export = new TestExport();
        for (var i = 0; i < 14; i++)
        {
            var night = new DateTime(2024, 3, 1).AddDays(i);
            // T turns an offset in minutes from midnight of the night's date into an unzoned
            // timestamp, which TestExport.At reads as UTC; T(-60) on 1 March gives
            // 2024-02-29T23:00:00.
            string T(int minutes) => night.AddMinutes(minutes).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            // Deep sleep ends 6 minutes later each night: i = 0 gives 180 (03:00), i = 13 gives
            // 258 (04:18), and REM and the awake span shift with it.
            var deepEnd = 180 + 6 * i;
            export.Sleep("InBed", "iPhone", T(-90), T(390))
                .Sleep("AsleepUnspecified", "iPhone", T(-60), T(180))
                .Sleep("AsleepCore", "Apple Watch", T(-60), T(120))
                .Sleep("AsleepDeep", "Apple Watch", T(120), T(deepEnd))
                .Sleep("AsleepREM", "Apple Watch", T(deepEnd), T(deepEnd + 60))
                .Sleep("Awake", "Apple Watch", T(deepEnd + 60), T(deepEnd + 75))
                .Record("HKQuantityTypeIdentifierHeartRateVariabilitySDNN", "Apple Watch", (20 + 10 * (5 + 0.1 * i)).ToString(CultureInfo.InvariantCulture), "ms", T(480))
                .Record("HKQuantityTypeIdentifierRestingHeartRate", "Apple Watch", "60", "count/min", T(480));
        }

        // Both runs fall on 13 and 14 March, inside both the 7-day and 30-day windows, so each
        // window totals 2 hours.
        await export.Workout(SampleData.Run, "2024-03-13T17:00:00", 60, 10, 600).Workout(SampleData.Run, "2024-03-14T17:00:00", 60, 10, 600).ImportAsync();
    }

    [Fact]
    public async Task GetSleepAsync_TakesOneSourcePerNightFromTheEveningBefore()
    {
        // Each test imports into its own empty database, so the counts below see only this
        // fortnight.
        await ImportFortnightAsync();

        var sleep = await new HealthAnalyticsService().GetSleepAsync();

        Assert.Equal(14, sleep.Nights.Count);
        Assert.Equal(new DateOnly(2024, 3, 1), sleep.Nights[0].Date);
        Assert.Equal(new DateOnly(2024, 3, 14), sleep.LatestNight);
        // The last night has i = 13, so 5 + 0.1 × 13 = 6.3 hours.
        Assert.Equal(6.3, sleep.LatestNightHours, 6);
        // The mean of i over 0..13 is 6.5, so sleep averages 5 + 0.65 = 5.65 and deep sleep 1 +
        // 0.65 = 1.65, while REM stays at 1.
        Assert.Equal((5.65, 1.65, 1.0), (Math.Round(sleep.AverageSleepHours, 6), Math.Round(sleep.AverageDeepHours, 6), Math.Round(sleep.AverageRemHours, 6)));
        Assert.Equal(["Kernschlaf", "Tiefschlaf", "REM-Schlaf", "Wach"], sleep.StageDistribution.Select(x => x.Label));
        // Core is a fixed 3 hours and the 15-minute awake span gives 0.25, alongside the deep and
        // REM averages.
        Assert.Equal([3, 1.65, 1, 0.25], sleep.StageDistribution.Select(x => Math.Round(x.Value, 6)));
        Assert.Equal((2024, 14), (sleep.Years[0].Year, sleep.Years[0].Nights));
        Assert.Equal(14, sleep.SleepTrend.Count);
    }

    [Fact]
    public async Task GetRecoveryAsync_AveragesTheLastDaysAndCorrelatesTheSeries()
    {
        await ImportFortnightAsync();
        var service = new HealthAnalyticsService();

        var recovery = await service.GetRecoveryAsync();

        // The last seven nights are i = 7..13 with mean 10, so sleep averages 5 + 1.0 = 6.0 and
        // HRV 70 + 10 = 80.
        Assert.Equal((6.0, 5.65, 80.0, 60.0), (Math.Round(recovery.SleepAverage7Days!.Value, 6), Math.Round(recovery.SleepAverage30Days!.Value, 6), Math.Round(recovery.HrvAverage7Days!.Value, 6), recovery.RestingHeartRateAverage7Days!.Value));
        Assert.Equal((2d, 2d), (recovery.TrainingHours7Days, recovery.TrainingHours30Days));
        Assert.Equal(14, recovery.MetricSeries.Single(x => x.Key == "hrv").DailyPoints.Count);
        var sleepHrv = recovery.Relationships.Single(x => x is { FirstMetric: "Schlaf", SecondMetric: "HRV" });
        // HRV is exactly 20 + 10 × sleep on every one of the 14 days, a perfect linear relation,
        // so the correlation rounds to 1.
        Assert.Equal((14, 1.0), (sleepHrv.PairedDays, Math.Round(sleepHrv.Correlation!.Value, 9)));
        // A constant resting heart rate and two training days give no correlation.
        Assert.Equal("zu wenige gemeinsame Werte", recovery.Relationships.Single(x => x is { FirstMetric: "Schlaf", SecondMetric: "Ruhepuls" }).Interpretation);
        Assert.Null(recovery.Relationships.Single(x => x is { FirstMetric: "Training", SecondMetric: "HRV" }).Correlation);

        var reports = new HealthReportService(service);
        // The period covers the same 1–14 March and combines the Sleep and Recovery flags into one
        // request.
        var report = await reports.BuildReportAsync(new HealthReportRequest(new AnalysisPeriod(new(2024, 3, 1), new(2024, 3, 14)), HealthReportSection.Sleep | HealthReportSection.Recovery, false));
        // A GUID file name keeps each run from overwriting an earlier export.
        var csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        await reports.ExportCsvAsync(report, csv);
        // The expected lines use semicolon separators and decimal commas.
        Assert.Contains("Schlaf;Ø Schlaf;Zusammenfassung;5,65;h", await File.ReadAllTextAsync(csv));
        Assert.Contains("Korrelation Schlaf / HRV;14 gemeinsame Tage;1,000;starker positiver Zusammenhang", await File.ReadAllTextAsync(csv));
    }
}
