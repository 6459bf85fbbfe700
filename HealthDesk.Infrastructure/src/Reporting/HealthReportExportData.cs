/*
 * Flattens a health report snapshot into uniform rows of data set, metric, period, value and unit,
 * then writes those rows either as a semicolon-separated CSV file or as spreadsheet sheets.
 * BuildRows is the shared core: AddCurrent always runs, and AddPrevious runs only when a
 * previous-year comparison was requested. Each per-section adder skips a null section. Summary and
 * Trend format numbers as German-culture strings. BuildSheets turns those strings back into
 * numbers with TryNumber and puts current and previous-year rows for one section on a single
 * sheet.
 */
using System.Globalization;
using HealthDesk.Domain.Analytics;
using HealthDesk.Domain.Reports;

namespace HealthDesk.Infrastructure.Reporting;

/// <summary>
/// Every field is already a display string, so Value holds a German-formatted number such as
/// "1234,5" or a dash, not a numeric type.
/// </summary>
internal sealed record HealthExportRow(
    string DataSet,
    string Metric,
    string Period,
    string Value,
    string Unit);

internal static class HealthReportExportData
{
    /// <summary>
    /// Formatting and TryNumber both use this culture, so the decimal comma round-trips. Parsed
    /// with the invariant culture, NumberStyles.Any would read "1,5" as fifteen, because the comma
    /// is its thousands separator.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Rows come out in a fixed order: all current sections in AddCurrent order, then all
    /// previous-year sections. BuildSheets and WriteCsv both rely on this order.
    /// </summary>
    public static IReadOnlyList<HealthExportRow> BuildRows(HealthReportSnapshot report)
    {
        var rows = new List<HealthExportRow>();
        AddCurrent(rows, report);
        if (report.Request.ComparePreviousYear)
            AddPrevious(rows, report);
        return rows;
    }

    public static IReadOnlyList<XlsxSheet> BuildSheets(HealthReportSnapshot report)
    {
        var rows = BuildRows(report);
        var sheets = new List<XlsxSheet>();
        // The overview puts Wert before Zeitraum, unlike the section sheets. Its values are raw
        // numbers rather than formatted strings, so they reach the sheet as numeric cells.
        var overview = new List<IReadOnlyList<object>>
        {
            new object[] { "Bereich", "Kennzahl", "Wert", "Einheit", "Zeitraum" },
            new object[] { "Bericht", "HealthDesk", "0.9.0", report.Request.ComparePreviousYear ? "mit Vorjahresvergleich" : "aktueller Zeitraum", $"{report.Request.Period.From:dd.MM.yyyy} – {report.Request.Period.To:dd.MM.yyyy}" },
        };
        // Each overview line appears only when its section exists. The "is { } x" patterns also
        // drop sections whose individual nullable value is missing.
        if (report.Activity is not null)
            overview.Add(new object[] { "Aktivität", "Ø Schritte/Tag", report.Activity.AverageStepsPerDay, "Schritte", "aktuell" });
        if (report.Training is not null)
            overview.Add(new object[] { "Training", "Workouts", report.Training.WorkoutCount, "Anzahl", "aktuell" });
        if (report.Heart?.AverageRestingHeartRate is { } rhr)
            overview.Add(new object[] { "Herz & Fitness", "Ø Ruhepuls", rhr, "bpm", "aktuell" });
        if (report.Sleep is not null)
            overview.Add(new object[] { "Schlaf", "Ø Schlaf", report.Sleep.AverageSleepHours, "h", "aktuell" });
        if (report.Body?.LatestWeightKg is { } weight)
            overview.Add(new object[] { "Körper", "Gewicht", weight, "kg", "aktuell" });
        if (report.Vitals?.LatestOxygenPercent is { } oxygen)
            overview.Add(new object[] { "Vitalwerte", "Sauerstoffsättigung", oxygen, "%", "aktuell" });
        if (report.Mobility?.LatestWalkingSpeedKmh is { } walkSpeed)
            overview.Add(new object[] { "Mobilität", "Gehgeschwindigkeit", walkSpeed, "km/h", "aktuell" });
        if (report.Recovery?.HrvAverage7Days is { } hrv)
            overview.Add(new object[] { "Regeneration", "HRV Ø 7 Tage", hrv, "ms", "aktuell" });
        sheets.Add(new XlsxSheet("Übersicht", overview));

        // Stripping " Vorjahr" maps "Schlaf" and "Schlaf Vorjahr" to the same key, so both land on
        // one sheet. GroupBy keeps first-seen order, so sheets follow section order, and
        // previous-year rows follow current rows within each sheet.
        foreach (var group in rows.GroupBy(r => BaseSectionName(r.DataSet), StringComparer.OrdinalIgnoreCase))
        {
            var sheetRows = new List<IReadOnlyList<object>>
            {
                new object[] { "Datensatz", "Messgröße", "Zeitraum", "Wert", "Einheit" }
            };
            foreach (var row in group)
                sheetRows.Add(new object[] { row.DataSet, row.Metric, row.Period, TryNumber(row.Value), row.Unit });
            sheets.Add(new XlsxSheet(group.Key, sheetRows));
        }
        return sheets;
    }

