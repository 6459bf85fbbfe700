/*
 * Loads one workout with its longest GPS route, the heart-rate samples recorded during it, and
 * figures derived from them. The workout row is read first because its import id and time window
 * scope the heart-rate query. The route row and its points are read next on the same open
 * connection. Pace, speed, heart-rate extremes, splits and the GPS distance difference are then
 * computed in memory and returned together as one WorkoutDetails.
 */
using HealthDesk.Application.Analytics;
using HealthDesk.Domain.Analytics;

namespace HealthDesk.Infrastructure.Analytics;

public sealed partial class HealthAnalyticsService : IHealthAnalyticsService
{
    private enum DailyAggregation
    {
        Average = 0,
        SourcePriority = 1
    }

    private interface IDateValue
    {
        DateOnly Date { get; }
    }

    private enum MetricConversion
    {
        None = 0,
        HrvMilliseconds = 1,
        MassKilograms = 2,
        HeightMeters = 3,
        Percentage = 4,
        TemperatureCelsius = 5,
        GlucoseMgDl = 6,
        PressureMmHg = 7,
        SpeedKmh = 8,
        SpeedMetersPerSecond = 9,
        LengthCentimeters = 10,
        DistanceMeters = 11
    }

    /// <summary>
    /// Returns null when the id is zero or negative or when no workout row matches; otherwise
    /// returns details even if the workout has no route or no heart-rate samples.
    /// </summary>
    public async Task<WorkoutDetails?> GetWorkoutDetailsAsync(long workoutId, CancellationToken cancellationToken = default)
    {
        if (workoutId <= 0)
        {
            return null;
        }

        await EnsureDatabaseAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);

