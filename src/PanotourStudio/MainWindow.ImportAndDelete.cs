/*
 * Handles the window's commands for importing a panorama into the selected or a new scene, picking
 * asset files for scene settings and hotspot icons, and deleting sand-table spots, elements and
 * scenes. Most handlers return early when no scene is selected, change the project model, call
 * RefreshAll(true) and then await a preview update. The _importingPanorama and _addingScene flags
 * stop an import or a scene deletion from starting while a scene is being added. Deleting a scene
 * also removes matching sand-table spots from the remaining scenes and moves the selection to a
 * neighbouring scene.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading.Tasks;
using Microsoft.Win32;
using Localization;
using PanotourStudio.Models;
using PanotourStudio.Services;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Keyboard = System.Windows.Input.Keyboard;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace PanotourStudio;

public partial class MainWindow : Window
{
    private async void OpenImport_OnExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        // The handler is async void, so a second command could arrive while the file dialog or
        // panorama load is awaited; the flags turn it away.
        if (_importingPanorama || _addingScene) return;
        _addingScene = true;
        try
        {
            // The license check runs only when a new scene would be created; replacing the
            // panorama of the selected scene skips it.
            if (_scene == null && !await CanAddSceneAsync()) return;
            var path = PickPanoramaFile();
            if (path == null) return;
            if (_scene == null)
            {
                // The name is a localized prefix plus the scene count plus one, so with 2 scenes
                // the new name ends in 3. The scene becomes the start scene only when the project
                // has no scenes yet.
                _scene = new TourScene { Name = $"{UiStrings.MR()}{_project.Scenes.Count + 1}", IsStartScene = _project.Scenes.Count == 0 };
                _project.Scenes.Add(_scene);
            }
            await SetScenePanoramaAsync(_scene, path, false);
        }
        finally
        {
            // Runs on every exit, including the early returns, so the flag never stays set.
            _addingScene = false;
        }
    }

    private async Task<bool> CanAddSceneAsync()
    {
        var project = _project;
        // The first scene in a project is allowed without asking the license service.
        if (project.Scenes.Count == 0) return true;
        var result = await LicenseService.CheckEditingAsync();
        // The project may have been replaced while the check was awaited, in which case the result
        // no longer applies and no scene is added.
        if (!ReferenceEquals(project, _project)) return false;
        if (result.AllowEditing) return true;
        System.Windows.MessageBox.Show(this, result.Message + UiStrings.Mu(), UiStrings.cU(), MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    private async void PickUserIcon_OnClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = UiStrings.DK() };
        if (dialog.ShowDialog() != true) return;
        // If MediaInput.File throws, its message is shown and nothing is copied or assigned.
        try { MediaInput.File(dialog.FileName, UiStrings.bw()); }
        catch (Exception ex) { System.Windows.MessageBox.Show(this, ex.Message, UiStrings.Ms()); return; }
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), UiStrings.N(), UiStrings.MT());
        Directory.CreateDirectory(folder);
        // The copy's name starts with the SHA-256 hex of the file content. Picking the same image
        // twice reuses one copy and one list entry, and files with the same name but different
        // content do not collide.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.IO.File.ReadAllBytes(dialog.FileName)));
        var copy = Path.Combine(folder, hash + UiStrings.Mt() + Path.GetFileName(dialog.FileName));
        if (!File.Exists(copy)) System.IO.File.Copy(dialog.FileName, copy);
        if (!_project.UserHotspotIcons.Contains(copy)) _project.UserHotspotIcons.Add(copy);
        if (_item != null) _item.IconPath = copy;
        RefreshAll(true);
        await UpdateSelectedHotspotPreviewAsync();
    }

    private async void PickEffectParticle_OnClick(object sender, RoutedEventArgs e)
    {
        if (_scene == null) return;
        var path = PickFile(UiStrings.DK());
        if (path == null) return;
        _scene.Effects.CustomParticlePath = path;
        RefreshAll(true);
        await UpdateSceneSettingsPreviewAsync();
    }

    private async void PickSkyMask_OnClick(object sender, RoutedEventArgs e)
    {
        if (_scene == null) return;
        var path = PickFile(UiStrings.DK());
        if (path == null) return;
        _scene.SkyMask.ImagePath = path;
        RefreshAll(true);
        await UpdateSceneSettingsPreviewAsync();
    }

    private async void PickGroundMask_OnClick(object sender, RoutedEventArgs e)
    {
        if (_scene == null) return;
        var path = PickFile(UiStrings.DK());
        if (path == null) return;
        _scene.GroundMask.ImagePath = path;
        RefreshAll(true);
        await UpdateSceneSettingsPreviewAsync();
    }

    private async void PickVoiceOver_OnClick(object sender, RoutedEventArgs e)
    {
        if (_scene == null) return;
        var path = PickFile(UiStrings.DI());
        if (path == null) return;
        _scene.VoiceOver.SourcePath = path;
        RefreshAll(true);
        await RefreshPreviewAsync(false);
    }

    private async void PickSandImage_OnClick(object sender, RoutedEventArgs e)
    {
        if (_scene == null) return;
        var path = PickFile(HotspotLibrary.AssetFilter(SceneElementType.Image));
        if (path == null) return;
        _scene.SandTable.ImagePath = path;
        // An explicitly picked image replaces the scene thumbnail as the sand-table background.
        _scene.SandTable.UseSceneThumbnail = false;
        RefreshAll(true);
        await UpdateSceneSettingsPreviewAsync();
    }

    private async void DeleteSandSpot_Click(object sender, RoutedEventArgs e)
    {
        if (_scene != null && SandSpotsList.SelectedItem is SandTableSpot spot)
        {
            _scene.SandTable.Spots.Remove(spot);
            _updating = true;
            RefreshSandEditor();
            _updating = false;
            await UpdateSceneSettingsPreviewAsync();
        }
    }

    private async void DeleteElement_OnClick(object sender, RoutedEventArgs e)
    {
        var context = new DeleteElementContext { Owner = this };
        // The context is built before the checks so its Owner is set; the element is removed only
        // after the user confirms by name.
        if (_scene == null || _item == null || !ConfirmElementDeletion(_item.Name)) return;
        CancelIconClick();
        context.ElementId = _item.Id;
        context.SceneId = _scene.Id;
        _previewDebounceTimer.Stop();
        _scene.Elements.Remove(_item);
        CleanupPresentationReferences();
        _item = null;
        RefreshAll(true);
        // The element and scene IDs were captured before _item was cleared, so the preview removal
        // can still target the deleted element.
        if (!_previewReady) return;
        await TryAsync(context.RemoveFromPreviewAsync, true);
        await UpdatePagePreviewAsync(false);
    }

    private async Task DeleteSceneAsync(TourScene scene)
    {
        var context = new SceneRemovalContext { Scene = scene };
        var index = _project.Scenes.IndexOf(context.Scene);
        // A scene that is not in the project leaves everything unchanged.
        if (index < 0) return;
        _previewRevision++;
        _previewDebounceTimer.Stop();
        CancelIconClick();
        _project.Scenes.Remove(context.Scene);
        CleanupPresentationReferences();
        foreach (var other in _project.Scenes)
            other.SandTable.Spots.RemoveAll(context.TargetsRemovedScene);
        if (ReferenceEquals(_scene, context.Scene))
            _scene = _project.Scenes.Count == 0 ? null : _project.Scenes[Math.Clamp(index - 1, 0, _project.Scenes.Count - 1)];
        _item = null;
        _pageItem = null;
        RefreshAll(true);
        await RefreshPreviewAsync(false);
    }

    private async void DeleteScene_OnClick(object sender, RoutedEventArgs e)
    {
        if (_importingPanorama || _addingScene) return;
        // From a context-menu item the scene comes from its DataContext; otherwise the selected
        // scene is used.
        var scene = sender is MenuItem menuItem ? menuItem.DataContext as TourScene : _scene;
        if (scene == null || !_project.Scenes.Contains(scene)) return;
        // No is the default button, and any answer other than Yes cancels the deletion.
        if (System.Windows.MessageBox.Show(this, UiStrings.MV() + scene.Name + UiStrings.Mv(), UiStrings.MW(), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await DeleteSceneAsync(scene);
    }
}
