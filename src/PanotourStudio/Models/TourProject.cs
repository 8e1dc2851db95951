using System.Text.Json.Serialization;

namespace PanotourStudio.Models;

public sealed class TourProject
{
    /// <summary>The number format of the inspector's size and number boxes.</summary>
    public const string NumberBoxFormat = "0.###";
    /// <summary>The folder beside the project file that holds the project's own files.</summary>
    public const string AssetsFolderName = "assets";

    public string Name { get; set; } = "新项目";
    public List<string> Groups { get; set; } = [];
    public List<TourScene> Scenes { get; set; } = [];
    public List<string> Library { get; set; } = [];
    // Not part of the snapshot: undo states and the unsaved-changes check compare content, and
    // callers copy the path back after every restore.
    [JsonIgnore] public string FilePath { get; set; } = "";
    [JsonIgnore] public string ProjectFilePath { get => FilePath; set => FilePath = value; }
    public List<string> UserHotspotIcons { get; set; } = [];
    /// <summary>Picked file → its packaged copy inside the project.</summary>
    public Dictionary<string, string> PackagedFiles { get; set; } = [];
    public bool EasyMode { get; set; }
    public bool StartSceneLittlePlanet { get; set; }

    [JsonIgnore] public string AssetsRootFolder => Path.GetDirectoryName(FilePath) ?? "";
    // The first scene is the start scene (RefreshLists marks it so).
    [JsonIgnore] public string StartSceneId => Scenes.FirstOrDefault()?.Id ?? "";

    public string? PackageFilePath(string path) => PackagedFiles.GetValueOrDefault(path);
}
