/*
 * Checks the preview side: KrpanoPreviewService builds a tour and its page in its own
 * PreviewFolder, PageData turns a page's corners and local files into values for that preview, the
 * page scripts carry an id through JSON unchanged, and PreviewServer serves the panorama and keeps
 * the last view posted to it. Project makes one scene per name, each with a fresh file in the
 * TempFolder.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PanotourStudio.Models;
using PanotourStudio.Runtime;
using PanotourStudio.Services;

namespace PanotourStudio.Tests;

public sealed class PreviewTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    private TourProject Project(params string[] names)
    {
        var project = new TourProject { Name = "预览" };
        foreach (var name in names)
            project.Scenes.Add(new TourScene { Name = name, PanoramaPath = _temp.MakeFile(name + ".jpg") });
        return project;
    }

    [Fact]
    public void BuildPreviewStartsAtTheRequestedSceneAndKeepsTheProjectOrder()
    {
        var project = Project("一", "二", "三");
        var service = new KrpanoPreviewService();

        // Starting at the third scene puts it first in the written tour but must leave the
        // project's own list in order.
        var tour = XDocument.Load(service.BuildPreview(project, project.Scenes[2].Id));

        Assert.Equal(project.Scenes[2].Id, (string)tour.Root!.Attribute("start"));
        Assert.Equal(project.Scenes[2].Id, (string)tour.Root.Elements("scene").First().Attribute("id"));
        Assert.Equal(new[] { "一", "二", "三" }, project.Scenes.Select(scene => scene.Name));
    }

    [Fact]
    public void PreviewUrlNamesTheBuiltPageInPreviewFolder()
    {
        var project = Project("一");
        var service = new KrpanoPreviewService();
        service.Build(project);

        // Appending 1234 to PreviewUrl must complete its last query value, t=1234, and the path
        // must name a file in PreviewFolder.
        var url = new Uri(service.PreviewUrl + 1234);

        Assert.Equal("panotour.preview", url.Host);
        Assert.True(File.Exists(Path.Combine(service.PreviewFolder, url.AbsolutePath.TrimStart('/'))));
        Assert.Equal("1234", Regex.Match(url.Query, "t=([^&]*)$").Groups[1].Value);
    }

    [Fact]
    public void PageDataPlacesThePageAtItsCornersAndHandsItsLocalFilesToThePreview()
    {
        var service = new KrpanoPreviewService();
        var page = new PageElement
        {
            Source = _temp.MakeFile("poster.png"), Frames = [_temp.MakeFile("frame.png")], AudioSource = "https://example.invalid/voice.mp3",
            Corners = [new() { Ath = 28, Atv = 3 }, new() { Ath = 52, Atv = 3 }, new() { Ath = 52, Atv = 17 }, new() { Ath = 28, Atv = 17 }]
        };

        // The centre of the corners gives 40 and 10; local files come back relative to
        // PreviewFolder and copied there, the remote audio address is passed unchanged, and the
        // page itself keeps its absolute Source.
        var data = service.PageData(page);

        Assert.Equal((40d, 10d), ((double)data["Ath"]!, (double)data["Atv"]!));
        foreach (var address in new[] { (string)data["Source"]!, (string)data["Frames"]![0]! })
        {
            Assert.False(Path.IsPathRooted(address));
            Assert.True(File.Exists(Path.Combine(service.PreviewFolder, address)), address);
        }
        Assert.Equal(page.AudioSource, (string)data["AudioSource"]!);
        Assert.True(Path.IsPathRooted(page.Source));
    }

    [Fact]
    public void PageScriptsCarryTheQuotedIdUnchanged()
    {
        // The id mixes quotes, a closing script tag, a newline and CJK text; what lies between the
        // first '(' and the last ')' must parse back to it exactly.
        const string id = "a\"b');alert(1);//</script>\n页面";
        var idJson = JsonSerializer.Serialize(id);
        foreach (var script in new[] { PreviewUiScript.SelectPageScript(idJson), PreviewUiScript.PlayPageScript(idJson) })
        {
            var argument = script[(script.IndexOf('(') + 1)..script.LastIndexOf(')')];
            Assert.Equal(id, JsonSerializer.Deserialize<string>(argument));
        }
    }

    [Fact]
    public async Task FirstPreviewServesThePanoramaAndReportsTheViewItPosts()
    {
        var project = Project("一");
        var scene = project.Scenes[0];
        using var http = new HttpClient();

        // The image address in the document must be served by the preview server with the panorama
        // file's bytes; before any report, polling gives null.
        var document = PreviewServer.CreateDocument(project, scene);
        var image = Regex.Match(document, "\"image\":\"([^\"]+)\"").Groups[1].Value;
        Assert.Equal(await File.ReadAllBytesAsync(scene.PanoramaPath), await http.GetByteArrayAsync(image));
        Assert.Null(await PreviewServer.PollOrientationAsync(CancellationToken.None));

        await http.PostAsync(PreviewServer.ReportAddress, new StringContent("{\"yaw\":30.5,\"pitch\":-4}", Encoding.UTF8));
        // Polling does not consume the view: the same yaw is returned again below.
        Assert.Equal(new PreviewOrientation(30.5, -4, null), await PreviewServer.PollOrientationAsync(CancellationToken.None));

        // A report that is not the expected JSON is refused and the last view stays.
        var refused = await http.PostAsync(PreviewServer.ReportAddress, new StringContent("{\"yaw\":\"north\"}", Encoding.UTF8));
        Assert.Equal(400, (int)refused.StatusCode);
        Assert.Equal(30.5, (await PreviewServer.PollOrientationAsync(CancellationToken.None))!.Yaw);
    }
}
