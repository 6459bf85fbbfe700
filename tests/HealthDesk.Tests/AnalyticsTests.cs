/*
 * Tests HealthAnalyticsService against the standard sample export. Every test except the
 * empty-store one starts from ImportStandardAsync, so each asserted figure can be traced by hand
 * to the lines in SampleData.Standard(). Together the tests cover the default period and bucket
 * size, choosing the preferred source per day, unit conversions, BMI derived from height, and
 * workout details with route splits.
 */
using HealthDesk.Domain.Analytics;
using HealthDesk.Infrastructure.Analytics;

namespace HealthDesk.Tests;

public sealed class AnalyticsTests
{
    /// <summary>
    /// The database is switched to a fresh one before the import, so each test sees only the sample
    /// data and nothing from earlier tests.
    /// </summary>
    private static async Task<HealthAnalyticsService> ImportStandardAsync()
    {
        TestExport.UseFreshDatabase();
        await SampleData.Standard().ImportAsync();
        return new HealthAnalyticsService();
    }

    [Fact]
    public async Task GetActivityAsync_TakesThePreferredSourcePerDay()
    {
        var activity = await (await ImportStandardAsync()).GetActivityAsync();

        // Without a period: the twelve months up to the last date, cut at the first one.
        Assert.Equal(new AnalysisPeriod(new(2024, 3, 1), new(2024, 3, 3)), activity.Context.SelectedPeriod);
        Assert.Equal(AnalysisGranularity.Day, activity.Context.Granularity);
        // On 2024-03-03 both sources record steps at 10:00. The watch's 3000 wins over the phone's
        // 3100 because the watch is the preferred source.
        Assert.Equal((new DateOnly(2024, 3, 3), 3000d), (activity.LatestDay, activity.LatestSteps));
        // Daily totals are 1500 (watch 1000 + 500, the phone's 1400 dropped), 2000 (phone only,
        // 1200 + 800) and 3000, so the average is 6500 / 3.
        Assert.Equal(6500 / 3d, activity.AverageStepsPerDay, 6);
        Assert.Equal([1500d, 2000, 3000], activity.StepsTrend.Select(x => x.Value));
        Assert.Equal("01.03.2024", activity.StepsTrend[0].Label);
        // On day 1 the watch's 1000 m wins over the phone's 1.5 km and is reported in kilometres.
        Assert.Equal(1.0, activity.DistanceKm, 6);
        // The figures are (30 + 50) / 2 = 40 and (400 + 600) / 2 = 500. They come from the two
        // summaries only, so the third day without a summary is not counted as zero.
        Assert.Equal((40d, 500d), (activity.AverageExerciseMinutesPerDay, activity.AverageActiveEnergyKcalPerDay));
    }

    [Fact]
    public async Task BuildContext_ChoosesBucketsByPeriodLength()
    {
        var service = await ImportStandardAsync();

        // The period is passed with its start after its end. The assertion below shows the service
        // swaps the two dates.
        var months = await service.GetActivityAsync(new AnalysisPeriod(new(2024, 12, 31), new(2024, 1, 1)));
        var years = await service.GetActivityAsync(new AnalysisPeriod(new(2020, 1, 1), new(2024, 3, 3)));

        Assert.Equal(new AnalysisPeriod(new(2024, 1, 1), new(2024, 12, 31)), months.Context.SelectedPeriod);
        Assert.Equal(AnalysisGranularity.Month, months.Context.Granularity);
        // A period of one year is bucketed by month, giving twelve buckets even though only March
        // holds data.
        Assert.Equal(12, months.StepsTrend.Count);
        // March is the third bucket. Its value is the average of the three daily totals, not their
        // monthly sum, and its label uses the German month name.
        Assert.Equal(("2024-03", "Mär 2024", 6500 / 3d), (months.StepsTrend[2].Key, months.StepsTrend[2].Label, months.StepsTrend[2].Value));
        // An empty bucket is a gap for averages and zero for sums.
        Assert.True(double.IsNaN(months.StepsTrend[0].Value));
        Assert.Equal(0, months.DistanceTrend[0].Value);
        Assert.Equal(AnalysisGranularity.Year, years.Context.Granularity);
        // Over a period of more than four years the buckets are whole years, and every year from
        // 2020 gets a key even though only 2024 has data.
        Assert.Equal(["2020", "2021", "2022", "2023", "2024"], years.StepsTrend.Select(x => x.Key));
    }

    [Fact]
    public async Task Analyses_AreEmptyWithoutACompletedImport()
    {
        TestExport.UseFreshDatabase();
        var service = new HealthAnalyticsService();

        // Assert.Same shows that without a completed import each analysis returns its shared Empty
        // instance rather than a new empty object.
        Assert.Same(ActivityAnalysis.Empty, await service.GetActivityAsync());
        Assert.Same(BodyAnalysis.Empty, await service.GetBodyAsync());
        Assert.Same(SleepAnalysis.Empty, await service.GetSleepAsync());
        Assert.Same(DataQualityAnalysis.Empty, await service.GetDataQualityAsync());
        Assert.Same(EcgAnalysis.Empty, await service.GetEcgAsync());
    }

    [Fact]
    public async Task GetTrainingAsync_FiltersByTypeWithPaceTrend()
    {
        // Filtering by running leaves out the cycling workout: 5 + 6 = 11 km, 30 + 30 min = 1 h
        // and 300 + 350 = 650 kcal.
        var training = await (await ImportStandardAsync()).GetTrainingAsync(activityType: SampleData.Run);

        Assert.Equal(("Laufen", 2, 11d, 1d, 650d), (training.SelectedActivityName, training.WorkoutCount, training.TotalDistanceKm, training.TotalDurationHours, training.TotalEnergyKcal));
        Assert.Equal(("Pace", " min/km"), (training.PerformanceMetricName, training.PerformanceUnit));
        // The pace of each run is its minutes over its kilometres: 30 / 5 = 6 and 30 / 6 = 5
        // min/km.
        Assert.Equal([6d, 5d], training.PerformanceTrend.Select(x => x.Value));
        // The list of sports keeps every sport while one is selected.
        Assert.Equal(["Laufen", "Radfahren"], training.AvailableTypes.Select(x => x.ActivityName));
    }

