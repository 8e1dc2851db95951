namespace PanotourStudio;

/// <summary>
/// Stand-in for lookups into the product's hidden string table, which this repository does not
/// hold: every key answers empty.
/// </summary>
internal static class L
{
    public static string Tr(string key) => string.Empty;
    public static string S(string key) => string.Empty;
}
