/*
 * Builds German-language PDF documents from prepared health analyses: a multi-page period report
 * and a separate ECG printout. Write adds an overview page, then one section page for each
 * analysis that is not null, in a fixed order, and saves the document. Each section page stacks
 * the same three blocks: a row of metric cards with optional previous-year values, a trend chart
 * at y 300, and a details table at y 550. WriteEcg cuts the samples into ten-second strips, three
 * to a page. All drawing goes through SimplePdfDocument and SimplePdfPage with absolute
 * coordinates. Header text sits near y 40 and footer text near 816, so y grows down the page.
 */
using HealthDesk.Domain.Analytics;
using HealthDesk.Domain.Reports;
using System.Globalization;

namespace HealthDesk.Infrastructure.Reporting;

internal static class HealthReportPdfRenderer
{
    /// <summary>
    /// Culture used by N0 and the correlation column, so those numbers get German separators, e.g.
    /// 8234.6 becomes "8.235". Unit, Hours and the interpolated strings format with the current
    /// culture instead.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    /// <summary>
    /// Left inset shared by almost every element. Horizontal rules end at 551.28.
    /// </summary>
    private const double Margin = 44;

    /// <summary>
    /// Page order follows the call order below and matches the list that CountReportPages counts.
    /// The overview footer's "1/total" depends on the two staying in step.
    /// </summary>
    public static void Write(HealthReportSnapshot report, string path)
    {
        var doc = new SimplePdfDocument();
        WriteOverview(doc, report);
        if (report.Activity is not null) WriteActivity(doc, report.Activity, report.PreviousActivity);
        if (report.Training is not null) WriteTraining(doc, report.Training, report.PreviousTraining);
        if (report.Heart is not null) WriteHeart(doc, report.Heart, report.PreviousHeart);
        if (report.Sleep is not null) WriteSleep(doc, report.Sleep, report.PreviousSleep);
        if (report.Body is not null) WriteBody(doc, report.Body, report.PreviousBody);
        if (report.Vitals is not null) WriteVitals(doc, report.Vitals, report.PreviousVitals);
        if (report.Mobility is not null) WriteMobility(doc, report.Mobility, report.PreviousMobility);
        if (report.Recovery is not null) WriteRecovery(doc, report.Recovery, report.PreviousRecovery);
        // The PDF title is built from the period bounds, e.g. "HealthDesk Bericht
        // 01.01.2024-31.03.2024".
        doc.Save(path, $"HealthDesk Bericht {report.Request.Period.From:dd.MM.yyyy}-{report.Request.Period.To:dd.MM.yyyy}");
    }

    /// <summary>
    /// Each strip covers ten seconds and each page holds up to three strips, all drawn on one
    /// shared vertical scale.
    /// </summary>
    public static void WriteEcg(EcgRecordingDetails details, string path)
    {
        var doc = new SimplePdfDocument();
        // A missing or non-positive sample rate falls back to 512 Hz, so the strip length and the
        // seconds labels always have a positive divisor.
        var rate = details.Recording.SampleRateHz ?? 512d;
        if (rate <= 0) rate = 512d;
        // Samples per ten-second strip. At 512 Hz this is 5120; 12000 samples then give ceil(2.34)
        // = 3 strips, which fit on one page.
        var samplesPerStrip = Math.Max(1, (int)Math.Round(rate * 10d));
        // Even with no samples, stripCount stays at 1, so one page with an empty grid is still
        // produced.
        var stripCount = Math.Max(1, (int)Math.Ceiling(details.Samples.Count / (double)samplesPerStrip));
        var pages = (int)Math.Ceiling(stripCount / 3d);
        // One amplitude for every strip: the largest absolute value plus 15 percent headroom,
        // never below 0.2 mV. A peak of 1.2 mV gives 1.38; with no samples it is 0.5.
        var amplitude = Math.Max(0.2, details.Samples.Count == 0 ? 0.5 : details.Samples.Max(s => Math.Abs(s.ValueMv)) * 1.15);
        for (var p = 0; p < pages; p++)
        {
            var page = doc.AddPage();
            Header(page, "EKG-Aufzeichnung", details.Recording.RecordedAtText);
            page.Text(Margin, 76, 10, "Klassifikation: " + details.Recording.Classification, bold: true);
            page.Text(220, 76, 10, "Abtastrate: " + details.Recording.SampleRateText);
            page.Text(390, 76, 10, $"Samples: {details.Recording.SampleCount:N0}");
            page.Text(Margin, 94, 8.5, "Darstellung der aus Apple Health exportierten Messwerte - keine medizinische Interpretation.", color: PdfRgb.Muted);
            for (var i = 0; i < 3; i++)
            {
                // Global strip index across pages. It picks the sample range and the starting
                // second, e.g. strip 4 starts at 40 s.
                var segment = p * 3 + i;
                // The last page can hold fewer than three strips.
                if (segment >= stripCount) break;
                var start = segment * samplesPerStrip;
                var end = Math.Min(details.Samples.Count, start + samplesPerStrip);
                // Strips are placed 220 apart starting at 126, each 170 high, which leaves room
                // for its seconds label above.
                var top = 126 + i * 220;
                DrawEcgStrip(page, details.Samples, start, end, rate, segment * 10d, top, 505, 170, amplitude);
            }
            Footer(page, p + 1, pages);
        }
        doc.Save(path, "HealthDesk EKG");
    }

