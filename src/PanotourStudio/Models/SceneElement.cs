/*
 * Holds one hotspot's settings, stored with System.Text.Json together with its assets, content
 * corners and polygon. Many JsonIgnore properties are second names for one stored value.
 * TitleColor and TextColor both read and write TitleFontColor, and Width and Height map to
 * ContentWidth and ContentHeight. A write through any name shows through all of them, while only
 * the stored name is serialized. HotspotAsset gives each attached file its own id and lists it by
 * file name, and both enums give their members explicit numbers.
 */
using System.Text.Json.Serialization;

namespace PanotourStudio.Models;

public sealed class SceneElement
{
    /// <summary>
    /// Each new element gets a GUID in N format, 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public SceneElementType Type { get; set; }
    public SceneElementKind Kind { get; set; }
    public string Group { get; set; } = "";
    public double Ath { get; set; }
    public double Atv { get; set; }
    public double Depth { get; set; }

    public string IconPath { get; set; } = "";
    /// <summary>
    /// Same value as IconPath; only IconPath is stored.
    /// </summary>
    [JsonIgnore] public string Icon { get => IconPath; set => IconPath = value; }
    public string IconStyle { get; set; } = "";
    public HotspotIconStretch IconStretch { get; set; }
    public string MetadataIconId { get; set; } = "";
    // Zero width and height stick the icon to the panorama.
    public double IconWidth { get; set; }
    public double IconHeight { get; set; }
    public bool IconAspectLocked { get; set; }

    public string Text { get; set; } = "";
    public bool ShowTitle { get; set; }
    public string TitleFontFamily { get; set; } = "";
    public double TitleFontSize { get; set; } = 16;
    public string TitleFontColor { get; set; } = "";
    [JsonIgnore] public string TitleColor { get => TitleFontColor; set => TitleFontColor = value; }
    /// <summary>
    /// TitleColor and TextColor are both TitleFontColor, so setting one changes what the other
    /// returns.
    /// </summary>
    [JsonIgnore] public string TextColor { get => TitleFontColor; set => TitleFontColor = value; }
    public string TitleBackgroundColor { get; set; } = "";
    [JsonIgnore] public string TitleBackground { get => TitleBackgroundColor; set => TitleBackgroundColor = value; }
    /// <summary>
    /// TitleBackground and BackgroundColor both read and write TitleBackgroundColor.
    /// </summary>
    [JsonIgnore] public string BackgroundColor { get => TitleBackgroundColor; set => TitleBackgroundColor = value; }
    public double TitleOpacity { get; set; } = 1;

    public string Url { get; set; } = "";
    public bool OpenInNewWindow { get; set; }
    public bool LinkWindowPixels { get; set; }
    // Percent of the view, or pixels when LinkWindowPixels is set.
    public double LinkWindowWidth { get; set; } = 100;
    public double LinkWindowHeight { get; set; } = 100;
    public string TargetSceneId { get; set; } = "";
    public HotspotSwitchType SwitchType { get; set; }
    // Null for every type but Video.
    public bool? VideoUseNetwork { get; set; }
    /// <summary>
    /// Alias of VideoUseNetwork. RefreshProperties maps only true to the network source choice, and
    /// null and false to the other.
    /// </summary>
    [JsonIgnore] public bool? UsesNetworkVideo { get => VideoUseNetwork; set => VideoUseNetwork = value; }

    public string SourcePath { get; set; } = "";
    public List<HotspotAsset> Assets { get; set; } = [];
    public List<PagePoint> ContentCorners { get; set; } = [];
    public List<TourPoint> Polygon { get; set; } = [];
    public double ContentWidth { get; set; }
    public double ContentHeight { get; set; }
    /// <summary>
    /// Width and Height are the content size under other names, so a write through them changes
    /// ContentWidth and ContentHeight.
    /// </summary>
    [JsonIgnore] public double Width { get => ContentWidth; set => ContentWidth = value; }
    [JsonIgnore] public double Height { get => ContentHeight; set => ContentHeight = value; }
    public bool ContentAspectLocked { get; set; }

    public string CaptionPosition { get; set; } = "";
    public string CaptionWritingMode { get; set; } = "";
    public double CaptionWidth { get; set; }
    public double CaptionHeight { get; set; }
    public string TextAlign { get; set; } = "";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public double LetterSpacing { get; set; }
    // Zero or less follows the font.
    public double LineHeight { get; set; }

    // Zero-based; the inspector shows it from 1.
    public int FrameStart { get; set; }
    public double FrameRate { get; set; } = 12;
    public bool FrameAutoPlay { get; set; }

    public double ModelYaw { get; set; }
    public double ModelPitch { get; set; }
    public double ModelLight { get; set; } = 1;
    public string ModelBackgroundColor { get; set; } = "";
    [JsonIgnore] public string ModelBackground { get => ModelBackgroundColor; set => ModelBackgroundColor = value; }
    public bool ModelTransparent { get; set; }
    public bool ModelAutoRotate { get; set; }

    /// <summary>
    /// Media plays at full volume by default.
    /// </summary>
    public double MediaVolume { get; set; } = 1;
    public bool MediaLoop { get; set; }
    public bool PauseOtherMedia { get; set; }
    public double MediaStart { get; set; }
    public string VideoPoster { get; set; } = "";
    public bool ChromaEnabled { get; set; }
    /// <summary>
    /// When chroma keying is turned on, the key colour defaults to pure green, #00FF00.
    /// </summary>
    public string ChromaKeyColor { get; set; } = "#00FF00";
    [JsonIgnore] public string ChromaColor { get => ChromaKeyColor; set => ChromaKeyColor = value; }
    public double ChromaTolerance { get; set; } = .08;
    public double ChromaSoftness { get; set; } = .03;

    public List<SubtitleCue> Subtitles { get; set; } = [];
    // Null until the rich-text editor stores a document; the plain Text is used till then.
    public RichTextDocument? RichText { get; set; }
    public List<InteractionRule> Interactions { get; set; } = [];
    public List<LanguageEntry> Languages { get; set; } = [];
    public ElementPresentation Presentation { get; set; } = new();

    public override string ToString() => Name;
}

public sealed class HotspotAsset
{
    /// <summary>
    /// Each asset gets its own GUID id, independent of its path, so two assets with the same file
    /// stay distinct.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string SourcePath { get; set; } = "";

    /// <summary>
    /// Shows only the file name part of SourcePath; an empty path shows as empty.
    /// </summary>
    public override string ToString() => Path.GetFileName(SourcePath);
}

/// <summary>
/// Explicit values fix each member's number.
/// </summary>
public enum SceneElementKind
{
    Icon = 0,
    Content = 1
}

public enum HotspotIconStretch
{
    None = 0,
    Fit = 1
}
