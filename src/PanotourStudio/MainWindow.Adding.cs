/*
 * Editor actions that add or change content in the open tour: hotspot elements, page overlays,
 * panorama scenes, album assets, hotspot icons and background music. Most handlers keep the
 * current scene or project in a local, await a picker, licence check or preview query, and then
 * confirm with ReferenceEquals that it is still current before changing the model. After a change
 * they refresh the panels and then update the WebView preview, either with a targeted script or a
 * full preview refresh.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using PanotourStudio.Models;
using PanotourStudio.Services;

namespace PanotourStudio;

public partial class MainWindow
{
    private async Task AddElement(Point? clickPosition, string? iconPath)
    {
        if (_scene == null) { MessageBox.Show(L.Tr("P0103")); return; }
        var targetScene = _scene;
        // The current view is queried only when there is no click position; the element's Ath/Atv
        // fall back from the click X/Y to the view and then to 0.
        var sceneView = clickPosition.HasValue ? null : await GetCurrentViewAsync();
        // The user may switch scenes during the await, so without this check the element would go
        // into a scene other than the one the view came from.
        if (!ReferenceEquals(targetScene, _scene)) return;
        _scene.Elements.Add(new SceneElement
        {
            Type = SceneElementType.Switch,
            Name = $"{L.Tr("P0161")}{_scene.Elements.Count + 1}",
            Text = $"{L.Tr("P0161")}{_scene.Elements.Count + 1}",
            IconPath = iconPath ?? FindDefaultHotspotIcon(),
            Ath = clickPosition?.X ?? sceneView?.Ath ?? 0,
            Atv = clickPosition?.Y ?? sceneView?.Atv ?? 0,
            ShowTitle = true
        });
        // Index ^1 is the element added just above, which becomes the selected hotspot.
        _item = _scene.Elements[^1];
        _activeModule = EditorModule.Hotspot;
        RefreshAll(true);
        // When the hotspot cannot be injected into the live preview, the whole preview is rebuilt.
        if (!await AddHotspotToPreviewAsync(_item))
            await RefreshPreviewAsync(false);
    }

    private async Task<bool> AddHotspotToPreviewAsync(SceneElement element)
    {
        // Returning false here sends AddElement to its full preview refresh.
        if (!_previewReady || _scene == null || PanoWebView.CoreWebView2 == null) return false;
        var script = KrpanoExporter.BuildHotspotUpdateScript(_project, _scene, element, _previewService.PreviewFolder);
        try
        {
            // Success means only an exact match between the script result and the L.S value; a
            // thrown exception also counts as failure.
            return await PanoWebView.ExecuteScriptAsync(script) == L.S("GA");
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async void AddPageElement()
    {
        if (_scene == null) { MessageBox.Show(L.Tr("P0103")); return; }
        var targetScene = _scene;
        // A selection index outside 0..7 is clamped, so no selection (-1) becomes kind 0 and
        // larger values become 7.
        var kind = (PageElementKind)Math.Clamp(PageKindBox.SelectedIndex, 0, 7);
        var source = L.Tr("P0135");
        var frames = new List<string>();
        if (kind == PageElementKind.Frames)
        {
            var files = PickFrameFiles();
            if (files.Length == 0) return;
            frames = files.ToList();
        }
        if (kind == PageElementKind.Model3D)
        {
            source = PickFile(L.Tr("P0093")) ?? L.Tr("P0135");
            // The method stops when the chosen path is empty or the model fails validation.
            if (source.Length == 0 || !ValidatePageModel(source)) return;
        }
        if (kind is PageElementKind.Image or PageElementKind.Video or PageElementKind.DigitalHuman or PageElementKind.Movable)
        {
            source = PickFile(PageMediaFilter(kind)) ?? L.Tr("P0135");
            if (source.Length == 0) return;
            // Movable elements get model validation only when the chosen file has a .glb
            // extension.
            if (kind == PageElementKind.Movable && Path.GetExtension(source).Equals(".glb", StringComparison.OrdinalIgnoreCase) && !ValidatePageModel(source)) return;
        }

        var sceneView = await GetCurrentViewAsync();
        // The page corners are computed from the view, so a missing view or a changed scene
        // abandons the add.
        if (!ReferenceEquals(targetScene, _scene) || sceneView == null) return;
        _pageItem = new PageElement { Kind = kind, Source = source, ModelTransparent = kind == PageElementKind.Movable, FitMediaOnLoad = kind is PageElementKind.Video or PageElementKind.DigitalHuman or PageElementKind.Movable,
            LockAspect = kind is PageElementKind.Video or PageElementKind.DigitalHuman or PageElementKind.Movable,
            Frames = frames,
            Name = kind switch { PageElementKind.Movable => L.Tr("P0260"), PageElementKind.Image => L.Tr("P0260"), PageElementKind.Video => L.Tr("P0261"), PageElementKind.DigitalHuman => L.Tr("P0144"), PageElementKind.Web => L.Tr("P0262"), PageElementKind.Frames => L.Tr("P0263"), PageElementKind.Model3D => L.Tr("P0264"), _ => L.Tr("P0265") },
            Text = L.Tr("P0266"),
            Corners = PageCorners(sceneView.Ath, sceneView.Atv)
        };
        if (kind == PageElementKind.Web) _pageItem.WebOpenMode = WebOpenMode.Dialog;
        // The with expression gives OriginalCorners copies separate from Corners, so later corner
        // edits leave the originals unchanged.
        _pageItem.OriginalCorners = _pageItem.Corners.Select(p => p with { }).ToList();
        targetScene.PageElements.Add(_pageItem);
        RefreshPagePanel();
        await UpdatePagePreviewAsync(true);
    }

    private async void AddSceneFiles()
    {
        // These flags stop a second add while a scene add or a panorama import is already running.
        if (_importingPanorama || _addingScene) return;
        _addingScene = true;
        try
        {
        if (!await CanAddSceneAsync()) return;
        var targetProject = _project;
        var files = PickPanoramaFiles(true);
        if (files.Length > 1)
        {
            var licence = await LicenseService.CheckEditingAsync();
            if (!ReferenceEquals(targetProject, _project)) return;
            if (!licence.Allowed)
            {
                MessageBox.Show(this, licence.Reason + L.Tr("P0266"), L.Tr("P0267"), MessageBoxButton.OK, MessageBoxImage.Information);
                // Without permission, only the first file is kept when the project has no scenes
                // (1 - 0 = 1), and none when it already has one or more (Math.Max(0, 1 - 2) = 0).
                files = files.Take(Math.Max(0, 1 - targetProject.Scenes.Count)).ToArray();
            }
        }
        foreach (var file in files)
        {
            if (!ReferenceEquals(targetProject, _project)) break;
            if (!ValidateSceneFile(file)) continue;
            // Only a scene added to an empty project becomes the start scene, and its name uses
            // the scene count plus one.
            var scene = new TourScene { Name = $"{L.Tr("P0268")}{targetProject.Scenes.Count + 1}", IsStartScene = targetProject.Scenes.Count == 0 };
            targetProject.Scenes.Add(scene);
            _scene = scene;
            _item = null;
            _activeModule = EditorModule.View;
            await SetScenePanoramaAsync(scene, file, true);
        }
        }
        finally
        {
            // The flag is reset even after an early return or an exception.
            _addingScene = false;
        }
    }

    private async void AlbumAsset_Click(object sender, RoutedEventArgs e)
    {
        if (_item == null || AlbumAssetsList.SelectedItem is not HotspotAsset asset) return;
        if (_item.Assets.Count == 0) _item.Assets.Add(asset);
        var index = _item.Assets.IndexOf(asset);
        // Button 0 removes the asset, button 1 moves it one place up and any other button moves it
        // one place down.
        if (sender == AlbumAssetButtons[0])
        {
            _item.Assets.Remove(asset);
        }
        else
        {
            var target = index + (sender == AlbumAssetButtons[1] ? -1 : 1);
            // A move past either end, such as moving up from index 0 (target -1), does nothing.
            if (target < 0 || target >= _item.Assets.Count) return;
            (_item.Assets[index], _item.Assets[target]) = (_item.Assets[target], _item.Assets[index]);
        }
        _item.SourcePath = _item.Assets.FirstOrDefault()?.SourcePath ?? L.Tr("P0135");
        // For viewers FrameStart is kept inside the asset range: with 3 assets a value of 5
        // becomes 2, and with none it becomes 0.
        if (_item.Type == SceneElementType.Viewer) _item.FrameStart = Math.Clamp(_item.FrameStart, 0, Math.Max(0, _item.Assets.Count - 1));
        RefreshHotspotMediaPanel();
        // The moved asset stays selected; after a removal the first remaining asset is selected.
        AlbumAssetsList.SelectedItem = _item.Assets.Contains(asset) ? asset : _item.Assets.FirstOrDefault();
        await UpdateSelectedHotspotPreviewAsync();
    }

    private async void ApplyPendingIconImage()
    {
        // The pending item and path are read into locals before CancelIconClick runs.
        var item = _pendingIconItem;
        var path = _pendingIconPath;
        CancelIconClick();
        // The icon is applied only while that item is still selected and still in the current
        // scene.
        if (item == null || path == null || !ReferenceEquals(item, _item) || _scene?.Elements.Contains(item) != true) return;
        item.IconPath = path;
        RefreshAll(false);
        await UpdateSelectedHotspotIconPreviewAsync();
    }

    private async void ReplaceBackgroundMusic()
    {
        if (_scene == null) return;
        var file = PickFile(L.Tr("P0139"));
        if (file == null) return;
        _scene.BackgroundMusic.SourcePath = file;
        if (_previewReady)
            await PanoWebView.ExecuteScriptAsync(L.S("MS"));
        RefreshAll(true);
        await RefreshPreviewAsync(false);
    }
}
