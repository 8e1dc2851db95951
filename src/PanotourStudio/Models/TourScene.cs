namespace PanotourStudio.Models;

public sealed class TourScene
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
}

public sealed class SceneAudio
{
    public string SourcePath { get; set; } = "";
}
