namespace HealthDesk.Tests;

/// <summary>
/// Three days in March 2024 from a watch (listed first, so preferred) and a phone; the expected
/// figures in the tests are worked out by hand from these lines.
/// </summary>
internal static class SampleData
{
    public const string Steps = "HKQuantityTypeIdentifierStepCount";
    public const string Run = "HKWorkoutActivityTypeRunning";

    public static TestExport Standard() => new TestExport()
        // Steps: day 1 watch 1000 + 500 (phone 1400 dropped), day 2 phone only 1200 + 800, day 3 watch 3000.
        .Record(Steps, "Apple Watch", "1000", "count", "2024-03-01T09:00:00", version: "10.1")
        .Record(Steps, "Apple Watch", "500", "count", "2024-03-01T15:00:00", version: "10.2")
        .Record(Steps, "iPhone", "1400", "count", "2024-03-01T10:00:00")
        .Record(Steps, "iPhone", "1200", "count", "2024-03-02T10:00:00")
        .Record(Steps, "iPhone", "800", "count", "2024-03-02T11:00:00")
        .Record(Steps, "Apple Watch", "3000", "count", "2024-03-03T10:00:00", version: "10.2")
        .Record(Steps, "iPhone", "3100", "count", "2024-03-03T10:00:00")
        // Distance: the watch's 1000 m wins over the phone's 1.5 km on day 1.
        .Record("HKQuantityTypeIdentifierDistanceWalkingRunning", "Apple Watch", "1000", "m", "2024-03-01T09:00:00", version: "10.1")
        .Record("HKQuantityTypeIdentifierDistanceWalkingRunning", "iPhone", "1.5", "km", "2024-03-01T10:00:00")
        .Record("HKQuantityTypeIdentifierRestingHeartRate", "Apple Watch", "60", "count/min", "2024-03-01T06:00:00", version: "10.1")
        .Record("HKQuantityTypeIdentifierRestingHeartRate", "Apple Watch", "56", "count/min", "2024-03-02T06:00:00", version: "10.1")
        .Record("HKQuantityTypeIdentifierRestingHeartRate", "Apple Watch", "62", "count/min", "2024-03-02T18:00:00", version: "10.1")
        .Record("HKQuantityTypeIdentifierHeartRateVariabilitySDNN", "Apple Watch", "40", "ms", "2024-03-01T06:00:00", version: "10.1")
        .Record("HKQuantityTypeIdentifierVO2Max", "Apple Watch", "45", "mL/min·kg", "2024-03-02T08:00:00", version: "10.1")
        // Blood pressure: only day 1 has both values, so it is the latest pair.
        .Record("HKQuantityTypeIdentifierBloodPressureSystolic", "Omron", "120", "mmHg", "2024-03-01T08:00:00")
        .Record("HKQuantityTypeIdentifierBloodPressureDiastolic", "Omron", "80", "mmHg", "2024-03-01T08:00:00")
        .Record("HKQuantityTypeIdentifierBloodPressureSystolic", "Omron", "125", "mmHg", "2024-03-02T08:00:00")
        .Record("HKQuantityTypeIdentifierOxygenSaturation", "Apple Watch", "0.97", "%", "2024-03-02T03:00:00", version: "10.1")
        // Weight and height without a stored BMI: 80 / 1.8² and 81 / 1.8².
        .Record("HKQuantityTypeIdentifierBodyMass", "Waage", "80", "kg", "2024-03-01T07:00:00")
        .Record("HKQuantityTypeIdentifierBodyMass", "Waage", "81", "kg", "2024-03-03T07:00:00")
        .Record("HKQuantityTypeIdentifierHeight", "iPhone", "180", "cm", "2024-03-01T07:00:00")
        // Walking speed 5 km/h, then 1.5 m/s = 5.4 km/h.
        .Record("HKQuantityTypeIdentifierWalkingSpeed", "iPhone", "5", "km/hr", "2024-03-01T12:00:00")
        .Record("HKQuantityTypeIdentifierWalkingSpeed", "iPhone", "1.5", "m/s", "2024-03-02T12:00:00")
        // Heart rate during the first run (07:00–07:30).
        .Record("HKQuantityTypeIdentifierHeartRate", "Apple Watch", "140", "count/min", "2024-03-01T07:02:00", version: "10.1")
        .Record("HKQuantityTypeIdentifierHeartRate", "Apple Watch", "160", "count/min", "2024-03-01T07:05:00", version: "10.1")
        .Record("HKQuantityTypeIdentifierHeartRate", "Apple Watch", "100", "count/min", "2024-03-01T09:00:00", version: "10.1")
        .Summary("2024-03-01", 400, 30, 10)
        .Summary("2024-03-02", 600, 50, 12)
        .Workout(Run, "2024-03-01T07:00:00", 30, 5, 300, route: "route_2024-03-01_7.00am.gpx")
        .Workout(Run, "2024-03-02T07:00:00", 30, 6, 350, asStatistics: true)
        .Workout("HKWorkoutActivityTypeCycling", "2024-03-03T16:00:00", 60, 20, 500)
        // Seven points 250 m apart: 1.5 km, up 2 + 4 + 2 m, down 1 + 1 m.
        .Route("route_2024-03-01_7.00am.gpx", "2024-03-01T07:00:00", 10, 12, 11, 15, 15, 14, 16)
        .Ecg("ecg_2024-03-01.csv", "2024-03-01T08:30:00", 100, -250.5, 1200);
}
