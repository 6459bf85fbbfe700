/*
 * Builds a vitals summary from the latest completed import. It reads seven series of daily
 * averages and derives one period context from all their dates together. Each series is then cut
 * to the selected period to get latest values, and systolic and diastolic are paired on a date
 * they share. Yearly averages and per-granularity trends come from the full series. One connection
 * is opened here and passed to every read, so the reads run one after another on it.
 */
using HealthDesk.Application.Analytics;
using HealthDesk.Domain.Analytics;

namespace HealthDesk.Infrastructure.Analytics;

public sealed partial class HealthAnalyticsService : IHealthAnalyticsService
{
    public async Task<VitalsAnalysis> GetVitalsAsync(
        AnalysisPeriod? period = null,
        CancellationToken cancellationToken = default)
    {
        await EnsureDatabaseAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        // Every series below is read for this one import id. Without a completed import there is
        // nothing to read, so the empty analysis is returned.
        var importId = await GetLatestCompletedImportIdAsync(connection, cancellationToken);
        if (!importId.HasValue)
        {
            return VitalsAnalysis.Empty;
        }

        // Each call passes a record type and a unit conversion to ReadDailyAverageAsync and gets
        // one value per date. The calls are awaited in turn because they share the single open
        // connection.
        var systolic = await ReadDailyAverageAsync(
            connection,
            importId.Value,
            "HKQuantityTypeIdentifierBloodPressureSystolic",
            MetricConversion.PressureMmHg,
            cancellationToken);
        var diastolic = await ReadDailyAverageAsync(
            connection,
            importId.Value,
            "HKQuantityTypeIdentifierBloodPressureDiastolic",
            MetricConversion.PressureMmHg,
            cancellationToken);
        var oxygen = await ReadDailyAverageAsync(
            connection,
            importId.Value,
            "HKQuantityTypeIdentifierOxygenSaturation",
            MetricConversion.Percentage,
            cancellationToken);
        // Respiratory rate is the only series read with no conversion.
        var respiratory = await ReadDailyAverageAsync(
            connection,
            importId.Value,
            "HKQuantityTypeIdentifierRespiratoryRate",
            MetricConversion.None,
            cancellationToken);
        var temperature = await ReadDailyAverageAsync(
            connection,
            importId.Value,
            "HKQuantityTypeIdentifierBodyTemperature",
            MetricConversion.TemperatureCelsius,
            cancellationToken);
        var glucose = await ReadDailyAverageAsync(
            connection,
            importId.Value,
            "HKQuantityTypeIdentifierBloodGlucose",
            MetricConversion.GlucoseMgDl,
            cancellationToken);
        var wristTemperature = await ReadDailyAverageAsync(
            connection,
            importId.Value,
            "HKQuantityTypeIdentifierAppleSleepingWristTemperature",
            MetricConversion.TemperatureCelsius,
            cancellationToken);

        // The context is built from the dates of all seven series together. A period can therefore
        // still be chosen when only one metric has data, for example glucose alone.
        var context = BuildContext(
            systolic.Select(x => x.Date)
                .Concat(diastolic.Select(x => x.Date))
                .Concat(oxygen.Select(x => x.Date))
                .Concat(respiratory.Select(x => x.Date))
                .Concat(temperature.Select(x => x.Date))
                .Concat(glucose.Select(x => x.Date))
                .Concat(wristTemperature.Select(x => x.Date)),
            period);

        // With no selected period there is no range to filter or trend over.
        if (context.SelectedPeriod is null)
        {
            return VitalsAnalysis.Empty;
        }

        var selectedPeriod = context.SelectedPeriod;
        // The filtered series are turned into arrays because each is used more than once below.
        // Latest values are taken as the last element, so their meaning depends on the order in
        // which each read returns its days.
        var selectedSystolic = Filter(systolic, selectedPeriod).ToArray();
        var selectedDiastolic = Filter(diastolic, selectedPeriod).ToArray();
        var selectedOxygen = Filter(oxygen, selectedPeriod).ToArray();
        var selectedRespiratory = Filter(respiratory, selectedPeriod).ToArray();
        var selectedTemperature = Filter(temperature, selectedPeriod).ToArray();
        var selectedGlucose = Filter(glucose, selectedPeriod).ToArray();
        var selectedWristTemperature = Filter(wristTemperature, selectedPeriod).ToArray();

        // The two pressures are taken from a common date, so a reported reading never combines
        // values from different days.
        var pairedBloodPressure = FindLatestCommonPair(selectedSystolic, selectedDiastolic);
        // Yearly summaries use the unfiltered series, so they cover every year present in any
        // metric, not just the selected period. If systolic has only 2022 and glucose only 2023,
        // both years appear, and AverageOrNull gives null for glucose in 2022 and systolic in
        // 2023.
        var byYear = systolic.Select(x => x.Date.Year)
            .Concat(diastolic.Select(x => x.Date.Year))
            .Concat(oxygen.Select(x => x.Date.Year))
            .Concat(respiratory.Select(x => x.Date.Year))
            .Concat(temperature.Select(x => x.Date.Year))
            .Concat(glucose.Select(x => x.Date.Year))
            .Concat(wristTemperature.Select(x => x.Date.Year))
            .Distinct()
            .OrderBy(x => x)
            .Select(year => new VitalYearSummary(
                year,
                AverageOrNull(systolic.Where(x => x.Date.Year == year).Select(x => x.Value)),
                AverageOrNull(diastolic.Where(x => x.Date.Year == year).Select(x => x.Value)),
                AverageOrNull(oxygen.Where(x => x.Date.Year == year).Select(x => x.Value)),
                AverageOrNull(respiratory.Where(x => x.Date.Year == year).Select(x => x.Value)),
                AverageOrNull(temperature.Where(x => x.Date.Year == year).Select(x => x.Value)),
                AverageOrNull(glucose.Where(x => x.Date.Year == year).Select(x => x.Value)),
                AverageOrNull(wristTemperature.Where(x => x.Date.Year == year).Select(x => x.Value))))
            .ToArray();

        // Oxygen gets both its latest value and its period average. The trends receive the full
        // series together with the selected period and granularity, and each averages its values
        // per bucket.
        return new VitalsAnalysis(
            context,
            pairedBloodPressure.Date,
            pairedBloodPressure.FirstValue,
            pairedBloodPressure.SecondValue,
            selectedOxygen.LastOrDefault()?.Value,
            AverageOrNull(selectedOxygen.Select(x => x.Value)),
            selectedRespiratory.LastOrDefault()?.Value,
            selectedTemperature.LastOrDefault()?.Value,
            selectedGlucose.LastOrDefault()?.Value,
            selectedWristTemperature.LastOrDefault()?.Value,
            BuildTrend(systolic, x => x.Date, x => x.Value, selectedPeriod, context.Granularity, TrendAggregation.Average),
            BuildTrend(diastolic, x => x.Date, x => x.Value, selectedPeriod, context.Granularity, TrendAggregation.Average),
            BuildTrend(oxygen, x => x.Date, x => x.Value, selectedPeriod, context.Granularity, TrendAggregation.Average),
            BuildTrend(respiratory, x => x.Date, x => x.Value, selectedPeriod, context.Granularity, TrendAggregation.Average),
            BuildTrend(temperature, x => x.Date, x => x.Value, selectedPeriod, context.Granularity, TrendAggregation.Average),
            BuildTrend(glucose, x => x.Date, x => x.Value, selectedPeriod, context.Granularity, TrendAggregation.Average),
            BuildTrend(wristTemperature, x => x.Date, x => x.Value, selectedPeriod, context.Granularity, TrendAggregation.Average),
            byYear);
    }
}