    /// <summary>
    /// Builds page 1: title, period, creation time, summary cards for the analyses present, and the
    /// list of requested chapters.
    /// </summary>
    private static void WriteOverview(SimplePdfDocument doc, HealthReportSnapshot r)
    {
        var p = doc.AddPage();
        p.Text(Margin, 46, 26, "HealthDesk Gesundheitsbericht", bold: true);
        p.Text(Margin, 82, 12, $"{r.Request.Period.From:dd.MM.yyyy} - {r.Request.Period.To:dd.MM.yyyy}", color: PdfRgb.Muted);
        p.Text(Margin, 104, 9.5, $"Erstellt: {r.CreatedAt.LocalDateTime:g}", color: PdfRgb.Muted);
        if (r.Request.ComparePreviousYear)
            p.Text(Margin, 121, 9.5, "Mit Vergleich zum gleichen Zeitraum des Vorjahres", color: PdfRgb.Muted);
        p.Line(Margin, 146, 551.28, 146, 1.2, PdfRgb.Border);
        p.Text(Margin, 169, 14, "Übersicht", bold: true);
        // Cards for vitals, mobility and recovery appear only when their headline value exists.
        // The other cards appear whenever their analysis is present, showing "—" if the value is
        // missing.
        var cards = new List<(string Title,string Value,PdfRgb Color)>();
        if (r.Activity is not null) cards.Add(("Ø Schritte / Tag", N0(r.Activity.AverageStepsPerDay), PdfRgb.SoftRose));
        if (r.Training is not null) cards.Add(("Trainings", $"{r.Training.WorkoutCount:N0}", PdfRgb.SoftBlue));
        if (r.Heart is not null) cards.Add(("Ø Ruhepuls", Unit(r.Heart.AverageRestingHeartRate,"bpm"), PdfRgb.SoftGreen));
        if (r.Sleep is not null) cards.Add(("Ø Schlaf", Hours(r.Sleep.AverageSleepHours), PdfRgb.SoftAmber));
        if (r.Body is not null) cards.Add(("Gewicht", Unit(r.Body.LatestWeightKg,"kg"), PdfRgb.SoftRose));
        if (r.Vitals is not null && r.Vitals.LatestOxygenPercent.HasValue) cards.Add(("Sauerstoff", Unit(r.Vitals.LatestOxygenPercent,"%"), PdfRgb.SoftBlue));
        if (r.Mobility is not null && r.Mobility.LatestWalkingSpeedKmh.HasValue) cards.Add(("Gehgeschwindigkeit", Unit(r.Mobility.LatestWalkingSpeedKmh,"km/h"), PdfRgb.SoftGreen));
        if (r.Recovery is not null && r.Recovery.HrvAverage7Days.HasValue) cards.Add(("HRV Ø 7 Tage", Unit(r.Recovery.HrvAverage7Days,"ms"), PdfRgb.SoftAmber));
        for (var i = 0; i < cards.Count; i++)
        {
            // Two-column grid filled row by row. Card 3 (index 2) lands at column 0, row 1, y 282.
            var col = i % 2; var row = i / 2;
            var x = Margin + col * 262; var y = 196 + row * 86;
            p.Rect(x, y, 242, 72, cards[i].Color, PdfRgb.Border, 1);
            p.Text(x + 14, y + 15, 9, cards[i].Title.ToUpperInvariant(), color: PdfRgb.Muted);
            p.Text(x + 14, y + 34, 18, cards[i].Value, bold: true);
        }
        // Continues below the last card row. Five cards take ceil(2.5) = 3 rows, giving 196 + 258
        // + 20 = 474. With no cards it is 216.
        var ty = 196 + Math.Ceiling(cards.Count / 2d) * 86 + 20;
        p.Text(Margin, ty, 11, "Enthaltene Kapitel", bold: true); ty += 22;
        // Chapter names come from the requested section flags, not from which analyses are
        // non-null, so the two can differ.
        foreach (var name in SelectedNames(r.Request.Sections))
        {
            p.Circle(48, ty + 5, 2.5, PdfRgb.Accent);
            p.Text(59, ty, 9.5, name);
            ty += 18;
        }
        p.Text(Margin, 780, 8, "HealthDesk stellt importierte Gesundheitsdaten dar und ersetzt keine medizinische Beurteilung.", color: PdfRgb.Muted);
        // The page total counts this page plus every non-null analysis.
        Footer(p, 1, CountReportPages(r));
    }

