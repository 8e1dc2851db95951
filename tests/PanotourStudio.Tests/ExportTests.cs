using System.Xml.Linq;
using PanotourStudio.Models;
using PanotourStudio.Services;

namespace PanotourStudio.Tests;

public sealed class ExportTests : IDisposable
{
    // A 2:1 PNG (2×1 pixels), enough for an export, which copies images without decoding them.
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAABCAIAAAB7QOjdAAAADUlEQVR4nGP4zwAE/wEHAAH/4iOeWQAAAABJRU5ErkJggg==");
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ExportTests-" + Guid.NewGuid().ToString("N"));
    private string Output => Path.Combine(_root, "out");

    public void Dispose() => Directory.Delete(_root, true);

    private string Image(string name)
    {
        Directory.CreateDirectory(_root);
        var path = Path.Combine(_root, name);
        File.WriteAllBytes(path, Png);
        return path;
    }

    private TourProject Project()
    {
        var hall = new TourScene { Id = "hall", Name = "大厅", PanoramaPath = Image("hall.png") };
        var room = new TourScene { Id = "room", Name = "客房", PanoramaPath = Image("room.png") };
        hall.Elements.Add(new SceneElement { Id = "door", Name = "进门", Type = SceneElementType.Switch, TargetSceneId = "room", Ath = 30, Atv = -5, IconPath = Image("icon.png") });
        room.Elements.Add(new SceneElement { Id = "back", Name = "返回", Type = SceneElementType.Switch, TargetSceneId = "hall" });
        room.BackgroundMusic.SourcePath = Image("music.mp3");
        return new TourProject { Name = "样板间", Scenes = [hall, room] };
    }

    private XElement Export(TourProject project, string start = "")
    {
        KrpanoExporter.Export(project, Output, Path.Combine(AppContext.BaseDirectory, "Templates"), new KrpanoExportOptions(false, start, null, false, 0));
        return XDocument.Load(Path.Combine(Output, "tour.xml")).Root;
    }

    private static string Url(XElement element, string attribute) => element.Attribute(attribute)?.Value;

    [Fact]
    public void ExportWritesEveryScene_Hotspot_Target_AndTheFilesTheyUse()
    {
        var tour = Export(Project());

        var scenes = tour.Elements("scene").ToList();
        Assert.Equal(["hall", "room"], scenes.Select(scene => Url(scene, "id")));
        Assert.Equal("样板间", Url(tour, "title"));
        var door = scenes[0].Element("hotspot");
        Assert.Equal(("door", "room", "30"), (Url(door, "id"), Url(door, "target"), Url(door, "ath")));
        Assert.Equal("hall", Url(scenes[1].Element("hotspot"), "target"));
        foreach (var url in new[] { Url(scenes[0], "image"), Url(scenes[1], "image"), Url(door, "icon"), Url(scenes[1].Element("music"), "url") })
            Assert.True(File.Exists(Path.Combine(Output, url)), url);
        Assert.True(File.Exists(Path.Combine(Output, "viewer", "viewer.js")));
        var index = File.ReadAllText(Path.Combine(Output, "index.html"));
        Assert.Contains("viewer/viewer.js", index);
        Assert.Contains("tour.xml", index);
    }

    [Theory]
    [InlineData("room", "room")]
    [InlineData("", "hall")]
    [InlineData("unknown", "hall")]
    public void StartSceneComesFirst(string start, string first)
    {
        var tour = Export(Project(), start);

        Assert.Equal(first, Url(tour.Element("scene"), "id"));
        Assert.Equal(first, Url(tour, "start"));
        Assert.Equal(2, tour.Elements("scene").Count());
    }

    [Fact]
    public void SecondExportReplacesTheFirst()
    {
        var first = Export(Project());
        var oldImage = Path.Combine(Output, Url(first.Element("scene"), "image"));
        var oldIcon = Path.Combine(Output, Url(first.Element("scene").Element("hotspot"), "icon"));
        var other = new TourProject { Name = "第二次", Scenes = [new TourScene { Id = "garden", PanoramaPath = Image("garden.png") }] };

        var second = Export(other);

        Assert.Equal(["garden"], second.Elements("scene").Select(scene => Url(scene, "id")));
        Assert.False(File.Exists(oldImage));
        Assert.False(File.Exists(oldIcon));
        Assert.True(File.Exists(Path.Combine(Output, Url(second.Element("scene"), "image"))));
        Assert.True(File.Exists(Path.Combine(Output, "viewer", "viewer.js")));
    }

    [Fact]
    public void PageScriptsNameTheSceneAndHotspotTheyAreGiven()
    {
        var project = Project();
        Export(project);
        var room = project.Scenes[1];

        var switchScript = KrpanoExporter.BuildSceneSwitchScript(project, room, Output);
        var updateScript = KrpanoExporter.BuildHotspotUpdateScript(project, room, room.Elements[0], Output);

        Assert.Contains("loadScene(\"room\"", switchScript);
        Assert.Contains("getSceneId()===\"room\"", updateScript);
        Assert.Contains("\"id\":\"back\"", updateScript);
    }

    [Fact]
    public void SceneSwitchAsksForARebuildWhenThePreviewLacksThePanorama()
    {
        var project = Project();
        Export(project);
        project.Scenes[1].PanoramaPath = Image("new-room.jpg");

        Assert.Equal("false", KrpanoExporter.BuildSceneSwitchScript(project, project.Scenes[1], Output));
    }

    [Fact]
    public async Task TileRecoveryImportsAgainOnlyScenesWithoutTiles()
    {
        var project = Project();
        var tiles = Directory.CreateDirectory(Path.Combine(_root, "tiles", "hall")).FullName;
        File.WriteAllBytes(Path.Combine(tiles, "0_0.jpg"), Png);
        project.Scenes[0].PanoramaTileFolder = tiles;
        project.Scenes[1].PanoramaTileFolder = Path.Combine(_root, "tiles", "room");
        project.Scenes.Add(new TourScene { Id = "model", World3D = new Scene3DSettings { SourcePath = Image("model.glb") } });
        var imported = new List<string>();

        await SceneTileRecovery.EnsureAsync(project, scene => { imported.Add(scene.Id); return Task.CompletedTask; });

        Assert.Equal(["room"], imported);
    }
}
