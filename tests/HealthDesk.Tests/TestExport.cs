/*
 * Assembles a miniature Apple Health export in memory and writes it out as a zip for import tests.
 * Record, Sleep, Summary and Workout append XML element lines to one buffer in call order. Route,
 * Ecg and File store extra files by their path. WriteZip wraps the buffer in an export.xml header
 * and writes every file under apple_health_export/, and ImportAsync hands that zip to
 * HealthImportService. UseFreshDatabase must run before the import so the data lands in an empty
 * folder. The builder methods return the same instance, so calls chain.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using HealthDesk.Application.Import;
using HealthDesk.Infrastructure.Imports;

// Every test points the database at its own folder through one process-wide variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HealthDesk.Tests;

/// <summary>Builds a small Apple Health export as a zip, the way the phone writes it.</summary>
internal sealed class TestExport
{
    /// <summary>
    /// The lines collected here go verbatim between ExportDate and the closing HealthData tag.
    /// </summary>
    private readonly StringBuilder _xml = new();
    /// <summary>
    /// Keys are paths relative to apple_health_export/; adding the same path again replaces the
    /// earlier content.
    /// </summary>
    private readonly Dictionary<string, string> _files = new();

    /// <summary>Points LocalApplicationData, and so the database, at a new empty folder.</summary>
    public static string UseFreshDatabase()
    {
        var folder = Directory.CreateTempSubdirectory("healthdesk-test-").FullName;
        // On Linux, .NET resolves LocalApplicationData from XDG_DATA_HOME, which is how this
        // redirects the database.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        return folder;
    }

    /// <summary>
    /// Appending Z makes an unzoned string such as "2024-03-13T17:00:00" parse as 17:00 +00:00.
    /// </summary>
    public static DateTimeOffset At(string utc) => DateTimeOffset.Parse(utc + "Z", CultureInfo.InvariantCulture);

    /// <summary>
    /// Produces the export's date form, e.g. "2024-03-13 17:00:00 +0000", which is the same shape
    /// as the ExportDate line.
    /// </summary>
    private static string Date(DateTimeOffset value) => value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " +0000";

    public TestExport Record(string type, string source, string value, string unit, string start, string? end = null, string version = "17.1")
    {
        // When end is omitted it equals start, so point readings such as HRV get a zero-length
        // interval.
        _xml.AppendLine($"""
             <Record type="{type}" sourceName="{source}" sourceVersion="{version}" unit="{unit}" startDate="{Date(At(start))}" endDate="{Date(At(end ?? start))}" value="{value}"/>
            """);
        return this;
    }

    /// <summary>
    /// The stage is appended to the category prefix, e.g. "AsleepCore" becomes
    /// HKCategoryValueSleepAnalysisAsleepCore, and the unit is left empty.
    /// </summary>
    public TestExport Sleep(string stage, string source, string start, string end) =>
        Record("HKCategoryTypeIdentifierSleepAnalysis", source, "HKCategoryValueSleepAnalysis" + stage, "", start, end);

    public TestExport Summary(string date, double kcal, double exerciseMinutes, double standHours)
    {
        // Invariant formatting keeps doubles written with a dot whatever the current culture, as
        // the XML expects.
        _xml.AppendLine(FormattableString.Invariant($"""
             <ActivitySummary dateComponents="{date}" activeEnergyBurned="{kcal}" activeEnergyBurnedUnit="kcal" appleExerciseTime="{exerciseMinutes}" appleStandHours="{standHours}"/>
            """));
        return this;
    }

    /// <summary>With asStatistics the totals stand in WorkoutStatistics, as newer exports write them.</summary>
    public TestExport Workout(string type, string start, double minutes, double? km, double? kcal, string? route = null, bool asStatistics = false)
    {
        var begin = At(start);
        // Without asStatistics, km 10 and kcal 600 give totalDistance="10" totalDistanceUnit="km"
        // totalEnergyBurned="600" totalEnergyBurnedUnit="kcal"; a null value drops its pair.
        var totals = asStatistics ? string.Empty : FormattableString.Invariant(
            $"""{(km is null ? "" : $" totalDistance=\"{km}\" totalDistanceUnit=\"km\"")}{(kcal is null ? "" : $" totalEnergyBurned=\"{kcal}\" totalEnergyBurnedUnit=\"kcal\"")}""");
        // endDate is start plus the minutes, so 60 minutes from 17:00 ends at 18:00.
        _xml.AppendLine(FormattableString.Invariant($"""
             <Workout workoutActivityType="{type}" duration="{minutes}" durationUnit="min"{totals} sourceName="Apple Watch" startDate="{Date(begin)}" endDate="{Date(begin.AddMinutes(minutes))}">
            """));
        // The statistics children use the workout's start for both of their dates.
        if (asStatistics && km is not null)
            _xml.AppendLine(FormattableString.Invariant($"""  <WorkoutStatistics type="HKQuantityTypeIdentifierDistanceWalkingRunning" startDate="{Date(begin)}" endDate="{Date(begin)}" sum="{km}" unit="km"/>"""));
        if (asStatistics && kcal is not null)
            _xml.AppendLine(FormattableString.Invariant($"""  <WorkoutStatistics type="HKQuantityTypeIdentifierActiveEnergyBurned" startDate="{Date(begin)}" endDate="{Date(begin)}" sum="{kcal}" unit="kcal"/>"""));
        // The reference points to /workout-routes/{route}, the same path Route stores its GPX
        // under, so pass the same name to both.
        if (route is not null)
            _xml.AppendLine($"""  <WorkoutRoute sourceName="Apple Watch"><FileReference path="/workout-routes/{route}"/></WorkoutRoute>""");
        _xml.AppendLine(" </Workout>");
        return this;
    }

    /// <summary>A GPX track heading north, one point a minute, 0.00225° (about 250 m) apart.</summary>
    public TestExport Route(string name, string start, params double[] elevations)
    {
        // Point i lies at latitude 52.5 + 0.00225·i with time start + i minutes; three elevations
        // give three points over two minutes.
        var points = elevations.Select((elevation, i) => FormattableString.Invariant(
            $"""<trkpt lat="{52.5 + i * 0.00225}" lon="13.4"><ele>{elevation}</ele><time>{At(start).AddMinutes(i):yyyy-MM-ddTHH:mm:ssZ}</time></trkpt>"""));
        return File($"workout-routes/{name}", $"""<?xml version="1.0"?><gpx version="1.1"><trk><trkseg>{string.Concat(points)}</trkseg></trk></gpx>""");
    }

    /// <summary>An ECG CSV with its header and samples in µV.</summary>
    public TestExport Ecg(string name, string recorded, params double[] microvolts) =>
        File($"electrocardiograms/{name}", $"""
            Name,Test Person
            Recorded Date,{Date(At(recorded))}
            Classification,Sinusrhythmus
            Symptoms,
            Device,"Watch6,1"
            Sample Rate,512 hertz
            Lead,Lead I
            Unit,µV

            {string.Join("\n", microvolts.Select(x => x.ToString(CultureInfo.InvariantCulture)))}
            """);

    /// <summary>
    /// Route and Ecg both store their content through this method.
    /// </summary>
    public TestExport File(string path, string content)
    {
        _files[path] = content;
        return this;
    }

    /// <summary>Writes export.zip (apple_health_export/…) into a new folder and returns its path.</summary>
    public string WriteZip(bool withExportXml = true)
    {
        // A new temporary folder per call keeps repeated zips from colliding.
        var path = Path.Combine(Directory.CreateTempSubdirectory("healthdesk-export-").FullName, "export.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Working on a copy keeps export.xml out of _files, so WriteZip can run again with either
        // setting.
        var files = new Dictionary<string, string>(_files);
        if (withExportXml)
            files["export.xml"] = $"""
                <?xml version="1.0" encoding="UTF-8"?>
                <!DOCTYPE HealthData [
                <!ELEMENT HealthData (ExportDate,Me,(Record|Correlation|Workout|ActivitySummary)*)>
                ]>
                <HealthData locale="de_DE">
                 <ExportDate value="2024-03-20 10:00:00 +0000"/>
                {_xml}</HealthData>
                """;
        foreach (var (name, content) in files)
        {
            // Disposing the writer closes the entry stream before the next CreateEntry, which a
            // zip in Create mode requires.
            using var writer = new StreamWriter(zip.CreateEntry("apple_health_export/" + name).Open());
            writer.Write(content);
        }

        // The zip is disposed as the method exits, so the file is complete by the time the caller
        // uses the path.
        return path;
    }

    /// <summary>Writes the zip and imports it through the service, as the program does.</summary>
    public async Task<HealthImportResult> ImportAsync() =>
        await new HealthImportService().ImportAsync(WriteZip(), new Progress<HealthImportProgress>());
}
