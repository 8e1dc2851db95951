using PanotourStudio.Models;

namespace PanotourStudio.Services;

public static class HotspotLibrary
{
    /// <summary>
    /// Checks a binary glTF header: the "glTF" magic, container version 2 and a declared length
    /// equal to the file's own.
    /// </summary>
    public static void ValidateGlb(string path)
    {
        using var stream = File.OpenRead(path);
        var header = new byte[12];
        if (stream.ReadAtLeast(header, 12, false) < 12 || BitConverter.ToUInt32(header, 0) != 0x46546C67)
            throw new InvalidDataException("不是有效的 GLB 文件：" + path);
        if (BitConverter.ToUInt32(header, 4) != 2)
            throw new InvalidDataException("仅支持 glTF 2.0 的 GLB 文件：" + path);
        if (BitConverter.ToUInt32(header, 8) != stream.Length)
            throw new InvalidDataException("GLB 文件长度与文件头不符：" + path);
    }

    /// <summary>Gives the element the content defaults of its new type.</summary>
    public static void ResetContent(SceneElement element, SceneElementType type) => throw new NotImplementedException();

    public static void ResetContent(PageElement page, PageElementKind kind) => throw new NotImplementedException();

    public static string AssetFilter(SceneElementType type) => throw new NotImplementedException();

    public static bool IsImage(string path) => throw new NotImplementedException();

    public static bool IsTransparent(string path) => throw new NotImplementedException();

    public static string? AssetName(string path) => throw new NotImplementedException();

    /// <summary>Sorts paths with their numbers compared as numbers, so img2 comes before img10.</summary>
    public static IEnumerable<string> NaturalOrder(IEnumerable<string> paths) => throw new NotImplementedException();

    /// <summary>Copies a picked file into the project's own files and returns the path to store.</summary>
    public static Task<string> PackageFileAsync(TourProject project, string path) => throw new NotImplementedException();

    public static void SetUserIcon(TourProject project, string path) => throw new NotImplementedException();

    public static Task ApplyIconAsync(TourProject project, string iconId) => throw new NotImplementedException();

    public static void EnsureAssetIds(TourProject project) => throw new NotImplementedException();

    public static bool HasImageRasterFilter(SceneElement element) => throw new NotImplementedException();
}
