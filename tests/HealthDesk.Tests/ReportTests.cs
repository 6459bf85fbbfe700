/*
 * Tests HealthReportService. A full report over the sample is exported to PDF, Excel and CSV and
 * each output is checked: the page count, the CSV header and BMI row, and the workbook's sheets
 * and overview values read straight from its XML parts. A request with no sections is refused with
 * a fixed message.
 */
using System.IO.Compression;
using System.Xml.Linq;
using HealthDesk.Domain.Analytics;
using HealthDesk.Domain.Reports;
using HealthDesk.Infrastructure.Analytics;
using HealthDesk.Infrastructure.Reporting;

namespace HealthDesk.Tests;

public sealed class ReportTests
{
    [Fact]
    public async Task BuildReportAsync_AllSectionsExportToPdfExcelAndCsv()
    {
        var folder = TestExport.UseFreshDatabase();
        await SampleData.Standard().ImportAsync();
        var reports = new HealthReportService(new HealthAnalyticsService());
        // The period is given in reverse order. The assertion on Request.Period shows the report
        // stores it with start and end swapped back.
        var request = new HealthReportRequest(new AnalysisPeriod(new(2024, 3, 3), new(2024, 3, 1)), HealthReportSection.All, true);

        var report = await reports.BuildReportAsync(request);
        await reports.ExportPdfAsync(report, Path.Combine(folder, "out", "bericht.pdf"));
        await reports.ExportExcelAsync(report, Path.Combine(folder, "out", "bericht.xlsx"));
        await reports.ExportCsvAsync(report, Path.Combine(folder, "out", "bericht.csv"));

        Assert.Equal(new AnalysisPeriod(new(2024, 3, 1), new(2024, 3, 3)), report.Request.Period);
        Assert.NotNull(report.Body);
        Assert.Null(report.PreviousActivity);
        var pdf = await File.ReadAllBytesAsync(Path.Combine(folder, "out", "bericht.pdf"));
        // The trailing space in "/Type /Page " keeps the "/Type /Pages" tree node from being
        // counted, so nine is the number of page objects.
        Assert.Equal(9, System.Text.RegularExpressions.Regex.Count(System.Text.Encoding.Latin1.GetString(pdf), "/Type /Page "));
        var csv = await File.ReadAllLinesAsync(Path.Combine(folder, "out", "bericht.csv"));
        Assert.Equal("Datensatz;Messgröße;Zeitraum;Wert;Einheit", csv[0]);
        // 81 / 3.24 is exactly 25, and the unit column marks the BMI as calculated.
        Assert.Contains("Körper;BMI aktuell;Zusammenfassung;25;berechnet", csv);

        using var workbook = ZipFile.OpenRead(Path.Combine(folder, "out", "bericht.xlsx"));
        XNamespace main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // The sheet names are read in order from xl/workbook.xml.
        var sheets = XDocument.Load(workbook.GetEntry("xl/workbook.xml")!.Open()).Descendants(main + "sheet").Select(x => (string)x.Attribute("name")!).ToArray();
        Assert.Equal("Übersicht", sheets[0]);
        Assert.Contains("Körper", sheets);
        var overview = XDocument.Load(workbook.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        var stepsRow = overview.Descendants(main + "row").Single(row => row.Value.Contains("Ø Schritte/Tag"));
        // The third cell of the overview row holds the daily step average 6500 / 3 as a number.
        Assert.Equal(6500 / 3d, (double)stepsRow.Elements(main + "c").ElementAt(2).Element(main + "v")!);
        Assert.NotNull(workbook.GetEntry("[Content_Types].xml"));
    }

    [Fact]
    public async Task BuildReportAsync_WithoutSectionsIsRefused()
    {
        var reports = new HealthReportService(new HealthAnalyticsService());
        var request = new HealthReportRequest(new AnalysisPeriod(new(2024, 3, 1), new(2024, 3, 3)), HealthReportSection.None, false);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => reports.BuildReportAsync(request));

        // With HealthReportSection.None the request is refused with this message.
        Assert.Equal("Bitte mindestens ein Berichtskapitel auswählen.", error.Message);
    }
}
