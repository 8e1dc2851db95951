using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using App.Support;
using PanotourStudio.Models;

namespace PanotourStudio.Services;

/// <summary>What one export run is for: the preview or a published tour.</summary>
public sealed record KrpanoExportOptions(bool IsPreview, string StartSceneId, string? Title, bool Watermark, long EditingExpiry);

public static class KrpanoExporter
{
    // The folders the exporter fills; what an earlier export left in them and this one did not
    // write is removed, so a second export into the same folder replaces the first.
    private static readonly string[] OwnFolders = ["panos", "files", "viewer"];

    public static void Export(TourProject project, string folder, string? templateRoot, KrpanoExportOptions options)
    {
        Directory.CreateDirectory(folder);
        var files = new FileMap(folder);
        var template = templateRoot is null ? null : Path.Combine(templateRoot, "krpano", "tour.template.xml");
        var document = File.Exists(template) ? XDocument.Load(template) : new XDocument(new XElement("tour"));
        var root = document.Root!;
        // The viewer loads the first scene, so the start scene goes first and the rest keep their order.
        var scenes = project.Scenes.OrderByDescending(scene => scene.Id == options.StartSceneId).ToList();
        var title = options.Title ?? project.Name;
        root.SetAttributeValue("title", title);
        root.SetAttributeValue("start", scenes.FirstOrDefault()?.Id ?? "");
        root.SetAttributeValue("preview", options.IsPreview ? "true" : null);
        root.SetAttributeValue("editingexpiry", options.EditingExpiry > 0 ? options.EditingExpiry : null);
        foreach (var scene in scenes) root.Add(SceneXml(scene, files));
        document.Save(Path.Combine(folder, "tour.xml"));

        var viewer = Path.Combine(AppPaths.Directory, "viewer");
        foreach (var (file, relative) in FilesUnder(viewer)) files.Copy(file, "viewer/" + relative);
        File.WriteAllText(Path.Combine(folder, "index.html"), IndexHtml(title, root.ToString()));

        foreach (var own in OwnFolders.Where(name => Directory.Exists(Path.Combine(folder, name))))
            foreach (var (file, relative) in FilesUnder(Path.Combine(folder, own)))
                if (!files.Written.Contains(own + "/" + relative)) File.Delete(file);
        if (options.Watermark) WatermarkPanoramas(folder);
    }

    /// <summary>Page script that switches a loaded tour to <paramref name="scene"/>.</summary>
    public static string BuildSceneSwitchScript(TourProject project, TourScene scene, string previewFolder)
    {
        var image = PanoramaName(scene);
        // A panorama the loaded preview does not have yet needs a full build; the caller rebuilds on false.
        if (image.Length == 0 || FileMap.NeedsCopy(scene.PanoramaPath, Path.Combine(previewFolder, image))) return "false";
        var files = new FileMap(previewFolder);
        var definition = new Dictionary<string, object?>
        {
            ["name"] = scene.Name,
            ["image"] = image,
            ["view"] = ViewData(scene),
            ["hotspots"] = scene.Elements.Select(element => HotspotData(element, files)).ToList()
        };
        return "(function(){var v=window.panoViewer;return !!(v&&v.ready&&v.loadScene(" + JsonSerializer.Serialize(scene.Id) + "," + JsonSerializer.Serialize(definition) + "));})()";
    }

    /// <summary>Page script that redraws one hotspot in a loaded tour.</summary>
    public static string BuildHotspotUpdateScript(TourProject project, TourScene scene, SceneElement element, string previewFolder) =>
        "(function(){var v=window.panoViewer;return !!(v&&v.ready&&v.getSceneId()===" + JsonSerializer.Serialize(scene.Id) +
        "&&v.setHotspot(" + JsonSerializer.Serialize(HotspotData(element, new FileMap(previewFolder))) + "));})()";

    private static XElement SceneXml(TourScene scene, FileMap files)
    {
        var image = PanoramaName(scene);
        if (image.Length > 0) files.Copy(scene.PanoramaPath, image);
        string? tiles = null;
        if (Directory.Exists(scene.PanoramaTileFolder))
        {
            tiles = "panos/" + scene.Id + "/";
            foreach (var (tile, relative) in FilesUnder(scene.PanoramaTileFolder)) files.Copy(tile, tiles + relative);
        }
        var view = ViewData(scene);
        return new XElement("scene",
            new XAttribute("id", scene.Id),
            new XAttribute("name", scene.Name),
            new XAttribute("image", image),
            tiles is null ? null : new XAttribute("tiles", tiles),
            scene.Is3D ? new XAttribute("model", files.Map(scene.World3D.SourcePath)) : null,
            scene.AutoRoam ? new XAttribute("autoroam", true) : null,
            scene.NextSceneId.Length > 0 ? new XAttribute("next", scene.NextSceneId) : null,
            new XElement("view", view.Select(pair => new XAttribute(pair.Key, pair.Value))),
            scene.Elements.Select(element => new XElement("hotspot",
                HotspotData(element, files).Where(pair => pair.Value is not (null or ""))
                    .Select(pair => new XAttribute(pair.Key.ToLowerInvariant(), pair.Value!)),
                element.Assets.Select(asset => new XElement("asset", new XAttribute("url", files.Map(asset.SourcePath)))))),
            scene.PageElements.Select(page => new XElement("page",
                new XAttribute("id", page.Id), new XAttribute("name", page.Name), new XAttribute("kind", page.Kind),
                new XAttribute("ath", PagePosition(page).Ath), new XAttribute("atv", PagePosition(page).Atv), new XAttribute("width", page.Width), new XAttribute("height", page.Height),
                Optional("src", files.Map(page.Source)), Optional("audio", files.Map(page.AudioSource)), Optional("text", page.Text),
                page.Frames.Select(frame => new XElement("frame", new XAttribute("url", files.Map(frame)))),
                page.GalleryItems.Select(item => new XElement("item", new XAttribute("url", files.Map(item.SourcePath)))))),
            AudioXml("music", scene.BackgroundMusic, files),
            AudioXml("voice", scene.VoiceOver, files));
    }