    private static void WriteActivity(SimplePdfDocument doc, ActivityAnalysis a, ActivityAnalysis? prev)
    {
        var p = SectionPage(doc, "Aktivität", "Schritte, Distanz, Energie und Training");
        // Each card shows the previous period's value only when Prev gets a real value. A null
        // previous analysis yields "—" or null, which Prev turns into an empty string, so the line
        // is left out.
        DrawMetricCards(p,
            ("Ø Schritte/Tag", N0(a.AverageStepsPerDay), Prev(N0(prev?.AverageStepsPerDay))),
            ("Distanz", Unit(a.DistanceKm,"km"), Prev(Unit(prev?.DistanceKm,"km"))),
            ("Ø Energie/Tag", Unit(a.AverageActiveEnergyKcalPerDay,"kcal"), Prev(Unit(prev?.AverageActiveEnergyKcalPerDay,"kcal"))),
            ("Ø Training/Tag", Unit(a.AverageExerciseMinutesPerDay,"min"), Prev(Unit(prev?.AverageExerciseMinutesPerDay,"min"))));
        DrawTrend(p, "Schritte", a.StepsTrend, "Schritte", 300);
        // At most eight yearly rows are shown, because DrawYearTable truncates.
        DrawYearTable(p, 550, a.Years.Select(y => (y.Year.ToString(), N0(y.AverageStepsPerDay), $"{y.DistanceKm:N1} km", $"{y.ExerciseHours:N1} h")), ["Jahr","Ø Schritte","Distanz","Training"]);
    }

    private static void WriteTraining(SimplePdfDocument doc, TrainingAnalysis a, TrainingAnalysis? prev)
    {
        var p = SectionPage(doc, "Training", "Workouts, Umfang und Entwicklung");
        DrawMetricCards(p,
            ("Workouts", $"{a.WorkoutCount:N0}", Prev(prev is null ? null : $"{prev.WorkoutCount:N0}")),
            ("Distanz", Unit(a.TotalDistanceKm,"km"), Prev(Unit(prev?.TotalDistanceKm,"km"))),
            ("Dauer", Unit(a.TotalDurationHours,"h"), Prev(Unit(prev?.TotalDurationHours,"h"))),
            ("Energie", Unit(a.TotalEnergyKcal,"kcal"), Prev(Unit(prev?.TotalEnergyKcal,"kcal"))));
        DrawTrend(p, "Trainingsdistanz", a.DistanceTrend, "km", 300);
        // Only the first eight activity types are listed, in the order the analysis supplies them.
        var types = a.Types.Take(8).Select(t => (t.ActivityName, $"{t.WorkoutCount:N0}", $"{t.DistanceKm:N1} km", $"{t.DurationHours:N1} h"));
        DrawYearTable(p, 550, types, ["Sportart","Workouts","Distanz","Dauer"]);
    }

