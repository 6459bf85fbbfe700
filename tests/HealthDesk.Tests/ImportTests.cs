/*
 * Tests HealthImportService end to end on generated exports. The tests cover the counts an import
 * returns, route matching, the rule that analytics read only the latest completed import, rejected
 * inputs, a cancelled import rolled back and marked Failed, a bare export.xml with its folders
 * beside it, ECG import without duplicates, and repairing workout totals and routes from a fuller
 * export. QueryAsync reads the database directly and is shared with DatabaseTests.
 */
using HealthDesk.Application.Import;
using HealthDesk.Infrastructure.Analytics;
using HealthDesk.Infrastructure.Data;
using HealthDesk.Infrastructure.Imports;
using Microsoft.Data.Sqlite;

namespace HealthDesk.Tests;

public sealed class ImportTests
{
    [Fact]
    public async Task ImportAsync_StoresRecordsWorkoutsSummariesAndRoutes()
    {
        TestExport.UseFreshDatabase();
        var reports = new List<HealthImportProgress>();

        // SynchronousProgress collects every report before ImportAsync returns, so reports[^1] is
        // the final report.
        var result = await new HealthImportService().ImportAsync(SampleData.Standard().WriteZip(), new SynchronousProgress(reports.Add));

        Assert.Equal(26, result.RecordCount);
        Assert.Equal(3, result.WorkoutCount);
        Assert.Equal(2, result.ActivitySummaryCount);
        Assert.Equal(12, result.TypeCount);
        Assert.Equal(TestExport.At("2024-03-01T06:00:00"), result.FirstDate);
        Assert.Equal(TestExport.At("2024-03-03T10:00:00"), result.LastDate);
        Assert.Empty(result.Warnings);
        // The one route referenced by a workout is found, matched and read, giving 7 points and no
        // warnings.
        Assert.Equal((1, 1, 1, 1, 7, 0), (result.RouteReferenceCount, result.RouteFileCount, result.RouteCount, result.RouteMatchedCount, result.RoutePointCount, result.RouteWarningCount));
        Assert.Equal(100, reports[^1].Percent);
        Assert.Equal(26, reports[^1].RecordCount);

        // The route is linked to the first run, with its length, climb and times.
        var training = await new HealthAnalyticsService().GetTrainingAsync();
        var run = Assert.Single(training.RecentWorkouts, x => x.HasRoute);
        var route = (await new HealthAnalyticsService().GetWorkoutDetailsAsync(run.Id))!.Route!;
        // Six spans of 250 m make about 1.5 km, measured as 1.5011 km.
        Assert.Equal(1.5011, route.DistanceKm, 3);
        // The climbs are 2 + 4 + 2 = 8 m and the descents 1 + 1 = 2 m.
        Assert.Equal((8d, 2d), (route.AscentMeters, route.DescentMeters));
        Assert.Equal(TestExport.At("2024-03-01T07:06:00"), route.EndTime);
        // The newer export form keeps its totals in WorkoutStatistics.
        Assert.Contains(training.RecentWorkouts, x => x.DistanceKm == 6 && x.EnergyKcal == 350);
    }

    [Fact]
    public async Task ImportAsync_SecondImportReplacesWhatAnalyticsRead_AndAFailedOneLeavesNoTrace()
    {
        TestExport.UseFreshDatabase();
        await SampleData.Standard().ImportAsync();
        // The second import holds a single record on 2024-05-01, and its 7777 replaces all earlier
        // steps in the analyses.
        await new TestExport().Record(SampleData.Steps, "iPhone", "7777", "count", "2024-05-01T10:00:00").ImportAsync();

        Assert.Equal(7777, (await new HealthAnalyticsService().GetActivityAsync()).LatestSteps);

        // A ZIP without export.xml is refused with InvalidDataException, and the message names the
        // missing file.
        var withoutXml = new TestExport().Route("r.gpx", "2024-03-01T07:00:00", 1, 2).WriteZip(withExportXml: false);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new HealthImportService().ImportAsync(withoutXml, new Progress<HealthImportProgress>()));
        Assert.Contains("export.xml", error.Message);
        File.Copy(withoutXml, withoutXml + ".txt");
        // An unsupported extension throws NotSupportedException, while a missing .xml file throws
        // FileNotFoundException.
        await Assert.ThrowsAsync<NotSupportedException>(() => new HealthImportService().ImportAsync(withoutXml + ".txt", new Progress<HealthImportProgress>()));
        await Assert.ThrowsAsync<FileNotFoundException>(() => new HealthImportService().ImportAsync(withoutXml + ".xml", new Progress<HealthImportProgress>()));

