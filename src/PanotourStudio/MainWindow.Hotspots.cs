/*
 * Handles hotspot editing, export and the WebView2 panorama preview for the main window. Handlers
 * change the selected hotspot held in _item, then push it to the embedded preview through
 * UpdateSelectedHotspotPreviewAsync or direct script calls. Script calls depend on _previewReady,
 * which only InitializePanoWebViewAsync sets, so handlers check it before calling into the page.
 * Export works on the object that ProjectStore.Restore rebuilds from a Snapshot of the project,
 * and _exporting makes further export clicks return at once while an export is running.
 */
using App.Support;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PanotourStudio.Models;
using PanotourStudio.Services;
using DialogResult = System.Windows.Forms.DialogResult;
using Forms = System.Windows.Forms;

namespace PanotourStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stops the pending debounced refresh and pushes the selected hotspot's state once more before
    /// deselecting, so recent edits reach the preview. It then redraws with no selection and, once
    /// the page is ready, asks it to show an empty hotspot preview.
    /// </summary>
    private async void ClearFocusButton(object sender, RoutedEventArgs e)
    {
        Keyboard.ClearFocus();
        _previewDebounceTimer.Stop();
        await UpdateSelectedHotspotPreviewAsync();
        _item = null;
        RefreshAll(false);
        if (_previewReady)
        {
            await PanoWebView.ExecuteScriptAsync("hotspotPreview({empty:true}); window.focus?.();");
        }
    }

    private async void HotspotColor_Click(object sender, RoutedEventArgs e)
    {
        if (_item == null)
        {
            return;
        }

        // The button's Tag chooses the target: only the string "background" edits the background
        // colour, while any other tag, or a sender that is not a Button, edits the text colour.
        var background = (sender as Button)?.Tag as string == "background";
        using var dialog = new Forms.ColorDialog { FullOpen = true };
        dialog.Color = System.Drawing.ColorTranslator.FromHtml(background
            ? _item.BackgroundColor
            : _item.TextColor);
        if (dialog.ShowDialog() != Forms.DialogResult.OK)
        {
            return;
        }

        // Stored as uppercase #RRGGBB with alpha dropped; for example R=255, G=128, B=0 gives
        // "#FF8000".
        var value = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
        if (background)
        {
            _item.BackgroundColor = value;
        }
        else
        {
            _item.TextColor = value;
        }
        RefreshHotspotMediaPanel();
        await UpdateSelectedHotspotPreviewAsync();
    }

    private async Task RebuildMissingTilesAsync()
    {
        // Refuses to start while a panorama import is already running, so two imports never
        // overlap.
        if (_importingPanorama)
        {
            throw new InvalidOperationException("全景图正在导入，请等待当前导入完成。");
        }

        // The project is captured before awaiting, so that after recovery the code can tell
        // whether the workspace was replaced in the meantime.
        var project = _project;
        // Each scene's import sets and clears the import flag itself.
        ImportStatusBar.Visibility = Visibility.Visible;
        try
        {
            await SceneTileRecovery.EnsureAsync(project, ImportPanoramaFileAsync);
        }
        finally
        {
            // Reset in finally so a failed recovery does not leave the import flag set or the
            // status bar showing.
            _importingPanorama = false;
            ImportStatusBar.Visibility = Visibility.Collapsed;
        }
        // Checked only after cleanup, so the UI is restored even when the result is then rejected
        // because another project was loaded.
        if (!ReferenceEquals(project, _project))
        {
            throw new InvalidOperationException("图片导入已结束，但当前项目已被替换，结果未写入当前工作区。");
        }
    }

    private async void ExportClick(object sender, RoutedEventArgs e)
    {
        if (_exporting)
        {
            return;
        }
        if (_project.Scenes.Count == 0)
        {
            MessageBox.Show("当前方案没有可导出的场景。请先导入至少一个场景。");
            return;
        }
        var dialog = new OpenFolderDialog { Title = "选择程序教程导出生成目录" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        var shouldShowOverwriteWarning = false;
        try
        {
            // A non-empty folder needs explicit confirmation, and that choice reaches ExportAsync
            // as shouldShowOverwriteWarning.
            if (Directory.EnumerateFileSystemEntries(dialog.FolderName).Any())
            {
                if (!ConfirmNonEmptyExport())
                {
                    return;
                }
                shouldShowOverwriteWarning = true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Folder access errors end the export here, before _exporting is set.
            MessageBox.Show(this, $"无法检查导出目录：{ex.Message}", "导出失败");
            return;
        }
        _exporting = true;
        try
        {
            await EnsureSceneTilesAsync();
            // The license request and the export both use the object returned by Restore, built
            // from a Snapshot taken after tiles are ensured, not _project itself.
            var exportSnapshot = ProjectStore.Restore(ProjectStore.Snapshot(_project));
            var (canExportScene, licenseReason, _) = await LicenseService.RequestExportAsync(exportSnapshot, dialog.FolderName);
            // CheckSceneExportLimit can stop the export outright. If it passes but the license
            // service did not allow the scene export, the user must still answer Yes to the limit
            // notice to continue.
            if (!CheckSceneExportLimit(exportSnapshot, canExportScene, licenseReason))
            {
                return;
            }
            if (!canExportScene && MessageBox.Show(
                    this,
                    licenseReason + Environment.NewLine +
                        "授权服务器未返回场景数量上限，当前将按试用允许的最多 50 个场景导出。" + Environment.NewLine +
                        "如需恢复闪壁场景上限或取消本提醒，请授权帐户绑定本次使用机器码。",
                    "闪壁场景数量提醒",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information) != MessageBoxResult.Yes)
            {
                return;
            }
            await TryAsync(() => ExportAsync(exportSnapshot, dialog.FolderName, "正在生成牙医程序教程...", "牙医程序教程已生成", true, shouldShowOverwriteWarning));
        }
        catch (Exception ex)
        {
            // Exceptions that reach here, such as ones from tile recovery or the license request,
            // are shown as an error dialog.
            MessageBox.Show(this, ex.Message, "牙医程序教程生成失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _exporting = false;
        }
    }

    private async void AddHotspotClick(object sender, RoutedEventArgs e)
    {
        await TryAsync(() => AddHotspotAsync());
    }

    private async void IconStyleMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Finds the ListBoxItem under the click. Clicks outside an item, or on an item whose
        // DataContext is not an IconChoice, return without handling the event.
        if (ItemsControl.ContainerFromElement(IconStyleList, e.OriginalSource as DependencyObject) is not ListBoxItem { DataContext: IconChoice icon })
        {
            return;
        }
        // Set before the first await, because routing continues as soon as this async void handler
        // yields.
        e.Handled = true;
        CancelIconClick();
        await AddHotspotAsync(icon.RuntimePath);
    }

    private async Task InitializePanoWebViewAsync()
    {
        // CoreWebView2 is usable only after this completes. The scripts below are registered
        // before any navigation, so they run on every document the preview loads.
        await PanoWebView.EnsureCoreWebView2Async();
        PermissionHandlers.SubscribePermissionRequests(this, PanoWebView.CoreWebView2);
        using (var script = new StreamReader(typeof(MainWindow).Assembly.GetManifestResourceStream("PanotourStudio.Resources.PreviewSelection.js")!))
        {
            await PanoWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(await script.ReadToEndAsync());
        }
        await PanoWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.__previewMaxFov=179.9;window.__previewForceResponsive=true;");
        PanoWebView.CoreWebView2.WebMessageReceived += PanoWebView_WebMessageReceived;
        PanoWebView.CoreWebView2.NavigationCompleted += PanoWebView_NavigationCompleted;
        // Marking popup requests handled keeps the preview from opening new windows.
        PanoWebView.CoreWebView2.NewWindowRequested += (_, args) => args.Handled = true;
        // Maps a virtual host name to the preview service's folder so the page can load local
        // preview files through that host.
        PanoWebView.CoreWebView2.SetVirtualHostNameToFolderMapping("panotour.preview", _previewService.PreviewFolder, Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
        // Set only after the handlers and the host mapping are in place.
        _previewReady = true;
        await RefreshPreviewAsync(false);
    }

    private async void OpenListClick(object sender, RoutedEventArgs e)
    {
        if (_item == null)
        {
            return;
        }
        // Copies the preview's current view direction onto the selected hotspot. Nothing changes
        // if the view cannot be read.
        var view = await GetCurrentViewAsync();
        if (view == null)
        {
            return;
        }
        _item.Ath = view.Ath;
        _item.Atv = view.Atv;
        RefreshAll(true);
        await UpdateSelectedHotspotPreviewAsync();
    }

    private async Task<ViewInfo?> GetCurrentViewAsync()
    {
        if (!_previewReady || PanoWebView.CoreWebView2 == null)
        {
            return null;
        }
        try
        {
            // ExecuteScriptAsync returns the script result as JSON, which is read into ViewInfo
            // with case-insensitive property names.
            return JsonSerializer.Deserialize<ViewInfo>(await PanoWebView.ExecuteScriptAsync("queryView()"), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch
        {
            // Any script or parse failure counts as no view being available.
            return null;
        }
    }
}