    private static void WriteHeart(SimplePdfDocument doc, HeartAnalysis a, HeartAnalysis? prev)
    {
        var p = SectionPage(doc, "Herz & Fitness", "Ruhepuls, HRV und VO2max");
        DrawMetricCards(p,
            ("Ruhepuls aktuell", Unit(a.LatestRestingHeartRate,"bpm"), Prev(Unit(prev?.LatestRestingHeartRate,"bpm"))),
            ("Ø Ruhepuls", Unit(a.AverageRestingHeartRate,"bpm"), Prev(Unit(prev?.AverageRestingHeartRate,"bpm"))),
            ("Ø HRV", Unit(a.AverageHrvMs,"ms"), Prev(Unit(prev?.AverageHrvMs,"ms"))),
            ("VO2max", Unit(a.LatestVo2Max,"ml/kg/min"), Prev(Unit(prev?.LatestVo2Max,"ml/kg/min"))));
        DrawTrend(p, "Ruhepuls", a.RestingHeartRateTrend, "bpm", 300);
        DrawYearTable(p, 550, a.Years.Select(y => (y.Year.ToString(), Unit(y.RestingHeartRate,"bpm"), Unit(y.HrvMs,"ms"), Unit(y.Vo2Max,"ml/kg/min"))), ["Jahr","Ruhepuls","HRV","VO2max"]);
    }

    private static void WriteSleep(SimplePdfDocument doc, SleepAnalysis a, SleepAnalysis? prev)
    {
        var p = SectionPage(doc, "Schlaf", "Schlafdauer und Schlafphasen");
        DrawMetricCards(p,
            ("Letzte Nacht", Hours(a.LatestNightHours), Prev(prev is null ? null : Hours(prev.LatestNightHours))),
            ("Ø Schlaf", Hours(a.AverageSleepHours), Prev(prev is null ? null : Hours(prev.AverageSleepHours))),
            ("Ø Tiefschlaf", Hours(a.AverageDeepHours), Prev(prev is null ? null : Hours(prev.AverageDeepHours))),
            ("Ø REM", Hours(a.AverageRemHours), Prev(prev is null ? null : Hours(prev.AverageRemHours))));
        DrawTrend(p, "Schlafdauer", a.SleepTrend, "h", 300);
        DrawYearTable(p, 550, a.Years.Select(y => (y.Year.ToString(), $"{y.Nights:N0}", Hours(y.AverageAsleepHours), Hours(y.AverageDeepHours))), ["Jahr","Nächte","Ø Schlaf","Ø Tief"]);
    }

    private static void WriteBody(SimplePdfDocument doc, BodyAnalysis a, BodyAnalysis? prev)
    {
        var p = SectionPage(doc, "Körper & Zusammensetzung", "Gewicht, BMI, Körperfett und fettfreie Masse");
        DrawMetricCards(p,
            ("Gewicht", Unit(a.LatestWeightKg,"kg"), Prev(Unit(prev?.LatestWeightKg,"kg"))),
            ("BMI", Unit(a.LatestBmi, a.BmiCalculated ? "berechnet" : ""), Prev(Unit(prev?.LatestBmi,""))),
            ("Körperfett", Unit(a.LatestBodyFatPercent,"%"), Prev(Unit(prev?.LatestBodyFatPercent,"%"))),
            ("Fettfreie Masse", Unit(a.LatestLeanMassKg,"kg"), Prev(Unit(prev?.LatestLeanMassKg,"kg"))));
        DrawTrend(p, "Gewicht", a.WeightTrend, "kg", 300);
        DrawYearTable(p, 550, a.Years.Select(y => (y.Year.ToString(), Unit(y.LastWeightKg,"kg"), Unit(y.AverageBmi,"BMI"), Unit(y.AverageBodyFatPercent,"%"))), ["Jahr","Gewicht","Ø BMI","Ø Körperfett"]);
    }

