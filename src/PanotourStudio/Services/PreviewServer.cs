/*
 * Serves a new panorama's first preview from a loopback HTTP listener and collects the view that
 * the preview page reports back. CreateDocument starts the listener if needed, records which
 * panorama to serve, clears the last report and fills the HTML template with settings whose image
 * address is /panorama and whose report address is /orientation. ServeAsync answers those routes
 * on a background task and stores each posted view in a static field, which PollOrientationAsync
 * returns. AnalyzeThumbnailImageAsync stands apart: it averages the upper and lower halves of an
 * image into sky and ground colours.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PanotourStudio.Models;

namespace PanotourStudio.Services;

/// <summary>The first preview of a new panorama, and what the preview page reports back.</summary>
public static class PreviewServer
{
    /// <summary>
    /// Locks only the listener's startup; the static fields below are read and written without it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Case-insensitive because the page posts lower-case yaw, pitch and fov while the record's
    /// properties are Yaw, Pitch and Fov.
    /// </summary>
    private static readonly JsonSerializerOptions ReportOptions = new() { PropertyNameCaseInsensitive = true };
    private static HttpListener _listener;
    private static string _address = "";
    /// <summary>
    /// The file that /panorama serves; each CreateDocument replaces it, so any page that loads its
    /// image later gets the newest panorama.
    /// </summary>
    private static string _panoramaPath;
    /// <summary>
    /// The last view the page posted; null until a report arrives.
    /// </summary>
    private static PreviewOrientation? _orientation;

    /// <summary>Where preview pages post their view; the loopback listener starts on first use.</summary>
    public static string ReportAddress
    {
        get
        {
            EnsureStarted();
            return _address + "orientation";
        }
    }

    public static string CreateDocument(TourProject project, TourScene scene)
    {
        // Reading ReportAddress first starts the listener, so _address is set before the image
        // address below is built from it.
        var report = ReportAddress;
        // A string document cannot read local files, so the listener hands out the panorama.
        _panoramaPath = scene.PanoramaPath;
        // Cleared so that a poll cannot return the view reported for the previous scene.
        _orientation = null;
        // The tick count appended to the image address makes it differ from one document to the
        // next.
        var settings = JsonSerializer.Serialize(new
        {
            title = $"{project.Name} - {scene.Name}",
            image = _address + "panorama?" + DateTime.Now.Ticks,
            report,
            hlookat = scene.InitialView.HlookAt,
            vlookat = scene.InitialView.VlookAt,
            fov = scene.InitialView.Fov
        });
        // The JSON object is substituted as a JavaScript literal into the template's line that
        // assigns the settings to s.
        return DocumentTemplate.Replace("__SETTINGS__", settings);
    }

    /// <summary>
    /// Returns at once with whatever the listener last stored, without waiting for a report.
    /// </summary>
    public static Task<PreviewOrientation?> PollOrientationAsync(CancellationToken cancellation) => Task.FromResult(_orientation);

    public static Task<ThumbnailColors?> AnalyzeThumbnailImageAsync(string path) => Task.Run(() =>
    {
        try
        {
            // OnLoad decodes the image here, so decoding errors surface inside this try.
            var frame = BitmapFrame.Create(new Uri(Path.GetFullPath(path)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // Bgra32 fixes each pixel as four bytes in the order blue, green, red, alpha, which
            // AverageColor relies on.
            var bitmap = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
            var stride = bitmap.PixelWidth * 4;
            var pixels = new byte[stride * bitmap.PixelHeight];
            bitmap.CopyPixels(pixels, stride, 0);
            // The upper half of a panorama thumbnail is sky and the lower half ground.
            var half = bitmap.PixelHeight / 2 * stride;
            // half is rounded down to whole rows: for a height of 5, rows 0 and 1 count as sky and
            // rows 2 to 4 as ground.
            return new ThumbnailColors(AverageColor(pixels, 0, half), AverageColor(pixels, half, pixels.Length));
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or ArgumentException or FileFormatException)
        {
            return null;
        }
    });

    private static string AverageColor(byte[] pixels, int start, int end)
    {
        long blue = 0, green = 0, red = 0;
        // Math.Max keeps the division valid for an empty range, such as the sky half of a one-row
        // image, which then yields #000000.
        var count = Math.Max(1, (end - start) / 4);
        for (var i = start; i + 3 < end; i += 4)
        {
            blue += pixels[i];
            green += pixels[i + 1];
            red += pixels[i + 2];
        }
        // Example: two pixels whose red bytes sum to 300 average to 150, formatted as 96.
        return $"#{red / count:X2}{green / count:X2}{blue / count:X2}";
    }

    private static void EnsureStarted()
    {
        lock (Gate)
        {
            // Once a listener exists, later calls return straight away with the same address.
            if (_listener != null) return;
            // The system picks a free port, so two open editors never share a listener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Binding to port 0 lets the system assign the port; the probe is stopped so that
            // HttpListener can take it.
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The same address is the listener's prefix and the base of every address handed to
            // the page.
            _address = $"http://localhost:{port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(_address);
            listener.Start();
            _listener = listener;
            // The serving loop runs on the thread pool, so startup returns without waiting for
            // requests.
            _ = Task.Run(() => ServeAsync(listener));
        }
    }

    private static async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            var request = context.Request;
            var response = context.Response;
            // The pages live on other origins (the preview host, a string document).
            response.AddHeader("Access-Control-Allow-Origin", "*");
            response.AddHeader("Access-Control-Allow-Headers", "*");
            // Lets pages from other origins reach this loopback address.
            response.AddHeader("Access-Control-Allow-Private-Network", "true");
            try
            {
                if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/orientation")
                {
                    using var reader = new StreamReader(request.InputStream);
                    // Each post replaces the previous view; a body of null stores null.
                    _orientation = JsonSerializer.Deserialize<PreviewOrientation>(await reader.ReadToEndAsync(), ReportOptions);
                    response.StatusCode = 204;
                }
                else if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/panorama" && File.Exists(_panoramaPath))
                {
                    await using var file = File.OpenRead(_panoramaPath);
                    // The length is set before copying, so the response carries a Content-Length
                    // header.
                    response.ContentLength64 = file.Length;
                    await file.CopyToAsync(response.OutputStream);
                }
                else if (request.HttpMethod != "OPTIONS")
                {
                    // OPTIONS requests are left with the default status and the CORS headers added
                    // above, which answers preflight checks.
                    response.StatusCode = 404;
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or HttpListenerException)
            {
                // A malformed report body or a failed read or write ends in 400 rather than
                // stopping the loop.
                response.StatusCode = 400;
            }
            finally
            {
                // Closing in finally sends every response, including after an error.
                response.Close();
            }
        }
    }

    // A flat view of the equirectangular image: dragging turns, the wheel zooms, and the view is
    // reported relative to the scene's initial view whenever it settles.
    private const string DocumentTemplate = """
        <!DOCTYPE html>
        <html><head><meta charset="utf-8"><title></title>
        <style>html,body{margin:0;height:100%;overflow:hidden;background:#000}#pano{position:absolute;inset:0;background-repeat:repeat-x;cursor:grab}</style>
        </head><body><div id="pano"></div>
        <script>
        (function () {
          var s = __SETTINGS__;
          document.title = s.title;
          var pano = document.getElementById('pano');
          var view = { ath: s.hlookat, atv: s.vlookat, fov: s.fov };
          var maxFov = window.__previewMaxFov;
          pano.style.backgroundImage = 'url("' + s.image + '")';
          function draw() {
            var width = pano.clientWidth * 360 / view.fov, height = width / 2;
            pano.style.backgroundSize = width + 'px ' + height + 'px';
            pano.style.backgroundPosition = (pano.clientWidth / 2 - (view.ath + 180) / 360 * width) + 'px ' + (pano.clientHeight / 2 - (view.atv + 90) / 180 * height) + 'px';
          }
          function report() {
            var yaw = ((view.ath - s.hlookat) % 360 + 540) % 360 - 180;
            fetch(s.report, { method: 'POST', mode: 'no-cors', body: JSON.stringify({ yaw: yaw, pitch: view.atv - s.vlookat, fov: view.fov }) }).catch(function () {});
          }
          var drag = null;
          pano.addEventListener('mousedown', function (e) { drag = { x: e.clientX, y: e.clientY }; });
          window.addEventListener('mousemove', function (e) {
            if (!drag) return;
            var width = pano.clientWidth * 360 / view.fov;
            view.ath -= (e.clientX - drag.x) * 360 / width;
            view.atv = Math.max(-90, Math.min(90, view.atv - (e.clientY - drag.y) * 360 / width));
            drag = { x: e.clientX, y: e.clientY };
            draw();
          });
          window.addEventListener('mouseup', function () { if (drag) { drag = null; report(); } });
          pano.addEventListener('wheel', function (e) {
            e.preventDefault();
            view.fov = Math.max(10, Math.min(maxFov, view.fov * (e.deltaY > 0 ? 1.1 : 1 / 1.1)));
            draw();
            report();
          }, { passive: false });
          window.addEventListener('resize', draw);
          draw();
          report();
        })();
        </script></body></html>
        """;
}

/// <summary>The preview's view relative to the scene's initial view; a value the page did not send is null.</summary>
public sealed record PreviewOrientation(double? Yaw, double? Pitch, double? Fov);

/// <summary>The sky and ground colours of a sand-table thumbnail, as #RRGGBB.</summary>
public sealed record ThumbnailColors(string SkyColor, string GroundColor);

/// <summary>The point on the panorama at the centre of the rendered view.</summary>
public sealed record ViewCentre(double Ath, double Atv);
