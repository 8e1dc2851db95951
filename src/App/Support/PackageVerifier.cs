namespace App.Support;

internal static class PackageVerifier
{
    /// <summary>Throws InvalidOperationException when a resource the program embeds is missing or damaged.</summary>
    public static void VerifyEmbeddedPackage() => throw new NotImplementedException();
}
