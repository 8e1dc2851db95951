// Stand-in for the licence server, which cannot be had here. It listens on this machine (HTTP, the
// port of the LicenseServer setting) and refuses every request: it signs nothing, so no licence
// check passes behind it. Tests start it; `dotnet run --project stubs/license-server` runs it by hand.
using System.Net;
using System.Text;
using System.Text.Json;

namespace PanotourStudio.Stubs;

public sealed class LicenseServerStandIn : IDisposable
{
    private const string Refusal = "授权服务器替身：本机不发放授权。";

    private readonly HttpListener _listener = new();

    private LicenseServerStandIn(int port)
    {
        _listener.Prefixes.Add($"http://localhost:{port}/");
        _listener.Start();
        _ = ServeAsync();
    }

    public static LicenseServerStandIn Start(int port) => new(port);

    public void Stop() => _listener.Close();

    public void Dispose() => Stop();

    private async Task ServeAsync()
    {
        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { reason = Refusal }));
        try
        {
            while (true)
            {
                var context = await _listener.GetContextAsync();
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }
        // Stop closes the listener, which ends the wait for the next request.
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { }
    }
}
