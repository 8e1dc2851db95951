// Stand-in for the outside panorama tile tool, which is not part of this repository: the program cuts the tiles itself (TourExporter).
using PanotourStudio.Models;

namespace PanotourStudio.Services;

/// <summary>Tile building for an imported panorama.</summary>
public static class PanoToolService
{
    // Tiles are cut by the program itself (TourExporter), so the tool is always there.
    public static bool IsAvailable => true;

    public static string? FindToolPath() => Environment.ProcessPath;

    // Per user, beside the program's other local files; SceneTileRecovery rebuilds what is missing.
    private static string TileRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PanotourStudio", "Tiles");

    public static Task<PanoToolResult> BuildTilesAsync(string path, string sceneId, IProgress<PanoProgress> progress) => Task.Run(() =>
    {
        var output = Path.Combine(TileRoot, sceneId);
        var log = Path.Combine(TileRoot, sceneId + ".log");
        try
        {
            progress.Report(new PanoProgress(0, "正在生成全景切片…"));
            if (Directory.Exists(output)) Directory.Delete(output, true);
            using (var exporter = new TourExporter()) exporter.CreateWebTiles(path, TileRoot, sceneId, true);
            progress.Report(new PanoProgress(100, "全景切片已生成"));
            return new PanoToolResult(true, output, "", "");
        }
        catch (Exception exception)
        {
            // The caller shows the message and points at the log for the details.
            Directory.CreateDirectory(TileRoot);
            File.WriteAllText(log, exception.ToString());
            return new PanoToolResult(false, output, exception.Message, log);
        }
    });
}

public sealed record PanoToolResult(bool Success, string OutputFolder, string Message, string LogPath);

/// <summary>Progress of a tile build, Percent from 0 to 100.</summary>
public sealed record PanoProgress(double Percent, string Message);

public static class SceneTileRecovery
{
    /// <summary>Imports the panorama again, through <paramref name="import"/>, for each scene whose tiles are missing.</summary>
    public static async Task EnsureAsync(TourProject project, Func<TourScene, Task> import)
    {
        // A copy of the list: an import may change the project's scenes.
        foreach (var scene in project.Scenes.ToList())
        {
            if (scene.Is3D || !File.Exists(scene.PanoramaPath)) continue;
            if (!Directory.Exists(scene.PanoramaTileFolder) || !Directory.EnumerateFiles(scene.PanoramaTileFolder, "*", SearchOption.AllDirectories).Any())
                await import(scene);
        }
    }
}