    public static void WriteCsv(HealthReportSnapshot report, string filePath)
    {
        // Resolving the full path first ensures GetDirectoryName sees a directory even for a bare
        // file name. Missing parent folders are then created, and a null or empty directory, as
        // for a root path, is skipped.
        var fullPath = Path.GetFullPath(filePath);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        var rows = BuildRows(report);
        // The existing file is overwritten (append is false). A UTF-8 byte-order mark is written
        // first so readers can detect the encoding of the umlauts in the header.
        using var writer = new StreamWriter(fullPath, false, new System.Text.UTF8Encoding(true));
        writer.WriteLine("Datensatz;Messgröße;Zeitraum;Wert;Einheit");
        foreach (var row in rows)
            writer.WriteLine(string.Join(';', Csv(row.DataSet), Csv(row.Metric), Csv(row.Period), Csv(row.Value), Csv(row.Unit)));
    }

    /// <summary>
    /// Section labels here must match the previous-year labels minus " Vorjahr", or BaseSectionName
    /// cannot merge them onto one sheet.
    /// </summary>
    private static void AddCurrent(List<HealthExportRow> rows, HealthReportSnapshot report)
    {
        AddActivity(rows, "Aktivität", report.Activity);
        AddTraining(rows, "Training", report.Training);
        AddHeart(rows, "Herz & Fitness", report.Heart);
        AddSleep(rows, "Schlaf", report.Sleep);
        AddBody(rows, "Körper", report.Body);
        AddVitals(rows, "Vitalwerte", report.Vitals);
        AddMobility(rows, "Mobilität", report.Mobility);
        AddRecovery(rows, "Regeneration", report.Recovery);
    }

    private static void AddPrevious(List<HealthExportRow> rows, HealthReportSnapshot report)
    {
        AddActivity(rows, "Aktivität Vorjahr", report.PreviousActivity);
        AddTraining(rows, "Training Vorjahr", report.PreviousTraining);
        AddHeart(rows, "Herz & Fitness Vorjahr", report.PreviousHeart);
        AddSleep(rows, "Schlaf Vorjahr", report.PreviousSleep);
        AddBody(rows, "Körper Vorjahr", report.PreviousBody);
        AddVitals(rows, "Vitalwerte Vorjahr", report.PreviousVitals);
        AddMobility(rows, "Mobilität Vorjahr", report.PreviousMobility);
        AddRecovery(rows, "Regeneration Vorjahr", report.PreviousRecovery);
    }

