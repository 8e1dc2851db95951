namespace PanotourStudio.Models;

public sealed class PageElement
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public PageElementKind Kind { get; set; }
    public WebSourceKind WebSourceKind { get; set; }
    public string Source { get; set; } = "";
    public string AudioSource { get; set; } = "";
    public List<string> Frames { get; set; } = [];
    public List<GalleryItem> GalleryItems { get; set; } = [];
}

public sealed class GalleryItem
{
    public string SourcePath { get; set; } = "";
}
