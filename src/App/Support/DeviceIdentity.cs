/*
 * Keeps one RSA key per user on disk, encrypted with DPAPI for the current user, and derives from
 * it a stable identity string and signed records. Both public entry points take the same lock,
 * load or create the key, use it and dispose it, so each call rereads the file and a new key is
 * written only when no file exists.
 */
using System.Security.Cryptography;
using System.Text;

namespace App.Support;

internal static class DeviceIdentity
{
    static readonly object SyncRoot = new();

    // Beside the program's other per-user files (DiagnosticLog's folder), named by this class.
    private static string DevicePath =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PanotourStudio", nameof(DeviceIdentity));

    public static string Identity
    {
        get
        {
            // The lock stops two threads in this process from both finding no file and generating
            // different keys.
            lock (SyncRoot)
            using (var key = LoadOrCreateKey(DevicePath))
                return Fingerprint(key);
        }
    }

    /// <summary>
    /// Returns a key the caller must dispose; on any failure, including a file that will not
    /// unprotect for this user, the key is disposed and the exception rethrown.
    /// </summary>
    internal static RSA LoadOrCreateKey(string path)
    {
        var key = RSA.Create();
        try
        {
            if (File.Exists(path))
            { var protectedKey = File.ReadAllBytes(path); var bytes = ProtectedData.Unprotect(protectedKey, null, DataProtectionScope.CurrentUser); try { key.ImportPkcs8PrivateKey(bytes, out _); } finally { CryptographicOperations.ZeroMemory(bytes); } return key; }

            key.KeySize = 2048;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var pkcs8 = key.ExportPkcs8PrivateKey();
            try
            {
                var protectedKey = ProtectedData.Protect(pkcs8, null, DataProtectionScope.CurrentUser);
                using FileStream file = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                file.Write(protectedKey);
                file.Flush(true);
            }
            finally { CryptographicOperations.ZeroMemory(pkcs8); }
            return key;
        }
        catch { key.Dispose(); throw; }
    }

    /// <summary>
    /// SHA-256 over the public key's SubjectPublicKeyInfo gives 64 uppercase hex characters after
    /// the prefix, the same on every load of the same key.
    /// </summary>
    private static string Fingerprint(RSA key) => Localization.UiStrings.id() + Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));

    internal static SignedRecord IssueSignedRecord(RSA key, string first, string second, string third, long issuedAt)
    {
        var canonical = new SignedRecord(Localization.UiStrings.Ey(), Fingerprint(key), first, second, third, issuedAt, key.ExportSubjectPublicKeyInfoPem(), Localization.UiStrings.aJ());
        var request = canonical.A();
        // The signed bytes are the UTF-8 of canonical.Canonical under PKCS#1 v1.5 and SHA-256, so
        // a verifier can check Proof against the PEM key carried in the record.
        request.Proof = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(canonical.Canonical), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        return request;
    }

    public static SignedRecord IssueRecordForDevice(string first, string second, string third)
    { lock (SyncRoot)
            using (var key = LoadOrCreateKey(DevicePath))
                return IssueSignedRecord(key, first, second, third, DateTimeOffset.UtcNow.ToUnixTimeSeconds()); }
}
