namespace PanotourStudio.Services;

public static class AppPaths
{
    /// <summary>The program's own folder.</summary>
    public static string Directory => AppContext.BaseDirectory;
}

public static class MathConstants
{
    public const double Deg2Rad = Math.PI / 180;
}

public static class DiagnosticLog
{
    // Beside the window's other per-user files (appearance, recent projects).
    internal static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PanotourStudio", "diagnostic.log");

    public static void Write(Exception exception)
    {
        // The log must never turn a handled failure into a new one.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.AppendAllText(FilePath, $"{DateTimeOffset.Now:O} {exception}{Environment.NewLine}");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>The program's settings, read from settings.json in its folder; a missing file or key reads as null.</summary>
public static class AppSettings
{
    private static readonly Lazy<Dictionary<string, string>> Values = new(() =>
    {
        var path = Path.Combine(AppPaths.Directory, "settings.json");
        return File.Exists(path) ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [] : [];
    });

    public static string? Get(string name) => Values.Value.TryGetValue(name, out var value) && value.Length > 0 ? value : null;
}