        WorkoutSummaryItem? item = null;
        long importId = 0;
        DateTimeOffset? workoutSourceEnd = null;
        await using (var command = connection.CreateCommand())
        {
            command.CommandText =
                """
                SELECT w.id, w.activity_type, w.source_name, w.start_date, w.duration, w.duration_unit,
                       w.total_distance, w.total_distance_unit, w.total_energy, w.total_energy_unit,
                       EXISTS(SELECT 1 FROM workout_routes wr WHERE wr.workout_id=w.id),
                       w.import_id, w.end_date
                FROM workouts w
                WHERE w.id=$id
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$id", workoutId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // ReadWorkoutSummary can yield null for a row it cannot use, and then the result is
            // null as well. Columns 11 and 12 are read by position, so they must stay last in the
            // SELECT in this order.
            if (await reader.ReadAsync(cancellationToken) && ReadWorkoutSummary(reader) is { } workout)
            {
                item = workout;
                importId = reader.GetInt64(11);
                workoutSourceEnd = ParseDate(reader.IsDBNull(12) ? null : reader.GetString(12));
            }
        }

        if (item is null)
        {
            return null;
        }

        // When the stored end date is missing or unparsable, the end is start plus duration, with
        // a negative duration treated as zero; a start of 10:00 with 45 minutes gives 10:45.
        var workoutEnd = workoutSourceEnd ?? item.StartDate.AddMinutes(item.DurationMinutes > 0 ? item.DurationMinutes : 0);
        WorkoutRouteSummary? route = null;
        long? routeId = null;
        string? routeSourceFile = null;
        DateTimeOffset? routeStart = null;
        DateTimeOffset? routeEnd = null;
        var pointCount = 0;
        var routeDistanceKm = 0.0;
        var routeAscent = 0.0;
        var routeDescent = 0.0;
        await using (var routeCommand = connection.CreateCommand())
        {
            // A workout can have several routes; only the one with the most points is loaded, and
            // on a tie the lowest id wins.
            routeCommand.CommandText =
                """
                SELECT id, source_file, start_time, end_time, point_count, distance_km, ascent_m, descent_m
                FROM workout_routes
                WHERE workout_id=$workoutId
                ORDER BY point_count DESC, id
                LIMIT 1;
                """;
            routeCommand.Parameters.AddWithValue("$workoutId", workoutId);
            await using var reader = await routeCommand.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                routeId = reader.GetInt64(0);
                routeSourceFile = reader.GetString(1);
                routeStart = ParseDate(reader.IsDBNull(2) ? null : reader.GetString(2));
                routeEnd = ParseDate(reader.IsDBNull(3) ? null : reader.GetString(3));
                // Convert.ToInt32 throws OverflowException for a stored count beyond the int
                // range.
                pointCount = Convert.ToInt32(reader.GetInt64(4));
                routeDistanceKm = reader.IsDBNull(5) ? 0 : reader.GetDouble(5);
                routeAscent = reader.IsDBNull(6) ? 0 : reader.GetDouble(6);
                routeDescent = reader.IsDBNull(7) ? 0 : reader.GetDouble(7);
            }
        }

        // Points are read only when a route row was found and are ordered by sequence, which the
        // split calculation relies on.
        if (routeId is not null)
        {
            var points = new List<WorkoutRoutePoint>();
            await using var pointCommand = connection.CreateCommand();
            pointCommand.CommandText =
                """
                SELECT sequence, latitude, longitude, elevation_m, recorded_at, distance_from_start_km
                FROM workout_route_points
                WHERE route_id=$routeId
                ORDER BY sequence;
                """;
            pointCommand.Parameters.AddWithValue("$routeId", routeId.Value);
            await using var reader = await pointCommand.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                points.Add(new WorkoutRoutePoint(
                    Convert.ToInt32(reader.GetInt64(0)),
                    reader.GetDouble(1),
                    reader.GetDouble(2),
                    reader.IsDBNull(3) ? null : reader.GetDouble(3),
                    ParseDate(reader.IsDBNull(4) ? null : reader.GetString(4)),
                    reader.IsDBNull(5) ? 0 : reader.GetDouble(5)));
            }

            route = new WorkoutRouteSummary(
                routeId.Value,
                routeSourceFile ?? "GPX-Route",
                routeStart,
                routeEnd,
                pointCount,
                routeDistanceKm,
                routeAscent,
                routeDescent,
                points);
        }

        // Samples are limited to the workout's import and to the start-to-end window computed
        // above.
        var heartRates = await ReadWorkoutHeartRatesAsync(connection, importId, item.StartDate, workoutEnd, cancellationToken);
        // Average and Max throw on an empty sequence, so an empty sample list yields null for both
        // instead.
        var heartRateAverage = heartRates.Count == 0 ? (double?)null : heartRates.Average(x => x.Value);
        var heartRateMax = heartRates.Count == 0 ? (double?)null : heartRates.Max(x => x.Value);
        // Splits need route points, so a workout without a route gets an empty list.
        var splits = route is null ? [] : BuildWorkoutSplits(route.Points, route.DistanceKm, item.DurationMinutes, heartRates);
        // Pace is minutes per kilometre, so 30 minutes over 5 km gives 6.0. Speed is km/h: 5 / (30
        // / 60) = 10. Both are null when distance or duration is not positive.
        var pace = item.DistanceKm > 0 && item.DurationMinutes > 0 ? item.DurationMinutes / item.DistanceKm : (double?)null;
        var speed = item.DistanceKm > 0 && item.DurationMinutes > 0 ? item.DistanceKm / (item.DurationMinutes / 60.0) : (double?)null;
        // Positive when the GPS route is longer than the recorded distance; 5.2 km by GPS against
        // 5.0 km recorded gives about 0.2. It is null when either distance is not positive.
        var gpsDistanceDelta = route is null || route.DistanceKm <= 0 || item.DistanceKm <= 0 ? (double?)null : route.DistanceKm - item.DistanceKm;

        return new WorkoutDetails(item, route, pace, speed, heartRateAverage, heartRateMax, gpsDistanceDelta, splits);
    }
}
