namespace PanotourStudio.Models;

public sealed class TourProject
{
    public string Name { get; set; } = "新项目";
    public List<string> Groups { get; set; } = [];
    public List<TourScene> Scenes { get; set; } = [];
    public List<string> Library { get; set; } = [];
    public string FilePath { get; set; } = "";
    public List<string> UserHotspotIcons { get; set; } = [];
}
