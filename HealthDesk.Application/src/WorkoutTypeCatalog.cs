/*
 * Turns workout activity type identifiers into display labels using a fixed table. Unlisted
 * identifiers that carry the shared prefix get the rest of their name split into words; any others
 * pass through unchanged. Two predicates mark a few activities for display by pace or by speed.
 * The class keeps no state besides the read-only table.
 */
namespace HealthDesk.Application;

/// <summary>
/// PreferPace and PreferSpeed compare exact, case-sensitive identifiers, and their sets do not
/// overlap. An activity therefore matches at most one of them; swimming, for example, matches
/// neither.
/// </summary>
public static class WorkoutTypeCatalog
{
    // The workout type is a readable label, not a raw value.
    private static readonly Dictionary<string, string> Names = new(StringComparer.Ordinal)
    {
        ["HKWorkoutActivityTypeAmericanFootball"] = "American Football",
        ["HKWorkoutActivityTypeArchery"] = "Bogenschießen",
        ["HKWorkoutActivityTypeAustralianFootball"] = "Australian Football",
        ["HKWorkoutActivityTypeBadminton"] = "Badminton",
        ["HKWorkoutActivityTypeBarre"] = "Barre",
        ["HKWorkoutActivityTypeBaseball"] = "Baseball",
        ["HKWorkoutActivityTypeBasketball"] = "Basketball",
        ["HKWorkoutActivityTypeBowling"] = "Bowling",
        ["HKWorkoutActivityTypeBoxing"] = "Boxen",
        ["HKWorkoutActivityTypeClimbing"] = "Klettern",
        ["HKWorkoutActivityTypeCooldown"] = "Cooldown",
        ["HKWorkoutActivityTypeCoreTraining"] = "Core-Training",
        ["HKWorkoutActivityTypeCricket"] = "Cricket",
        ["HKWorkoutActivityTypeCrossCountrySkiing"] = "Langlauf",
        ["HKWorkoutActivityTypeCrossTraining"] = "Cross-Training",
        ["HKWorkoutActivityTypeCurling"] = "Curling",
        ["HKWorkoutActivityTypeCycling"] = "Radfahren",
        ["HKWorkoutActivityTypeDance"] = "Tanzen",
        ["HKWorkoutActivityTypeDanceInspiredTraining"] = "Tanztraining",
        ["HKWorkoutActivityTypeDiscSports"] = "Discsport",
        ["HKWorkoutActivityTypeDownhillSkiing"] = "Ski Alpin",
        ["HKWorkoutActivityTypeElliptical"] = "Crosstrainer",
        ["HKWorkoutActivityTypeEquestrianSports"] = "Reitsport",
        ["HKWorkoutActivityTypeFencing"] = "Fechten",
        ["HKWorkoutActivityTypeFishing"] = "Angeln",
        ["HKWorkoutActivityTypeFitnessGaming"] = "Fitness-Gaming",
        ["HKWorkoutActivityTypeFlexibility"] = "Beweglichkeit",
        ["HKWorkoutActivityTypeFunctionalStrengthTraining"] = "Funktionelles Krafttraining",
        ["HKWorkoutActivityTypeGolf"] = "Golf",
        ["HKWorkoutActivityTypeGymnastics"] = "Gymnastik",
        ["HKWorkoutActivityTypeHandCycling"] = "Handbike",
        ["HKWorkoutActivityTypeHandball"] = "Handball",
        ["HKWorkoutActivityTypeHighIntensityIntervalTraining"] = "HIIT",
        ["HKWorkoutActivityTypeHiking"] = "Wandern",
        ["HKWorkoutActivityTypeHockey"] = "Hockey",
        ["HKWorkoutActivityTypeHunting"] = "Jagd",
        ["HKWorkoutActivityTypeJumpRope"] = "Seilspringen",
        ["HKWorkoutActivityTypeKickboxing"] = "Kickboxen",
        ["HKWorkoutActivityTypeLacrosse"] = "Lacrosse",
        ["HKWorkoutActivityTypeMartialArts"] = "Kampfsport",
        ["HKWorkoutActivityTypeMindAndBody"] = "Mind & Body",
        ["HKWorkoutActivityTypeMixedCardio"] = "Gemischtes Cardio",
        ["HKWorkoutActivityTypePaddleSports"] = "Paddelsport",
        ["HKWorkoutActivityTypePickleball"] = "Pickleball",
        ["HKWorkoutActivityTypePilates"] = "Pilates",
        ["HKWorkoutActivityTypePlay"] = "Spiel",
        ["HKWorkoutActivityTypePreparationAndRecovery"] = "Vorbereitung & Regeneration",
        ["HKWorkoutActivityTypeRacquetball"] = "Racquetball",
        ["HKWorkoutActivityTypeRowing"] = "Rudern",
        ["HKWorkoutActivityTypeRugby"] = "Rugby",
        ["HKWorkoutActivityTypeRunning"] = "Laufen",
        ["HKWorkoutActivityTypeSailing"] = "Segeln",
        ["HKWorkoutActivityTypeSkatingSports"] = "Skating",
        ["HKWorkoutActivityTypeSnowSports"] = "Schneesport",
        ["HKWorkoutActivityTypeSnowboarding"] = "Snowboarden",
        ["HKWorkoutActivityTypeSoccer"] = "Fußball",
        ["HKWorkoutActivityTypeSocialDance"] = "Gesellschaftstanz",
        ["HKWorkoutActivityTypeSoftball"] = "Softball",
        ["HKWorkoutActivityTypeSquash"] = "Squash",
        ["HKWorkoutActivityTypeStairClimbing"] = "Treppensteigen",
        ["HKWorkoutActivityTypeStairs"] = "Treppen",
        ["HKWorkoutActivityTypeStepTraining"] = "Step-Training",
        ["HKWorkoutActivityTypeSurfingSports"] = "Surfen",
        ["HKWorkoutActivityTypeSwimming"] = "Schwimmen",
        ["HKWorkoutActivityTypeSwimBikeRun"] = "Triathlon",
        ["HKWorkoutActivityTypeTableTennis"] = "Tischtennis",
        ["HKWorkoutActivityTypeTaiChi"] = "Tai-Chi",
        ["HKWorkoutActivityTypeTennis"] = "Tennis",
        ["HKWorkoutActivityTypeTrackAndField"] = "Leichtathletik",
        ["HKWorkoutActivityTypeTraditionalStrengthTraining"] = "Krafttraining",
        ["HKWorkoutActivityTypeUnderwaterDiving"] = "Tauchen",
        ["HKWorkoutActivityTypeVolleyball"] = "Volleyball",
        ["HKWorkoutActivityTypeWalking"] = "Gehen",
        ["HKWorkoutActivityTypeWaterFitness"] = "Aqua-Fitness",
        ["HKWorkoutActivityTypeWaterPolo"] = "Wasserball",
        ["HKWorkoutActivityTypeWaterSports"] = "Wassersport",
        ["HKWorkoutActivityTypeWheelchairRunPace"] = "Rollstuhl – schnell",
        ["HKWorkoutActivityTypeWheelchairWalkPace"] = "Rollstuhl – normal",
        ["HKWorkoutActivityTypeWrestling"] = "Ringen",
        ["HKWorkoutActivityTypeYoga"] = "Yoga",
        ["HKWorkoutActivityTypeOther"] = "Sonstiges",
    };

