/*
 * Displays a workout route on OpenStreetMap raster tiles in a WPF control that can be panned by
 * dragging and zoomed with the wheel or buttons. SetRoute stores filtered points. Once the control
 * is loaded and sized, FitRoute picks the deepest zoom at which the route's projected box fits the
 * viewport. RenderMap then clears the canvas and lays out tile images, the route polyline and
 * markers in Web Mercator pixel space. Each tile is filled asynchronously from a shared in-memory
 * cache, a disk cache or a throttled download, and a per-render generation number plus
 * cancellation token keep late results from older renders off the canvas and out of its counters.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Navigation = System.Windows.Navigation;
using Path = System.IO.Path;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using HealthDesk.Domain.Analytics;

namespace HealthDesk.Desktop.Controls;

public partial class OpenStreetMapRouteMap : UserControl
{
    /// <summary>
    /// Tiles are 256 pixels square, zoom is kept within 2..19, and latitude is clamped to the Web
    /// Mercator limit where the projected world becomes square.
    /// </summary>
    private const int TileSize = 256;
    private const int MinZoom = 2;
    private const int MaxZoom = 19;
    private const double MaxMercatorLatitude = 85.05112878;

    /// <summary>
    /// Shared by every instance: one HttpClient, a gate allowing at most four downloads at once,
    /// and decoded bitmaps keyed "zoom/x/y", to which entries are only ever added in this code.
    /// </summary>
    private static readonly HttpClient TileClient = CreateTileClient();
    private static readonly SemaphoreSlim TileDownloadGate = new(4, 4);
    private static readonly ConcurrentDictionary<string, BitmapSource> MemoryCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Disk tiles are stored as root/zoom/x/y.png beneath the user's local application data folder.
    /// </summary>
    private readonly string _cacheRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "HealthDesk",
        "MapCache",
        "OpenStreetMap");

    /// <summary>
    /// _points is a filtered snapshot, the center fields give the view center in degrees, and
    /// _routeNeedsFit defers fitting until the control has a usable size.
    /// </summary>
    private IReadOnlyList<WorkoutRoutePoint> _points = [];
    private double _centerLatitude;
    private double _centerLongitude;
    private int _zoom = 14;
    private bool _routeNeedsFit;
    private bool _isDragging;
    /// <summary>
    /// Mouse position and world-pixel center captured when a drag starts; the drag offset is
    /// measured from these.
    /// </summary>
    private Point _dragStart;
    private WorldPoint _dragStartCenter;
    /// <summary>
    /// Incremented on every render, so any tile task holding an older value knows its results are
    /// stale.
    /// </summary>
    private int _renderGeneration;
    /// <summary>
    /// Count tiles still loading and tiles that loaded, for the current generation only.
    /// </summary>
    private int _pendingTiles;
    private int _successfulTiles;
    private CancellationTokenSource? _renderCancellation;


    public OpenStreetMapRouteMap()
    {
        InitializeComponent();
        // A route set before loading was only stored, so the deferred fit or first render happens
        // here.
        Loaded += (_, _) =>
        {
            if (_routeNeedsFit) FitRoute();
            else RenderMap();
        };
        // Size changes before loading are ignored; afterwards, a fit still pending (for example
        // one that found the control too small) is retried.
        SizeChanged += (_, _) =>
        {
            if (!IsLoaded) return;
            if (_routeNeedsFit) FitRoute();
            else RenderMap();
        };
    }

    public void SetRoute(IEnumerable<WorkoutRoutePoint> points)
    {
        // Null input becomes an empty route, and points with non-finite or out-of-range
        // coordinates are dropped; ToArray takes a snapshot so the caller's sequence is read once.
        _points = points?.Where(IsValidCoordinate).ToArray() ?? [];
        // Only routes of two or more points get an automatic fit; a single point keeps the current
        // zoom and is centered through the average below.
        _routeNeedsFit = _points.Count >= 2;

        if (_points.Count > 0)
        {
            // The mean position serves as a provisional center, used when rendering happens before
            // a fit can run.
            _centerLatitude = _points.Average(static x => x.Latitude);
            _centerLongitude = _points.Average(static x => x.Longitude);
        }

        if (!IsLoaded) return;

        if (_routeNeedsFit) FitRoute();
        else RenderMap();
    }

    public void FitRoute()
    {
        // Too small to fit (under 80 px either way) or nothing to fit: render as is, leaving
        // _routeNeedsFit set so a later resize retries.
        if (_points.Count == 0 || ActualWidth < 80 || ActualHeight < 80)
        {
            RenderMap();
            return;
        }

        // A single point, reachable through the fit button, is centered at fixed zoom 17.
        if (_points.Count == 1)
        {
            _centerLatitude = _points[0].Latitude;
            _centerLongitude = _points[0].Longitude;
            _zoom = 17;
            _routeNeedsFit = false;
            RenderMap();
            return;
        }

        // Leaves a 45 px margin on each side; a 400x300 control gives a 310x210 target box.
        var width = Math.Max(80, ActualWidth - 90);
        var height = Math.Max(80, ActualHeight - 90);
        var fittedZoom = MinZoom;
        var fittedMin = default(WorldPoint);
        var fittedMax = default(WorldPoint);

        // Tries zooms from 19 downward, and each step halves the projected box, so the first zoom
        // that fits is the deepest one; if none fits, the loop ends at zoom 2 with that zoom's
        // box. A box of 1000x600 at zoom 17 becomes 250x150 at zoom 15, which fits 310x210.
        for (var zoom = MaxZoom; zoom >= MinZoom; zoom--)
        {
            var first = Project(_points[0].Latitude, _points[0].Longitude, zoom);
            var minX = first.X;
            var maxX = first.X;
            var minY = first.Y;
            var maxY = first.Y;

            foreach (var point in _points.Skip(1))
            {
                var projected = Project(point.Latitude, point.Longitude, zoom);
                minX = Math.Min(minX, projected.X);
                maxX = Math.Max(maxX, projected.X);
                minY = Math.Min(minY, projected.Y);
                maxY = Math.Max(maxY, projected.Y);
            }

            fittedZoom = zoom;
            fittedMin = new WorldPoint(minX, minY);
            fittedMax = new WorldPoint(maxX, maxY);

            if (maxX - minX <= width && maxY - minY <= height)
                break;
        }

        _zoom = fittedZoom;
        // The view centers on the middle of the projected bounding box, not on the average of the
        // points.
        var (latitude, longitude) = Unproject(new WorldPoint((fittedMin.X + fittedMax.X) / 2, (fittedMin.Y + fittedMax.Y) / 2), _zoom);
        _centerLatitude = latitude;
        _centerLongitude = longitude;
        _routeNeedsFit = false;
        RenderMap();
    }

    private void RenderMap()
    {
        // Before loading or at zero size nothing is drawn, but the center and zoom are kept for
        // the next call.
        if (!IsLoaded || ActualWidth < 2 || ActualHeight < 2)
            return;

        // Cancels downloads from the previous render; bumping the generation also rejects results
        // that finished before cancellation.
        _renderCancellation?.Cancel();
        _renderCancellation?.Dispose();
        _renderCancellation = new CancellationTokenSource();
        var token = _renderCancellation.Token;

        var generation = ++_renderGeneration;
        _pendingTiles = 0;
        _successfulTiles = 0;
        // Drops any leftover drag offset, since the new layout already accounts for the current
        // center.
        MapCanvas.RenderTransform = Transform.Identity;
        MapCanvas.Children.Clear();
        LoadingBadge.Visibility = Visibility.Collapsed;
        OfflinePanel.Visibility = Visibility.Collapsed;

        var viewportWidth = ActualWidth;
        var viewportHeight = ActualHeight;
        var center = Project(_centerLatitude, _centerLongitude, _zoom);
        // World-pixel position of the viewport's top-left corner; every canvas coordinate is a
        // world pixel minus these values.
        var left = center.X - viewportWidth / 2;
        var top = center.Y - viewportHeight / 2;

        DrawTiles(left, top, viewportWidth, viewportHeight, generation, token);
        DrawRoute(left, top);
    }

    private void DrawTiles(double left, double top, double width, double height, int generation, CancellationToken token)
    {
        // There are 2^zoom tiles per axis. With left = -100 and width 400, the columns run from -1
        // to 1.
        var tileCount = 1 << _zoom;
        var minTileX = (int)Math.Floor(left / TileSize);
        var maxTileX = (int)Math.Floor((left + width) / TileSize);
        var minTileY = (int)Math.Floor(top / TileSize);
        var maxTileY = (int)Math.Floor((top + height) / TileSize);

        for (var rawY = minTileY; rawY <= maxTileY; rawY++)
        {
            // Rows beyond the top or bottom of the world are skipped, while columns wrap through
            // Mod so the world repeats horizontally; the canvas position still uses the unwrapped
            // column.
            if (rawY < 0 || rawY >= tileCount) continue;

            for (var rawX = minTileX; rawX <= maxTileX; rawX++)
            {
                var wrappedX = Mod(rawX, tileCount);
                // Half a pixel of overlap hides seams between neighbouring tiles.
                var image = new Image
                {
                    Width = TileSize + 0.5,
                    Height = TileSize + 0.5,
                    Stretch = Stretch.Fill,
                    SnapsToDevicePixels = true
                };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.LowQuality);
                Panel.SetZIndex(image, 0);
                Canvas.SetLeft(image, rawX * TileSize - left);
                Canvas.SetTop(image, rawY * TileSize - top);
                MapCanvas.Children.Add(image);
                _pendingTiles++;
                LoadingBadge.Visibility = Visibility.Visible;
                // Started without awaiting; PopulateTileAsync handles its own errors and reports
                // back through CompleteTileRequest.
                _ = PopulateTileAsync(image, _zoom, wrappedX, rawY, generation, token);
            }
        }
    }

    private async Task PopulateTileAsync(Image target, int zoom, int x, int y, int generation, CancellationToken token)
    {
        var key = $"{zoom}/{x}/{y}";
        try
        {
            // On a cache hit the method runs synchronously to the end, so the tile appears before
            // DrawTiles returns.
            if (!MemoryCache.TryGetValue(key, out var bitmap))
            {
                var bytes = await GetTileBytesAsync(zoom, x, y, token);
                token.ThrowIfCancellationRequested();
                bitmap = CreateBitmap(bytes);
                // The bitmap is cached even when this render is already stale, so a later render
                // can reuse it.
                MemoryCache[key] = bitmap;
            }

            if (generation != _renderGeneration || token.IsCancellationRequested)
                return;

            target.Source = bitmap;
            CompleteTileRequest(generation, success: true);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch
        {
            // Any other failure, including an HttpClient timeout that is not this render's
            // cancellation, counts as a failed tile, but only for the current generation.
            if (generation == _renderGeneration)
                CompleteTileRequest(generation, success: false);
        }
    }

    private async Task<byte[]> GetTileBytesAsync(int zoom, int x, int y, CancellationToken token)
    {
        var cacheFile = Path.Combine(_cacheRoot, zoom.ToString(), x.ToString(), $"{y}.png");
        try
        {
            // A disk tile younger than 30 days is used; an older, missing or unreadable one falls
            // through to a download, with read errors swallowed.
            if (File.Exists(cacheFile) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cacheFile) < TimeSpan.FromDays(30))
                return await File.ReadAllBytesAsync(cacheFile, token);
        }
        catch
        {
        }

        // Waiting happens outside the try, so a cancellation while queued never reaches the
        // Release in finally.
        await TileDownloadGate.WaitAsync(token);
        try
        {
            var url = $"https://tile.openstreetmap.org/{zoom}/{x}/{y}.png";
            // A non-success status or timeout throws here and is reported as a failed tile by the
            // caller.
            var bytes = await TileClient.GetByteArrayAsync(url, token);

            try
            {
                var directory = Path.GetDirectoryName(cacheFile);
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);

                await File.WriteAllBytesAsync(cacheFile, bytes, token);
            }
            catch
            {
                // Cache write failures must not block map rendering. A partly written tile is
                // removed, so a later load downloads it again instead of reading a broken file.
                try
                {
                    File.Delete(cacheFile);
                }
                catch
                {
                }
            }

            // Downloaded bytes are returned whether or not caching them succeeded.
            return bytes;
        }
        finally
        {
            TileDownloadGate.Release();
        }
    }

    private static BitmapSource CreateBitmap(byte[] bytes)
    {
        // OnLoad decodes the whole image during EndInit, so the stream can be disposed on return;
        // freezing makes the bitmap shareable across threads and controls.
        using var stream = new MemoryStream(bytes, false);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private void CompleteTileRequest(int generation, bool success)
    {
        // Completions from an older render are ignored so they cannot disturb the current badge or
        // panel.
        if (generation != _renderGeneration)
            return;

        if (success) _successfulTiles++;
        _pendingTiles = Math.Max(0, _pendingTiles - 1);
        if (_pendingTiles > 0)
            return;

        LoadingBadge.Visibility = Visibility.Collapsed;
        // The offline panel appears only when every tile of this render failed; a single success
        // hides it.
        OfflinePanel.Visibility = _successfulTiles == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void DrawRoute(double left, double top)
    {
        // A one-point route draws no line and no markers.
        if (_points.Count < 2)
            return;

        // A wider white line under the colored one gives the route an outline; both sit above the
        // tiles at z-index 0.
        var casing = BuildRoutePolyline(left, top, Brushes.White, thickness: 6.0);
        // Uses the application's AccentBrush resource when present, otherwise a fixed red.
        var routeBrush = System.Windows.Application.Current.TryFindResource("AccentBrush") as Brush ?? Brushes.IndianRed;
        var route = BuildRoutePolyline(left, top, routeBrush, thickness: 3.2);

        Panel.SetZIndex(casing, 10);
        Panel.SetZIndex(route, 11);
        MapCanvas.Children.Add(casing);
        MapCanvas.Children.Add(route);

        // Markers use z-index 12, which puts them above both route lines.
        AddMarker(_points[0], left, top, Brushes.SeaGreen, "Start", 12);
        AddMarker(_points[^1], left, top, Brushes.Firebrick, "Ziel", 12);
    }

    private Polyline BuildRoutePolyline(double left, double top, Brush stroke, double thickness)
    {
        var polyline = new Polyline
        {
            Stroke = stroke,
            StrokeThickness = thickness,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            IsHitTestVisible = false
        };

        // Thins long routes to about 5000 vertices. With 12000 points the step is 2, so indices 0,
        // 2, …, 11998 are drawn, and then 11999 is appended below.
        var step = Math.Max(1, _points.Count / 5000);
        for (var index = 0; index < _points.Count; index += step)
        {
            var projected = Project(_points[index].Latitude, _points[index].Longitude, _zoom);
            polyline.Points.Add(new Point(projected.X - left, projected.Y - top));
        }

        // Ensures the final point is always drawn when the step skips past it.
        if ((_points.Count - 1) % step != 0)
        {
            var projected = Project(_points[^1].Latitude, _points[^1].Longitude, _zoom);
            polyline.Points.Add(new Point(projected.X - left, projected.Y - top));
        }

        return polyline;
    }

    private void AddMarker(WorkoutRoutePoint point, double left, double top, Brush brush, string tooltip, int zIndex)
    {
        var projected = Project(point.Latitude, point.Longitude, _zoom);
        var marker = new Ellipse
        {
            Width = 13,
            Height = 13,
            Fill = brush,
            Stroke = Brushes.White,
            StrokeThickness = 2.2,
            ToolTip = tooltip
        };
        Panel.SetZIndex(marker, zIndex);
        // Subtracting 6.5, half the 13 px diameter, centers the marker on the point.
        Canvas.SetLeft(marker, projected.X - left - 6.5);
        Canvas.SetTop(marker, projected.Y - top - 6.5);
        MapCanvas.Children.Add(marker);
    }

    private void MapCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        _isDragging = true;
        _dragStart = e.GetPosition(this);
        _dragStartCenter = Project(_centerLatitude, _centerLongitude, _zoom);
        // Capturing the mouse keeps move and up events arriving even when the pointer leaves the
        // canvas.
        MapCanvas.CaptureMouse();
        Cursor = Cursors.SizeAll;
        e.Handled = true;
    }

    private void MapCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging || e.LeftButton != MouseButtonState.Pressed) return;
        var delta = e.GetPosition(this) - _dragStart;
        // During a drag the existing canvas is only shifted visually; no tiles load until release.
        MapCanvas.RenderTransform = new TranslateTransform(delta.X, delta.Y);
    }

    private void MapCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDragging) return;
        var delta = e.GetPosition(this) - _dragStart;
        // Dragging moves the map with the pointer, so the center moves the opposite way: a drag of
        // +50 px in X lowers the center X by 50.
        var target = new WorldPoint(_dragStartCenter.X - delta.X, _dragStartCenter.Y - delta.Y);
        var (latitude, longitude) = Unproject(target, _zoom);
        _centerLatitude = latitude;
        _centerLongitude = longitude;
        _isDragging = false;
        MapCanvas.ReleaseMouseCapture();
        MapCanvas.RenderTransform = Transform.Identity;
        Cursor = Cursors.Arrow;
        RenderMap();
        e.Handled = true;
    }

    private void MapCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Each wheel event changes zoom by one level in the wheel's direction, whatever the size
        // of Delta.
        var newZoom = Math.Clamp(_zoom + (e.Delta > 0 ? 1 : -1), MinZoom, MaxZoom);
        if (newZoom == _zoom) return;
        ZoomAt(newZoom, e.GetPosition(this));
        e.Handled = true;
    }

    private void ZoomAt(int newZoom, Point viewportPoint)
    {
        // Keeps the world point under the cursor fixed. At zoom 14 with the cursor 100 px right of
        // center c, that point is c+100, becomes 2c+200 at zoom 15, and the new center is 2c+100,
        // so it is still 100 px right of center.
        var oldCenter = Project(_centerLatitude, _centerLongitude, _zoom);
        var fixedPoint = new WorldPoint(
            oldCenter.X + (viewportPoint.X - ActualWidth / 2),
            oldCenter.Y + (viewportPoint.Y - ActualHeight / 2));
        var factor = Math.Pow(2, newZoom - _zoom);
        var scaled = new WorldPoint(fixedPoint.X * factor, fixedPoint.Y * factor);
        var newCenter = new WorldPoint(scaled.X - (viewportPoint.X - ActualWidth / 2), scaled.Y - (viewportPoint.Y - ActualHeight / 2));
        _zoom = newZoom;
        var (latitude, longitude) = Unproject(newCenter, _zoom);
        _centerLatitude = latitude;
        _centerLongitude = longitude;
        // A manual zoom cancels any fit still pending from SetRoute.
        _routeNeedsFit = false;
        RenderMap();
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e)
    {
        if (_zoom >= MaxZoom) return;
        // Button zooms use the viewport center as the fixed point, so the center stays where it
        // is.
        ZoomAt(_zoom + 1, new Point(ActualWidth / 2, ActualHeight / 2));
    }

    private void ZoomOut_Click(object sender, RoutedEventArgs e)
    {
        if (_zoom <= MinZoom) return;
        ZoomAt(_zoom - 1, new Point(ActualWidth / 2, ActualHeight / 2));
    }

    private void FitRoute_Click(object sender, RoutedEventArgs e) => FitRoute();

    private static WorldPoint Project(double latitude, double longitude, int zoom)
    {
        // Clamping keeps the Mercator formula finite, since it diverges at the poles.
        latitude = Math.Clamp(latitude, -MaxMercatorLatitude, MaxMercatorLatitude);
        var scale = TileSize * Math.Pow(2, zoom);
        // Longitude maps linearly, with -180 at 0 and +180 at the world width.
        var x = (longitude + 180d) / 360d * scale;
        var latitudeRadians = latitude * Math.PI / 180d;
        // Standard Web Mercator y: ln(tan φ + sec φ) is the Mercator stretch. At latitude 0 this
        // gives y = scale/2, the vertical middle of the world.
        var y = (1d - Math.Log(Math.Tan(latitudeRadians) + 1d / Math.Cos(latitudeRadians)) / Math.PI) / 2d * scale;
        return new WorldPoint(x, y);
    }

    private static (double Latitude, double Longitude) Unproject(WorldPoint point, int zoom)
    {
        var scale = TileSize * Math.Pow(2, zoom);
        // X is wrapped into [0, scale) so longitude stays within [-180, 180) after panning past
        // the antimeridian.
        var x = ((point.X % scale) + scale) % scale;
        var longitude = x / scale * 360d - 180d;
        // Inverse of Project: latitude = atan(sinh(π(1 − 2y/scale))), and the result is clamped to
        // the same latitude limit.
        var n = Math.PI - 2d * Math.PI * point.Y / scale;
        var latitude = 180d / Math.PI * Math.Atan(Math.Sinh(n));
        return (Math.Clamp(latitude, -MaxMercatorLatitude, MaxMercatorLatitude), longitude);
    }

    private static bool IsValidCoordinate(WorkoutRoutePoint point)
        => double.IsFinite(point.Latitude)
           && double.IsFinite(point.Longitude)
           && point.Latitude is >= -90 and <= 90
           && point.Longitude is >= -180 and <= 180;

    /// <summary>
    /// Non-negative remainder for negative input: Mod(-1, 4) is 3, so the column left of column 0
    /// shows the last tile.
    /// </summary>
    private static int Mod(int value, int modulo)
    {
        var result = value % modulo;
        return result < 0 ? result + modulo : result;
    }

    /// <summary>
    /// Requests time out after 12 seconds, and every request carries a fixed product User-Agent.
    /// </summary>
    private static HttpClient CreateTileClient()
        => new()
        {
            Timeout = TimeSpan.FromSeconds(12),
            DefaultRequestHeaders =
            {
                UserAgent = { new ProductInfoHeaderValue("HealthDesk", "0.9.0") }
            }
        };

    /// <summary>
    /// Pixel coordinates in the whole-world image at a given zoom, which is 256·2^zoom pixels wide.
    /// </summary>
    private readonly record struct WorldPoint(double X, double Y);

    private void Attribution_RequestNavigate(object sender, Navigation.RequestNavigateEventArgs e)
    {
        // Shell execution opens the attribution link with the system's default handler.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