    private static void AddActivity(List<HealthExportRow> rows, string set, ActivityAnalysis? a)
    {
        // A null section adds no rows at all, so it simply disappears from the CSV and from the
        // sheets.
        if (a is null) return;
        Summary(rows, set, "Ø Schritte/Tag", a.AverageStepsPerDay, "Schritte");
        Summary(rows, set, "Distanz", a.DistanceKm, "km");
        Summary(rows, set, "Ø aktive Energie/Tag", a.AverageActiveEnergyKcalPerDay, "kcal");
        Summary(rows, set, "Ø Training/Tag", a.AverageExerciseMinutesPerDay, "min");
        Trend(rows, set, "Schritte", a.StepsTrend, "Schritte");
        Trend(rows, set, "Distanz", a.DistanceTrend, "km");
    }

    private static void AddTraining(List<HealthExportRow> rows, string set, TrainingAnalysis? a)
    {
        if (a is null) return;
        Summary(rows, set, "Workouts", a.WorkoutCount, "Anzahl");
        Summary(rows, set, "Distanz", a.TotalDistanceKm, "km");
        Summary(rows, set, "Dauer", a.TotalDurationHours, "h");
        Summary(rows, set, "Energie", a.TotalEnergyKcal, "kcal");
        Trend(rows, set, "Workouts", a.WorkoutCountTrend, "Anzahl");
        Trend(rows, set, "Distanz", a.DistanceTrend, "km");
        // The performance trend has a caller-supplied name and unit, and it is written only when
        // it has points.
        if (a.PerformanceTrend.Count > 0)
            Trend(rows, set, a.PerformanceMetricName, a.PerformanceTrend, a.PerformanceUnit);
        foreach (var type in a.Types)
        {
            // For per-type rows, the Period column carries a sub-label ("Summe" or "Distanz")
            // instead of a time span.
            rows.Add(new HealthExportRow(set, $"Sportart: {type.ActivityName}", "Summe", type.WorkoutCount.ToString(De), "Workouts"));
            rows.Add(new HealthExportRow(set, $"Sportart: {type.ActivityName}", "Distanz", type.DistanceKm.ToString("0.##", De), "km"));
        }
        foreach (var workout in a.RecentWorkouts)
        {
            // Each workout is labelled with its local start time. Distance and duration rows are
            // always added, and an energy row only when energy is above zero.
            var label = workout.StartDate.LocalDateTime.ToString("dd.MM.yyyy HH:mm", De);
            rows.Add(new HealthExportRow(set, $"Workout: {workout.ActivityName}", label, workout.DistanceKm.ToString("0.###", De), "km"));
            rows.Add(new HealthExportRow(set, $"Workoutdauer: {workout.ActivityName}", label, workout.DurationMinutes.ToString("0.##", De), "min"));
            if (workout.EnergyKcal > 0) rows.Add(new HealthExportRow(set, $"Workoutenergie: {workout.ActivityName}", label, workout.EnergyKcal.ToString("0.##", De), "kcal"));
        }
    }

    private static void AddHeart(List<HealthExportRow> rows, string set, HeartAnalysis? a)
    {
        if (a is null) return;
        Summary(rows, set, "Ruhepuls aktuell", a.LatestRestingHeartRate, "bpm");
        Summary(rows, set, "Ø Ruhepuls", a.AverageRestingHeartRate, "bpm");
        Summary(rows, set, "Ø HRV", a.AverageHrvMs, "ms");
        Summary(rows, set, "VO2max aktuell", a.LatestVo2Max, "ml/kg/min");
        Trend(rows, set, "Ruhepuls", a.RestingHeartRateTrend, "bpm");
        Trend(rows, set, "HRV", a.HrvTrend, "ms");
        Trend(rows, set, "VO2max", a.Vo2MaxTrend, "ml/kg/min");
    }

