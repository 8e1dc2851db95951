/*
 * Saves, loads, snapshots, packages and imports projects through ProjectStore, ProjectPackage and
 * TourProjectFile, checking that each file a project names is copied beside it so the project
 * survives a move. MakeProject points every path at picked files outside the project folder, two
 * of them named icon.png with different content, so the tests can see that the copies do not
 * overwrite each other. Broken project files and packages must throw with their path in the
 * message.
 */
using System.IO.Compression;
using PanotourStudio.Models;
using PanotourStudio.Packaging;
using PanotourStudio.Services;

namespace PanotourStudio.Tests;

public sealed class ProjectFileTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    // Every path points at a picked file outside the project's folder.
    private TourProject MakeProject()
    {
        var scene = new TourScene { Name = "大堂", PanoramaPath = _temp.MakeFile("picked/lobby.jpg", "pano") };
        scene.InitialView.HlookAt = 42;
        scene.BackgroundMusic.SourcePath = _temp.MakeFile("picked/music.mp3", "music");
        scene.BackgroundMusic.Volume = 0.4;
        scene.Elements.Add(new SceneElement { Name = "门", IconPath = _temp.MakeFile("picked/icon.png", "icon"), Ath = 10 });
        scene.PageElements.Add(new PageElement { Name = "标题", Source = _temp.MakeFile("other/icon.png", "another icon") });
        return new TourProject { Name = "湖边", Scenes = [scene] };
    }

    [Fact]
    public void SaveThenLoadKeepsTheProjectWithItsFilesBesideIt()
    {
        var project = MakeProject();
        // The project file gets a folder of its own so that folder can be moved whole below.
        var file = Path.Combine(_temp.Root, "tour", "lake.pts");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        ProjectStore.Save(project, file);
        Assert.Equal(file, project.FilePath);
        // Saving sets FilePath and writes paths relative to an assets folder beside the file.
        Assert.Contains("\"assets/lobby.jpg\"", File.ReadAllText(file));

        // The folder moves as one: paths follow it.
        Directory.Move(Path.Combine(_temp.Root, "tour"), Path.Combine(_temp.Root, "moved"));
        var loaded = ProjectStore.Load(Path.Combine(_temp.Root, "moved", "lake.pts"));
        var assets = Path.Combine(_temp.Root, "moved", "assets");
        var scene = Assert.Single(loaded.Scenes);
        Assert.Equal(("湖边", "大堂", 42d, 0.4), (loaded.Name, scene.Name, scene.InitialView.HlookAt, scene.BackgroundMusic.Volume));
        Assert.Equal(("门", 10d), (scene.Elements[0].Name, scene.Elements[0].Ath));
        Assert.Equal("标题", scene.PageElements[0].Name);
        // Two picked files of one name become two copies.
        Assert.Equal(Path.Combine(assets, "icon.png"), scene.Elements[0].IconPath);
        // The page's icon.png cannot share that path, so it is identified by its content.
        Assert.Equal("another icon", File.ReadAllText(scene.PageElements[0].Source));
        Assert.Equal("pano", File.ReadAllText(scene.PanoramaPath));
        Assert.Equal(Path.Combine(assets, "music.mp3"), scene.BackgroundMusic.SourcePath);
        // PackageFilePath maps the original picked path to its copy in assets.
        Assert.Equal(Path.Combine(assets, "lobby.jpg"), loaded.PackageFilePath(Path.Combine(_temp.Root, "picked", "lobby.jpg")));
    }

    [Fact]
    public void RestoredSnapshotIsAnEqualIndependentCopy()
    {
        var project = MakeProject();
        project.FilePath = Path.Combine(_temp.Root, "lake.pts");
        // The copy has no FilePath yet its snapshot equals the original's, so FilePath is not part
        // of a snapshot.
        var copy = ProjectStore.Restore(ProjectStore.Snapshot(project));
        Assert.Equal(ProjectStore.Snapshot(project), ProjectStore.Snapshot(copy));
        Assert.Equal("", copy.FilePath);

        var before = ProjectStore.Snapshot(project);
        // Editing the copy's element and scene list leaves the original's snapshot unchanged, so
        // the two share no nested objects.
        copy.Scenes[0].Elements[0].Name = "窗";
        copy.Scenes.Add(new TourScene());
        Assert.Equal(before, ProjectStore.Snapshot(project));
        Assert.NotEqual(before, ProjectStore.Snapshot(copy));
    }

    [Fact]
    public void ExportedPackageImportsAsTheSameProjectWithItsFiles()
    {
        var project = MakeProject();
        var reports = new List<string>();
        Directory.CreateDirectory(Path.Combine(_temp.Root, "out"));
        // The .ptspkg extension is added to the given base name, and SyncProgress gathers the
        // reports as they happen.
        var package = ProjectPackage.Export(ProjectStore.Restore(ProjectStore.Snapshot(project)), Path.Combine(_temp.Root, "out", "湖边_1"), new SyncProgress(reports.Add));
        Assert.Equal(Path.Combine(_temp.Root, "out", "湖边_1.ptspkg"), package);
        Assert.NotEmpty(reports);

        // Import unpacks into a folder named after the package, beside it, and points every path
        // into that folder.
        var imported = ProjectPackage.Import(package);
        var folder = Path.Combine(_temp.Root, "out", "湖边_1");
        Assert.Equal(Path.Combine(folder, PtsConstants.PackageProjectFile), imported.FilePath);
        var scene = imported.Scenes[0];
        Assert.Equal(("湖边", "大堂", "门", 42d), (imported.Name, scene.Name, scene.Elements[0].Name, scene.InitialView.HlookAt));
        foreach (var path in new[] { scene.PanoramaPath, scene.BackgroundMusic.SourcePath, scene.Elements[0].IconPath, scene.PageElements[0].Source })
            Assert.True(File.Exists(path) && path.StartsWith(folder + Path.DirectorySeparatorChar), path);

        // A second import of the same package gets a folder of its own.
        Assert.StartsWith(Path.Combine(_temp.Root, "out", "湖边_1 (2)"), ProjectPackage.Import(package).FilePath);
    }

    [Fact]
    public async Task SceneEditWritesOnlyThatSceneToTheFile()
    {
        var project = MakeProject();
        var file = Path.Combine(_temp.Root, "lake.pts");
        ProjectStore.Save(project, file);
        project.Name = "未保存的名字";
        var scene = project.Scenes[0];
        // Afterwards the file keeps the saved name, not the unsaved one, its scene has no
        // elements, and the new panorama is copied into assets beside it.
        await TourProjectFile.ReplacePanoramaAsync(file, scene, _temp.MakeFile("picked/garden.jpg", "garden"), true);

        var loaded = ProjectStore.Load(file);
        Assert.Equal("湖边", loaded.Name);
        Assert.Empty(loaded.Scenes[0].Elements);
        Assert.Equal(Path.Combine(_temp.Root, "assets", "garden.jpg"), loaded.Scenes[0].PanoramaPath);
        Assert.Equal("garden", File.ReadAllText(loaded.Scenes[0].PanoramaPath));
    }

    [Fact]
    public void SceneImportCopiesThePanoramaUntilARejectionClearsIt()
    {
        var picked = _temp.MakeFile("picked/lobby.jpg", "pano");
        var report = new SceneImportReport();
        // Index 3 with a padded name: the name is trimmed, no scene is reported replaced, and the
        // panorama is copied rather than referenced.
        var scene = ProjectStore.ImportScene(picked, 3, " 大堂 ", report);
        Assert.Equal(("大堂", ""), (scene.Name, report.ReplacedSceneName));
        Assert.NotEqual(picked, scene.PanoramaPath);
        Assert.Equal("pano", File.ReadAllText(scene.PanoramaPath));

        // Given the picked path, ClearSceneFiles deletes the copy and keeps the picked file; an
        // empty picture makes ImportScene return null.
        ProjectStore.ClearSceneFiles(picked);
        Assert.False(File.Exists(scene.PanoramaPath));
        Assert.True(File.Exists(picked));
        Assert.Null(ProjectStore.ImportScene(_temp.MakeFile("empty.jpg", ""), 1, "空", report));
    }

    [Theory]
    [InlineData("missing", typeof(FileNotFoundException))]
    [InlineData("damaged", typeof(InvalidDataException))]
    public void BrokenProjectFilesThrowWithAMessage(string kind, Type expected)
    {
        // The damaged file stops inside a string, so it cannot be parsed.
        var path = kind == "missing" ? Path.Combine(_temp.Root, "none.pts") : _temp.MakeFile("bad.pts", "{\"Name\": \"半");
        var error = Assert.Throws(expected, () => ProjectStore.Load(path));
        Assert.Contains(path, error.Message);
    }

    [Theory]
    [InlineData("missing", typeof(FileNotFoundException))]
    [InlineData("damaged", typeof(InvalidDataException))]
    [InlineData("no project", typeof(InvalidDataException))]
    public void BrokenPackagesThrowAndLeaveNoFolder(string kind, Type expected)
    {
        // missing writes nothing, damaged is text rather than a zip, and no project is a zip
        // holding only an asset; no p folder may remain in any case.
        var package = Path.Combine(_temp.Root, "p.ptspkg");
        if (kind == "damaged") File.WriteAllText(package, "not a zip");
        if (kind == "no project")
        {
            using var zip = ZipFile.Open(package, ZipArchiveMode.Create);
            zip.CreateEntry("assets/lobby.jpg");
        }
        Assert.Contains(package, Assert.Throws(expected, () => ProjectPackage.Import(package)).Message);
        Assert.False(Directory.Exists(Path.Combine(_temp.Root, "p")));
    }

    // Progress<T> posts to a synchronization context; the test reads the reports right away.
    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        /// <summary>
        /// Reports run on the calling thread, so they are in the list when Export returns.
        /// </summary>
        public void Report(string value) => report(value);
    }
}
