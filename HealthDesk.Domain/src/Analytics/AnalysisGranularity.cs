/*
 * Lists the time units that analytics can group data by: day, month or year.
 */
namespace HealthDesk.Domain.Analytics;

public enum AnalysisGranularity
{
    Day,
    Month,
    Year
}