    private static void AddSleep(List<HealthExportRow> rows, string set, SleepAnalysis? a)
    {
        if (a is null) return;
        Summary(rows, set, "Letzte Nacht", a.LatestNightHours, "h");
        Summary(rows, set, "Ø Schlaf", a.AverageSleepHours, "h");
        Summary(rows, set, "Ø Tiefschlaf", a.AverageDeepHours, "h");
        Summary(rows, set, "Ø REM", a.AverageRemHours, "h");
        Trend(rows, set, "Schlafdauer", a.SleepTrend, "h");
    }

    private static void AddBody(List<HealthExportRow> rows, string set, BodyAnalysis? a)
    {
        if (a is null) return;
        Summary(rows, set, "Gewicht aktuell", a.LatestWeightKg, "kg");
        Summary(rows, set, "Ø Gewicht", a.AverageWeightKg, "kg");
        Summary(rows, set, "Gewichtsänderung", a.WeightChangeKg, "kg");
        // The BMI unit column doubles as a flag: "berechnet" when the BMI was computed, otherwise
        // empty.
        Summary(rows, set, "BMI aktuell", a.LatestBmi, a.BmiCalculated ? "berechnet" : string.Empty);
        Summary(rows, set, "Körperfett aktuell", a.LatestBodyFatPercent, "%");
        Summary(rows, set, "Fettfreie Masse aktuell", a.LatestLeanMassKg, "kg");
        Trend(rows, set, "Gewicht", a.WeightTrend, "kg");
        Trend(rows, set, "BMI", a.BmiTrend, string.Empty);
        Trend(rows, set, "Körperfett", a.BodyFatTrend, "%");
        Trend(rows, set, "Fettfreie Masse", a.LeanMassTrend, "kg");
    }

    private static void AddVitals(List<HealthExportRow> rows, string set, VitalsAnalysis? a)
    {
        if (a is null) return;
        Summary(rows, set, "Blutdruck systolisch", a.LatestSystolicMmHg, "mmHg");
        Summary(rows, set, "Blutdruck diastolisch", a.LatestDiastolicMmHg, "mmHg");
        Summary(rows, set, "Sauerstoffsättigung", a.LatestOxygenPercent, "%");
        Summary(rows, set, "Atemfrequenz", a.LatestRespiratoryRate, "/min");
        Summary(rows, set, "Körpertemperatur", a.LatestTemperatureC, "°C");
        Summary(rows, set, "Blutzucker", a.LatestBloodGlucoseMgDl, "mg/dL");
        Summary(rows, set, "Handgelenktemperatur", a.LatestWristTemperatureC, "°C");
        Trend(rows, set, "Systolisch", a.SystolicTrend, "mmHg");
        Trend(rows, set, "Diastolisch", a.DiastolicTrend, "mmHg");
        Trend(rows, set, "Sauerstoffsättigung", a.OxygenTrend, "%");
        Trend(rows, set, "Atemfrequenz", a.RespiratoryTrend, "/min");
    }

    private static void AddMobility(List<HealthExportRow> rows, string set, MobilityAnalysis? a)
    {
        if (a is null) return;
        Summary(rows, set, "Gehgeschwindigkeit", a.LatestWalkingSpeedKmh, "km/h");
        Summary(rows, set, "Schrittlänge", a.LatestStepLengthCm, "cm");
        Summary(rows, set, "Geh-Asymmetrie", a.LatestAsymmetryPercent, "%");
        Summary(rows, set, "Doppelstützphase", a.LatestDoubleSupportPercent, "%");
        Summary(rows, set, "Gehstabilität", a.LatestWalkingSteadinessPercent, "%");
        Summary(rows, set, "6-Minuten-Gehtest", a.LatestSixMinuteWalkDistanceM, "m");
        Trend(rows, set, "Gehgeschwindigkeit", a.WalkingSpeedTrend, "km/h");
        Trend(rows, set, "Schrittlänge", a.StepLengthTrend, "cm");
        Trend(rows, set, "Geh-Asymmetrie", a.AsymmetryTrend, "%");
    }