    private static void WriteVitals(SimplePdfDocument doc, VitalsAnalysis a, VitalsAnalysis? prev)
    {
        var p = SectionPage(doc, "Vitalwerte", "Blutdruck, Sauerstoff und weitere Vitalparameter");
        DrawMetricCards(p,
            ("Blutdruck", BloodPressure(a.LatestSystolicMmHg,a.LatestDiastolicMmHg), Prev(BloodPressure(prev?.LatestSystolicMmHg,prev?.LatestDiastolicMmHg))),
            ("Sauerstoff", Unit(a.LatestOxygenPercent,"%"), Prev(Unit(prev?.LatestOxygenPercent,"%"))),
            ("Atemfrequenz", Unit(a.LatestRespiratoryRate,"/min"), Prev(Unit(prev?.LatestRespiratoryRate,"/min"))),
            ("Temperatur", Unit(a.LatestTemperatureC,"°C"), Prev(Unit(prev?.LatestTemperatureC,"°C"))));
        // Falls back to the respiratory trend when there are no oxygen points. The title and unit
        // on the next line use the same test, so they always match the plotted series.
        var chart = a.OxygenTrend.Count > 0 ? a.OxygenTrend : a.RespiratoryTrend;
        DrawTrend(p, a.OxygenTrend.Count > 0 ? "Sauerstoffsättigung" : "Atemfrequenz", chart, a.OxygenTrend.Count > 0 ? "%" : "/min", 300);
        DrawYearTable(p, 550, a.Years.Select(y => (y.Year.ToString(), BloodPressure(y.SystolicMmHg,y.DiastolicMmHg), Unit(y.OxygenPercent,"%"), Unit(y.RespiratoryRate,"/min"))), ["Jahr","Blutdruck","O2","Atemfrequenz"]);
    }

    private static void WriteMobility(SimplePdfDocument doc, MobilityAnalysis a, MobilityAnalysis? prev)
    {
        var p = SectionPage(doc, "Mobilität", "Gangbild, Gehgeschwindigkeit und Stabilität");
        DrawMetricCards(p,
            ("Gehgeschwindigkeit", Unit(a.LatestWalkingSpeedKmh,"km/h"), Prev(Unit(prev?.LatestWalkingSpeedKmh,"km/h"))),
            ("Schrittlänge", Unit(a.LatestStepLengthCm,"cm"), Prev(Unit(prev?.LatestStepLengthCm,"cm"))),
            ("Geh-Asymmetrie", Unit(a.LatestAsymmetryPercent,"%"), Prev(Unit(prev?.LatestAsymmetryPercent,"%"))),
            ("Doppelstützphase", Unit(a.LatestDoubleSupportPercent,"%"), Prev(Unit(prev?.LatestDoubleSupportPercent,"%"))));
        DrawTrend(p, "Gehgeschwindigkeit", a.WalkingSpeedTrend, "km/h", 300);
        DrawYearTable(p, 550, a.Years.Select(y => (y.Year.ToString(), Unit(y.WalkingSpeedKmh,"km/h"), Unit(y.StepLengthCm,"cm"), Unit(y.AsymmetryPercent,"%"))), ["Jahr","Geschwindigkeit","Schrittlänge","Asymmetrie"]);
    }

    private static void WriteRecovery(SimplePdfDocument doc, RecoveryAnalysis a, RecoveryAnalysis? prev)
    {
        var p = SectionPage(doc, "Regeneration & Trends", "Schlaf, HRV, Ruhepuls und Training im Zusammenhang");
        DrawMetricCards(p,
            ("Schlaf Ø 7 Tage", Unit(a.SleepAverage7Days,"h"), Prev(Unit(prev?.SleepAverage7Days,"h"))),
            ("HRV Ø 7 Tage", Unit(a.HrvAverage7Days,"ms"), Prev(Unit(prev?.HrvAverage7Days,"ms"))),
            ("Ruhepuls Ø 7 Tage", Unit(a.RestingHeartRateAverage7Days,"bpm"), Prev(Unit(prev?.RestingHeartRateAverage7Days,"bpm"))),
            ("Training 7 Tage", Unit(a.TrainingHours7Days,"h"), Prev(prev is null ? null : Unit(prev.TrainingHours7Days,"h"))));
        DrawTrend(p, "HRV", a.HrvTrend, "ms", 300);
        // Correlation is shown with three decimals in German format, e.g. 0.4567 becomes "0,457".
        // A missing value shows as "—".
        var rows = a.Relationships.Take(8).Select(x => (x.FirstMetric + " / " + x.SecondMetric, x.PairedDays.ToString(), x.Correlation?.ToString("0.000", De) ?? "—", x.Interpretation));
        DrawYearTable(p, 550, rows, ["Vergleich","Tage","r","Einordnung"]);
        p.Text(Margin, 790, 8, "Korrelation beschreibt einen statistischen Zusammenhang, keine Ursache.", color: PdfRgb.Muted);
    }

