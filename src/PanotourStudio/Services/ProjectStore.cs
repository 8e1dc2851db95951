using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using PanotourStudio.Models;

namespace PanotourStudio.Services;

/// <summary>Project files, snapshots for undo and the unsaved-changes check, and scene import.</summary>
public static class ProjectStore
{
    private static readonly JsonSerializerOptions JsonOptions = TourProjectFile.Options;

    // An added scene's files wait here until the project is saved, which copies them beside it.
    private static readonly string SceneImportFolder = Path.Combine(Path.GetTempPath(), "PanotourStudio", "Scenes");

    // The folder of the last import of each picked panorama, which a rejection clears.
    private static readonly ConcurrentDictionary<string, string> ImportedScenes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The project as text: equal projects give equal text, which undo and the unsaved-changes check compare.</summary>
    public static string Snapshot(TourProject project) => JsonSerializer.Serialize(project, JsonOptions);

    /// <summary>An independent copy; the file path is not part of the text, so callers put it back.</summary>
    public static TourProject Restore(string snapshot) =>
        JsonSerializer.Deserialize<TourProject>(snapshot, JsonOptions) ?? throw new InvalidDataException("项目数据为空。");

    public static TourProject Load(string path)
    {
        var full = Path.GetFullPath(path);
        TourProject? project;
        try { project = TourProjectFile.ReadFile(full).Deserialize<TourProject>(JsonOptions); }
        catch (JsonException exception) { throw new InvalidDataException("项目文件已损坏，无法读取：" + full, exception); }
        project = project ?? throw new InvalidDataException("项目文件已损坏，无法读取：" + full);
        project.FilePath = full;
        return project;
    }

    /// <summary>Writes the project file and copies every local file it refers to beside it.</summary>
    public static void Save(TourProject project, string path)
    {
        var full = Path.GetFullPath(path);
        TourProjectFile.WriteFile(JsonSerializer.SerializeToNode(project, JsonOptions)!.AsObject(), full, project.PackagedFiles);
        project.FilePath = full;
    }

    /// <summary>
    /// A new scene from a panorama file, its copy kept apart until the project is saved. Null
    /// when the file holds nothing; a blank name becomes the scene's number, told in the report.
    /// </summary>
    public static TourScene? ImportScene(string path, int number, string name, SceneImportReport report)
    {
        var source = Path.GetFullPath(path);
        if (new FileInfo(source).Length == 0) return null;
        var folder = Path.Combine(SceneImportFolder, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var panorama = Path.Combine(folder, Path.GetFileName(source));
        File.Copy(source, panorama);
        ImportedScenes[source] = folder;
        if (string.IsNullOrWhiteSpace(name)) report.ReplacedSceneName = name = Localization.UiStrings.MR() + number;
        return new TourScene { Name = name.Trim(), PanoramaPath = panorama };
    }

    public static void ClearSceneFiles(string path)
    {
        if (ImportedScenes.TryRemove(Path.GetFullPath(path), out var folder)) DeleteImport(folder);
    }

    /// <summary>A refused scene gives up its imported copy and shows no panorama.</summary>
    public static void DiscardImportedPanorama(TourScene scene, string panorama)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(panorama))!;
        if (Path.GetDirectoryName(folder) == SceneImportFolder) DeleteImport(folder);
        scene.PanoramaPath = "";
    }

    /// <summary>A file name that tells nothing of the original one.</summary>
    public static string ObfuscatedPackageName() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

    private static void DeleteImport(string folder)
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }
}

/// <summary>What a scene import had to change, for the message shown after it.</summary>
public sealed class SceneImportReport
{
    public string ReplacedSceneName { get; set; } = "";
}
