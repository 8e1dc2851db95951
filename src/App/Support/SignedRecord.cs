namespace App.Support;

/// <summary>
/// A device request signed with the device key: who asks (kind and fingerprint), three request
/// fields, when, and the public key that checks the proof.
/// </summary>
internal sealed class SignedRecord
{
    public SignedRecord(string kind, string fingerprint, string first, string second, string third, long issuedAt, string publicKeyPem, string proof)
    {
        Kind = kind;
        Fingerprint = fingerprint;
        First = first;
        Second = second;
        Third = third;
        IssuedAt = issuedAt;
        PublicKeyPem = publicKeyPem;
        Proof = proof;
    }

    public string Kind { get; }
    public string Fingerprint { get; }
    public string First { get; }
    public string Second { get; }
    public string Third { get; }
    public long IssuedAt { get; }
    public string PublicKeyPem { get; }
    public string Proof { get; set; }

    /// <summary>
    /// The signed text: every field but the proof, one per line in a fixed order, so a verifier
    /// rebuilds it from the record alone.
    /// </summary>
    public string Canonical => string.Join('\n', Kind, Fingerprint, First, Second, Third, IssuedAt.ToString(System.Globalization.CultureInfo.InvariantCulture), PublicKeyPem);

    /// <summary>The copy that is sent; the caller sets its proof.</summary>
    public SignedRecord A() => new(Kind, Fingerprint, First, Second, Third, IssuedAt, PublicKeyPem, Proof);

}
