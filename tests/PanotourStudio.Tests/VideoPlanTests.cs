/*
 * Checks how VideoFramePlan lays out a project's scenes as a frame timeline at 30 frames per
 * second: a scene segment for each scene in play order, with a transition between neighbours.
 * Every test scene shares one view path, so expected angles come straight from Scene.
 */
using PanotourStudio.Models;
using PanotourStudio.Services;

namespace PanotourStudio.Tests;

public class VideoPlanTests
{
    private static TourScene Scene(string id, double duration, double overlap = 0, string next = "") => new()
    {
        Id = id, Name = id, NextSceneId = next, NextSceneOverlap = overlap, NextSceneFov = 60,
        ViewStartAth = 10, ViewStartAtv = 5, ViewEndAth = 40, ViewEndAtv = -5,
        InitialView = new SceneView { Fov = 100 }, Picture = new PictureAdjustment { Duration = duration, EasingType = "easeInOut" }
    };

    private static TourProject Project(params TourScene[] scenes) => new() { Scenes = [.. scenes] };

    [Fact]
    public void Plan_PlaysEachSceneThenHandsOverToTheNext()
    {
        // a plays 4 s = 120 frames, the a-to-b transition lasts a's 1 s overlap = 30 frames, and b
        // plays 2 s = 60; b's 0.5 s overlap is unused because nothing follows b.
        var plan = VideoFramePlan.Create(Project(Scene("a", 4, 1), Scene("b", 2, 0.5)), "out.mp4");

        Assert.Equal(new[] { ("scene", "a", ""), ("transition", "a", "b"), ("scene", "b", "") },
            plan.Segments.Select(s => (s.Kind, s.SceneId, s.NextSceneId)));
        Assert.Equal(new[] { (0, 120), (120, 30), (150, 60) }, plan.Segments.Select(s => (s.FirstFrame, s.FrameCount)));
        Assert.Equal(210, plan.FrameCount);
        Assert.Equal(("out.mp4", 30), (plan.OutputPath, plan.FrameRate));
        var shot = plan.Segments[0];
        Assert.Equal((10d, 5d, 100d, 40d, -5d, 100d, "easeInOut"), (shot.FromAth, shot.FromAtv, shot.FromFov, shot.ToAth, shot.ToAtv, shot.ToFov, shot.Easing));
        var handOver = plan.Segments[1];
        // The hand-over starts from a's end view, aims for a's NextSceneFov and begins at second
        // 4, when a's shot ends.
        Assert.Equal((40d, -5d, 100d, 60d, 4d, 1d), (handOver.FromAth, handOver.FromAtv, handOver.FromFov, handOver.ToFov, handOver.Start, handOver.Duration));
    }

    [Fact]
    public void Plan_CutsFramesFromTheRunningTime_SoFractionsDoNotDrift()
    {
        var plan = VideoFramePlan.Create(Project(Scene("a", .25), Scene("b", .25), Scene("c", .25)), "out.mp4");

        // The three scenes run 0.75 s, or 22.5 frames; 23 follows from the total time, while
        // cutting each 7.5-frame scene alone would give 21 or 24.
        Assert.Equal(23, plan.FrameCount);
        Assert.Equal(plan.FrameCount, plan.Segments.Sum(s => s.FrameCount));
        // Zip pairs each segment with its predecessor, so each must start where the previous one
        // ends.
        Assert.All(plan.Segments.Skip(1).Zip(plan.Segments), pair => Assert.Equal(pair.Second.FirstFrame + pair.Second.FrameCount, pair.First.FirstFrame));
    }

    [Theory]
    [InlineData("a>c,b,c", "a,c,b")]       // a link is followed, the rest in list order
    [InlineData("a>b,b>a,c", "a,b,c")]     // a link back to a shown scene is not followed again
    [InlineData("a>a,b>x,c", "a,b,c")]     // a self link and an unknown scene fall back to list order
    [InlineData("a>c,b>a,c>b", "a,c,b")]
    [InlineData("", "")]
    public void SceneOrder_FollowsNextScene_EachSceneOnce(string scenes, string expected)
    {
        var project = Project(scenes.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(entry => entry.Split('>')).Select(parts => Scene(parts[0], 1, 0, parts.ElementAtOrDefault(1) ?? "")).ToArray());

        var segments = VideoFramePlan.Create(project, "out.mp4").Segments;
        Assert.Equal(expected, string.Join(",", segments.Where(segment => segment.Kind == "scene").Select(segment => segment.SceneId)));
        // Transitions count even at zero overlap, so n scenes give 2n - 1 segments and none when
        // empty.
        Assert.Equal(Math.Max(0, project.Scenes.Count * 2 - 1), segments.Count);
    }
}
