namespace HealthDesk.Domain.Analytics;

/// <summary>
/// Summarizes measured cardiorespiratory observations over the analytics scope.
/// </summary>
/// <param name="Context">The analytics scope used to compute these values.</param>
/// <param name="LatestBloodPressureDate">The most recent blood-pressure observation date.</param>
/// <param name="LatestSystolicMmHg">The most recent systolic pressure in millimeters of mercury.</param>
/// <param name="LatestDiastolicMmHg">The most recent diastolic pressure in millimeters of mercury.</param>
/// <param name="LatestOxygenPercent">The most recent measured oxygen saturation percentage.</param>
/// <param name="AverageOxygenPercent">The scoped mean measured oxygen saturation percentage.</param>
/// <param name="LatestRespiratoryRate">The most recent breaths-per-minute observation.</param>
/// <param name="LatestTemperatureC">The most recent Celsius body-temperature observation.</param>
/// <param name="LatestBloodGlucoseMgDl">The most recent milligrams-per-deciliter glucose observation.</param>
/// <param name="LatestWristTemperatureC">The most recent wrist-temperature observation in Celsius.</param>
/// <param name="SystolicTrend">Blood-pressure systolic samples in the scope.</param>
/// <param name="DiastolicTrend">Blood-pressure diastolic samples in the scope.</param>
/// <param name="OxygenTrend">Blood-oxygen samples in the scope.</param>
/// <param name="RespiratoryTrend">Respiratory-rate samples in the scope.</param>
/// <param name="TemperatureTrend">Body-temperature samples in the scope.</param>
/// <param name="BloodGlucoseTrend">Blood-glucose samples in the scope.</param>
/// <param name="WristTemperatureTrend">Wrist-temperature samples in the scope.</param>
/// <param name="Years">Yearly counts of measured vital-sign observations.</param>
public sealed record VitalsAnalysis(
    AnalysisContext Context,
    DateOnly? LatestBloodPressureDate,
    double? LatestSystolicMmHg,
    double? LatestDiastolicMmHg,
    double? LatestOxygenPercent,
    double? AverageOxygenPercent,
    double? LatestRespiratoryRate,
    double? LatestTemperatureC,
    double? LatestBloodGlucoseMgDl,
    double? LatestWristTemperatureC,
    IReadOnlyList<MetricPoint> SystolicTrend,
    IReadOnlyList<MetricPoint> DiastolicTrend,
    IReadOnlyList<MetricPoint> OxygenTrend,
    IReadOnlyList<MetricPoint> RespiratoryTrend,
    IReadOnlyList<MetricPoint> TemperatureTrend,
    IReadOnlyList<MetricPoint> BloodGlucoseTrend,
    IReadOnlyList<MetricPoint> WristTemperatureTrend,
    IReadOnlyList<VitalYearSummary> Years)
{
    /// <summary>
    /// Gets an empty analytics snapshot.
    /// </summary>
    public static VitalsAnalysis Empty { get; } = new(
        AnalysisContext.Empty,
        default,
        default,
        default,
        default,
        default,
        default,
        default,
        default,
        default,
        Array.Empty<MetricPoint>(),
        Array.Empty<MetricPoint>(),
        Array.Empty<MetricPoint>(),
        Array.Empty<MetricPoint>(),
        Array.Empty<MetricPoint>(),
        Array.Empty<MetricPoint>(),
        Array.Empty<MetricPoint>(),
        Array.Empty<VitalYearSummary>());
}
