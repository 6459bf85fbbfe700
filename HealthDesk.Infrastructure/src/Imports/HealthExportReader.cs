using System.Globalization;
using System.Runtime.CompilerServices;
using System.Xml;
using HealthDesk.Domain.Analytics;

namespace HealthDesk.Infrastructure.Imports;

/// <summary>One Record element of export.xml; Value is the raw attribute text.</summary>
internal sealed record ExportRecord(
    string Type,
    string SourceName,
    string SourceVersion,
    string? Unit,
    string? Value,
    DateTimeOffset StartDate,
    DateTimeOffset? EndDate);

/// <summary>One ActivitySummary element; Date is the local day it describes.</summary>
internal sealed record ExportActivitySummary(
    string Date,
    double? ActiveEnergy,
    string? ActiveEnergyUnit,
    double? ExerciseMinutes,
    double? StandHours);

/// <summary>
/// One Workout element with its totals (from its attributes, else from its WorkoutStatistics) and
/// the file names of its routes.
/// </summary>
internal sealed record ExportWorkout(
    string ActivityType,
    string? SourceName,
    DateTimeOffset StartDate,
    DateTimeOffset? EndDate,
    double? Duration,
    string? DurationUnit,
    double? Distance,
    string? DistanceUnit,
    double? Energy,
    string? EnergyUnit,
    IReadOnlyList<string> RouteFiles);

/// <summary>The header and the samples (in mV) of one ECG CSV file.</summary>
internal sealed record ExportEcg(
    DateTimeOffset? RecordedAt,
    string Classification,
    string Symptoms,
    string Device,
    double? SampleRateHz,
    IReadOnlyList<double> SamplesMv);

/// <summary>
/// Streaming readers for the files of an export: export.xml, GPX routes and ECG CSVs.
/// </summary>
internal static class HealthExportReader
{
    private const double EarthRadiusKm = 6371.0088;

