/*
 * Handles the editor's web-page controls and preview refreshes. Choosing a page file, a root
 * folder, a source kind or display options writes into the selected page element, then redraws the
 * page panel and updates the preview. File and folder choices are checked with
 * WebPageAssets.Validate. If the check throws, the old values stay or are restored, and the error
 * is shown in a message box. Option handlers return early while _updating or _refreshingPages is
 * set, so values the code puts into the controls are not written back into the element.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Localization;
using PanotourStudio.Models;
using PanotourStudio.Services;

namespace PanotourStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each member has an explicit number, so reordering the members does not change their values.
    /// </summary>
    private enum EditorModule
    {
        Global = 0,
        View = 1,
        Hotspot = 2,
        Audio = 3,
        Effects = 4,
        Mask = 5,
        SandTable = 6,
        Page = 7,
    }

    private async Task RefreshPreviewAsync(bool forceRefresh = false)
    {
        // Nothing is refreshed until the preview is ready and a scene is loaded.
        if (!_previewReady || _scene is null) return;
        await TryAsync(() => RunPreviewRefreshAsync(forceRefresh), true);
    }

    private async Task ShowSelectedHotspotInPreviewAsync()
    {
        // The selection is captured before awaiting. If the user picks another hotspot or scene
        // during the page preview update, the stale hotspot is not added.
        var item = _item;
        var scene = _scene;
        if (item is null) return;
        await UpdatePagePreviewAsync(false);
        if (_item != item || _scene != scene) return;
        await AddHotspotToPreviewAsync(item);
    }

    private async void UserIconList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The clicked element is mapped to its ListBoxItem. Clicks outside an item, or on an item
        // whose data is not an IconChoice, are ignored.
        if (ItemsControl.ContainerFromElement(UserIconList, e.OriginalSource as DependencyObject) is not ListBoxItem container
            || container.DataContext is not IconChoice icon)
        {
            return;
        }

        // The click is marked handled before the await, so the list does not go on to process it.
        e.Handled = true;
        CancelIconClick();
        await AddHotspotAsync(icon.RuntimePath, null);
    }

    private async void BrowseWebPage_Click(object sender, RoutedEventArgs e)
    {
        if (_pageItem?.Kind != PageElementKind.Web) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = UiStrings.WebPageFileFilter() };
        if (dialog.ShowDialog(this) != true) return;

        // Both the previous source and root are saved so that a failed validation restores the two
        // together.
        var page = _pageItem;
        string previousSource = page.Source;
        string previousRoot = page.WebRootPath;
        page.Source = dialog.FileName;
        // The root becomes the chosen file's folder, so picking site\index.html sets the root to
        // site.
        page.WebRootPath = Path.GetDirectoryName(dialog.FileName);
        try
        {
            WebPageAssets.Validate(page);
        }
        catch (Exception ex)
        {
            page.Source = previousSource;
            page.WebRootPath = previousRoot;
            System.Windows.MessageBox.Show(this, ex.Message, UiStrings.ErrorTitle());
            return;
        }

        RefreshPagePanel();
        await UpdatePagePreviewAsync(true);
    }

    private async void WebOptions_Changed(object sender, EventArgs e)
    {
        if (_updating || _refreshingPages || _pageItem?.Kind != PageElementKind.Web) return;

        var page = _pageItem;
        // A selection index of -1 (nothing selected) clamps to 0, and any index above 3 clamps to
        // 3.
        page.WebOpenMode = (WebOpenMode)Math.Clamp(_webMode.SelectedIndex, 0, 3);
        page.WebPopupWindow = _webPopup.IsChecked == true;
        // The unit flags are set before the sizes, so the size limits below use the newly chosen
        // unit.
        page.WebDesktopPixels = _webDesktopUnit.SelectedIndex == 1;
        page.WebMobilePixels = _webMobileUnit.SelectedIndex == 1;
        // Pixel sizes are capped at 7680 wide and 4320 high, and percentage sizes at 100. The
        // current value is passed to Parse as its fallback.
        page.WebDesktopWidth = Parse(_webDesktopWidth.Text, page.WebDesktopWidth, 1d, page.WebDesktopPixels ? 7680 : 100);
        page.WebDesktopHeight = Parse(_webDesktopHeight.Text, page.WebDesktopHeight, 1d, page.WebDesktopPixels ? 4320 : 100);
        page.WebMobileWidth = Parse(_webMobileWidth.Text, page.WebMobileWidth, 1d, page.WebMobilePixels ? 7680 : 100);
        page.WebMobileHeight = Parse(_webMobileHeight.Text, page.WebMobileHeight, 1d, page.WebMobilePixels ? 4320 : 100);
        page.WebPauseMusic = _webPause.IsChecked == true;
        // The popup option applies only to NewWindow, and the layout button only to None or
        // Dialog.
        _webPopup.IsEnabled = page.WebOpenMode == WebOpenMode.NewWindow;

        var layoutButton = (System.Windows.Controls.Button)FindName(UiStrings.WebLayoutButtonName());
        layoutButton.IsEnabled = page.WebOpenMode == WebOpenMode.None || page.WebOpenMode == WebOpenMode.Dialog;
        await UpdatePagePreviewAsync(true);
    }

    private async void BrowseWebFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_pageItem?.Kind != PageElementKind.Web) return;
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = UiStrings.WebRootFolderTitle() };
        if (dialog.ShowDialog(this) != true) return;

        string previousRoot = _pageItem.WebRootPath;
        _pageItem.WebRootPath = dialog.FolderName;
        try
        {
            WebPageAssets.Validate(_pageItem);
        }
        catch (Exception ex)
        {
            // On failure the root goes back to its old value, leaving the source untouched.
            _pageItem.WebRootPath = previousRoot;
            System.Windows.MessageBox.Show(this, ex.Message, UiStrings.ErrorTitle());
            return;
        }

        RefreshPagePanel();
        await UpdatePagePreviewAsync(true);
    }

    private async void WebSource_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || _refreshingPages || _pageItem?.Kind != PageElementKind.Web || _webSource.SelectedIndex < 0) return;

        // The combo box index is cast directly, so the item order must match WebSourceKind.
        var kind = (WebSourceKind)_webSource.SelectedIndex;
        string source = UiStrings.DefaultWebValue();
        string root = UiStrings.DefaultWebValue();
        // Only a local source needs a file. For other kinds, source and root both get the default
        // value.
        if (kind == WebSourceKind.Local)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = UiStrings.WebPageFileFilter() };
            if (dialog.ShowDialog(this) != true)
            {
                // Cancelling redraws the panel from the unchanged element.
                RefreshPagePanel();
                return;
            }

            source = dialog.FileName;
            root = Path.GetDirectoryName(source);
            try
            {
                // Validation runs on a temporary element, so the selected page stays unchanged
                // until the file passes.
                WebPageAssets.Validate(new PageElement { Source = source, WebRootPath = root });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, ex.Message, UiStrings.ErrorTitle());
                RefreshPagePanel();
                return;
            }
        }

        _pageItem.WebSourceKind = kind;
        _pageItem.Source = source;
        _pageItem.WebRootPath = root;
        // A page that had no open mode is given Dialog once a source is chosen.
        if (_pageItem.WebOpenMode == WebOpenMode.None)
        {
            _pageItem.WebOpenMode = WebOpenMode.Dialog;
        }

        RefreshPagePanel();
        await UpdatePagePreviewAsync(true);
    }
}
