/*
 * Date range with both ends counted, plus helpers to put the ends in order and shift both by whole
 * years.
 */
namespace HealthDesk.Domain.Analytics;

public sealed record AnalysisPeriod(DateOnly From, DateOnly To)
{
    /// <summary>
    /// Jan 1 to Jan 3 gives 3; a reversed range is clamped to 0.
    /// </summary>
    public int InclusiveDays => Math.Max(0, To.DayNumber - From.DayNumber + 1);

    public AnalysisPeriod Normalize()
    {
        return From <= To ? this : new AnalysisPeriod(To, From);
    }

    public AnalysisPeriod ShiftYears(int years)
    {
        return new AnalysisPeriod(From.AddYears(years), To.AddYears(years));
    }
}
