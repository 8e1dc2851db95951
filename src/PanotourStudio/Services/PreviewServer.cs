using PanotourStudio.Models;

namespace PanotourStudio.Services;

/// <summary>The first preview of a new panorama, and what the preview page reports back.</summary>
public static class PreviewServer
{
    public static string CreateDocument(TourProject project, TourScene scene) => throw new NotImplementedException();

    public static Task<PreviewOrientation?> PollOrientationAsync(CancellationToken cancellation) => throw new NotImplementedException();

    public static Task<ThumbnailColors?> AnalyzeThumbnailImageAsync(string path) => throw new NotImplementedException();
}

/// <summary>The preview's view relative to the scene's initial view; a value the page did not send is null.</summary>
public sealed record PreviewOrientation(double? Yaw, double? Pitch, double? Fov);

/// <summary>The sky and ground colours of a sand-table thumbnail, as #RRGGBB.</summary>
public sealed record ThumbnailColors(string SkyColor, string GroundColor);

/// <summary>The point on the panorama at the centre of the rendered view.</summary>
public sealed record PanoramaRender(double Ath, double Atv);
