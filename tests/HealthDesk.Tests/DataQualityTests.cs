/*
 * Tests the data quality analysis over the standard sample, changing source preferences and their
 * effect on the step figures, and the ECG path from import to PDF export. Each test starts on a
 * fresh database and imports before reading, as the analyses need a completed import.
 */
using HealthDesk.Application.Import;
using HealthDesk.Domain.Analytics;
using HealthDesk.Infrastructure.Analytics;
using HealthDesk.Infrastructure.Imports;
using HealthDesk.Infrastructure.Reporting;

namespace HealthDesk.Tests;

public sealed class DataQualityTests
{
    [Fact]
    public async Task GetDataQualityAsync_ListsFamiliesAndMultiSourceTypes()
    {
        TestExport.UseFreshDatabase();
        await SampleData.Standard().ImportAsync();

        var quality = await new HealthAnalyticsService().GetDataQualityAsync();

        // The four sources are the watch, the phone, the blood pressure monitor and the scale. Of
        // the twelve types, only steps and distance come from more than one source.
        Assert.Equal((4, 4, 12, 2), (quality.SourceCount, quality.EnabledSourceCount, quality.HealthTypeCount, quality.MultiSourceTypeCount));
        var watch = quality.Sources[0];
        // The watch's two versions are listed together, and it has priority 1 because it appears
        // first in the export.
        Assert.Equal(("Apple Watch", 2, "10.1, 10.2", 1), (watch.Name, watch.VersionCount, watch.VersionsSummary, watch.Priority));
        // The watch has 13 records in 7 types: 3 steps, 1 distance, 3 resting heart rate, 1 HRV, 1
        // VO2max, 1 oxygen and 3 heart rate.
        Assert.Equal((13L, 7, new DateOnly(2024, 3, 1), new DateOnly(2024, 3, 3)), (watch.RecordCount, watch.HealthTypeCount, watch.FirstDate, watch.LastDate));
        var steps = quality.MultiSourceTypes[0];
        Assert.Equal(("Schritte", "Aktivität", "count", 7L, 2), (steps.DisplayName, steps.Category, steps.Unit, steps.RecordCount, steps.SourceCount));
        // The summary lists the sources by record count, so the phone's 4 step records come before
        // the watch's 3.
        Assert.Equal("iPhone × 4, Apple Watch × 3", steps.SourcesSummary);
    }

    [Fact]
    public async Task UpdateSourcePreferencesAsync_DisablingTheWatchCountsThePhone()
    {
        TestExport.UseFreshDatabase();
        await SampleData.Standard().ImportAsync();
        var service = new HealthAnalyticsService();
        var watch = (await service.GetDataQualityAsync()).Sources.Single(x => x.Name == "Apple Watch");
        Assert.Equal(3000, (await service.GetActivityAsync()).LatestSteps);

        // The watch's family is disabled and moved to priority 9 in a single update.
        await service.UpdateSourcePreferencesAsync([new SourcePreferenceUpdate(watch.FamilyId, 9, false)]);

        // With the watch off, day 1 becomes the phone's 1400 and day 3 the phone's 3100, while day
        // 2 was phone-only all along.
        Assert.Equal([1400d, 2000, 3100], (await service.GetActivityAsync()).StepsTrend.Select(x => x.Value));
        // The "is var" pattern always matches, so the default branch is never taken and the tuple
        // comes from the item.
        Assert.Equal((9, false), (await service.GetDataQualityAsync()).Sources.Single(x => x.Name == "Apple Watch") is var item ? (item.Priority, item.IsEnabled) : default);
    }

    [Fact]
    public async Task Ecg_ListsDetailsAndExportsThePdf()
    {
        TestExport.UseFreshDatabase();
        // A second ECG file is added to the standard export, so two recordings exist. The sample
        // values 5 and 6 are divided by 1000 on import.
        var path = SampleData.Standard().Ecg("ecg_2024-03-05.csv", "2024-03-05T08:30:00", 5, 6).WriteZip();
        await new HealthImportService().ImportAsync(path, new Progress<HealthImportProgress>());
        await new HealthImportService().ImportEcgAsync();
        var service = new HealthAnalyticsService();

        var ecg = await service.GetEcgAsync();
        var details = await service.GetEcgDetailsAsync(ecg.Recordings[0].Id);
        var pdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
        await new HealthReportService(service).ExportEcgPdfAsync(details, pdf);

        Assert.Equal(2, ecg.RecordingCount);
        Assert.Equal((TestExport.At("2024-03-01T08:30:00"), TestExport.At("2024-03-05T08:30:00")), (ecg.FirstRecording, ecg.LastRecording));
        Assert.Equal("ecg_2024-03-05.csv", details.Recording.SourceFile);
        Assert.Equal([0.005, 0.006], details.Samples.Select(x => x.ValueMv));
        // The PDF is read as text only to check its header.
        Assert.StartsWith("%PDF-1.4", await File.ReadAllTextAsync(pdf));
        // Unlike GetWorkoutDetailsAsync, an unknown ECG id throws, and the message names the id.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetEcgDetailsAsync(12345));
        Assert.Contains("12345", error.Message);
    }
}
