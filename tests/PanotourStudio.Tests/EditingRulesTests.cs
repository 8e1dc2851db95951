/*
 * Checks the editing rules one service call at a time: content resets on a type change, natural
 * ordering of file names, copying chosen settings groups between scenes, refusing bad presentation
 * values, removing dangling ids, and the checks on web pages, GLB files and edited picture names.
 * Tests that need files write into a TempFolder that each test instance creates and Dispose
 * removes, since xUnit makes a new instance per test.
 */
using System.Text.Json;
using PanotourStudio.Models;
using PanotourStudio.Services;

namespace PanotourStudio.Tests;

public sealed class EditingRulesTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void TypeResetGivesTheNewTypesDefaultsAndKeepsPosition()
    {
        // One list serves both the scene element and the page below, so Assert.Same can show that
        // ResetContent keeps the placement object instead of replacing it.
        var corners = new List<PagePoint> { new() { Ath = 1, Atv = 2 } };
        var element = new SceneElement { Type = SceneElementType.Link, Ath = 30, Atv = -12, ContentCorners = corners, Url = "https://example.com", TargetSceneId = "s1", Assets = [new()], MediaVolume = .2 };
        HotspotLibrary.ResetContent(element, SceneElementType.Video);
        // Resetting to Video keeps Ath 30 and Atv -12, empties the URL, target scene and assets,
        // and sets the Video defaults: volume 1, though it was .2, and no network use.
        Assert.Equal((SceneElementType.Video, 30d, -12d, "", "", 0, 1d, false), (element.Type, element.Ath, element.Atv, element.Url, element.TargetSceneId, element.Assets.Count, element.MediaVolume, element.VideoUseNetwork));
        Assert.Same(corners, element.ContentCorners);

        var page = new PageElement { Kind = PageElementKind.Image, Ath = 40, Atv = 5, Width = 90, Source = "a.png", ChromaEnabled = true, Corners = corners };
        HotspotLibrary.ResetContent(page, PageElementKind.Model3D);
        // Width 90 is kept with the position, while the image source and chroma setting are
        // cleared and the model background takes its default.
        Assert.Equal((PageElementKind.Model3D, 40d, 5d, 90d, "", false, "#101623"), (page.Kind, page.Ath, page.Atv, page.Width, page.Source, page.ChromaEnabled, page.ModelBackground));
        Assert.Same(corners, page.Corners);
        HotspotLibrary.ResetContent(page, PageElementKind.Frames);
        Assert.True(page.FrameAutoPlay);
    }

    /// <summary>
    /// Digit runs count by value and case is ignored: img02 counts as 2 and follows img1, IMG3
    /// comes before img10, and img10b follows img10.
    /// </summary>
    [Fact]
    public void NaturalOrderComparesNumbersAsNumbers() =>
        Assert.Equal(["img1.png", "img02.png", "IMG3.png", "img10.png", "img10b.png"], HotspotLibrary.NaturalOrder(["img10b.png", "img10.png", "IMG3.png", "img1.png", "img02.png"]));

    [Fact]
    public void BatchCopyCopiesOnlyTheTickedGroupsAsOwnCopies()
    {
        var source = new TourScene();
        source.InitialView.Fov = 70;
        source.BackgroundMusic.Volume = .3;
        source.Effects.Rain = EffectStrength.Large;
        source.SkyMask.Scale = 2;
        var target = new TourScene();
        SceneSettingsTransfer.Apply(source, [target, source], view: true, audio: false, effects: true, mask: false);
        // Only view and effects are ticked: Fov 70 and Large rain arrive, while volume and mask
        // scale keep their default 1.
        Assert.Equal((70d, 1d, EffectStrength.Large, 1d), (target.InitialView.Fov, target.BackgroundMusic.Volume, target.Effects.Rain, target.SkyMask.Scale));
        // Different instances mean the target gets copies, so a later edit to the target's view,
        // limit or effects leaves the source as it was.
        Assert.NotSame(source.InitialView, target.InitialView);
        Assert.NotSame(source.ViewLimit, target.ViewLimit);
        Assert.NotSame(source.Effects, target.Effects);
        Assert.Equal(.3, source.BackgroundMusic.Volume);
    }

    /// <summary>
    /// Each case holds one value Validate must refuse with ArgumentException; the string only names
    /// the case. The enum cases cast numbers that match no declared member, and -91 lies beyond
    /// -90.
    /// </summary>
    public static TheoryData<string, Action> RefusedValues => new()
    {
        { "negative duration", () => PresentationValidation.Validate(new PictureAdjustment { Duration = -1 }) },
        { "script in easing", () => PresentationValidation.Validate(new PictureAdjustment { EasingType = "x);alert(1" }) },
        { "huge number kept as sent", () => PresentationValidation.Validate(JsonSerializer.Deserialize<PictureAdjustment>("""{"zoom":1e999}""")!) },
        { "blank language", () => PresentationValidation.Validate(new LanguageEntry { Language = " ", Text = "x" }) },
        { "undefined action", () => PresentationValidation.Validate(new InteractionRule { Action = (InteractionActionType)9, TargetId = "a" }) },
        { "rule without target", () => PresentationValidation.Validate(new InteractionRule()) },
        { "point below the pole", () => PresentationValidation.Validate(new TourPoint(0, -91)) },
        { "undefined entrance", () => PresentationValidation.Validate(new ElementPresentation { Entrance = (EntranceEffect)8 }) },
        { "paragraph without text", () => PresentationValidation.Validate(new RichTextDocument { Paragraphs = [new() { Text = null }] }) }
    };

    [Theory]
    [MemberData(nameof(RefusedValues))]
    public void ValidateRefusesBadValues(string _, Action validate) => Assert.Throws<ArgumentException>(validate);

    /// <summary>
    /// The accepted edges: a second coordinate of exactly 90 passes, the first is not held to 180,
    /// and a path point giving only x is enough.
    /// </summary>
    [Fact]
    public void ValidateAcceptsGoodValues()
    {
        PresentationValidation.Validate(JsonSerializer.Deserialize<PictureAdjustment>("""{"Duration":2.5,"EasingType":"easeInOut","zoom":1.2}""")!);
        PresentationValidation.Validate(new LanguageEntry { Language = "zh-CN", Text = "大堂" });
        PresentationValidation.Validate(new InteractionRule { Action = InteractionActionType.Scene, TargetId = "s1" });
        PresentationValidation.Validate(new TourPoint(185, 90));
        PresentationValidation.Validate(new ElementPresentation { Entrance = EntranceEffect.Fade, Hover = HoverEffect.Scale });
        PresentationValidation.Validate(JsonSerializer.Deserialize<ElementMovement>("""{"path":[{"x":1}]}""")!);
        PresentationValidation.Validate(new RichTextDocument { Paragraphs = [new() { Text = "第一行" }] });
    }

    [Fact]
    public void ApplyDisplayLeavesThePageAsItWasWhenOneValueIsBad()
    {
        // Width 80 and the Screen anchor are valid but the negative aspect ratio is not; the page
        // must keep width 50 and Legacy, so nothing is written when one value is refused.
        var page = new PageElement { Width = 50 };
        using var display = JsonDocument.Parse("""{"width":80,"anchorMode":"Screen","screenAspectRatio":-2}""");
        Assert.Throws<ArgumentException>(() => PresentationValidation.ApplyDisplay(page, display.RootElement));
        Assert.Equal((50d, TextAnchorMode.Legacy), (page.Width, page.AnchorMode));
    }

    [Fact]
    public void RemoveMissingReferencesCountsAndRemovesDanglingIds()
    {
        // Five references point at nothing: the next scene and the door's target name gone-scene,
        // one rule names gone-element, the Scene rule names door, which is an element and not a
        // scene, and one sand-table spot names gone-scene.
        var hall = new TourScene { Id = "hall", NextSceneId = "gone-scene" };
        var door = new SceneElement { Id = "door", TargetSceneId = "gone-scene" };
        door.Interactions = [new() { TargetId = "page" }, new() { TargetId = "gone-element" }, new() { Action = InteractionActionType.Scene, TargetId = "hall" }, new() { Action = InteractionActionType.Scene, TargetId = "door" }];
        hall.Elements.Add(door);
        hall.PageElements.Add(new PageElement { Id = "page", Interactions = [new() { TargetId = "door" }] });
        hall.SandTable.Spots = [new() { TargetSceneId = "hall" }, new() { TargetSceneId = "gone-scene" }];
        var project = new TourProject { Scenes = [hall] };

        Assert.Equal(5, PresentationValidation.RemoveMissingReferences(project));
        Assert.Equal(["page", "hall"], door.Interactions.Select(rule => rule.TargetId));
        Assert.Equal(("", ""), (door.TargetSceneId, hall.NextSceneId));
        Assert.Single(hall.SandTable.Spots);
        Assert.Equal(0, PresentationValidation.RemoveMissingReferences(project));
    }

    [Fact]
    public void WebPageOutsideItsRootIsRefused()
    {
        // site2 sits beside site and its name starts with site; climbing out of the root with '..'
        // into it must still be refused.
        var inside = _temp.MakeFile("site/index.html", "<html></html>");
        _temp.MakeFile("site2/index.html", "<html></html>");
        var root = Path.GetDirectoryName(inside);

        WebPageAssets.Validate(new PageElement { Source = inside, WebRootPath = root });
        Assert.Throws<ArgumentException>(() => WebPageAssets.Validate(new PageElement { Source = Path.Combine(root, "..", "site2", "index.html"), WebRootPath = root }));
    }

    [Theory]
    [InlineData(0x46546C67u, 0, true)]
    [InlineData(0x46546C66u, 0, false)]
    [InlineData(0x46546C67u, 4, false)]
    public void GlbHeaderIsChecked(uint magic, int extraBytes, bool valid)
    {
        // The header carries the magic word, 2 at offset 4 and 20 at offset 8. Only the first case
        // passes: a changed magic fails, and four extra bytes leave a 24-byte file whose header
        // still says 20.
        var path = Path.Combine(_temp.Root, "model.glb");
        var bytes = new byte[20 + extraBytes];
        BitConverter.GetBytes(magic).CopyTo(bytes, 0);
        BitConverter.GetBytes(2u).CopyTo(bytes, 4);
        BitConverter.GetBytes(20u).CopyTo(bytes, 8);
        File.WriteAllBytes(path, bytes);
        var error = Record.Exception(() => Scene3DAssets.Validate(path));
        if (valid) Assert.Null(error);
        else Assert.IsType<IOException>(error);
    }

    [Theory]
    [InlineData("photo.jpg", 0, -1, "photo.jpg.backup.png")]
    [InlineData("photo.jpg.1290-48117.png", 1290, 48117, "photo.jpg.backup.png")]
    public void EditedPictureNamesCarryTheirRange(string name, int start, int end, string backup)
    {
        // A plain name gives start 0 and end -1; a name ending in '.1290-48117.png' gives that
        // range, and both share the backup built from photo.jpg.
        var source = Path.Combine(_temp.Root, name);
        Assert.Equal((start, end, Path.Combine(_temp.Root, backup)), (ImageEditing.SourceStart(source), ImageEditing.SourceEnd(source), ImageEditing.BackupPath(source)));
    }
}
