/*
 * Signs claim sets with an RSA key made for the test run and checks that LicenseProtocol.Verify
 * and LicenseToken.TryValidate refuse answers for another product, machine, challenge or time, and
 * answers that are unsigned, foreign or damaged. Answer and Token build a baseline claim set and
 * let each case change or remove one field; Now is fixed, so every lifetime is measured against
 * one known instant.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Support;
using PanotourStudio.Services;

namespace PanotourStudio.Tests;

public class LicenseProtocolTests
{
    private static readonly RSA Key = RSA.Create(2048);
    private static readonly string PublicKey = Key.ExportSubjectPublicKeyInfoPem();
    private static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);

    /// <summary>
    /// Serialises the claims once and signs those exact bytes with SHA-256 and PKCS#1 v1.5 padding,
    /// so the Base64 payload is what the signature covers; LicenseServiceTests also uses it to sign
    /// with an untrusted key.
    /// </summary>
    internal static (string Payload, string Signature) Sign(object claims, RSA key = null)
    {
        var raw = JsonSerializer.SerializeToUtf8Bytes(claims);
        return (Convert.ToBase64String(raw), Convert.ToBase64String((key ?? Key).SignData(raw, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
    }

    internal static Dictionary<string, object> Answer(Action<Dictionary<string, object>> change = null)
    {
        // The baseline is issued at Now and expires 300 s later.
        var claims = new Dictionary<string, object>
        {
            ["product"] = LicenseProtocol.Product, ["machineFingerprint"] = "machine-1", ["challenge"] = "nonce-1",
            ["valid"] = true, ["issuedAt"] = 1_800_000_000L, ["expiresAt"] = 1_800_000_300L
        };
        change?.Invoke(claims);
        return claims;
    }

    private static bool Verify(object claims, RSA key = null)
    {
        var (payload, signature) = Sign(claims, key);
        return LicenseProtocol.Verify(payload, signature, PublicKey, "machine-1", "nonce-1", Now);
    }

    [Theory]
    [InlineData("product", "other")]
    [InlineData("machineFingerprint", "machine-2")]
    [InlineData("challenge", "nonce-2")]
    [InlineData("valid", false)]
    public void Verify_RefusesAnAnswerForSomethingElse(string field, object value) => Assert.False(Verify(Answer(c => c[field] = value)));

    [Theory]
    [InlineData(1_799_999_000L, 1_799_999_999L)] // expired
    [InlineData(1_800_000_000L, 1_800_000_301L)] // lifetime past 300 s
    [InlineData(1_800_000_061L, 1_800_000_100L)] // issued more than a minute ahead
    public void Verify_RefusesAnswersOutsideTheirLifetime(long issued, long expires) =>
        Assert.False(Verify(Answer(c => { c["issuedAt"] = issued; c["expiresAt"] = expires; })));

    [Fact]
    public void Verify_RefusesForeignKeyAlteredSignatureAndBadBase64()
    {
        using var other = RSA.Create(2048);
        Assert.False(Verify(Answer(), other));
        var (payload, signature) = Sign(Answer());
        var altered = Convert.FromBase64String(signature);
        // Flipping one bit of the signature must fail, as must a payload that is not Base64 and an
        // answer with no valid claim at all.
        altered[10] ^= 1;
        Assert.False(LicenseProtocol.Verify(payload, Convert.ToBase64String(altered), PublicKey, "machine-1", "nonce-1", Now));
        Assert.False(LicenseProtocol.Verify("not base64!", signature, PublicKey, "machine-1", "nonce-1", Now));
        Assert.False(Verify(Answer(c => c.Remove("valid"))));
    }

    private static readonly string Subscription = "subscription-token";

    private static LicenseToken Token(Action<Dictionary<string, object>> change = null, RSA key = null)
    {
        // tokenFingerprint is the hash of the same subscription string Validate hands to
        // TryValidate, and minimumVersion is null in the baseline.
        var claims = new Dictionary<string, object>
        {
            ["type"] = "update-channel", ["product"] = "panotourstudio", ["revoked"] = false,
            ["deviceFingerprint"] = "device-1", ["tokenFingerprint"] = LicenseToken.ComputeHash(Subscription),
            ["notBefore"] = 1_800_000_000L, ["exp"] = 1_800_003_600L, ["minimumVersion"] = null
        };
        change?.Invoke(claims);
        var (payload, signature) = Sign(claims, key);
        return new LicenseToken(payload, signature);
    }

    private static bool Validate(LicenseToken token) => token.TryValidate(PublicKey, "device-1", Subscription, Now, out _);

    /// <summary>
    /// exp equal to Now fails, and so does exp 86 401 s ahead, one second more than a day;
    /// notBefore 61 s ahead fails like issuedAt in the answer checks.
    /// </summary>
    [Theory]
    [InlineData("type", "other")]
    [InlineData("product", "other")]
    [InlineData("revoked", true)]
    [InlineData("deviceFingerprint", "device-2")]
    [InlineData("tokenFingerprint", "0000")]
    [InlineData("notBefore", 1_800_000_061L)]
    [InlineData("exp", 1_800_000_000L)]
    [InlineData("exp", 1_800_086_401L)]
    [InlineData("minimumVersion", 1L)]
    public void TryValidate_RefusesEachCheckedClaim(string field, object value) => Assert.False(Validate(Token(c => c[field] = value)));

    [Fact]
    public void TryValidate_RefusesForeignKeyEmptyAndBadBase64()
    {
        using var other = RSA.Create(2048);
        Assert.False(Validate(Token(key: other)));
        // An empty token is refused rather than throwing, and so is a signature that decodes as
        // Base64 but is only text.
        Assert.False(Validate(new LicenseToken()));
        Assert.False(Validate(new LicenseToken("not base64!", Token().Signature)));
        Assert.False(Validate(new LicenseToken(Token().Payload, Convert.ToBase64String(Encoding.UTF8.GetBytes("forged")))));
    }
}