    /// <summary>
    /// Section pages get the same footer rule and footer text that Footer draws, but no page
    /// number.
    /// </summary>
    private static SimplePdfPage SectionPage(SimplePdfDocument doc, string title, string subtitle)
    {
        var p = doc.AddPage();
        Header(p, title, subtitle);
        p.Line(Margin, 804, 551.28, 804, 0.7, PdfRgb.Border);
        p.Text(Margin, 816, 7.5, "HealthDesk 0.9.0 · ObveMex Software Consulting", color: PdfRgb.Muted);
        return p;
    }

    /// <summary>
    /// Shared by section pages and ECG pages. The rule at y 94 closes the title block.
    /// </summary>
    private static void Header(SimplePdfPage p, string title, string subtitle)
    {
        p.Text(Margin, 40, 22, title, bold: true);
        p.Text(Margin, 70, 9.5, subtitle, color: PdfRgb.Muted);
        p.Line(Margin, 94, 551.28, 94, 1, PdfRgb.Border);
    }

    private static void Footer(SimplePdfPage p, int page, int total)
    {
        p.Line(Margin, 804, 551.28, 804, 0.7, PdfRgb.Border);
        p.Text(Margin, 816, 7.5, "HealthDesk 0.9.0 · ObveMex Software Consulting", color: PdfRgb.Muted);
        p.Text(500, 816, 7.5, $"{page}/{total}", color: PdfRgb.Muted);
    }

    /// <summary>
    /// Expects up to four cards in one row, 128.5 apart and 119 wide. Four cards span from 44 to
    /// 548.5. Background colours cycle by index.
    /// </summary>
    private static void DrawMetricCards(SimplePdfPage p, params (string Title, string Value, string Prev)[] cards)
    {
        for (var i = 0; i < cards.Length; i++)
        {
            var x = Margin + i * 128.5;
            var colors = new[] { PdfRgb.SoftRose, PdfRgb.SoftBlue, PdfRgb.SoftGreen, PdfRgb.SoftAmber };
            p.Rect(x, 120, 119, 98, colors[i % 4], PdfRgb.Border, 1);
            p.Text(x + 10, 136, 7.5, cards[i].Title.ToUpperInvariant(), color: PdfRgb.Muted);
            p.Text(x + 10, 158, 14.5, cards[i].Value, bold: true);
            // Blank previous values, which Prev produces for missing data, draw no third line.
            if (!string.IsNullOrWhiteSpace(cards[i].Prev))
                p.Text(x + 10, 188, 7.5, cards[i].Prev, color: PdfRgb.Muted);
        }
    }

    /// <summary>
    /// Draws a 507 by 190 framed line chart whose top edge is at the given y. Its title sits 24
    /// above.
    /// </summary>
    private static void DrawTrend(SimplePdfPage p, string title, IReadOnlyList<MetricPoint> points, string unit, double top)
    {
        p.Text(Margin, top - 24, 12, title, bold: true);
        const double left = Margin;
        const int width = 507;
        const int height = 190;
        p.Rect(left, top, width, height, new PdfRgb(0.995, 0.996, 0.997), PdfRgb.Border);
        // NaN and infinite values are dropped before scaling. If none remain, the chart shows a
        // message and nothing else.
        var finite = points.Where(v => double.IsFinite(v.Value)).ToArray();
        if (finite.Length == 0) { p.Text(left + 16, top + 82, 10, "Keine Werte im gewählten Zeitraum.", color: PdfRgb.Muted); return; }
        // Caps the plotted points at 140 to keep the path short.
        var shown = Sample(finite, 140);
        var min = shown.Min(v => v.Value); var max = shown.Max(v => v.Value);
        // A flat series would make max - min zero and divide by zero below. Widening by ±1 draws
        // it as a centred line, e.g. all 60 plots within 59..61.
        if (Math.Abs(max - min) < 0.00001) { min -= 1; max += 1; }
        // Inner plot area: 48 in from the left for the value labels, 442 wide and 135 high.
        var x0 = left + 48; var y0 = top + 20; var w = width - 65; var h = height - 55;
        for (var g = 0; g <= 4; g++) { var y = y0 + g * h / 4; p.Line(x0, y, x0 + w, y, 0.5, PdfRgb.GridMinor); }
        var coords = new List<(double x,double y)>();
        for (var i = 0; i < shown.Count; i++)
        {
            // A single point is centred. Otherwise the points spread evenly, with the first on the
            // left edge and the last on the right.
            var x = x0 + (shown.Count == 1 ? w / 2 : i * w / (shown.Count - 1));
            // Inverted so the maximum sits at the top (y0) and the minimum at the bottom (y0 + h).
            var y = y0 + (max - shown[i].Value) / (max - min) * h;
            coords.Add((x,y));
        }
        p.Polyline(coords, 1.5, PdfRgb.Accent);
        p.Text(left + 8, y0 - 1, 7.5, $"{max:0.##} {unit}", color: PdfRgb.Muted);
        p.Text(left + 8, y0 + h - 4, 7.5, $"{min:0.##} {unit}", color: PdfRgb.Muted);
        p.Text(x0, top + height - 24, 7.5, shown[0].Label, color: PdfRgb.Muted);
        // The last label is pulled 70 left of the right edge so it stays inside the frame.
        p.Text(x0 + w - 70, top + height - 24, 7.5, shown[^1].Label, color: PdfRgb.Muted);
    }

