using PanotourStudio.Services;

namespace PanotourStudio;

public partial class MainWindow
{
    /// <summary>The panorama point at the centre of the preview; without a view from the page the page element stays where it is.</summary>
    private async Task<ViewCentre> GetViewCentreAsync()
    {
        var view = await GetCurrentViewAsync();
        return view is null ? new(_pageItem?.Ath ?? 0, _pageItem?.Atv ?? 0) : new(view.Ath, view.Atv);
    }
}
