namespace PanotourStudio.Models;

public sealed class SceneElement
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public SceneElementType Type { get; set; }
    public string SourcePath { get; set; } = "";
    public List<ElementAsset> Assets { get; set; } = [];
}

public sealed class ElementAsset
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string SourcePath { get; set; } = "";
}