    private static void AddRecovery(List<HealthExportRow> rows, string set, RecoveryAnalysis? a)
    {
        if (a is null) return;
        Summary(rows, set, "Schlaf Ø 7 Tage", a.SleepAverage7Days, "h");
        Summary(rows, set, "Schlaf Ø 30 Tage", a.SleepAverage30Days, "h");
        Summary(rows, set, "HRV Ø 7 Tage", a.HrvAverage7Days, "ms");
        Summary(rows, set, "HRV Ø 30 Tage", a.HrvAverage30Days, "ms");
        Summary(rows, set, "Ruhepuls Ø 7 Tage", a.RestingHeartRateAverage7Days, "bpm");
        Summary(rows, set, "Training 7 Tage", a.TrainingHours7Days, "h");
        Trend(rows, set, "Schlaf", a.SleepTrend, "h");
        Trend(rows, set, "HRV", a.HrvTrend, "ms");
        Trend(rows, set, "Ruhepuls", a.RestingHeartRateTrend, "bpm");
        Trend(rows, set, "Training", a.TrainingTrend, "h");
        // For correlations, the Period column holds the count of paired days and the Unit column
        // holds the interpretation text. A null correlation becomes a dash, which TryNumber later
        // leaves as text.
        foreach (var r in a.Relationships)
            rows.Add(new HealthExportRow(set, $"Korrelation {r.FirstMetric} / {r.SecondMetric}", $"{r.PairedDays} gemeinsame Tage", r.Correlation?.ToString("0.000", De) ?? "—", r.Interpretation));
    }

    /// <summary>
    /// Null, NaN and infinite values produce no row. "0.##" keeps at most two decimals and no
    /// grouping, so 1234.567 becomes "1234,57" and 70.0 becomes "70".
    /// </summary>
    private static void Summary(List<HealthExportRow> rows, string set, string metric, double? value, string unit)
    {
        if (value is null || !double.IsFinite(value.Value)) return;
        rows.Add(new HealthExportRow(set, metric, "Zusammenfassung", value.Value.ToString("0.##", De), unit));
    }

    /// <summary>
    /// The int overload always adds a row, including for zero counts, because it has no
    /// missing-value check.
    /// </summary>
    private static void Summary(List<HealthExportRow> rows, string set, string metric, int value, string unit)
        => rows.Add(new HealthExportRow(set, metric, "Zusammenfassung", value.ToString(De), unit));

    /// <summary>
    /// Non-finite points are dropped individually, and an empty list adds nothing. Trends keep up
    /// to three decimals, so 0.12345 becomes "0,123".
    /// </summary>
    private static void Trend(List<HealthExportRow> rows, string set, string metric, IReadOnlyList<MetricPoint> points, string unit)
    {
        foreach (var p in points.Where(p => double.IsFinite(p.Value)))
            rows.Add(new HealthExportRow(set, metric, p.Label, p.Value.ToString("0.###", De), unit));
    }

    /// <summary>
    /// A field is quoted only when it contains the separator, a quote or a line break, and inner
    /// quotes are doubled. For example, a"b;c becomes "a""b;c", so free text such as
    /// interpretations cannot shift the columns.
    /// </summary>
    private static string Csv(string value)
        => value.Contains(';') || value.Contains('"') || value.Contains('\n') || value.Contains('\r')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;

    /// <summary>
    /// Returns a double when the German-culture parse succeeds and is finite, otherwise the
    /// original string. For example, "1234,57" gives 1234.57 and "—" stays "—".
    /// </summary>
    private static object TryNumber(string value)
        => double.TryParse(value, NumberStyles.Any, De, out var n) && double.IsFinite(n) ? n : value;

    /// <summary>
    /// Removes the last eight characters, exactly the length of " Vorjahr". The match ignores case,
    /// and names without the suffix pass through unchanged.
    /// </summary>
    private static string BaseSectionName(string dataSet)
        => dataSet.EndsWith(" Vorjahr", StringComparison.OrdinalIgnoreCase) ? dataSet[..^8] : dataSet;
}
