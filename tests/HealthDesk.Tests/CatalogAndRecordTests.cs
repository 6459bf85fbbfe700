/*
 * Unit tests without a database. They check how the catalogs turn unknown Apple Health identifiers
 * into readable names, how RecoveryRelationship bands a correlation coefficient, and how
 * AnalysisPeriod counts its days.
 */
using HealthDesk.Application;
using HealthDesk.Domain.Analytics;

namespace HealthDesk.Tests;

/// <summary>The naming and banding rules that the analyses and reports show to the user.</summary>
public sealed class CatalogAndRecordTests
{
    [Fact]
    public void Catalogs_NameUnknownIdentifiersFromTheirSuffix()
    {
        // An unknown identifier loses its prefix, its words are split apart, and it falls into the
        // fallback category "Weitere Daten".
        Assert.Equal(("Headphone Audio Exposure", "Weitere Daten"), HealthTypeCatalog.Describe("HKQuantityTypeIdentifierHeadphoneAudioExposure"));
        // Without a known prefix the whole string is kept. It is split only where a lower-case
        // letter meets an upper-case one, so "HK" and "Data" stay together.
        Assert.Equal(("HKData Type", "Weitere Daten"), HealthTypeCatalog.Describe("HKDataType"));
        Assert.Equal("Swim Bike Run Relay", WorkoutTypeCatalog.Describe("HKWorkoutActivityTypeSwimBikeRunRelay"));
        // A bare workout prefix with nothing after it becomes "Unbekannt".
        Assert.Equal("Unbekannt", WorkoutTypeCatalog.Describe("HKWorkoutActivityType"));
        // Hiking prefers pace over speed, while yoga does not prefer pace.
        Assert.Equal((true, false, false), (WorkoutTypeCatalog.PreferPace("HKWorkoutActivityTypeHiking"), WorkoutTypeCatalog.PreferSpeed("HKWorkoutActivityTypeHiking"), WorkoutTypeCatalog.PreferPace("HKWorkoutActivityTypeYoga")));
    }

    [Fact]
    public void Records_BandCorrelationsAndCountPeriodDays()
    {
        // Only the coefficient varies; the other three arguments are fixed, since only the
        // interpretation band is tested.
        string Band(double? r) => new RecoveryRelationship("A", "B", 10, r).Interpretation;

        // The values sit at the band edges. 0.7 is strong, 0.55 is moderate, −0.39 still counts as
        // weak, and −0.4 already counts as moderate negative.
        Assert.Equal(["starker positiver Zusammenhang", "moderater positiver Zusammenhang", "schwacher oder kein linearer Zusammenhang", "moderater negativer Zusammenhang", "starker negativer Zusammenhang"],
            new double?[] { 0.7, 0.55, -0.39, -0.4, -0.7 }.Select(Band));
        // A period whose start is after its end counts 0 days, not a negative number. The leap
        // year 2024 counts 366 days inclusive.
        Assert.Equal(0, new AnalysisPeriod(new(2024, 3, 2), new(2024, 3, 1)).InclusiveDays);
        Assert.Equal(366, new AnalysisPeriod(new(2024, 1, 1), new(2024, 12, 31)).InclusiveDays);
    }
}