    /// <summary>
    /// The table lookup is ordinal and comes first. A null identifier throws from TryGetValue
    /// before the prefix check runs.
    /// </summary>
    public static string Describe(string identifier)
    {
        if (Names.TryGetValue(identifier, out var name)) return name;
        // Only identifiers with the exact, case-sensitive prefix are split. For example,
        // "HKWorkoutActivityTypeIceSkating" gives "Ice Skating". Anything else, including the
        // health catalog's identifiers, is returned verbatim.
        return identifier.StartsWith("HKWorkoutActivityType", StringComparison.Ordinal)
            ? SplitPascalCase(identifier["HKWorkoutActivityType".Length..])
            : identifier;
    }

    /// <summary>Sports shown by average pace: min/km.</summary>
    public static bool PreferPace(string identifier) =>
        identifier is "HKWorkoutActivityTypeRunning" or "HKWorkoutActivityTypeWalking" or "HKWorkoutActivityTypeHiking";

    /// <summary>Sports shown by average speed: km/h.</summary>
    public static bool PreferSpeed(string identifier) =>
        identifier is "HKWorkoutActivityTypeCycling" or "HKWorkoutActivityTypeHandCycling" or "HKWorkoutActivityTypeRowing"
            or "HKWorkoutActivityTypeCrossCountrySkiing" or "HKWorkoutActivityTypeDownhillSkiing";

    /// <summary>
    /// Inserts a space before each uppercase letter whose previous character is not uppercase. It
    /// receives only the text after the workout prefix.
    /// </summary>
    private static string SplitPascalCase(string value)
    {
        // An empty remainder occurs when the identifier is exactly "HKWorkoutActivityType". The
        // method then returns "Unbekannt" instead of an empty label.
        if (string.IsNullOrWhiteSpace(value)) return "Unbekannt";
        // The extra 8 is only an initial capacity. The builder grows on its own if more spaces are
        // inserted.
        var builder = new System.Text.StringBuilder(value.Length + 8);
        // The characters are copied in order. The check below decides for each one whether a space
        // comes first.
        for (var i = 0; i < value.Length; i++)
        {
            // Index 0 never gets a space, so no label starts with a blank. Digits and lowercase
            // letters both count as not uppercase, so "Run2Go" becomes "Run2 Go". A capital after
            // a capital never gets a space, so "HIITWorkout" stays unchanged.
            if (i > 0 && char.IsUpper(value[i]) && !char.IsUpper(value[i - 1])) builder.Append(' ');
            // Every original character is kept; the method only adds spaces and never changes
            // case.
            builder.Append(value[i]);
        }
        // For a remainder that is not empty, the result is at least as long as the input.
        return builder.ToString();
    }
}
