using PanotourStudio.Models;

namespace PanotourStudio.Services;

public static class ContentViewport
{
    /// <summary>The four corners of a content plane of the given width and aspect, centred on ath/atv.</summary>
    public static List<PagePoint> MakePlane(double ath, double atv, double width, double depth, double aspect) => throw new NotImplementedException();
}

public static class ImageBackLibrary
{
    public static double ProjectionFactor(string projectionType) => throw new NotImplementedException();
}

public static class Sanitizer
{
    /// <summary>The number in <paramref name="text"/> clamped to min..max, or the fallback when it does not parse.</summary>
    public static double Range(string text, double min, double max, double fallback) => throw new NotImplementedException();
}

public static class Utility
{
    public static void CreateHotspotGallery(List<PageElement> pages, double width, double height, TourScene scene, IEnumerable<TourScene> scenes) => throw new NotImplementedException();
}

public static class ImageEditing
{
    public static int SourceStart(string source) => throw new NotImplementedException();

    public static int SourceEnd(string source) => throw new NotImplementedException();

    public static string BackupPath(string source) => throw new NotImplementedException();
}

public static class SceneSandTable
{
    public static SandTable Create(string panorama, bool isImage) => throw new NotImplementedException();
}
