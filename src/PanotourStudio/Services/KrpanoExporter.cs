using PanotourStudio.Models;

namespace PanotourStudio.Services;

/// <summary>What one export run is for: the preview or a published tour.</summary>
public sealed record KrpanoExportOptions(bool IsPreview, string StartSceneId, string? Title, bool Watermark, long EditingExpiry);

public static class KrpanoExporter
{
    public static void Export(TourProject project, string folder, string? templateRoot, KrpanoExportOptions options) =>
        throw new NotImplementedException("导出在导出任务中实现。");
}
