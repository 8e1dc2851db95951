/*
 * Holds everything one tour scene carries and is saved to the project file with System.Text.Json;
 * the [JsonIgnore] aliases are left out, so each value is stored once. The exporter reads its
 * panorama, elements, view, limits and audio to write the scene's entry in tour.xml.
 */
using System.Text.Json.Serialization;

namespace PanotourStudio.Models;

public sealed class TourScene
{
    /// <summary>
    /// Each new scene gets a fresh 32-digit hex id, while a loaded one keeps its stored id.
    /// Exported panorama and tile files are named by it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public bool IsStartScene { get; set; }
    public bool AutoRoam { get; set; }

    public ScenePanorama Panorama { get; set; } = new();
    [JsonIgnore] public string PanoramaPath { get => Panorama.SourcePath; set => Panorama.SourcePath = value; }
    public string PanoramaTileFolder { get; set; } = "";
    public List<SceneTile> Tiles { get; set; } = [];
    public Scene3DSettings World3D { get; set; } = new();
    [JsonIgnore] public bool Is3D => !string.IsNullOrEmpty(World3D.SourcePath);
    /// <summary>
    /// This has no setter, so it is written to the file but not read back. It is recomputed from
    /// World3D instead.
    /// </summary>
    public string SceneType => Is3D ? "panorama3D" : "panorama";

    public List<SceneElement> Elements { get; set; } = [];
    public List<PageElement> PageElements { get; set; } = [];
    public List<SceneMedia> Media { get; set; } = [];
    public SceneMediaPreview MediaPreview { get; set; } = new();

    public SceneView InitialView { get; set; } = new();
    public SceneViewLimit ViewLimit { get; set; } = new();
    public SceneAudio BackgroundMusic { get; set; } = new();
    public SceneAudio VoiceOver { get; set; } = new();
    public SceneEffects Effects { get; set; } = new();
    public SceneMask SkyMask { get; set; } = new();
    /// <summary>
    /// Only the ground mask sets its kind; the sky mask keeps MaskKind's default value.
    /// </summary>
    public SceneMask GroundMask { get; set; } = new() { Kind = MaskKind.Ground };
    public SandTable SandTable { get; set; } = new();
    public PictureAdjustment Picture { get; set; } = new();

    // The automatic tour: the path through this scene and the hand-over to the next one.
    public string NextSceneId { get; set; } = "";
    public double ViewStartAth { get; set; }
    public double ViewStartAtv { get; set; }
    public double ViewEndAth { get; set; }
    public double ViewEndAtv { get; set; }
    public double NextSceneOverlap { get; set; }
    public double NextSceneFov { get; set; } = 90;

    public override string ToString() => Name;
}