    [Fact]
    public async Task GetHeartAsync_AveragesPerDay()
    {
        var heart = await (await ImportStandardAsync()).GetHeartAsync();

        // Resting heart rate is averaged per day first: day 1 gives 60 and day 2 gives (56 + 62) /
        // 2 = 59. So the latest value is 59 and the overall average is 59.5.
        Assert.Equal((59d, 59.5d, 40d, 45d), (heart.LatestRestingHeartRate, heart.AverageRestingHeartRate, heart.AverageHrvMs, heart.LatestVo2Max));
        Assert.Equal([60d, 59d], heart.RestingHeartRateTrend.Select(x => x.Value));
    }

    [Fact]
    public async Task GetVitalsAsync_PairsBloodPressureByDayAndConvertsOxygen()
    {
        var vitals = await (await ImportStandardAsync()).GetVitalsAsync();

        Assert.Equal((new DateOnly(2024, 3, 1), 120d, 80d), (vitals.LatestBloodPressureDate, vitals.LatestSystolicMmHg, vitals.LatestDiastolicMmHg));
        // Oxygen saturation is stored as the fraction 0.97 and reported as 97 percent.
        Assert.Equal(97, vitals.LatestOxygenPercent!.Value, 6);
        // The yearly systolic value averages all systolic readings, (120 + 125) / 2, not just the
        // day that has a complete pair.
        Assert.Equal(122.5, Assert.Single(vitals.Years).SystolicMmHg);
    }

    [Fact]
    public async Task GetMobilityAsync_ConvertsSpeedToKmh()
    {
        var mobility = await (await ImportStandardAsync()).GetMobilityAsync();

        // The latest reading, 1.5 m/s, times 3.6 gives 5.4 km/h. The average is (5 + 5.4) / 2 =
        // 5.2.
        Assert.Equal(5.4, mobility.LatestWalkingSpeedKmh!.Value, 6);
        Assert.Equal(5.2, mobility.AverageWalkingSpeedKmh!.Value, 6);
    }

    [Fact]
    public async Task GetBodyAsync_CalculatesBmiFromHeight()
    {
        var body = await (await ImportStandardAsync()).GetBodyAsync();

        // The weight change is 81 − 80 kg. BmiCalculated is true because the sample holds no BMI
        // records, only weight and height.
        Assert.Equal((81d, 1d, 180d, true), (body.LatestWeightKg, body.WeightChangeKg, body.LatestHeightCm, body.BmiCalculated));
        // BMI is weight over height in metres squared: 81 / 1.8² = 81 / 3.24.
        Assert.Equal(81 / 3.24, body.LatestBmi!.Value, 6);
        var year = Assert.Single(body.Years);
        Assert.Equal((2024, 80.5, 81d), (year.Year, year.AverageWeightKg, year.LastWeightKg));
        // The yearly BMI is the mean of the BMI of each weighing, not the BMI of the mean weight.
        Assert.Equal((80 / 3.24 + 81 / 3.24) / 2, year.AverageBmi!.Value, 6);
    }

    [Fact]
    public async Task GetWorkoutDetailsAsync_SplitsTheRouteWithHeartRates()
    {
        var service = await ImportStandardAsync();
        // Only the first run has a route, so Single picks it.
        var run = (await service.GetTrainingAsync()).RecentWorkouts.Single(x => x.HasRoute);

        var details = (await service.GetWorkoutDetailsAsync(run.Id))!;

        // 30 min over 5 km gives a pace of 6 and a speed of 10 km/h. The heart rate of 100 at
        // 09:00 lies outside the run, so only 140 and 160 count.
        Assert.Equal((6d, 10d, 150d, 160d), (details.PaceMinutesPerKm, details.AverageSpeedKmh, details.AverageHeartRateBpm, details.MaximumHeartRateBpm));
        Assert.Equal(7, details.Route!.Points.Count);
        // The route measures 1.5011 km against the workout's stored 5 km, so the difference is
        // negative.
        Assert.Equal(1.5011 - 5, details.RouteDistanceDifferenceKm!.Value, 3);
        Assert.Equal(2, details.Splits.Count);
        var (first, last) = (details.Splits[0], details.Splits[1]);
        // The first split spans five points at 250 m spacing, 4 minutes apart. Along it the
        // elevation rises 2 + 4 = 6 m and falls 1 m, and the only heart rate inside it is the 140
        // at 07:02.
        Assert.Equal(("1. km", 4d, 140d, 6d, 1d), (first.Label, first.DurationMinutes, first.AverageHeartRateBpm, first.AscentMeters, first.DescentMeters));
        // The measured length of the first split is 1.0008 km rather than exactly 1, so its pace
        // is 4 / 1.0008.
        Assert.Equal(4 / 1.0008, first.PaceMinutesPerKm!.Value, 3);
        // The last split holds the remaining half kilometre over 2 minutes, with the 160 bpm
        // sample at 07:05, a fall of 1 m and a rise of 2 m.
        Assert.Equal((0.5, 2d, 160d, 2d, 1d), (Math.Round(last.DistanceKm, 1), last.DurationMinutes, last.MaximumHeartRateBpm, last.AscentMeters, last.DescentMeters));
        // An unknown workout id yields null rather than an exception.
        Assert.Null(await service.GetWorkoutDetailsAsync(999));
    }
}
