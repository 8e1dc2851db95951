/*
 * Exports a small two-scene project through KrpanoExporter into the out folder of a TempFolder and
 * reads tour.xml back to check scenes, hotspots, the page position, the copied media, the viewer
 * script and the index page. Every Export call writes to that same folder, so a second call in one
 * test replaces the first. Other tests check the preview scripts built against an exported folder
 * and which scenes SceneTileRecovery sends back to import.
 */
using System.Xml.Linq;
using PanotourStudio.Models;
using PanotourStudio.Services;

namespace PanotourStudio.Tests;

public sealed class ExportTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private string Output => Path.Combine(_temp.Root, "out");

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Hall's Switch door targets room and room's hotspot targets hall; the music gives the room a
    /// file that must be copied too.
    /// </summary>
    private TourProject Project()
    {
        var hall = new TourScene { Id = "hall", Name = "大厅", PanoramaPath = _temp.MakeFile("hall.png") };
        var room = new TourScene { Id = "room", Name = "客房", PanoramaPath = _temp.MakeFile("room.png") };
        hall.Elements.Add(new SceneElement { Id = "door", Name = "进门", Type = SceneElementType.Switch, TargetSceneId = "room", Ath = 30, Atv = -5, IconPath = _temp.MakeFile("icon.png") });
        room.Elements.Add(new SceneElement { Id = "back", Name = "返回", Type = SceneElementType.Hotspot, TargetSceneId = "hall" });
        // Placed by its corners, as the editor places pages; its own Ath/Atv stay at zero.
        hall.PageElements.Add(new PageElement { Id = "sign", Corners = [new() { Ath = 28, Atv = 3 }, new() { Ath = 52, Atv = 3 }, new() { Ath = 52, Atv = 17 }, new() { Ath = 28, Atv = 17 }] });
        room.BackgroundMusic.SourcePath = _temp.MakeFile("music.mp3");
        return new TourProject { Name = "样板间", Scenes = [hall, room] };
    }

    /// <summary>
    /// Templates come from the test's build output; only the start scene changes between calls, and
    /// an empty one leaves the first scene first.
    /// </summary>
    private XElement Export(TourProject project, string start = "")
    {
        KrpanoExporter.Export(project, Output, Path.Combine(AppContext.BaseDirectory, "Templates"), new KrpanoExportOptions(false, start, null, false, 0));
        return XDocument.Load(Path.Combine(Output, "tour.xml")).Root;
    }

    [Fact]
    public void ExportWritesEveryScene_Hotspot_Target_Page_AndTheFilesTheyUse()
    {
        var tour = Export(Project());

        var scenes = tour.Elements("scene").ToList();
        Assert.Equal(["hall", "room"], scenes.Select(scene => (string)scene.Attribute("id")));
        Assert.Equal("样板间", (string)tour.Attribute("title"));
        var door = scenes[0].Element("hotspot");
        Assert.Equal(("door", "room", "30"), ((string)door.Attribute("id"), (string)door.Attribute("target"), (string)door.Attribute("ath")));
        Assert.Equal("hall", (string)scenes[1].Element("hotspot").Attribute("target"));
        // The page's Ath and Atv come from the centre of its corners: (28 + 52) / 2 = 40 and (3 +
        // 17) / 2 = 10.
        var page = scenes[0].Element("page");
        Assert.Equal(("40", "10"), ((string)page.Attribute("ath"), (string)page.Attribute("atv")));
        // Every URL in the XML is relative to the output folder and must name a file copied there.
        foreach (var url in new[] { (string)scenes[0].Attribute("image"), (string)scenes[1].Attribute("image"), (string)door.Attribute("icon"), (string)scenes[1].Element("music").Attribute("url") })
            Assert.True(File.Exists(Path.Combine(Output, url)), url);
        Assert.True(File.Exists(Path.Combine(Output, "viewer", "viewer.js")));
        var index = File.ReadAllText(Path.Combine(Output, "index.html"));
        Assert.Contains("viewer/viewer.js", index);
        Assert.Contains("tour.xml", index);
    }

    /// <summary>
    /// An empty start keeps hall first; naming room moves it ahead while both scenes stay.
    /// </summary>
    [Theory]
    [InlineData("room", "room")]
    [InlineData("", "hall")]
    public void StartSceneComesFirst(string start, string first)
    {
        var tour = Export(Project(), start);

        Assert.Equal(first, (string)tour.Element("scene").Attribute("id"));
        Assert.Equal(first, (string)tour.Attribute("start"));
        Assert.Equal(2, tour.Elements("scene").Count());
    }

    [Fact]
    public void SecondExportReplacesTheFirst()
    {
        var first = Export(Project());
        // The first export's file paths are taken before the second export; both files must be
        // gone afterwards while the viewer script is written again.
        var oldImage = Path.Combine(Output, (string)first.Element("scene").Attribute("image"));
        var oldIcon = Path.Combine(Output, (string)first.Element("scene").Element("hotspot").Attribute("icon"));
        var other = new TourProject { Name = "第二次", Scenes = [new TourScene { Id = "garden", PanoramaPath = _temp.MakeFile("garden.png") }] };

        var second = Export(other);

        Assert.Equal(["garden"], second.Elements("scene").Select(scene => (string)scene.Attribute("id")));
        Assert.False(File.Exists(oldImage));
        Assert.False(File.Exists(oldIcon));
        Assert.True(File.Exists(Path.Combine(Output, (string)second.Element("scene").Attribute("image"))));
        Assert.True(File.Exists(Path.Combine(Output, "viewer", "viewer.js")));
    }

    [Fact]
    public void PageScriptsNameTheSceneAndHotspotTheyAreGiven()
    {
        var project = Project();
        Export(project);
        var room = project.Scenes[1];

        // Both scripts are built against the folder just exported, which already holds the room's
        // panorama.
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
        // A panorama file the export never copied makes BuildSceneSwitchScript return the literal
        // false instead of a loadScene call.
        project.Scenes[1].PanoramaPath = _temp.MakeFile("new-room.jpg");

        Assert.Equal("false", KrpanoExporter.BuildSceneSwitchScript(project, project.Scenes[1], Output));
    }

    [Fact]
    public async Task TileRecoveryImportsAgainOnlyScenesWithoutTiles()
    {
        var project = Project();
        // Hall's tile folder holds one tile, room's is never created, and the third scene has a 3D
        // model instead of a panorama; only room may reach the import callback.
        project.Scenes[0].PanoramaTileFolder = Path.GetDirectoryName(_temp.MakeFile("tiles/hall/0_0.jpg"));
        project.Scenes[1].PanoramaTileFolder = Path.Combine(_temp.Root, "tiles", "room");
        project.Scenes.Add(new TourScene { Id = "model", World3D = new Scene3DSettings { SourcePath = _temp.MakeFile("model.glb") } });
        var imported = new List<string>();

        await SceneTileRecovery.EnsureAsync(project, scene => { imported.Add(scene.Id); return Task.CompletedTask; });

        Assert.Equal(["room"], imported);
    }
}
