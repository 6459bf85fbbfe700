using HealthDesk.Domain.Analytics;

namespace HealthDesk.Domain.Reports;

/// <summary>
/// What a report covers: the period, the chapters as a flags combination, and whether the same
/// period of the previous year is fetched for comparison.
/// </summary>
public sealed record HealthReportRequest(
    AnalysisPeriod Period,
    HealthReportSection Sections,
    bool ComparePreviousYear);
