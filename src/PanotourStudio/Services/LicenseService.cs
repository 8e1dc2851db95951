using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using App.Support;
using PanotourStudio.Models;
using PanotourStudio.Security;

namespace PanotourStudio.Services;

public static class LicenseService
{
    // Some callers wait on the answer synchronously, so an unreachable server must not hold them long.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private sealed record Answer(string? Payload, string? Signature, string? Reason);

    /// <summary>The licence server's address from the settings; tests set it.</summary>
    internal static string? Server { get; set; } = AppSettings.Get("LicenseServer");

    /// <summary>Signs a request with the device key; tests give a key of their own, as the stored one needs Windows DPAPI.</summary>
    internal static Func<string, string, string, SignedRecord> IssueRequest { get; set; } = DeviceIdentity.IssueRecordForDevice;

    public static async Task<LicenseCheck> CheckEditingAsync()
    {
        var (allowed, reason, _) = await AskAsync("editing", string.Empty).ConfigureAwait(false);
        return new LicenseCheck(allowed, reason);
    }

    public static async Task<DateTimeOffset?> GetEditingExpiryAsync()
    {
        var (allowed, _, claims) = await AskAsync("editing", string.Empty).ConfigureAwait(false);
        return allowed && claims.TryGetProperty("editingExpiresAt", out var at) && at.TryGetInt64(out var seconds) ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;
    }

    public static async Task<ExportLicense> RequestExportAsync(TourProject project, string folder)
    {
        var (allowed, reason, _) = await AskAsync("export", project.Scenes.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)).ConfigureAwait(false);
        return new ExportLicense(allowed, reason, null);
    }

    /// <summary>Asks the server with a signed request and a fresh challenge; only an answer signed with the product key counts.</summary>
    private static async Task<(bool Allowed, string Reason, JsonElement Claims)> AskAsync(string purpose, string detail)
    {
        var server = Server;
        if (server is null) return (false, "未配置授权服务器，无法授权。", default);
        var challenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        SignedRecord request;
        try { request = IssueRequest(purpose, challenge, detail); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or PlatformNotSupportedException)
        {
            return (false, "无法读取本机设备密钥：" + ex.Message, default);
        }
        Answer? answer;
        try
        {
            using var response = await Http.PostAsJsonAsync(server, request, JsonSerializerOptions.Web).ConfigureAwait(false);
            answer = await response.Content.ReadFromJsonAsync<Answer>(JsonSerializerOptions.Web).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException or JsonException or NotSupportedException or InvalidOperationException)
        {
            return (false, "授权服务器无应答：" + ex.Message, default);
        }
        if (answer?.Payload is null || answer.Signature is null)
            return (false, string.IsNullOrWhiteSpace(answer?.Reason) ? "授权服务器拒绝了本机。" : answer.Reason, default);
        if (!LicenseProtocol.Verify(answer.Payload, answer.Signature, LicenseProtocol.TrustedPublicKey, request.Fingerprint, challenge, DateTimeOffset.UtcNow))
            return (false, "授权服务器的答复未通过签名校验。", default);
        using var claims = JsonDocument.Parse(Convert.FromBase64String(answer.Payload));
        return (true, string.Empty, claims.RootElement.Clone());
    }
}

public static class WebProtectionService
{
    // The callers are synchronous; the check runs off the UI thread so its awaits cannot wait on it.
    private static LicenseCheck CheckEditing() => Task.Run(LicenseService.CheckEditingAsync).GetAwaiter().GetResult();

    public static bool AllowsSceneExport() => CheckEditing().Allowed;

    /// <summary>Null when the scene may be added; otherwise the reason, also given in <paramref name="error"/>.</summary>
    public static string? WebProtectionError(TourProject project, TourScene scene, out string? error)
    {
        error = null;
        // As in CanAddSceneAsync, a project's first scene needs no licence.
        if (project.Scenes.Count > 0 && CheckEditing() is { Allowed: false } refused) error = refused.Reason;
        return error;
    }
}
