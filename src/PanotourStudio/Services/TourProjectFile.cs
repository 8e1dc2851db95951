using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using PanotourStudio.Models;

namespace PanotourStudio.Services;

/// <summary>Scene edits that are written to the project file as they are made.</summary>
public static class TourProjectFile
{
    public static JsonSerializerOptions Options { get; } = new() { Converters = { new JsonStringEnumConverter() } };

    private static readonly JsonSerializerOptions Indented = new(Options) { WriteIndented = true };

    // Settings edits fire writes without waiting for the last one; a scene write reads and writes the whole file.
    private static readonly Lock FileLock = new();

    public static bool HasLocalAsset(string path) => !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path) && File.Exists(path);

    /// <summary>
    /// Copies a picked file into the project's own files and returns the full path to store. A
    /// project without a file keeps the picked path; its first save copies the file in.
    /// </summary>
    public static string PackageFile(TourProject project, string path)
    {
        var full = Path.GetFullPath(path);
        return string.IsNullOrWhiteSpace(project.FilePath) ? full : CopyIn(full, Path.Combine(project.AssetsRootFolder, TourProject.AssetsFolderName), project.PackagedFiles);
    }

    public static Task ReplacePanoramaAsync(string projectFilePath, TourScene scene, string panoramaPath, bool clearElements)
    {
        scene.PanoramaPath = Path.GetFullPath(panoramaPath);
        // Tiles were cut from the old panorama.
        scene.PanoramaTileFolder = "";
        scene.Tiles.Clear();
        if (clearElements) scene.Elements.Clear();
        return WriteSceneAsync(projectFilePath, scene);
    }

    public static Task UpdateSceneSettingsAsync(string projectFilePath, TourScene scene) => WriteSceneAsync(projectFilePath, scene);

    public static Task RemoveMediaAsync(string projectFilePath, TourScene scene, SceneMedia media)
    {
        scene.Media.Remove(media);
        return WriteSceneAsync(projectFilePath, scene);
    }

    /// <summary>Reads the mask image's size; the scene settings update that follows writes it.</summary>
    public static Task UpdateVisualAssetDimensionsAsync(string projectFilePath, SceneMask mask) => Task.Run(() =>
    {
        if (!HasLocalAsset(mask.Source)) { mask.Width = mask.Height = 0; return; }
        using var exporter = new TourExporter();
        (mask.Width, mask.Height) = exporter.SceneSize(mask.Source);
    });

    public static Task UpdateSandEditingAsync(string projectFilePath, TourScene scene) => WriteSceneAsync(projectFilePath, scene);

    /// <summary>Puts the scene in place of its stored copy, so other unsaved edits stay unsaved.</summary>
    private static Task WriteSceneAsync(string projectFilePath, TourScene scene)
    {
        if (string.IsNullOrWhiteSpace(projectFilePath)) return Task.CompletedTask;
        var node = JsonSerializer.SerializeToNode(scene, Options)!;
        return Task.Run(() =>
        {
            using var scope = FileLock.EnterScope();
            var root = ReadFile(projectFilePath);
            var scenes = root["Scenes"] as JsonArray ?? [];
            root["Scenes"] = scenes;
            var index = scenes.Select(item => (string?)item?["Id"]).ToList().IndexOf(scene.Id);
            if (index < 0) scenes.Add(node); else scenes[index] = node;
            var packaged = root["PackagedFiles"]?.Deserialize<Dictionary<string, string>>() ?? [];
            WriteFile(root, projectFilePath, packaged);
        });
    }

    /// <summary>The file as JSON with its own files' paths made full again.</summary>
    internal static JsonObject ReadFile(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("找不到项目文件：" + path, path);
        JsonNode? node;
        try { node = JsonNode.Parse(File.ReadAllText(path)); }
        catch (JsonException exception) { throw new InvalidDataException("项目文件已损坏，无法读取：" + path, exception); }
        if (node is not JsonObject root) throw new InvalidDataException("项目文件已损坏，无法读取：" + path);
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Rewrite(root, text => text.StartsWith(TourProject.AssetsFolderName + "/", StringComparison.Ordinal) ? Path.GetFullPath(Path.Combine(folder, text)) : text);
        return root;
    }

    /// <summary>
    /// Writes the project JSON: every local file it refers to is copied into the own files beside
    /// the file (recorded in <paramref name="packaged"/>) and stored relative to it, so the folder
    /// moves as one.
    /// </summary>
    internal static void WriteFile(JsonObject root, string path, Dictionary<string, string> packaged)
    {
        using var scope = FileLock.EnterScope();
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var assets = Path.Combine(folder, TourProject.AssetsFolderName);
        string Relative(string file) => Path.GetRelativePath(folder, file).Replace('\\', '/');
        root.Remove("PackagedFiles");
        // A file gone from where it was picked is still found through the copy made of it.
        Rewrite(root, text => HasLocalAsset(text) ? Relative(CopyIn(text, assets, packaged))
            : packaged.TryGetValue(text, out var known) && IsUnder(assets, known) && File.Exists(known) ? Relative(known) : text);
        root["PackagedFiles"] = new JsonObject(packaged.Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)(IsUnder(assets, pair.Value) ? Relative(pair.Value) : pair.Value))));
        File.WriteAllText(path, root.ToJsonString(Indented));
    }

    private static string CopyIn(string file, string assets, Dictionary<string, string> packaged)
    {
        if (IsUnder(assets, file)) return file;
        if (packaged.TryGetValue(file, out var known) && IsUnder(assets, known) && File.Exists(known)) return known;
        var name = Path.GetFileNameWithoutExtension(file);
        var extension = Path.GetExtension(file);
        var target = Path.Combine(assets, name + extension);
        // A copy made earlier of the same file is reused; another file of the same name gets a number.
        for (var number = 1; File.Exists(target) && !SameFile(file, target); number++) target = Path.Combine(assets, $"{name}_{number}{extension}");
        if (!File.Exists(target))
        {
            Directory.CreateDirectory(assets);
            File.Copy(file, target);
        }
        packaged[file] = target;
        return target;
    }

    internal static bool SameFile(string left, string right)
    {
        FileInfo a = new(left), b = new(right);
        return a.Length == b.Length && a.LastWriteTimeUtc == b.LastWriteTimeUtc;
    }

    private static bool IsUnder(string folder, string path) => path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private static void Rewrite(JsonNode? node, Func<string, string> change)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var key in obj.Select(pair => pair.Key).ToList())
                    if (obj[key] is JsonValue value && value.TryGetValue(out string? text)) obj[key] = change(text); else Rewrite(obj[key], change);
                break;
            case JsonArray array:
                for (var index = 0; index < array.Count; index++)
                    if (array[index] is JsonValue value && value.TryGetValue(out string? text)) array[index] = change(text); else Rewrite(array[index], change);
                break;
        }
    }
}
