using System.Windows;
using Localization;
using Microsoft.Win32;
using PanotourStudio.Models;
using PanotourStudio.Services;

namespace PanotourStudio;

public partial class MainWindow
{
    // Frames are appended to the carousel, so a picture it already shows is skipped rather than
    // shown twice.
    private bool IsNewCarouselFrame(string path) => _pageItem is not null && !_pageItem.Frames.Any(frame => SamePath(frame, path));

    /// <summary>Replaces the viewer's pictures, or the model's file, with newly picked ones.</summary>
    private void SelectAssetReplacement()
    {
        if (_item is null) return;
        var viewer = _item.Type == SceneElementType.Viewer;
        var dialog = new OpenFileDialog { CheckFileExists = true, Multiselect = viewer, Filter = HotspotLibrary.AssetFilter(_item.Type) };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            if (viewer && !dialog.FileNames.All(HotspotLibrary.IsImage)) throw new InvalidDataException("只能选择图片文件。");
            if (!viewer) Scene3DAssets.Validate(dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, UiStrings.ErrorTitle(), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SetElementAssets(_item, HotspotLibrary.NaturalOrder(dialog.FileNames));
    }

    private void ClearElementAssets()
    {
        if (_item is not null) SetElementAssets(_item, []);
    }

    /// <summary>Takes the viewer's frames from the pictures of one folder, in natural order.</summary>
    private void SelectSceneFrames()
    {
        if (_item is null) return;
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog(this) != true) return;
        var frames = Directory.GetFiles(dialog.FolderName).Where(HotspotLibrary.IsImage).ToArray();
        if (frames.Length == 0)
        {
            MessageBox.Show(this, "所选文件夹中没有图片。", UiStrings.ErrorTitle(), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        SetElementAssets(_item, HotspotLibrary.NaturalOrder(frames));
    }

    // The element's main source follows its first asset, as after a reorder.
    private void SetElementAssets(SceneElement element, IEnumerable<string> paths)
    {
        element.Assets = paths.Select(path => new HotspotAsset { SourcePath = path }).ToList();
        element.SourcePath = element.Assets.FirstOrDefault()?.SourcePath ?? "";
        RefreshHotspotMediaPanel();
        RefreshPreview();
    }

    // Page edits are written into the scene as they are made, like the other scene edits, to a project that
    // has a file; a full save would take the keyboard focus from the box being typed in.
    private Task StorePage() => TourProjectFile.UpdateSceneSettingsAsync(_project.FilePath, _scene!);

    /// <summary>Reads the font boxes into the page without storing it, so the preview follows the typing.</summary>
    private void ApplyStyle(PageElement page)
    {
        if (page is null) return;
        page.FontFamily = FontNames.Source(PageFontBox.SelectedItem as string ?? PageFontBox.Text);
        page.FontSize = Parse(PageFontSizeBox.Text, page.FontSize, 6, 240);
    }

    /// <summary>
    /// The preview page's presentation editor holds its own copy of the element and would write it
    /// back over a change made meanwhile, so the action waits until that editor is closed.
    /// </summary>
    private async Task<bool> RejectOpenPresentation(string message)
    {
        if (!_previewReady) return false;
        var open = await PanoWebView.ExecuteScriptAsync("!!(window.PANOTOUR_PRESENTATION_OPEN && window.PANOTOUR_PRESENTATION_OPEN())");
        if (open != "true") return false;
        MessageBox.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }
}
