using PanotourStudio.Models;

namespace PanotourStudio.Services;

/// <summary>Tile building for an imported panorama.</summary>
public static class PanoToolService
{
    public static bool IsAvailable => throw new NotImplementedException();

    public static string? FindToolPath() => throw new NotImplementedException();

    public static Task<PanoToolResult> BuildTilesAsync(string path, string sceneId, IProgress<PanoProgress> progress) => throw new NotImplementedException();
}

public sealed record PanoToolResult(bool Success, string OutputFolder, string Message, string LogPath);

/// <summary>Progress of a tile build, Percent from 0 to 100.</summary>
public sealed record PanoProgress(double Percent, string Message);

public static class SceneTileRecovery
{
    /// <summary>Imports the panorama again, through <paramref name="import"/>, for each scene whose tiles are missing.</summary>
    public static Task EnsureAsync(TourProject project, Func<TourScene, Task> import) => throw new NotImplementedException();
}
