using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PanotourStudio.Services;

public static class LicenseProtocol
{
    public const string Product = "panotour-studio";

    // The product's public key that licence answers and tokens must be signed with. It belongs to
    // the program, not to its settings; the product's key is not part of this repository, so it is
    // empty here and no answer verifies.
    public const string TrustedPublicKey = "";

    public static bool Verify(string payload, string signature, string publicKey, string machine, string nonce, DateTimeOffset now)
    {
        try
        {
            var raw = Convert.FromBase64String(payload);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKey);
            // The signature is checked before any field is parsed, so unsigned JSON is never read.
            if (!rsa.VerifyData(raw, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return false;
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            var issued = root.GetProperty("issuedAt").GetInt64();
            var expires = root.GetProperty("expiresAt").GetInt64();
            // issuedAt may be up to 60 s ahead of the local clock, and the lifetime is at most 300
            // s. For example, issued 1000 with expiry 1300 passes, but expiry 1301 fails.
            return root.GetProperty("product").GetString() == Product
                && root.GetProperty("machineFingerprint").GetString() == machine
                && root.GetProperty("challenge").GetString() == nonce
                && root.GetProperty("valid").GetBoolean()
                && issued <= now.ToUnixTimeSeconds() + 60
                && expires > now.ToUnixTimeSeconds()
                && expires > issued
                && expires - issued <= 300;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException or InvalidOperationException or KeyNotFoundException or ArgumentException)
        {
            // A missing field, a wrong field type, bad Base64 or a bad key gives false instead of
            // throwing.
            return false;
        }
    }
}
