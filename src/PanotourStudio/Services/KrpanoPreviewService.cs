using System.Text.Json;
using System.Text.Json.Nodes;
using PanotourStudio.Models;

namespace PanotourStudio.Services;

public sealed class KrpanoPreviewService
{
    /// <summary>
    /// Each instance gets its own folder, so two open editors never write into the same preview.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "PanotourStudio", "Preview", Guid.NewGuid().ToString("N"));
    public string PreviewFolder => root;
    // InitializePanoWebViewAsync maps this host to PreviewFolder; the page reads where to report its view
    // from the query, and callers append a timestamp so every navigation is a new address.
    public string PreviewUrl => $"https://panotour.preview/index.html?report={Uri.EscapeDataString(PreviewServer.ReportAddress)}&t=";

    public KrpanoPreviewService()
    {
        Directory.CreateDirectory(root);
    }

    public string BuildPreview(TourProject project, string firstSceneId, long editingExpiry = 0)
    {
        // Created again in case the temp folder was cleared since construction.
        Directory.CreateDirectory(root);
        var templateRoot = FindTemplateRoot();
        var start = firstSceneId;
        var exportProject = StartFromRequestedScene(project, start);
        KrpanoExporter.Export(exportProject, root, templateRoot, new KrpanoExportOptions(true, start, null, false, editingExpiry));
        return Path.Combine(root, "tour.xml");
    }

    public string Build(TourProject project) => BuildPreview(project, project.StartSceneId);

    /// <summary>
    /// A model object as the preview page reads it. The page can't load local paths, so each local
    /// file it names is copied into the preview folder, as the build copies panoramas and icons,
    /// and named by its address there.
    /// </summary>
    public JsonNode PreviewData(object value)
    {
        var data = JsonSerializer.SerializeToNode(value)!;
        HandOverFiles(data);
        return data;
    }

    /// <summary>A page element as the preview page draws it: <see cref="PreviewData"/> at the element's position.</summary>
    public JsonNode PageData(PageElement page)
    {
        var data = PreviewData(page);
        (data["Ath"], data["Atv"]) = KrpanoExporter.PagePosition(page);
        return data;
    }

    private void HandOverFiles(JsonNode? node)
    {
        if (node is JsonValue value && value.TryGetValue(out string? path) && TourProjectFile.HasLocalAsset(path))
            node.ReplaceWith(KrpanoExporter.FileAddress(root, path));
        IEnumerable<JsonNode?> children = node switch { JsonObject data => data.Select(pair => pair.Value), JsonArray list => list, _ => [] };
        foreach (var child in children.ToList()) HandOverFiles(child);
    }

    private static TourProject StartFromRequestedScene(TourProject project, string firstSceneId)
    {
        // krpano loads the first scene in the root level first, so reorder only
        // this temporary preview copy.
        if (string.IsNullOrWhiteSpace(firstSceneId))
        {
            return project;
        }

        // OrderByDescending is stable: the requested scene moves first and the rest keep their
        // order; an unknown id leaves the order unchanged.
        var scenes = project.Scenes
            .OrderByDescending(scene => scene.Id == firstSceneId)
            .ToList();
        // Shallow copy: Groups and Library are shared with the real project, so only the scene
        // order differs.
        return new TourProject
        {
            Name = project.Name,
            Groups = project.Groups,
            Scenes = scenes,
            Library = project.Library,
            FilePath = project.FilePath
        };
    }

    internal static string? FindTemplateRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "Templates");
            if (File.Exists(Path.Combine(candidate, "krpano", "tour.template.xml"))) return candidate;
        }

        // Four levels up from the app folder; null when neither location has the template.
        var fallback = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "Templates"));
        return File.Exists(Path.Combine(fallback, "krpano", "tour.template.xml")) ? fallback : null;
    }

}