    /// <summary>
    /// Draws a four-column table of at most eight rows. When there are no rows it draws nothing,
    /// not even the heading.
    /// </summary>
    private static void DrawYearTable(SimplePdfPage p, double top, IEnumerable<(string A,string B,string C,string D)> source, string[] headers)
    {
        var rows = source.Take(8).ToList();
        if (rows.Count == 0) return;
        p.Text(Margin, top - 22, 11, "Details", bold: true);
        // The widths sum to 507, the same as the trend chart above.
        var widths = new[] { 170.0, 105, 105, 127 };
        var x = Margin;
        p.Rect(x, top, widths.Sum(), 25, PdfRgb.SoftBlue, PdfRgb.Border);
        var cx = x;
        for (var i = 0; i < 4; i++) { p.Text(cx + 7, top + 7, 7.5, headers[i], bold: true); cx += widths[i]; }
        for (var r = 0; r < rows.Count; r++)
        {
            var y = top + 25 + r * 24;
            // Alternating light fill. Eight rows end at 550 + 25 + 192 = 767, above the footer
            // rule at 804.
            p.Rect(x, y, widths.Sum(), 24, r % 2 == 0 ? new PdfRgb(0.985,0.987,0.989) : new PdfRgb(1,1,1), PdfRgb.Border, 0.4);
            var vals = new[] { rows[r].A, rows[r].B, rows[r].C, rows[r].D };
            cx = x;
            // The first column allows 28 characters and the others 18, so long text stays within
            // its cell.
            for (var c = 0; c < 4; c++) { p.Text(cx + 7, y + 7, 7.2, Short(vals[c], c == 0 ? 28 : 18)); cx += widths[c]; }
        }
    }

    private static void DrawEcgStrip(SimplePdfPage p, IReadOnlyList<EcgSample> samples, int start, int end, double rate, double startSecond, double top, double width, double height, double amplitude)
    {
        // Label covers the strip's start and end seconds. A final strip of 1760 samples at 512 Hz
        // starting at 20 s reads "20-23.4 s".
        p.Text(Margin, top - 14, 8, $"{startSecond:0}-{startSecond + (end - start) / rate:0.#} s", color: PdfRgb.Muted);
        p.Rect(Margin, top, width, height, new PdfRgb(1,1,1), PdfRgb.Border);
        // Fine grid every 10 points, heavier every 50, in both directions.
        for (var x = 0; x <= width; x += 10) p.Line(Margin + x, top, Margin + x, top + height, x % 50 == 0 ? 0.55 : 0.25, x % 50 == 0 ? PdfRgb.GridMajor : PdfRgb.GridMinor);
        for (var y = 0; y <= height; y += 10) p.Line(Margin, top + y, Margin + width, top + y, y % 50 == 0 ? 0.55 : 0.25, y % 50 == 0 ? PdfRgb.GridMajor : PdfRgb.GridMinor);
        // The grid is drawn even for an empty range. Only the trace is skipped.
        if (end <= start) return;
        var count = end - start; const int maxRendered = 900;
        // Integer division thins the trace to roughly 900 points or more. 5120 samples give step
        // 5, about 1024 points.
        var step = Math.Max(1, count / maxRendered);
        var path = new List<(double x,double y)>();
        for (var i = start; i < end; i += step)
        {
            // Max(1, …) keeps a one-sample strip from dividing by zero. Dividing by count - 1 maps
            // the range across the full strip width.
            var progress = (i - start) / (double)Math.Max(1, count - 1);
            var x = Margin + progress * width;
            var value = Math.Clamp(samples[i].ValueMv, -amplitude, amplitude);
            // Values are clamped to ±amplitude. Full amplitude reaches 42% of the strip height
            // from the centre line, i.e. 71.4 of 85 for a 170-high strip.
            var y = top + height / 2 - (value / amplitude) * (height * 0.42);
            path.Add((x,y));
        }
        p.Polyline(path, 0.8, PdfRgb.Text);
    }