        // An import cancelled halfway (at its first progress report) is marked Failed and its rows are gone.
        var large = new TestExport();
        for (var i = 0; i < 6000; i++)
            large.Record(SampleData.Steps, "iPhone", "1", "count", "2024-06-01T10:00:00");
        using var cancellation = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new HealthImportService().ImportAsync(large.WriteZip(), new SynchronousProgress(_ => cancellation.Cancel()), cancellation.Token));
        // The third import, the cancelled one, is marked Failed.
        Assert.Equal(["Completed", "Completed", "Failed"], await QueryAsync("SELECT status FROM imports ORDER BY id"));
        // Only import 2's single record remains, so import 3 left no rows behind.
        Assert.Equal(["1"], await QueryAsync("SELECT COUNT(*) FROM records WHERE import_id=3 OR import_id=2"));
        // The analyses still read import 2, the latest completed one.
        Assert.Equal(7777, (await new HealthAnalyticsService().GetActivityAsync()).LatestSteps);
    }

    [Fact]
    public async Task ImportAsync_ReadsABareExportXmlWithItsFoldersBesideIt()
    {
        TestExport.UseFreshDatabase();
        var folder = Directory.CreateTempSubdirectory("healthdesk-xml-").FullName;
        System.IO.Compression.ZipFile.ExtractToDirectory(SampleData.Standard().WriteZip(), folder);
        // In the ZIP, export.xml lies in the apple_health_export folder, and the test passes that
        // file directly.
        var xml = Path.Combine(folder, "apple_health_export", "export.xml");

        var result = await new HealthImportService().ImportAsync(xml, new Progress<HealthImportProgress>());
        var ecg = await new HealthImportService().ImportEcgAsync();

        // The route and the ECG file are still found in the folders beside the XML.
        Assert.Equal((26, 1, 1), (result.RecordCount, result.RouteMatchedCount, ecg.RecordingsImported));
    }

    [Fact]
    public async Task ImportEcgAsync_StoresEachRecordingOnceInMillivolts()
    {
        TestExport.UseFreshDatabase();
        // A second ECG file is added next to the standard one. Only one recording is imported and
        // one warning is raised.
        var path = SampleData.Standard().Ecg("ecg_empty.csv", "2024-03-02T08:30:00").WriteZip();
        await new HealthImportService().ImportAsync(path, new Progress<HealthImportProgress>());

        var first = await new HealthImportService().ImportEcgAsync();
        // Importing again with the path given explicitly adds no recording, because the recording
        // is already stored.
        var second = await new HealthImportService().ImportEcgAsync(path);

        // Without an argument, ImportEcgAsync reads the ECG files of the last import, so
        // SourcePath is that export's path.
        Assert.Equal((2, 1, 3, 1), (first.FilesFound, first.RecordingsImported, first.SamplesImported, first.WarningCount));
        Assert.Equal(path, first.SourcePath);
        Assert.Equal(0, second.RecordingsImported);
        var ecg = await new HealthAnalyticsService().GetEcgAsync();
        var details = await new HealthAnalyticsService().GetEcgDetailsAsync(Assert.Single(ecg.Recordings).Id);
        // Sample values are divided by 1000: 100 becomes 0.1, −250.5 becomes −0.2505 and 1200
        // becomes 1.2.
        Assert.Equal([0.1, -0.2505, 1.2], details.Samples.Select(x => x.ValueMv));
        Assert.Equal(("Sinusrhythmus", "Watch6,1", 512d, 3), (details.Recording.Classification, details.Recording.Device, details.Recording.SampleRateHz, details.Recording.SampleCount));
        Assert.Equal(TestExport.At("2024-03-01T08:30:00"), details.Recording.RecordedAt);
    }

    [Fact]
    public async Task RepairWorkoutDetailsAsync_FillsMissingTotalsAndRoutesFromAnotherExport()
    {
        TestExport.UseFreshDatabase();
        // The first run has no distance or energy, while the second already has 3 km and 200 kcal.
        await new TestExport().Workout(SampleData.Run, "2024-03-01T07:00:00", 30, null, null).Workout(SampleData.Run, "2024-03-05T07:00:00", 20, 3, 200).ImportAsync();
        // The fuller export gives the first run its totals as statistics along with a route, gives
        // the second run different totals, and adds a workout on an unmatched date and an
        // unreadable GPX file.
        var fuller = new TestExport()
            .Workout(SampleData.Run, "2024-03-01T07:00:00", 30, 5, 300, route: "r1.gpx", asStatistics: true)
            .Workout(SampleData.Run, "2024-03-05T07:00:00", 20, 9, 900)
            .Workout(SampleData.Run, "2024-04-01T07:00:00", 20, 9, 900)
            .Route("r1.gpx", "2024-03-01T07:00:00", 1, 2, 3)
            .File("workout-routes/broken.gpx", "<gpx><trk")
            .WriteZip();

        var result = await new HealthImportService().RepairWorkoutDetailsAsync(fuller);

        // Two of the three workouts match stored ones by type and start. Only the first run is
        // missing totals, so just one distance and one energy value are filled in.
        Assert.Equal((3, 2, 1, 1), (result.WorkoutCount, result.MatchedWorkoutCount, result.DistanceUpdatedCount, result.EnergyUpdatedCount));
        // Both GPX files are found, but only r1.gpx is read and matched, giving 3 points.
        Assert.Equal((1, 2, 1, 1, 3), (result.RouteReferenceCount, result.RouteFileCount, result.RouteImportedCount, result.RouteMatchedCount, result.RoutePointCount));
        var workouts = (await new HealthAnalyticsService().GetTrainingAsync()).RecentWorkouts.OrderBy(x => x.StartDate).ToArray();
        Assert.Equal((5d, 300d, true), (workouts[0].DistanceKm, workouts[0].EnergyKcal, workouts[0].HasRoute));
        // A stored total is kept.
        Assert.Equal(3, workouts[1].DistanceKm);
    }

    internal static async Task<List<string>> QueryAsync(string sql)
    {
        await using var connection = new SqliteConnection($"Data Source={AppPaths.DatabasePath}");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await using var reader = await command.ExecuteReaderAsync();
        var values = new List<string>();
        while (await reader.ReadAsync())
            values.Add(Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture)!);
        return values;
    }

    /// <summary>Reports at once, unlike Progress, which posts to the thread pool.</summary>
    private sealed class SynchronousProgress(Action<HealthImportProgress> report) : IProgress<HealthImportProgress>
    {
        public void Report(HealthImportProgress value) => report(value);
    }
}
