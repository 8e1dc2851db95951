using System.Globalization;
using System.Text.RegularExpressions;
using PanotourStudio.Models;

namespace PanotourStudio.Services;

public static class ContentViewport
{
    // Depth 1 stands for the viewer's usual hotspot distance of 1000 pixels.
    private const double UnitDistance = 1000;

    /// <summary>The four corners of a content plane of the given width and aspect, centred on ath/atv.</summary>
    public static List<PagePoint> MakePlane(double ath, double atv, double width, double depth, double aspect)
    {
        var distance = UnitDistance * depth;
        var halfWidth = Math.Atan(width / 2 / distance) / MathConstants.Deg2Rad;
        var halfHeight = Math.Atan(width / aspect / 2 / distance) / MathConstants.Deg2Rad;
        // Clockwise from top-left, as the corner lists are stored; up is a smaller atv.
        return
        [
            new() { Ath = ath - halfWidth, Atv = Math.Clamp(atv - halfHeight, -90, 90) },
            new() { Ath = ath + halfWidth, Atv = Math.Clamp(atv - halfHeight, -90, 90) },
            new() { Ath = ath + halfWidth, Atv = Math.Clamp(atv + halfHeight, -90, 90) },
            new() { Ath = ath - halfWidth, Atv = Math.Clamp(atv + halfHeight, -90, 90) }
        ];
    }
}

public static class PanoramaProjection
{
    /// <summary>
    /// The projection's scale against a sphere's: a flat picture is seen at twice the scale for the
    /// same field of view, so icons on it take half the angle.
    /// </summary>
    public static double ProjectionFactor(string projectionType) =>
        string.Equals(projectionType, "flat", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
}

public static class Sanitizer
{
    /// <summary>The number in <paramref name="text"/> clamped to min..max, or the fallback when it does not parse.</summary>
    public static double Range(string text, double min, double max, double fallback) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) && double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
}

public static class SceneGallery
{
    /// <summary>
    /// Adds a screen-fixed picture gallery of the other scenes' panoramas, centred in the view and
    /// at most four fifths of its width.
    /// </summary>
    public static void Add(List<PageElement> pages, double width, double height, TourScene scene, IEnumerable<TourScene> scenes)
    {
        var items = scenes.Where(other => other != scene && HotspotLibrary.IsImage(other.PanoramaPath))
            .Select(other => new GalleryItem { SourcePath = other.PanoramaPath }).ToList();
        if (items.Count == 0) throw new InvalidOperationException("没有其他带图片的场景，无法生成画廊。");
        // The view has no size until the preview is laid out; a common window size stands in.
        var stripWidth = Math.Min(.8 * (width > 0 ? width : 1280), items.Count * 160);
        var stripHeight = Math.Min(120, .3 * (height > 0 ? height : 720));
        pages.Add(new PageElement
        {
            Name = "场景画廊",
            Kind = PageElementKind.Image,
            Source = items[0].SourcePath,
            GalleryItems = items,
            Ath = scene.InitialView.HlookAt,
            Atv = scene.InitialView.VlookAt,
            AnchorMode = TextAnchorMode.Screen,
            ScreenCorners = [new(-stripWidth / 2, -stripHeight / 2), new(stripWidth / 2, -stripHeight / 2), new(stripWidth / 2, stripHeight / 2), new(-stripWidth / 2, stripHeight / 2)],
            ScreenAspectRatio = stripWidth / stripHeight,
            LockAspect = true
        });
    }
}

/// <summary>
/// An edited picture is a PNG beside its original named "original.start-end.png": start and end are
/// the first and last kept pixel, counted row by row in the original. The original is kept as
/// "original.backup.png", so every edit starts again from it.
/// </summary>
public static class ImageEditing
{
    private static readonly Regex Edited = new(@"^(?<original>.+)\.(?<start>\d+)-(?<end>\d+)\.png$", RegexOptions.IgnoreCase);

    // An unedited picture is kept whole: from its first pixel to the end.
    public static int SourceStart(string source) => Parse(source, "start", 0);

    public static int SourceEnd(string source) => Parse(source, "end", -1);

    public static string BackupPath(string source) => Path.Combine(Path.GetDirectoryName(source) ?? "", Original(source) + ".backup.png");

    public static string EditedPath(string source, int start, int end) => Path.Combine(Path.GetDirectoryName(source) ?? "", $"{Original(source)}.{start}-{end}.png");

    private static string Original(string source)
    {
        var match = Edited.Match(Path.GetFileName(source ?? ""));
        return match.Success ? match.Groups["original"].Value : Path.GetFileName(source ?? "");
    }

    private static int Parse(string source, string group, int unedited)
    {
        var match = Edited.Match(Path.GetFileName(source ?? ""));
        return match.Success && int.TryParse(match.Groups[group].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : unedited;
    }
}

public static class SceneSandTable
{
    // The thumbnail editor works on five views of the panorama (SandThumbnail_Changed needs all five).
    internal const int ThumbnailViewCount = 5;

    /// <summary>A sand table with its starting values; a picture panorama also gives its thumbnail views.</summary>
    public static SandTable Create(string panorama, bool isImage) => new()
    {
        UseSceneThumbnail = isImage,
        ThumbnailViews = isImage ? Enumerable.Range(0, ThumbnailViewCount).Select(_ => new SandThumbnailView { Panorama = panorama }).ToList() : []
    };
}
