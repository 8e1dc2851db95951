/*
 * Holds a base64 payload and a base64 RSA signature, and checks them against a PEM public key, a
 * device fingerprint and a subscription token. TryValidate verifies a PKCS#1 SHA-256 signature
 * over the decoded bytes before it parses them as JSON. It then checks fixed claim values, both
 * fingerprints and a time window, and reports the expiry on success. Listed parse and crypto
 * failures become false.
 */
namespace App.Support;

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed record LicenseToken(string Payload, string Signature)
{
    /// <summary>
    /// JSON deserialization uses this constructor, which leaves both parts empty; TryValidate
    /// rejects empty parts.
    /// </summary>
    [JsonConstructor]
    public LicenseToken() : this(string.Empty, string.Empty)
    {
    }

    public static string ComputeHash(string publicKeyPem)
    {
        // Trimming and upper-casing make the hash ignore surrounding whitespace and case, so "abc"
        // and " ABC\n" give the same lowercase hex SHA-256 string.
        var normalized = publicKeyPem.Trim().ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).ToLowerInvariant();
    }

    public bool TryValidate(string publicKeyPem, string deviceFingerprint, string subscriptionToken,
        DateTimeOffset now, out DateTimeOffset expiresAt)
    {
        expiresAt = default;

        try
        {
            // The length caps limit the work done on the strings before decoding.
            if (string.IsNullOrEmpty(Payload) || string.IsNullOrEmpty(Signature) ||
                Payload.Length > 16_384 || Signature.Length > 4096)
            {
                return false;
            }

            var payloadBytes = Convert.FromBase64String(Payload);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem);

            // No claim is read from a payload whose signature fails.
            if (!rsa.VerifyData(payloadBytes, Convert.FromBase64String(Signature), HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1))
            {
                return false;
            }

            using var document = JsonDocument.Parse(payloadBytes);
            var root = document.RootElement;
            var notBefore = root.GetProperty("notBefore").GetInt64();
            var exp = root.GetProperty("exp").GetInt64();
            var currentTime = now.ToUnixTimeSeconds();

            // With now = 1000, notBefore may be at most 1060, exp must exceed both 1000 and
            // notBefore, and exp minus notBefore may be at most 86,400 seconds. A missing claim
            // throws KeyNotFoundException, which is caught below.
            if (root.GetProperty("type").GetString() != "update-channel" ||
                root.GetProperty("product").GetString() != "panotourstudio" ||
                root.GetProperty("revoked").GetBoolean() ||
                root.GetProperty("deviceFingerprint").GetString() != deviceFingerprint ||
                root.GetProperty("tokenFingerprint").GetString() != ComputeHash(subscriptionToken) ||
                notBefore > currentTime + 60 || exp <= currentTime || exp <= notBefore || exp - notBefore > 86_400)
            {
                return false;
            }

            var minimumVersion = root.GetProperty("minimumVersion");
            if (minimumVersion.ValueKind != JsonValueKind.Null && exp > minimumVersion.GetInt64())
            {
                return false;
            }

            expiresAt = DateTimeOffset.FromUnixTimeSeconds(exp);
            return true;
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException
            or JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            return false;
        }
    }
}
