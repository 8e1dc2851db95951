using System.Security.Cryptography;
using System.Text.Json;
using PanotourStudio.Services;

namespace App.Support;

internal static class StartupCheck
{
    /// <summary>The stored update-channel token with the subscription it was issued for.</summary>
    private sealed record StoredToken(string Subscription, LicenseToken Token);

    // Beside the program's other per-user files (DiagnosticLog's folder).
    private static string TokenPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PanotourStudio", "update-channel.json");

    /// <summary>False when the stored update-channel token does not pass for this device.</summary>
    public static async Task<bool> CheckAsync()
    {
        try
        {
            if (!File.Exists(TokenPath)) return false;
            var stored = JsonSerializer.Deserialize<StoredToken>(await File.ReadAllTextAsync(TokenPath), JsonSerializerOptions.Web);
            return stored?.Token is not null && stored.Token.TryValidate(LicenseProtocol.TrustedPublicKey,
                DeviceIdentity.Identity, stored.Subscription ?? string.Empty, DateTimeOffset.UtcNow, out _);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or CryptographicException or PlatformNotSupportedException)
        {
            // App only warns, so an unreadable token or device key is a failed check, not a failed start.
            return false;
        }
    }
}
