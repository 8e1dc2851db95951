/*
 * Holds one page element's settings as plain properties that System.Text.Json stores with the
 * project. Properties marked JsonIgnore are not written on their own: Points aliases Corners, and
 * the Is* flags derive from Kind, Source or AnchorMode. The web, model, chroma and text groups sit
 * side by side, and RefreshWebPagePanel reads the web group only for Web elements. GalleryItem
 * holds one gallery entry's file path.
 */
using System.Text.Json.Serialization;

namespace PanotourStudio.Models;

public sealed class PageElement
{
    /// <summary>
    /// A new element gets a GUID in N format: 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public PageElementKind Kind { get; set; }
    public WebSourceKind WebSourceKind { get; set; }
    public string Source { get; set; } = "";
    public string AudioSource { get; set; } = "";
    // The image before editing, so its assets can be dropped once the edit replaces it.
    public string Image { get; set; } = "";
    public List<string> Frames { get; set; } = [];
    public int FrameIndex { get; set; }
    // Zero-based; the panel shows it from 1.
    public int FrameStart { get; set; }
    public double FrameRate { get; set; } = 12;
    public bool FrameAutoPlay { get; set; }
    public List<GalleryItem> GalleryItems { get; set; } = [];

    public string Text { get; set; } = "";
    // Image elements keep their caption here instead of in Text.
    public string ImageText { get; set; } = "";
    public RichTextDocument? RichText { get; set; }
    public List<SubtitleCue> Subtitles { get; set; } = [];

    public double Ath { get; set; }
    public double Atv { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public List<PagePoint> Corners { get; set; } = [];
    /// <summary>
    /// Another name for Corners. Reading or assigning it uses the same list, and only Corners is
    /// serialized.
    /// </summary>
    [JsonIgnore] public List<PagePoint> Points { get => Corners; set => Corners = value; }
    public List<PagePoint> OriginalCorners { get; set; } = [];
    public TextAnchorMode AnchorMode { get; set; }
    [JsonIgnore] public bool IsScreenFixed => AnchorMode == TextAnchorMode.Screen;
    // A screen-fixed element's corners, relative to its centre. The default square is also what
    // "apply view" resets them to, and the default ratio matches it.
    public List<ScreenPoint> ScreenCorners { get; set; } = [new(-100, -100), new(100, -100), new(100, 100), new(-100, 100)];
    public double ScreenAspectRatio { get; set; } = 1;
    public bool FitMediaOnLoad { get; set; }
    public bool LockAspect { get; set; }

    public string FontFamily { get; set; } = "";
    /// <summary>
    /// New elements start at font size 32, with a background at 0.35 opacity.
    /// </summary>
    public double FontSize { get; set; } = 32;
    public string TextColor { get; set; } = "";
    public string BackgroundColor { get; set; } = "";
    public double BackgroundOpacity { get; set; } = .35;
    public string CaptionPosition { get; set; } = "";
    public string CaptionWritingMode { get; set; } = "";
    public double CaptionWidth { get; set; }
    public double CaptionHeight { get; set; }
    public string TextAlign { get; set; } = "";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public double LetterSpacing { get; set; }
    public double LineHeight { get; set; }

    public bool ChromaEnabled { get; set; }
    public string ChromaColor { get; set; } = "";
    /// <summary>
    /// Chroma keying starts with a tolerance of 0.08 and a softness of 0.03, the same defaults
    /// SceneElement uses.
    /// </summary>
    public double ChromaTolerance { get; set; } = .08;
    public double ChromaSoftness { get; set; } = .03;
    public bool AutoPlay { get; set; }
    /// <summary>
    /// New elements loop and play sound by default, while AutoPlay starts off.
    /// </summary>
    public bool Loop { get; set; } = true;
    public bool PlaySound { get; set; } = true;
    public bool ClickToExpand { get; set; }

    public double ModelYaw { get; set; }
    public double ModelPitch { get; set; }
    public double ModelLight { get; set; } = 1;
    public string ModelBackground { get; set; } = "";
    public bool ModelTransparent { get; set; }
    public bool ModelAutoRotate { get; set; }

    public string WebRootPath { get; set; } = "";
    public WebOpenMode WebOpenMode { get; set; }
    public bool WebPopupWindow { get; set; }
    // Percent of the view, or pixels when the matching *Pixels flag is set.
    public bool WebDesktopPixels { get; set; }
    public double WebDesktopWidth { get; set; } = 100;
    public double WebDesktopHeight { get; set; } = 100;
    public bool WebMobilePixels { get; set; }
    public double WebMobileWidth { get; set; } = 100;
    public double WebMobileHeight { get; set; } = 100;
    public bool WebPauseMusic { get; set; }

    public List<InteractionRule> Interactions { get; set; } = [];
    public List<LanguageEntry> Languages { get; set; } = [];
    public ElementPresentation Presentation { get; set; } = new();
    // Null means the element does not move.
    public ElementMovement? Movement { get; set; }

    /// <summary>
    /// Digital-human elements count as video.
    /// </summary>
    [JsonIgnore] public bool IsVideo => Kind is PageElementKind.Video or PageElementKind.DigitalHuman;
    /// <summary>
    /// Decided by Source's extension, ignoring case. "a.GIF" counts, while an empty Source has no
    /// extension and does not.
    /// </summary>
    [JsonIgnore] public bool IsGif => Path.GetExtension(Source).Equals(".gif", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Movable elements count as models, along with Model3D.
    /// </summary>
    [JsonIgnore] public bool IsModel => Kind is PageElementKind.Model3D or PageElementKind.Movable;

    /// <summary>
    /// Lists show the element by its Name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// One gallery entry, known only by its source file path.
/// </summary>
public sealed class GalleryItem
{
    public string SourcePath { get; set; } = "";
}