    /// <summary>Where a page element sits: the centre of the corners the editor places it by, or its Ath/Atv without them.</summary>
    public static (double Ath, double Atv) PagePosition(PageElement page) => page.Corners.Count == 4
        ? (page.Corners.Average(corner => corner.Ath), page.Corners.Average(corner => corner.Atv)) : (page.Ath, page.Atv);

    /// <summary>Copies a local file into an export or preview folder and gives its address there.</summary>
    public static string FileAddress(string folder, string path) => new FileMap(folder).Map(path);

    private static XElement? AudioXml(string name, SceneAudio audio, FileMap files) =>
        audio.SourcePath.Length == 0 ? null : new XElement(name,
            new XAttribute("url", files.Map(audio.SourcePath)), new XAttribute("volume", audio.Volume),
            new XAttribute("loop", audio.Loop), new XAttribute("across", audio.AcrossScenes));

    private static XAttribute? Optional(string name, string value) => value.Length == 0 ? null : new XAttribute(name, value);

    private static Dictionary<string, object> ViewData(TourScene scene) => new()
    {
        ["hlookat"] = scene.InitialView.HlookAt,
        ["vlookat"] = scene.InitialView.VlookAt,
        ["fov"] = scene.InitialView.Fov,
        ["fovmin"] = scene.InitialView.FovMin,
        ["fovmax"] = scene.InitialView.FovMax,
        ["vlookatmin"] = scene.ViewLimit.VAovMin,
        ["vlookatmax"] = scene.ViewLimit.VAovMax
    };

    // The viewer's hotspot object; the tour file carries the same fields as lower-case attributes.
    private static Dictionary<string, object?> HotspotData(SceneElement element, FileMap files) => new()
    {
        ["id"] = element.Id,
        ["name"] = element.Name,
        ["type"] = element.Type.ToString(),
        ["ath"] = element.Ath,
        ["atv"] = element.Atv,
        ["icon"] = files.Map(element.IconPath),
        ["width"] = element.IconWidth,
        ["height"] = element.IconHeight,
        ["showTitle"] = element.ShowTitle,
        ["text"] = element.Text,
        ["url"] = element.Type == SceneElementType.Link ? element.Url : files.Map(element.SourcePath.Length > 0 ? element.SourcePath : element.Url),
        ["target"] = element.Type is SceneElementType.Hotspot or SceneElementType.Switch ? element.TargetSceneId : "",
        ["titleColor"] = element.TitleFontColor,
        ["titleBackground"] = element.TitleBackgroundColor,
        ["titleOpacity"] = element.TitleOpacity,
        ["titleFontSize"] = element.TitleFontSize
    };

    // Every file under a folder with its path there, '/'-separated like the tour's addresses.
    private static List<(string File, string Relative)> FilesUnder(string root) =>
        Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Select(file => (file, Path.GetRelativePath(root, file).Replace('\\', '/'))).ToList();

    private static string PanoramaName(TourScene scene) =>
        File.Exists(scene.PanoramaPath) ? "panos/" + scene.Id + Path.GetExtension(scene.PanoramaPath).ToLowerInvariant() : "";

    private static string IndexHtml(string title, string tourXml) =>
        $$"""
        <!DOCTYPE html>
        <html lang="zh-CN">
        <head>
        <meta charset="utf-8">
        <meta name="viewport" content="width=device-width,initial-scale=1">
        <title>{{System.Net.WebUtility.HtmlEncode(title)}}</title>
        <style>html,body,#pano{margin:0;width:100%;height:100%;overflow:hidden;background:#000}</style>
        </head>
        <body>
        <div id="pano"></div>
        <script type="application/xml" id="tour-xml">{{tourXml}}</script>
        <script src="viewer/viewer.js"></script>
        <script>panoViewer.start("tour.xml", "pano");</script>
        </body>
        </html>
        """;

    private static void WatermarkPanoramas(string folder)
    {
        var panos = Path.Combine(folder, "panos");
        if (!Directory.Exists(panos)) return;
        // The marks are drawn from a copy: a source image stays open while its marked file is written.
        var staging = Path.Combine(Path.GetTempPath(), "PanotourStudio-" + Guid.NewGuid().ToString("N"));
        try
        {
            foreach (var file in Directory.EnumerateFiles(panos, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(staging, Path.GetRelativePath(panos, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy);
            }
            ImageWatermark.WatermarkFolder(staging, panos);
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    /// <summary>Copies the local files a tour refers to into its folder and gives their address there.</summary>
    private sealed class FileMap(string folder)
    {
        public HashSet<string> Written { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>A local file becomes a copy under files/; anything else (a web address, nothing) stays as it is.</summary>
        public string Map(string path)
        {
            if (!TourProjectFile.HasLocalAsset(path)) return path ?? "";
            // Named by a hash of the full path, so the same file keeps its name from one export to the next.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path))))[..8].ToLowerInvariant();
            return Copy(path, "files/" + hash + "-" + Path.GetFileName(path));
        }

        public string Copy(string source, string relative)
        {
            var target = Path.Combine(folder, relative);
            // The preview exports again after every edit; unchanged files are not copied again.
            if (NeedsCopy(source, target))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target, true);
                File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(source));
            }
            Written.Add(relative);
            return relative;
        }

        public static bool NeedsCopy(string source, string target) => !File.Exists(target) || !TourProjectFile.SameFile(source, target);
    }
}
