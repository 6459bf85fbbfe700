/*
 * Maps health data type identifiers to a display name and a category. Identifiers in a fixed table
 * get their listed pair. Any other identifier has its known type prefixes removed and its words
 * split, and always goes into the category "Weitere Daten". The class keeps no state beyond the
 * table, which is filled once at static initialisation.
 */
using System.Text.RegularExpressions;

namespace HealthDesk.Application;

public static partial class HealthTypeCatalog
{
    // Naming of types not listed: HKQuantityTypeIdentifierXyz → 'Xyz', so no type is silently left out.
    private static readonly Dictionary<string, (string Name, string Category)> Known = new(StringComparer.Ordinal)
    {
        ["HKQuantityTypeIdentifierStepCount"] = ("Schritte", "Aktivität"),
        ["HKQuantityTypeIdentifierDistanceWalkingRunning"] = ("Geh-/Laufdistanz", "Aktivität"),
        ["HKQuantityTypeIdentifierFlightsClimbed"] = ("Stockwerke", "Aktivität"),
        ["HKQuantityTypeIdentifierActiveEnergyBurned"] = ("Aktive Energie", "Aktivität"),
        ["HKQuantityTypeIdentifierBasalEnergyBurned"] = ("Ruheenergie", "Aktivität"),
        ["HKQuantityTypeIdentifierAppleExerciseTime"] = ("Trainingszeit", "Aktivität"),
        ["HKQuantityTypeIdentifierAppleStandTime"] = ("Stehzeit", "Aktivität"),
        ["HKQuantityTypeIdentifierHeartRate"] = ("Herzfrequenz", "Herz & Fitness"),
        ["HKQuantityTypeIdentifierRestingHeartRate"] = ("Ruheherzfrequenz", "Herz & Fitness"),
        ["HKQuantityTypeIdentifierWalkingHeartRateAverage"] = ("Ø Herzfrequenz beim Gehen", "Herz & Fitness"),
        ["HKQuantityTypeIdentifierHeartRateVariabilitySDNN"] = ("Herzfrequenzvariabilität (HRV)", "Herz & Fitness"),
        ["HKQuantityTypeIdentifierOxygenSaturation"] = ("Sauerstoffsättigung", "Vitalwerte"),
        ["HKQuantityTypeIdentifierVO2Max"] = ("VO₂max", "Herz & Fitness"),
        ["HKQuantityTypeIdentifierRespiratoryRate"] = ("Atemfrequenz", "Vitalwerte"),
        ["HKQuantityTypeIdentifierBloodPressureSystolic"] = ("Blutdruck systolisch", "Vitalwerte"),
        ["HKQuantityTypeIdentifierBloodPressureDiastolic"] = ("Blutdruck diastolisch", "Vitalwerte"),
        ["HKQuantityTypeIdentifierBodyTemperature"] = ("Körpertemperatur", "Vitalwerte"),
        ["HKQuantityTypeIdentifierAppleSleepingWristTemperature"] = ("Handgelenktemperatur im Schlaf", "Vitalwerte"),
        ["HKQuantityTypeIdentifierBloodGlucose"] = ("Blutzucker", "Vitalwerte"),
        ["HKQuantityTypeIdentifierBodyMass"] = ("Gewicht", "Körper"),
        ["HKQuantityTypeIdentifierBodyMassIndex"] = ("BMI", "Körper"),
        ["HKQuantityTypeIdentifierBodyFatPercentage"] = ("Körperfett", "Körper"),
        ["HKQuantityTypeIdentifierLeanBodyMass"] = ("Fettfreie Körpermasse", "Körper"),
        ["HKQuantityTypeIdentifierHeight"] = ("Körpergröße", "Körper"),
        ["HKQuantityTypeIdentifierWalkingSpeed"] = ("Gehgeschwindigkeit", "Mobilität"),
        ["HKQuantityTypeIdentifierWalkingStepLength"] = ("Schrittlänge", "Mobilität"),
        ["HKQuantityTypeIdentifierWalkingDoubleSupportPercentage"] = ("Doppelstützphase", "Mobilität"),
        ["HKQuantityTypeIdentifierWalkingAsymmetryPercentage"] = ("Geh-Asymmetrie", "Mobilität"),
        ["HKQuantityTypeIdentifierAppleWalkingSteadiness"] = ("Gehstabilität", "Mobilität"),
        ["HKCategoryTypeIdentifierAppleWalkingSteadiness"] = ("Gehstabilität", "Mobilität"),
        ["HKQuantityTypeIdentifierStairAscentSpeed"] = ("Treppenaufstiegsgeschwindigkeit", "Mobilität"),
        ["HKQuantityTypeIdentifierStairDescentSpeed"] = ("Treppenabstiegsgeschwindigkeit", "Mobilität"),
        ["HKQuantityTypeIdentifierSixMinuteWalkTestDistance"] = ("6-Minuten-Gehtest", "Mobilität"),
        ["HKCategoryTypeIdentifierSleepAnalysis"] = ("Schlafanalyse", "Schlaf"),
        ["HKCategoryTypeIdentifierMindfulSession"] = ("Achtsamkeit", "Achtsamkeit"),
    };

    /// <summary>
    /// Exact keys return their table pair. The lookup is ordinal, so differences in case fall
    /// through to the fallback. The identifier must not be null, because Dictionary.TryGetValue
    /// throws on a null key.
    /// </summary>
    public static (string Name, string Category) Describe(string identifier)
    {
        if (Known.TryGetValue(identifier, out var known)) return known;
        // Each prefix is removed wherever it occurs, not only at the start. For example,
        // "HKQuantityTypeIdentifierDietaryWater" becomes "DietaryWater" here and "Dietary Water"
        // after the regex.
        var stripped = identifier
            .Replace("HKQuantityTypeIdentifier", string.Empty, StringComparison.Ordinal)
            .Replace("HKCategoryTypeIdentifier", string.Empty, StringComparison.Ordinal)
            .Replace("HKCharacteristicTypeIdentifier", string.Empty, StringComparison.Ordinal)
            .Replace("HKDataType", string.Empty, StringComparison.Ordinal);
        // Stripping leaves nothing when the identifier is exactly one of the prefixes, so the raw
        // identifier is used instead. Splitting then turns "HKDataType" into "HKData Type".
        if (string.IsNullOrWhiteSpace(stripped)) stripped = identifier;
        // A space goes only between a lowercase letter or digit and the uppercase letter after it,
        // so runs of capitals stay together. For example, "VO2Max" becomes "VO2 Max" and "SDNN" is
        // unchanged.
        stripped = CamelCaseRegex().Replace(stripped, "$1 $2");
        return (stripped, "Weitere Daten");
    }

    /// <summary>
    /// Both characters are captured, so the replacement "$1 $2" keeps them and inserts only the
    /// space between them.
    /// </summary>
    [GeneratedRegex("([a-z0-9])([A-Z])")]
    private static partial Regex CamelCaseRegex();
}
