using PanotourStudio.Models;

namespace PanotourStudio.Services;

/// <summary>
/// One stretch of the video. A "scene" segment turns the camera from the scene's view start to
/// its view end; a "transition" segment hands over to the next scene, zooming from the scene's
/// field of view to its hand-over field of view while the next scene fades in. Times are in
/// seconds, frames count from the start of the video.
/// </summary>
public sealed record VideoSegment(string Kind, string SceneId, string NextSceneId, string Panorama, double Start, double Duration,
    int FirstFrame, int FrameCount, double FromAth, double FromAtv, double FromFov, double ToAth, double ToAtv, double ToFov, string Easing);

/// <summary>What the video renderer takes: the output file, the frame format and the segments in playing order.</summary>
public sealed record VideoFramePlan(string OutputPath, int FrameRate, int Width, int Height, int FrameCount, IReadOnlyList<VideoSegment> Segments)
{
    public static VideoFramePlan Create(TourProject project, string outputPath)
    {
        const int frameRate = 30;
        var order = SceneOrder(project);
        var segments = new List<VideoSegment>();
        var time = 0.0;
        // Frames are cut from the running time, so rounding never adds up to a drift.
        int Frame(double seconds) => (int)Math.Round(seconds * frameRate, MidpointRounding.AwayFromZero);
        void Add(string kind, TourScene scene, TourScene? next, double duration, (double Ath, double Atv, double Fov) from, (double Ath, double Atv, double Fov) to)
        {
            var first = Frame(time);
            time += duration;
            segments.Add(new VideoSegment(kind, scene.Id, next?.Id ?? "", scene.PanoramaPath, time - duration, duration, first, Frame(time) - first,
                from.Ath, from.Atv, from.Fov, to.Ath, to.Atv, to.Fov, scene.Picture.EasingType));
        }
        for (var i = 0; i < order.Count; i++)
        {
            var scene = order[i];
            var fov = scene.InitialView.Fov;
            Add("scene", scene, null, scene.Picture.Duration, (scene.ViewStartAth, scene.ViewStartAtv, fov), (scene.ViewEndAth, scene.ViewEndAtv, fov));
            if (i + 1 < order.Count)
                Add("transition", scene, order[i + 1], scene.NextSceneOverlap, (scene.ViewEndAth, scene.ViewEndAtv, fov), (scene.ViewEndAth, scene.ViewEndAtv, scene.NextSceneFov));
        }
        return new VideoFramePlan(outputPath, frameRate, 1920, 1080, Frame(time), segments);
    }

    /// <summary>
    /// The tour from the start scene (the first), each scene once: a scene's next scene is the one
    /// its NextSceneId names, or, when that names none left to show, the first scene not yet shown.
    /// </summary>
    private static List<TourScene> SceneOrder(TourProject project)
    {
        var order = new List<TourScene>();
        for (var scene = project.Scenes.FirstOrDefault(); scene != null;)
        {
            order.Add(scene);
            var nextId = scene.NextSceneId;
            scene = project.Scenes.FirstOrDefault(other => other.Id == nextId && !order.Contains(other)) ?? project.Scenes.FirstOrDefault(other => !order.Contains(other));
        }
        return order;
    }
}