    /// <summary>
    /// Returns the list unchanged when it already fits. Otherwise it picks max indices evenly
    /// spread, always including the first and last points.
    /// </summary>
    private static IReadOnlyList<MetricPoint> Sample(IReadOnlyList<MetricPoint> points, int max)
    {
        if (points.Count <= max) return points;
        var result = new List<MetricPoint>(max);
        // With 281 points and max 140, index = round(i * 280 / 139): i = 1 gives 2 and i = 139
        // gives 280.
        for (var i = 0; i < max; i++) result.Add(points[(int)Math.Round(i * (points.Count - 1d) / (max - 1d))]);
        return result;
    }

    /// <summary>
    /// One overview page plus one page per non-null analysis, the same test Write applies.
    /// </summary>
    private static int CountReportPages(HealthReportSnapshot r) => 1 + new object?[]{r.Activity,r.Training,r.Heart,r.Sleep,r.Body,r.Vitals,r.Mobility,r.Recovery}.Count(x => x is not null);

    /// <summary>
    /// Yields chapter names in the same order Write emits sections, one for each flag set in the
    /// request.
    /// </summary>
    private static IEnumerable<string> SelectedNames(HealthReportSection sections)
    {
        if (sections.HasFlag(HealthReportSection.Activity)) yield return "Aktivität";
        if (sections.HasFlag(HealthReportSection.Training)) yield return "Training";
        if (sections.HasFlag(HealthReportSection.Heart)) yield return "Herz & Fitness";
        if (sections.HasFlag(HealthReportSection.Sleep)) yield return "Schlaf";
        if (sections.HasFlag(HealthReportSection.Body)) yield return "Körper & Zusammensetzung";
        if (sections.HasFlag(HealthReportSection.Vitals)) yield return "Vitalwerte";
        if (sections.HasFlag(HealthReportSection.Mobility)) yield return "Mobilität";
        if (sections.HasFlag(HealthReportSection.Recovery)) yield return "Regeneration & Trends";
    }

    /// <summary>
    /// Missing and non-finite values become "—". TrimEnd drops the space left by an empty unit.
    /// </summary>
    private static string Unit(double? value, string unit) => value is null || !double.IsFinite(value.Value) ? "—" : $"{value.Value:0.##} {unit}".TrimEnd();
    private static string N0(double? value) => value is null || !double.IsFinite(value.Value) ? "—" : value.Value.ToString("N0", De);
    private static string Hours(double value) => $"{value:0.##} h";
    private static string BloodPressure(double? sys, double? dia) => sys is null || dia is null ? "—" : $"{sys.Value:0}/{dia.Value:0} mmHg";
    /// <summary>
    /// Returns an empty string for blank or "—" input, so missing previous values hide the line
    /// entirely instead of printing "Vorjahr: —".
    /// </summary>
    private static string Prev(string value) => string.IsNullOrWhiteSpace(value) || value == "—" ? string.Empty : "Vorjahr: " + value;
    /// <summary>
    /// Keeps max - 1 characters plus an ellipsis, so the result is exactly max long: a 30-character
    /// name with max 28 becomes 27 characters plus "…". Max(1, …) keeps at least one character for
    /// very small limits.
    /// </summary>
    private static string Short(string value, int max) => value.Length <= max ? value : value[..Math.Max(1, max - 1)] + "…";
}