    /// <summary>
    /// Reads export.xml once, element by element, and yields the top-level Record, Workout and
    /// ActivitySummary elements. Records nested in a Correlation repeat top-level ones and are
    /// skipped; an element without a readable start date is skipped too.
    /// </summary>
    public static async IAsyncEnumerable<object> ReadAsync(Stream stream, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The export carries an internal DTD, which is ignored rather than processed.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            Async = true,
            DtdProcessing = DtdProcessing.Ignore,
            IgnoreComments = true,
            IgnoreWhitespace = true
        });
        while (await reader.ReadAsync())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (reader.NodeType != XmlNodeType.Element || reader.Depth != 1)
                continue;
            switch (reader.LocalName)
            {
                case "Record":
                    if (ParseExportDate(reader.GetAttribute("startDate")) is { } start && reader.GetAttribute("type") is { } type)
                        yield return new ExportRecord(
                            type,
                            reader.GetAttribute("sourceName") ?? string.Empty,
                            reader.GetAttribute("sourceVersion") ?? string.Empty,
                            reader.GetAttribute("unit"),
                            reader.GetAttribute("value"),
                            start,
                            ParseExportDate(reader.GetAttribute("endDate")));
                    break;
                case "ActivitySummary":
                    if (reader.GetAttribute("dateComponents") is { } date)
                        yield return new ExportActivitySummary(
                            date,
                            ParseNumber(reader.GetAttribute("activeEnergyBurned")),
                            reader.GetAttribute("activeEnergyBurnedUnit"),
                            ParseNumber(reader.GetAttribute("appleExerciseTime")),
                            ParseNumber(reader.GetAttribute("appleStandHours")));
                    break;
                case "Workout":
                    if (await ReadWorkoutAsync(reader) is { } workout)
                        yield return workout;
                    break;
            }
        }
    }

    /// <summary>
    /// Reads the points of a GPX file in order, with the cumulative haversine distance from the
    /// first point. Malformed XML throws XmlException.
    /// </summary>
    public static IReadOnlyList<WorkoutRoutePoint> ReadGpx(Stream stream)
    {
        var points = new List<WorkoutRoutePoint>();
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, IgnoreWhitespace = true });
        double? latitude = null, longitude = null, elevation = null;
        DateTimeOffset? time = null;
        while (!reader.EOF)
        {
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName is "ele" or "time" && latitude is not null)
            {
                var isElevation = reader.LocalName == "ele";
                // Reading the content moves on to the next node, so the loop does not read again.
                var text = reader.ReadElementContentAsString();
                if (isElevation)
                    elevation = ParseNumber(text);
                else
                    time = DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value) ? value : null;
                continue;
            }

            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "trkpt")
            {
                latitude = ParseNumber(reader.GetAttribute("lat"));
                longitude = ParseNumber(reader.GetAttribute("lon"));
                elevation = null;
                time = null;
                if (reader.IsEmptyElement)
                    AddPoint();
            }
            else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "trkpt")
            {
                AddPoint();
            }

            reader.Read();
        }

        return points;

        void AddPoint()
        {
            if (latitude is { } lat && longitude is { } lon)
            {
                var distance = points.Count == 0 ? 0 : points[^1].DistanceFromStartKm + HaversineKm(points[^1].Latitude, points[^1].Longitude, lat, lon);
                points.Add(new WorkoutRoutePoint(points.Count, lat, lon, elevation, time, distance));
            }

            latitude = longitude = null;
        }
    }

    /// <summary>
    /// Climb between points first and last of a route: the elevation gained and lost between
    /// neighbouring points; a point without elevation adds nothing.
    /// </summary>
    public static (double Ascent, double Descent) Climb(IReadOnlyList<WorkoutRoutePoint> points, int first, int last)
    {
        double ascent = 0, descent = 0;
        for (var i = first + 1; i <= last; i++)
        {
            if (points[i].ElevationMeters is not { } to || points[i - 1].ElevationMeters is not { } from)
                continue;
            if (to > from) ascent += to - from;
            else descent += from - to;
        }

        return (ascent, descent);
    }

    /// <summary>
    /// Reads an ECG CSV: "key,value" header lines, then one sample per line in µV, returned in mV.
    /// </summary>
    public static ExportEcg ReadEcgCsv(Stream stream)
    {
        var header = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var samples = new List<double>();
        using var reader = new StreamReader(stream);
        while (reader.ReadLine() is { } line)
        {
            var comma = line.IndexOf(',');
            if (comma < 0)
            {
                if (ParseNumber(line) is { } microvolts)
                    samples.Add(microvolts / 1000d);
                continue;
            }

            header.TryAdd(line[..comma].Trim().Trim('"'), line[(comma + 1)..].Trim().Trim('"'));
        }

        var rate = header.GetValueOrDefault("Sample Rate")?.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return new ExportEcg(
            ParseExportDate(header.GetValueOrDefault("Recorded Date")),
            header.GetValueOrDefault("Classification") ?? string.Empty,
            header.GetValueOrDefault("Symptoms") ?? string.Empty,
            header.GetValueOrDefault("Device") ?? string.Empty,
            ParseNumber(rate),
            samples);
    }

    /// <summary>Export dates look like "2024-03-01 07:30:00 +0100".</summary>
    public static DateTimeOffset? ParseExportDate(string? value) =>
        DateTimeOffset.TryParseExact(value?.Trim(), "yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;

    private static double? ParseNumber(string? value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) ? number : null;

    private static async Task<ExportWorkout?> ReadWorkoutAsync(XmlReader reader)
    {
        var start = ParseExportDate(reader.GetAttribute("startDate"));
        var activityType = reader.GetAttribute("workoutActivityType") ?? "HKWorkoutActivityTypeOther";
        var source = reader.GetAttribute("sourceName");
        var end = ParseExportDate(reader.GetAttribute("endDate"));
        var duration = ParseNumber(reader.GetAttribute("duration"));
        var durationUnit = reader.GetAttribute("durationUnit");
        var distance = ParseNumber(reader.GetAttribute("totalDistance"));
        var distanceUnit = reader.GetAttribute("totalDistanceUnit");
        var energy = ParseNumber(reader.GetAttribute("totalEnergyBurned"));
        var energyUnit = reader.GetAttribute("totalEnergyBurnedUnit");
        var routes = new List<string>();
        if (!reader.IsEmptyElement)
        {
            var depth = reader.Depth;
            while (await reader.ReadAsync() && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth))
            {
                if (reader.NodeType != XmlNodeType.Element)
                    continue;
                if (reader.LocalName == "FileReference" && reader.GetAttribute("path") is { } path)
                {
                    routes.Add(Path.GetFileName(path));
                    continue;
                }

                if (reader.LocalName != "WorkoutStatistics" || ParseNumber(reader.GetAttribute("sum")) is not { } sum)
                    continue;
                // Newer exports leave the totals out of the attributes and keep them here.
                var type = reader.GetAttribute("type") ?? string.Empty;
                if (distance is null && type.StartsWith("HKQuantityTypeIdentifierDistance", StringComparison.Ordinal))
                    (distance, distanceUnit) = (sum, reader.GetAttribute("unit"));
                else if (energy is null && type == "HKQuantityTypeIdentifierActiveEnergyBurned")
                    (energy, energyUnit) = (sum, reader.GetAttribute("unit"));
            }
        }

        return start is null
            ? null
            : new ExportWorkout(activityType, source, start.Value, end, duration, durationUnit, distance, distanceUnit, energy, energyUnit, routes);
    }

    private static double HaversineKm(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = (lat2 - lat1) * Math.PI / 180d;
        var dLon = (lon2 - lon1) * Math.PI / 180d;
        var a = Math.Pow(Math.Sin(dLat / 2), 2)
            + Math.Cos(lat1 * Math.PI / 180d) * Math.Cos(lat2 * Math.PI / 180d) * Math.Pow(Math.Sin(dLon / 2), 2);
        return 2 * EarthRadiusKm * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }
}
