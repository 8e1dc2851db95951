using System.Text.Json;
using System.Text.Json.Serialization;

namespace PanotourStudio.Models;

public sealed class ScenePanorama
{
    public string SourcePath { get; set; } = "";
    public int SourceWidth { get; set; }
    public string Format { get; set; } = "";
    public string ProjectionType { get; set; } = "";
    public double DefaultViewAth { get; set; }
    public double DefaultViewAtv { get; set; }
    public double DefaultViewFov { get; set; } = 90;
    public double VerticalViewFov { get; set; } = 90;
    public double MinimumViewAtv { get; set; } = -90;
    public double MaximumViewAtv { get; set; } = 90;
}

/// <summary>One web tile, relative to the preview's tile folder.</summary>
public sealed class SceneTile
{
    public string Path { get; set; } = "";
}

/// <summary>A 3D world scene: its model file and the camera's start position.</summary>
public sealed class Scene3DSettings
{
    public string SourcePath { get; set; } = "";
    public double StartX { get; set; }
    public double StartY { get; set; }
    public double StartZ { get; set; }
}

public sealed class SceneMedia
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public MediaKind Kind { get; set; }
    public string SourcePath { get; set; } = "";
    public string? Photoshoot { get; set; }
}

public sealed class SceneMediaPreview
{
    public bool Loop { get; set; }
    public List<string> SelectedMediaIds { get; set; } = [];
}

public sealed class SceneView
{
    public double HlookAt { get; set; }
    public double VlookAt { get; set; }
    public double Fov { get; set; } = 90;
    public double FovMin { get; set; } = 30;
    public double FovMax { get; set; } = 120;
}

public sealed class SceneViewLimit
{
    public double VAovMin { get; set; } = -90;
    public double VAovMax { get; set; } = 90;
}

public sealed class SceneAudio
{
    public string SourcePath { get; set; } = "";
    [JsonIgnore] public string Source { get => SourcePath; set => SourcePath = value; }
    public double Volume { get; set; } = 1;
    public bool Loop { get; set; }
    public bool AcrossScenes { get; set; }
    // The player icon's position, as fractions of the view.
    public double IconLeft { get; set; }
    public double IconTop { get; set; }
}

public sealed class SceneEffects
{
    public bool SunEnabled { get; set; }
    public double SunAth { get; set; }
    public double SunAtv { get; set; }
    public EffectStrength Rain { get; set; }
    public EffectStrength Snow { get; set; }
    public string CustomParticlePath { get; set; } = "";
    [JsonIgnore] public string CustomParticleUrl { get => CustomParticlePath; set => CustomParticlePath = value; }
    public EffectStrength CustomParticleStrength { get; set; }
    public double CustomParticleScale { get; set; } = 1;
}

public sealed class SceneMask
{
    public MaskKind Kind { get; set; }
    public string ImagePath { get; set; } = "";
    [JsonIgnore] public string Source { get => ImagePath; set => ImagePath = value; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool FixedOnScreen { get; set; }
    public double Scale { get; set; } = 1;
    // Null derives the boundary from Scale.
    public double? BoundaryAngle { get; set; }
}

public sealed class SandTable
{
    public string ImagePath { get; set; } = "";
    public bool UseSceneThumbnail { get; set; }
    public bool AutoOpen { get; set; }
    public bool ShowRadar { get; set; }
    public double Heading { get; set; }
    // Position and size are fractions of the view; these are the values "add" resets to.
    public double Left { get; set; } = .05;
    public double Top { get; set; } = .62;
    public double Scale { get; set; } = .35;
    public double Angle { get; set; }
    public List<SandTableSpot> Spots { get; set; } = [];
    public List<SandThumbnailView> ThumbnailViews { get; set; } = [];
    // Entry i of the states belongs to entry i of the indexes.
    public List<int> HotspotSectorIndexes { get; set; } = [];
    public List<bool> HotspotSectorStates { get; set; } = [];
    public string SkyRegionColor { get; set; } = "";
    public string GroundRegionColor { get; set; } = "";
}

public sealed class SandTableSpot
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string TargetSceneId { get; set; } = "";
    // Fractions of the map image.
    public double X { get; set; }
    public double Y { get; set; }
}

public sealed class SandThumbnailView
{
    public string Panorama { get; set; } = "";
}

/// <summary>Picture settings of a scene, edited in the preview page.</summary>
public sealed class PictureAdjustment
{
    public double Duration { get; set; }
    public string EasingType { get; set; } = "";
    // The page owns the rest of the settings; they are kept as sent.
    [JsonExtensionData] public Dictionary<string, JsonElement>? Settings { get; set; }
}
