using PanotourStudio.Models;

namespace PanotourStudio.Services;

/// <summary>Panorama tiles for the web, and the zipped tour export.</summary>
public sealed class TourExporter : IDisposable
{
    public ExportPreviewState? SnapshotPreviewState() => throw new NotImplementedException();

    public string ExportZip(TourProject project) => throw new NotImplementedException();

    public List<SceneTile> CreateWebTiles(string panorama, string folder, string name, bool overwrite) => throw new NotImplementedException();

    public (int Width, int Height) SceneSize(string panorama) => throw new NotImplementedException();

    public bool SameFqCam(string first, string second) => throw new NotImplementedException();

    // Holds nothing to release yet; callers dispose it after each use.
    public void Dispose() { }
}

/// <summary>How far the exporter's preview got: loaded, or the load error with its diagnostics.</summary>
public sealed record ExportPreviewState(bool SceneLoaded, string? LoadError, IReadOnlyList<string>? Diagnostics);
