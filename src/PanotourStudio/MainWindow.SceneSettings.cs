/*
 * Scene-level editing handlers for the main window: redo restores a serialized project snapshot,
 * other handlers clear scene asset paths, copy the live preview's camera into the start view, edit
 * the sand table, and toggle scene options. They share the current `_scene`, `_item` and
 * `_pageItem` selection, the `_updating` re-entry flag and `_previewReady`. Model changes are
 * usually followed by a properties or full UI refresh and then a WebView2 preview update, with
 * some toggles instead running a script directly in `PanoWebView`.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using PanotourStudio.Models;
using PanotourStudio.Services;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace PanotourStudio
{
    public partial class MainWindow : Window
    {
        private async void Redo_Click(object sender, RoutedEventArgs e) => await RedoProjectAsync();
        private async Task RedoProjectAsync()
        {
            // A redo already in progress or an empty redo stack makes this a no-op;
            // `_restoringUndo` stays set until the finally block so overlapping calls are ignored.
            if (_restoringUndo || _redoStates.Count == 0) return;
            _restoringUndo = true;
            try
            {
                // Stops the debounced preview refresh so a pending tick doesn't run while the
                // project object is being swapped.
                _previewDebounceTimer.Stop();
                string current = _project.FilePath;
                // Selection is kept as ids because `Restore` yields a new object graph; the old
                // references would no longer belong to `_project`.
                string? sid = _scene?.Id;
                string? eid = _item?.Id;
                string? pid = _pageItem?.Id;
                string state = _redoStates.Pop();
                _project = ProjectStore.Restore(state);
                _project.FilePath = current;
                // The snapshot just applied goes onto the undo list, so a later undo can step back
                // from it.
                _undoStates.Add(state);
                // If the selected scene no longer exists, the first scene is chosen; with no
                // scenes `_scene` and both element selections become null.
                _scene = _project.Scenes.FirstOrDefault(x => x.Id == sid) ?? _project.Scenes.FirstOrDefault();
                _item = _scene?.Elements.FirstOrDefault(x => x.Id == eid);
                _pageItem = _scene?.PageElements.FirstOrDefault(x => x.Id == pid);
                RefreshAll(true);
                await RefreshPreviewAsync(false);
            }
            finally { _restoringUndo = false; }
        }

        private async void RemoveSceneFile_Click(object sender, RoutedEventArgs e)
        {
            if (_scene == null) return;
            // The clicked button decides which asset is cleared; each path is overwritten with the
            // same `UiStrings.aJ()` value.
            if (sender == RemoveMusicButton)
            {
                _scene.BackgroundMusic.SourcePath = Localization.UiStrings.aJ();
                // Music is also handled in the running preview by script, since only music gets an
                // immediate script here.
                if (_previewReady) await PanoWebView.ExecuteScriptAsync(Localization.UiStrings.MS());
            }
            else if (sender == RemoveVoiceOverButton) _scene.VoiceOver.SourcePath = Localization.UiStrings.aJ();
            else if (sender == RemoveSkyMaskButton) _scene.SkyMask.ImagePath = Localization.UiStrings.aJ();
            else if (sender == RemoveGroundMaskButton) _scene.GroundMask.ImagePath = Localization.UiStrings.aJ();
            else if (sender == RemoveParticleButton) _scene.Effects.CustomParticlePath = Localization.UiStrings.aJ();
            else if (sender == RemoveSandTableButton) { _scene.SandTable.ImagePath = Localization.UiStrings.aJ(); _scene.SandTable.UseSceneThumbnail = false; _scene.SandTable.Spots.Clear(); }

            RefreshProperties();
            await UpdateSceneSettingsPreviewAsync();
            await RefreshPreviewAsync(false);
        }

        private async void SyncStartView_Click(object sender, RoutedEventArgs e)
        {
            if (_scene == null) return;
            // A null view means the preview could not report its camera; the user is told and the
            // scene stays unchanged.
            ViewInfo? view = await GetCurrentViewAsync();
            if (view is null)
            {
                MessageBox.Show(Localization.UiStrings.mZ());
                return;
            }
            // Camera position is copied only for 3D scenes, while look angles and field of view
            // are always copied.
            if (_scene.Is3D)
            {
                _scene.World3D.StartX = view.X;
                _scene.World3D.StartY = view.Y;
                _scene.World3D.StartZ = view.Z;
            }
            _scene.InitialView.HlookAt = view.Ath;
            _scene.InitialView.VlookAt = view.Atv;
            _scene.InitialView.Fov = view.Fov;
            RefreshAll(true);
            await RefreshPreviewAsync(false);
        }

        private async void SandSpot_Add_Click(object sender, RoutedEventArgs e)
        {
            if (_scene == null) return;
            // Sets the sand table placement to fixed values: left 0.05, top 0.62, scale 0.35,
            // angle 0.
            _scene.SandTable.Left = 0.05;
            _scene.SandTable.Top = 0.62;
            _scene.SandTable.Scale = 0.35;
            _scene.SandTable.Angle = 0;
            RefreshProperties();
            await UpdateSceneSettingsPreviewAsync();
        }

        private async void SandEditor_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Only a drag flagged elsewhere is finished here; mouse capture is released before the
            // preview update.
            if (!_draggingSandSpot) return;
            _draggingSandSpot = false;
            SandEditor.ReleaseMouseCapture();
            await UpdateSceneSettingsPreviewAsync();
        }

        private async void SandTarget_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (_updating) return;
            if (SandSpotsList.SelectedItem is SandTableSpot selected && SandTargetBox.SelectedItem is TourScene target)
            {
                selected.TargetSceneId = target.Id;
                _updating = true;
                RefreshSandEditor();
                _updating = false;
                await UpdateSceneSettingsPreviewAsync();
            }
        }

        private async void SandThumbnailBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_updating || _scene == null) return;
            // `== true` treats an indeterminate (null) checkbox as unchecked.
            _scene.SandTable.UseSceneThumbnail = SandThumbnailBox.IsChecked == true;
            if (_previewReady)
                await TryAsync(async () => { await PanoWebView.ExecuteScriptAsync(Localization.UiStrings.MT()); }, showError: true);
        }

        private async void SceneAutoRoam_Click(object sender, RoutedEventArgs e)
        {
            if (_updating || _scene == null) return;
            _scene.AutoRoam = SceneAutoRoamBox.IsChecked == true;
            if (_previewReady)
                await TryAsync(async () => { await PanoWebView.ExecuteScriptAsync(Localization.UiStrings.MU()); }, showError: true);
        }

        private async Task RunPagePreviewScriptAsync(string script)
        {
            // Runs only for a selected Web page element while the preview is ready.
            if (_pageItem?.Kind != PageElementKind.Web || !_previewReady) return;
            string pageId = _pageItem.Id;
            await UpdatePagePreviewAsync(true);
            // The await above can change the selection, so the script is sent only if the same
            // page is still selected; its id is JSON-serialized into a quoted, escaped string.
            if (_pageItem?.Id == pageId)
                await PanoWebView.ExecuteScriptAsync(Localization.UiStrings.mY() + script + Localization.UiStrings.my() + JsonSerializer.Serialize(pageId) + Localization.UiStrings.IH());
        }
    }
}
