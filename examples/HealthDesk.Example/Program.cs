// The one short example: imports an Apple Health export and writes the report, the workbook,
// the CSV, the first ECG and a backup into a folder, as a host program would.
using HealthDesk.Application.Import;
using HealthDesk.Domain.Analytics;
using HealthDesk.Domain.Reports;
using HealthDesk.Infrastructure.Analytics;
using HealthDesk.Infrastructure.Data;
using HealthDesk.Infrastructure.Imports;
using HealthDesk.Infrastructure.Reporting;

// The export path and the output folder are both required. With fewer arguments the usage line is
// printed and the exit code is 1.
if (args.Length < 2)
{
    Console.WriteLine("Aufruf: dotnet run --project examples/HealthDesk.Example -- <export.zip|export.xml> <Ausgabeordner>");
    return 1;
}

// The output folder is made absolute so the paths printed at the end are full paths, while the
// export path is passed on as given.
var (exportPath, outputFolder) = (args[0], Path.GetFullPath(args[1]));
var store = new HealthDataStore();
// Initialization comes before any read, and DatabaseTests shows it creates the database file with
// all its tables.
await store.InitializeAsync();
Console.WriteLine($"Datenbank: {store.DatabasePath}");

var importer = new HealthImportService();
var imported = await importer.ImportAsync(exportPath, new Progress<HealthImportProgress>(p => Console.WriteLine($"{p.Percent,5:0.0} % {p.StatusText}")));
Console.WriteLine($"Importiert: {imported.RecordCount:N0} Datensätze, {imported.WorkoutCount:N0} Workouts, {imported.RouteCount:N0} Routen in {imported.Duration.TotalSeconds:0.0} s");
// Called without a path, ImportEcgAsync reads the ECG files of the export imported just before.
var ecgImport = await importer.ImportEcgAsync();
Console.WriteLine($"EKG: {ecgImport.RecordingsImported:N0} von {ecgImport.FilesFound:N0} Dateien übernommen");

var stats = await store.GetDashboardStatsAsync();
Console.WriteLine($"Bestand: {stats.RecordCount:N0} Datensätze, {stats.TypeCount} Typen, {stats.FirstDate:d} – {stats.LastDate:d}");
// LastDate is nullable. Without a dated record no report period can be built, so the program exits
// with 1.
if (stats.LastDate is not { } lastDate)
{
    Console.WriteLine("Der Export enthält keine datierten Datensätze.");
    return 1;
}

// The report covers the twelve months that end on the last imported day.
var to = DateOnly.FromDateTime(lastDate.LocalDateTime);
var analytics = new HealthAnalyticsService();
var reports = new HealthReportService(analytics);
// For a last day of 2024-03-03, to.AddMonths(-12) gives 2023-03-03 and AddDays(1) gives
// 2023-03-04, so the period spans 366 days.
var report = await reports.BuildReportAsync(new HealthReportRequest(new AnalysisPeriod(to.AddMonths(-12).AddDays(1), to), HealthReportSection.All, true));
// The first three entries line up with the three exports below, and any later ones are appended as
// they are written.
var files = new List<string> { Path.Combine(outputFolder, "bericht.pdf"), Path.Combine(outputFolder, "bericht.xlsx"), Path.Combine(outputFolder, "bericht.csv") };
await reports.ExportPdfAsync(report, files[0]);
await reports.ExportExcelAsync(report, files[1]);
await reports.ExportCsvAsync(report, files[2]);

var ecg = await analytics.GetEcgAsync();
if (ecg.Recordings.Count > 0)
{
    files.Add(Path.Combine(outputFolder, "ekg.pdf"));
    // Only the first listed recording gets a PDF, and files[^1] is the path just added.
    await reports.ExportEcgPdfAsync(await analytics.GetEcgDetailsAsync(ecg.Recordings[0].Id), files[^1]);
}

// The path returned by CreateBackupAsync is the one that gets listed.
files.Add((await new HealthBackupService().CreateBackupAsync(Path.Combine(outputFolder, "healthdesk-sicherung.db"))).FilePath);
foreach (var file in files)
    Console.WriteLine($"Geschrieben: {file}");
return 0;
