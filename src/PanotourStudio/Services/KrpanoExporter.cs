using PanotourStudio.Models;

namespace PanotourStudio.Services;

/// <summary>What one export run is for: the preview or a published tour.</summary>
public sealed record KrpanoExportOptions(bool IsPreview, string StartSceneId, string? Title, bool Watermark, long EditingExpiry);

public static class KrpanoExporter
{
    public static void Export(TourProject project, string folder, string? templateRoot, KrpanoExportOptions options) =>
        throw new NotImplementedException("导出在导出任务中实现。");

    /// <summary>Page script that switches a loaded tour to <paramref name="scene"/>.</summary>
    public static string BuildSceneSwitchScript(TourProject project, TourScene scene, string previewFolder) => throw new NotImplementedException();

    /// <summary>Page script that redraws one hotspot in a loaded tour.</summary>
    public static string BuildHotspotUpdateScript(TourProject project, TourScene scene, SceneElement element, string previewFolder) => throw new NotImplementedException();
}
