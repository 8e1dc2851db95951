/*
 * Handles the editor's panorama workflow on the window: switching scenes, importing a panorama or
 * 3D model into a scene, building the live preview, and stepping back through undo history. Import
 * starts the tile build in the background, and the result is applied only if the same project
 * still holds the scene. Preview builds run on a thread pool worker from a Snapshot/Restore
 * round-trip of the project and are serialized by _previewBuildLock. Several handlers check
 * _updating, _importingPanorama or _restoringUndo, and the later awaits compare against the
 * current _project and _scene to drop stale results.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PanotourStudio.Models;
using PanotourStudio.Services;

namespace PanotourStudio;

public partial class MainWindow
{
    private async void SceneListSelectionChanged(object sender, EventArgs e)
    {
        // Selection changes raised while _updating is set are ignored.
        if (_updating)
            return;

        _scene = SceneList.SelectedItem as TourScene;
        _item = null;
        _pageItem = null;
        _activeModule = EditorModule.View;
        RefreshAll(false);
        if (_scene != null)
        {
            _previewDebounceTimer.Stop();
            // WebView2 returns script results as JSON, so a script result of true arrives as the
            // text "true". In that case the scene switched inside the loaded preview and no
            // rebuild is needed; any other result falls through to a full preview refresh.
            if (_previewReady && await PanoWebView.ExecuteScriptAsync(KrpanoExporter.BuildSceneSwitchScript(_project, _scene, _previewService.PreviewFolder)) == bool.TrueString.ToLowerInvariant())
                return;
            await RefreshPreviewAsync(false);
        }
    }

    /// <summary>
    /// Does nothing when no page element is selected; otherwise one of the two colors is set and
    /// the page preview is updated.
    /// </summary>
    private async Task ApplyPageColorAsync(bool isBackground, string color)
    {
        if (_pageItem == null)
            return;

        if (isBackground)
            _pageItem.BackgroundColor = color;
        else
            _pageItem.TextColor = color;

        RefreshPagePanel();
        await UpdatePagePreviewAsync(true);
    }

    private async Task ImportPanoramaAsync(TourScene scene, string path, bool clearElements)
    {
        ImportContext context = new();
        context.Window = this;
        context.Scene = scene;
        // A second import while one is running is dropped; the model branch below never sets this
        // flag.
        if (_importingPanorama)
            return;

        // A 3D model takes no tile build: its full path is stored and the panorama fields are
        // reset.
        if (Scene3DAssets.IsModel(path))
        {
            scene.World3D = new Scene3DSettings { SourcePath = System.IO.Path.GetFullPath(path) };
            scene.PanoramaPath = scene.PanoramaTileFolder = Localization.UiStrings.aJ();
            if (clearElements)
                scene.Elements.Clear();
            _item = null;
            RefreshAll(true);
            await RefreshPreviewAsync(true);
            return;
        }

        scene.World3D = new Scene3DSettings();
        _importingPanorama = true;
        context.Project = _project;
        ImportStatusBar.Visibility = Visibility.Visible;
        ImportProgress.IsIndeterminate = true;
        ImportProgress.Value = 0d;
        ImportStatusText.Text = Localization.UiStrings.mz();
        context.Clock = Stopwatch.StartNew();
        try
        {
            scene.PanoramaPath = path;
            scene.PanoramaTileFolder = Localization.UiStrings.aJ();
            if (clearElements)
                scene.Elements.Clear();
            _item = null;
            RefreshAll(true);

            Progress<PanoProgress> progress = new(context.ShowProgress);
            // The build is started before the await below, so tiles are generated while the raw
            // panorama is shown if the viewer has no view yet.
            Task<PanoToolResult> buildTask = PanoToolService.BuildTilesAsync(path, scene.Id, progress);
            if (await GetCurrentViewAsync() == null)
                await TryAsync(context.ShowImportedPanoramaAsync, false);

            PanoToolResult buildResult = await buildTask;
            // The project may have been replaced or the scene removed during the build; then the
            // result is discarded, and the finally block still hides the status bar.
            if (context.Project != _project || !context.Project.Scenes.Contains(scene))
                return;

            if (buildResult.Success)
            {
                scene.PanoramaTileFolder = buildResult.OutputFolder;
                RefreshAll(true);
                ImportStatusText.Text = Localization.UiStrings.NA();
                if (scene == _scene)
                    await RefreshPreviewAsync(false);
            }
            else if (!string.IsNullOrWhiteSpace(buildResult.Message))
            {
                await RefreshPreviewAsync(false);
                System.Windows.MessageBox.Show(
                    Localization.UiStrings.Na() + buildResult.Message + (string.IsNullOrWhiteSpace(buildResult.LogPath) ? Localization.UiStrings.aJ() : Localization.UiStrings.NB() + buildResult.LogPath),
                    Localization.UiStrings.Nb(),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }
        finally
        {
            _importingPanorama = false;
            ImportStatusBar.Visibility = Visibility.Collapsed;
        }
    }

    private async Task BuildPreviewAsync(TourScene scene, TourProject project)
    {
        PreviewContext context = new();
        context.Scene = scene;
        context.Window = this;
        // The background build uses the project produced by this Snapshot/Restore round-trip and
        // the scene matched inside it; Single throws unless exactly one scene matches.
        context.ProjectCopy = ProjectStore.Restore(ProjectStore.Snapshot(project));
        context.SceneCopy = context.ProjectCopy.Scenes.Single(context.MatchesScene);
        DateTimeOffset? expiry = await LicenseService.GetEditingExpiryAsync();
        // Holds the expiry as Unix milliseconds, or 0 when there is none.
        context.akz = expiry.HasValue ? expiry.GetValueOrDefault().ToUnixTimeMilliseconds() : 0L;
        context.SceneImagePath = System.IO.Path.Combine(_previewService.PreviewFolder, Localization.UiStrings.NC() + scene.Id + Localization.UiStrings.JC());

        await _previewBuildLock.WaitAsync();
        try
        {
            await Task.Run(context.BuildPreview);
            // If the user switched scene or project during the build, navigation is skipped.
            if (project != _project || scene != _scene)
                return;

            PanoWebView.Visibility = Visibility.Visible;
            // Appending the current millisecond timestamp makes each navigation use a distinct
            // address.
            PanoWebView.CoreWebView2.Navigate(Localization.UiStrings.Nc() + DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString());
            CanvasHint.Visibility = Visibility.Collapsed;
            ImportStatusText.Text = Localization.UiStrings.ND();
            // Polls up to 40 times at 50 ms, about two seconds, for the viewer to report a view.
            for (int attempts = 0; attempts < 40 && await GetCurrentViewAsync() == null; attempts++)
                await Task.Delay(50);
        }
        finally
        {
            _previewBuildLock.Release();
        }
    }

    private async Task UndoAsync()
    {
        if (!_restoringUndo)
        {
            Keyboard.ClearFocus();
            // The newest entry in _undoStates is the current state, so at least two are needed:
            // with states A, B, C, C moves to redo and B is restored.
            CaptureUndoState();
            if (_undoStates.Count >= 2)
            {
                _restoringUndo = true;
                try
                {
                    ElementIdFilter filter = new();
                    _previewDebounceTimer.Stop();
                    string filePath = _project.FilePath;
                    filter.SceneId = _scene?.Id;
                    filter.ElementId = _item?.Id;
                    filter.PageId = _pageItem?.Id;
                    _redoStates.Push(_undoStates[^1]);
                    _undoStates.RemoveAt(_undoStates.Count - 1);
                    _project = ProjectStore.Restore(_undoStates[^1]);
                    // The file path is carried over from the project being replaced.
                    _project.FilePath = filePath;
                    // Selection is matched by id; the scene falls back to the first scene, while
                    // the element and page become null when not found.
                    _scene = _project.Scenes.FirstOrDefault(filter.MatchesScene) ?? _project.Scenes.FirstOrDefault();
                    _item = _scene?.Elements.FirstOrDefault(filter.MatchesElement);
                    _pageItem = _scene?.PageElements.FirstOrDefault(filter.MatchesPage);
                    RefreshAll(true);
                    await RefreshPreviewAsync(false);
                }
                finally { _restoringUndo = false; }
            }
        }
    }

}
