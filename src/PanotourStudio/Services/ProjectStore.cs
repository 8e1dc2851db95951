using System.Text.Json;
using System.Text.Json.Serialization;
using PanotourStudio.Models;

namespace PanotourStudio.Services;

/// <summary>Project files, snapshots for undo and the unsaved-changes check, and scene import.</summary>
public static class ProjectStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { Converters = { new JsonStringEnumConverter() } };

    /// <summary>The project as text: equal projects give equal text, which undo and the unsaved-changes check compare.</summary>
    public static string Snapshot(TourProject project) => JsonSerializer.Serialize(project, JsonOptions);

    /// <summary>An independent copy; the file path is not part of the text, so callers put it back.</summary>
    public static TourProject Restore(string snapshot) =>
        JsonSerializer.Deserialize<TourProject>(snapshot, JsonOptions) ?? throw new InvalidDataException("项目数据为空。");

    public static TourProject Load(string path) => throw new NotImplementedException();

    public static void Save(TourProject project, string path) => throw new NotImplementedException();

    public static TourScene? ImportScene(string path, int number, string name, PackageImportReport report) => throw new NotImplementedException();

    public static void ClearSceneFiles(string path) => throw new NotImplementedException();

    public static void RestoreDisplay(TourScene scene, string panorama) => throw new NotImplementedException();

    public static string ObfuscatedPackageName() => throw new NotImplementedException();
}

/// <summary>What a scene import had to change, for the message shown after it.</summary>
public sealed class PackageImportReport
{
    public string ReplacedSceneName { get; set; } = "";
}
