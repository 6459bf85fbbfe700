/*
 * Builds a report snapshot from a request. The PDF, Excel and CSV exports each take that snapshot
 * plus a target file path, so a snapshot comes before any of them. ECG recordings have a separate
 * PDF export.
 */
using HealthDesk.Domain.Analytics;
using HealthDesk.Domain.Reports;

namespace HealthDesk.Application.Reports;

public interface IHealthReportService
{
    Task<HealthReportSnapshot> BuildReportAsync(HealthReportRequest request, CancellationToken cancellationToken = default);

    Task ExportPdfAsync(
        HealthReportSnapshot report,
        string filePath,
        CancellationToken cancellationToken = default);

    Task ExportExcelAsync(
        HealthReportSnapshot report,
        string filePath,
        CancellationToken cancellationToken = default);

    Task ExportCsvAsync(
        HealthReportSnapshot report,
        string filePath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes EcgRecordingDetails, the type GetEcgDetailsAsync returns, rather than a report
    /// snapshot.
    /// </summary>
    Task ExportEcgPdfAsync(
        EcgRecordingDetails recording,
        string filePath,
        CancellationToken cancellationToken = default);
}
