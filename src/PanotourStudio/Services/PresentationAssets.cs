using PanotourStudio.Models;

namespace PanotourStudio.Services;

/// <summary>
/// Where page elements register the files they present and drop the ones they no longer do. The
/// files travel with the project through its save, which copies every file the project names into
/// its own files, so nothing is kept here.
/// </summary>
public static class PresentationAssets
{
    public static void Add(string path) { }

    public static void Cleanup(string path) { }
}

public static class PresentationAssetPackageService
{
    /// <summary>Whether the project's own files already hold a different file under that name.</summary>
    public static bool NameNeedsReplacement(TourProject project, string path, string name)
    {
        if (string.IsNullOrWhiteSpace(project.FilePath)) return false;
        var target = Target(project, path, name);
        using var exporter = new TourExporter();
        return File.Exists(target) && !exporter.SameFileContent(path, target);
    }

    /// <summary>
    /// Copies the file into the project's own files under <paramref name="name"/> and returns its
    /// full path there; a project with no file yet keeps the source path, which its first save copies in.
    /// </summary>
    public static string Import(TourProject project, Uri source, string name)
    {
        var path = Path.GetFullPath(source.LocalPath);
        if (string.IsNullOrWhiteSpace(project.FilePath)) return path;
        var target = Target(project, path, name);
        if (!File.Exists(target))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(path, target);
        }
        project.PackagedFiles[path] = target;
        return target;
    }

    private static string Target(TourProject project, string path, string name) =>
        Path.Combine(project.AssetsRootFolder, TourProject.AssetsFolderName, name + Path.GetExtension(path));
}

public static class WebPageAssets
{
    /// <summary>A local page (one with a root folder) must be an existing file inside that folder.</summary>
    public static void Validate(PageElement page)
    {
        if (string.IsNullOrWhiteSpace(page.WebRootPath))
        {
            if (page.WebSourceKind == WebSourceKind.Local) throw new ArgumentException("本地网页需要选择根文件夹。");
            return;
        }
        var root = Path.GetFullPath(page.WebRootPath);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException("网页根文件夹不存在：" + root);
        var file = Path.GetFullPath(page.Source ?? "", root);
        if (!file.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("网页必须位于所选根文件夹之内：" + file);
        if (!File.Exists(file)) throw new FileNotFoundException("找不到网页文件：" + file, file);
    }
}

public static class Scene3DAssets
{
    public static bool IsModel(string path) => string.Equals(Path.GetExtension(path), ".glb", StringComparison.OrdinalIgnoreCase);

    public static void Validate(string path)
    {
        if (!IsModel(path)) throw new InvalidDataException("只支持 GLB 格式的 3D 模型：" + path);
        HotspotLibrary.ValidateGlb(path);
    }
}
