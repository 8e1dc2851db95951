using System.Text.Json;
using System.Text.Json.Serialization;

namespace PanotourStudio.Models;

/// <summary>The preview's current view, as the page script reports it; X, Y, Z place the camera of a 3D scene.</summary>
public sealed record ViewInfo(double Ath, double Atv, double Fov)
{
    public double X { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }
}

/// <summary>An icon offered in the icon lists: its name and the file the preview loads.</summary>
public sealed record IconChoice(string Name, string RuntimePath);

/// <summary>One entry of the recent-projects list; an empty path is the heading.</summary>
public sealed record RecentProjectEntry(string Path, string Name)
{
    public override string ToString() => Name;
}

/// <summary>A point on the panorama, in degrees.</summary>
public sealed record PagePoint
{
    public double Ath { get; set; }
    public double Atv { get; set; }
    // The same two values under the names the message handlers' corner checks use.
    [JsonIgnore] public double X { get => Ath; set => Ath = value; }
    [JsonIgnore] public double Y { get => Atv; set => Atv = value; }
}

/// <summary>A corner of a hotspot's clickable area on the panorama, in degrees.</summary>
public sealed record TourPoint(double Ath, double Atv);

/// <summary>A point on the screen, relative to the element's centre.</summary>
public sealed record ScreenPoint(double X, double Y);

/// <summary>A message the preview page posts; which members are set depends on Kind.</summary>
public sealed class WebMessage
{
    public string? Kind { get; set; }
    public string? SceneId { get; set; }
    public string? Id { get; set; }
    public string Url { get; set; } = "";
    public string Color { get; set; } = "";
    // NaN until sent: the handlers reject non-finite numbers, so an absent value is never applied.
    public double Left { get; set; } = double.NaN;
    public double Top { get; set; } = double.NaN;
    public double Scale { get; set; } = double.NaN;
    public double Ath { get; set; } = double.NaN;
    public double Atv { get; set; } = double.NaN;
    public double Width { get; set; } = double.NaN;
    public double Height { get; set; } = double.NaN;
    public double ScreenAspectRatio { get; set; } = double.NaN;
    public List<PagePoint> Corners { get; set; } = [];
    public List<ScreenPoint> ScreenCorners { get; set; } = [];
    public List<TourPoint>? Polygon { get; set; }
    public PictureAdjustment? Picture { get; set; }
    public List<LanguageEntry> Languages { get; set; } = [];
    public List<InteractionRule> Interactions { get; set; } = [];
    public ElementPresentation? Presentation { get; set; }
    public ElementMovement? Movement { get; set; }
    public RichTextDocument? Document { get; set; }
    public JsonElement Settings { get; set; }
    public JsonElement Display { get; set; }
}
