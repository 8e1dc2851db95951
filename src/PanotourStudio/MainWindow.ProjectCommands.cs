/*
 * Handles the window's project commands and the JSON messages that the embedded WebView2 preview
 * posts back. Each message is deserialized in PanoWebView_WebMessageReceived and dispatched by its
 * Kind. Most branches first check the message against the current scene, then write into _project,
 * _scene, _item or _pageItem, and finally call CaptureUndoState, RefreshProperties, RefreshAll or
 * RefreshPreviewAsync. New, Open and Save share _savedProjectSnapshot, the snapshot that
 * ConfirmUnsavedChanges compares against to detect unsaved edits; it is reset after each load or
 * successful save. Adding scenes and icons imports files on worker threads through Task.Run, then
 * updates the model, saves and refreshes the preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Support;
using Localization;
using Microsoft.Win32;
using PanotourStudio.Models;
using PanotourStudio.Services;
using PanotourStudio.Dialogs;

namespace PanotourStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Compares the message Kind with UiStrings values in order, and the first match handles the
    /// message and returns. Most branches drop a message whose SceneId differs from the current
    /// scene, so messages for a scene that is no longer shown change nothing. The empty catch
    /// swallows every exception, including bad JSON and ArgumentException from
    /// PresentationValidation. In each branch the validation calls come before the model writes
    /// they guard, so a rejected message leaves those fields unchanged.
    /// </summary>
    private void PanoWebView_WebMessageReceived(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Every incoming message cancels a pending debounced preview refresh before the
            // message is handled.
            _previewDebounceTimer.Stop();
            // Property names match case-insensitively, and enums are read as their names. A null
            // message makes each `message?.Kind` comparison false, so it falls through to the Id
            // check further down and is dropped there.
            var message = JsonSerializer.Deserialize<WebMessage>(e.TryGetWebMessageAsString(),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } });
            if (message?.Kind == UiStrings.Cv())
            {
                // The navigation request is honoured only when the sender's Source parses as an
                // absolute URI whose host and path equal the two UiStrings values; any other
                // source is ignored.
                if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var source) || source.Host != UiStrings.CW() || source.AbsolutePath != UiStrings.Cw())
                    return;
                BrowserWindow.OpenNavigationAsync(this, PanoWebView.CoreWebView2, UiStrings.CW(), _previewService.PreviewFolder, message.Url, null);
                return;
            }

            if (message?.Kind == UiStrings.CX())
            {
                // Coordinates are fractions clamped to 0..1, so 1.3 becomes 1 and -0.2 becomes 0.
                // This branch neither captures undo state nor refreshes the preview.
                if (_scene?.Id != message.SceneId || !double.IsFinite(message.Left) || !double.IsFinite(message.Top)) return;
                _scene.BackgroundMusic.IconLeft = Math.Clamp(message.Left, 0, 1);
                _scene.BackgroundMusic.IconTop = Math.Clamp(message.Top, 0, 1);
                return;
            }
            if (message?.Kind == UiStrings.Cx())
            {
                // Scale is clamped to .05..2 (3 becomes 2), and any incoming angle is reset to 0.
                // Non-finite values reject the whole message.
                if (_scene?.Id != message.SceneId || !double.IsFinite(message.Left) || !double.IsFinite(message.Top) || !double.IsFinite(message.Scale)) return;
                _scene.SandTable.Left = Math.Clamp(message.Left, 0, 1);
                _scene.SandTable.Top = Math.Clamp(message.Top, 0, 1);
                _scene.SandTable.Scale = Math.Clamp(message.Scale, .05, 2);
                _scene.SandTable.Angle = 0;
                RefreshProperties();
                return;
            }
            if (message?.Kind == UiStrings.CY())
            {
                // Clears both the hotspot and page-element selections after cancelling a pending
                // icon click; RefreshAll(false) then redraws with nothing selected.
                if (_scene?.Id != message.SceneId) return;
                CancelIconClick();
                _item = null;
                _pageItem = null;
                RefreshAll(false);
                return;
            }
            if (message?.Kind == UiStrings.Cy())
            {
                // The delete request is ignored when no editor element is selected.
                if (HasSelectedEditorElement())
                    DeleteSelectedEditorElement();
                return;
            }
            if (message?.Kind == UiStrings.CZ())
            {
                // A drop is accepted only if its Id equals the token from the drag that began it,
                // a dragged path is still held, and the current scene is the same object the drag
                // started in and matches SceneId. Both Ath and Atv must also be finite.
                if (message.Id != _dragIconToken || _dragIconPath is null || !ReferenceEquals(_scene, _dragIconScene)
                    || _scene?.Id != message.SceneId || !double.IsFinite(message.Ath) || !double.IsFinite(message.Atv)) return;
                // The drag state is cleared before the hotspot is added, so a repeated message
                // with the same token fails the check above. AddHotspotAsync is not awaited; it
                // catches its own errors.
                string path = _dragIconPath;
                _dragIconToken = null;
                _dragIconPath = null;
                _dragIconScene = null;
                _ = AddHotspotAsync(path, new(message.Ath, message.Atv));
                return;
            }
            if (message?.Kind == UiStrings.Cz())
            {
                // Save, redo and undo requests from the page run the same code as the window's own
                // commands; the async ones are not awaited.
                SaveProject();
                return;
            }
            if (message?.Kind == UiStrings.cA())
            {
                _ = RedoProjectAsync();
                return;
            }
            if (message?.Kind == UiStrings.ca())
            {
                _ = UndoAsync();
                return;
            }
            if (message?.Kind == UiStrings.cB())
            {
                if (_scene?.Id != message.SceneId || message.Picture is null) return;
                // The picture is validated before it replaces the scene's picture, so an invalid
                // one throws into the empty catch and the scene keeps its old picture.
                PresentationValidation.Validate(message.Picture);
                _scene.Picture = message.Picture;
                CaptureUndoState();
                RefreshPreviewAsync(false);
                return;
            }
            if (message?.Kind == UiStrings.cb())
            {
                if (_scene?.Id != message.SceneId) return;
                foreach (var language in message.Languages) PresentationValidation.Validate(language);
                // The Id is looked up among page elements first and then among hotspots. When
                // neither matches, nothing is assigned, but undo state is still captured and the
                // preview refreshed.
                if (_scene.PageElements.FirstOrDefault(item => item.Id == message.Id) is { } page) page.Languages = message.Languages;
                else if (_scene.Elements.FirstOrDefault(item => item.Id == message.Id) is { } hotspot) hotspot.Languages = message.Languages;
                CaptureUndoState();
                RefreshPreviewAsync(false);
                return;
            }
            if (message?.Kind == UiStrings.cC())
            {
                if (_scene?.Id != message.SceneId || message.Settings.ValueKind != JsonValueKind.Object) return;
                // Settings are applied to a deep copy made by snapshotting and restoring the
                // project. If ApplyProjectSettings throws, _project has not yet been replaced and
                // stays as it was. FilePath is set on the copy explicitly so later saves still
                // target the same file.
                TourProject candidate = ProjectStore.Restore(ProjectStore.Snapshot(_project));
                candidate.FilePath = _project.FilePath;
                PresentationValidation.ApplyProjectSettings(candidate, message.Settings);
                // Selections are remembered as ids because the copy holds new objects. They are
                // looked up again in the copy, and any id not found there becomes null.
                var selectedSceneId = _scene.Id;
                var selectedPageId = _pageItem?.Id;
                var selectedItemId = _item?.Id;
                _project = candidate;
                _scene = _project.Scenes.FirstOrDefault(scene => scene.Id == selectedSceneId);
                _pageItem = _scene?.PageElements.FirstOrDefault(item => item.Id == selectedPageId);
                _item = _scene?.Elements.FirstOrDefault(item => item.Id == selectedItemId);
                RefreshAll(true);
                CaptureUndoState();
                RefreshPreviewAsync(false);
                return;
            }
            if (message?.Kind == UiStrings.cc())
            {
                if (_scene?.Id != message.SceneId) return;
                foreach (var rule in message.Interactions) PresentationValidation.Validate(rule);
                if (_scene.PageElements.FirstOrDefault(item => item.Id == message.Id) is { } page) page.Interactions = message.Interactions;
                else if (_scene.Elements.FirstOrDefault(item => item.Id == message.Id) is { } hotspot)
                {
                    if (message.Polygon is not null)
                    {
                        foreach (var point in message.Polygon) PresentationValidation.Validate(point);
                        // A polygon with one or two points is rejected. An empty list passes and
                        // is stored, as does any list of three or more points.
                        if (message.Polygon.Count is > 0 and < 3) throw new ArgumentException(UiStrings.cD());
                        hotspot.Polygon = message.Polygon;
                    }
                    hotspot.Interactions = message.Interactions;
                }
                CaptureUndoState();
                RefreshPreviewAsync(false);
                return;
            }
            if (message?.Kind == UiStrings.cd())
            {
                // Movement and Display are applied only when the id names a page element; a
                // hotspot receives just the Presentation.
                if (_scene?.Id != message.SceneId || message.Presentation is null) return;
                PresentationValidation.Validate(message.Presentation);
                if (_scene.PageElements.FirstOrDefault(item => item.Id == message.Id) is { } page)
                {
                    if (message.Movement is not null) PresentationValidation.Validate(message.Movement);
                    if (message.Display.ValueKind == JsonValueKind.Object) PresentationValidation.ApplyDisplay(page, message.Display);
                    page.Presentation = message.Presentation;
                    if (message.Movement is not null) page.Movement = message.Movement;
                }
                else if (_scene.Elements.FirstOrDefault(item => item.Id == message.Id) is { } hotspot)
                    hotspot.Presentation = message.Presentation;
                CaptureUndoState();
                RefreshProperties();
                RefreshPreviewAsync(false);
                return;
            }
            if (message?.Kind == UiStrings.cE())
            {
                if (_scene?.Id != message.SceneId || message.Document is null) return;
                PresentationValidation.Validate(message.Document);
                // The plain text is every paragraph's text joined with the UiStrings.ce()
                // separator. Image pages store it in ImageText; other pages and hotspots store it
                // in Text.
                string plainText = string.Join(UiStrings.ce(), message.Document.Paragraphs.Select(item => item.Text));
                if (_scene.PageElements.FirstOrDefault(item => item.Id == message.Id) is { } page)
                {
                    page.RichText = message.Document;
                    if (page.Kind == PageElementKind.Image) page.ImageText = plainText;
                    else page.Text = plainText;
                }
                else if (_scene.Elements.FirstOrDefault(item => item.Id == message.Id) is { } hotspot)
                {
                    hotspot.RichText = message.Document;
                    hotspot.Text = plainText;
                }
                CaptureUndoState();
                RefreshProperties();
                RefreshPreviewAsync(false);
                return;
            }
            // These four kinds select a page element. If the id is not found, _pageItem has
            // already been set to null, so the page selection is cleared before the return.
            if (message?.Kind == UiStrings.cF() || message?.Kind == UiStrings.cf() || message?.Kind == UiStrings.cG() || message?.Kind == UiStrings.cg())
            {
                if (_scene?.Id != message.SceneId) return;
                _pageItem = _scene.PageElements.FirstOrDefault(item => item.Id == message.Id);
                if (_pageItem is null) return;
                // A valid hex colour turns chroma keying on with fixed defaults: tolerance .08 and
                // softness .03.
                if (message.Kind == UiStrings.cg() && ValidHexColor(message.Color))
                {
                    _pageItem.ChromaEnabled = true;
                    _pageItem.ChromaColor = message.Color;
                    _pageItem.ChromaTolerance = .08;
                    _pageItem.ChromaSoftness = .03;
                }
                // Corners are replaced only when exactly four points arrive and every coordinate
                // is finite; otherwise the stored corners are kept.
                if ((message.Kind == UiStrings.cf() || message.Kind == UiStrings.cG()) && message.Corners.Count == 4
                    && message.Corners.All(corner => double.IsFinite(corner.X) && double.IsFinite(corner.Y)))
                    _pageItem.Corners = message.Corners;
                // Screen corners are taken only for screen-fixed elements, and the aspect ratio
                // only when it is finite and positive.
                if ((message.Kind == UiStrings.cf() || message.Kind == UiStrings.cG()) && _pageItem.IsScreenFixed && message.ScreenCorners.Count == 4
                    && message.ScreenCorners.All(corner => double.IsFinite(corner.X) && double.IsFinite(corner.Y)))
                {
                    _pageItem.ScreenCorners = message.ScreenCorners;
                    if (double.IsFinite(message.ScreenAspectRatio) && message.ScreenAspectRatio > 0)
                        _pageItem.ScreenAspectRatio = message.ScreenAspectRatio;
                }
                // For this kind, fitting on load is turned off and the current corners are copied
                // point by point with `with { }`. Later edits to Corners therefore do not change
                // OriginalCorners.
                if (message.Kind == UiStrings.cG())
                {
                    _pageItem.FitMediaOnLoad = false;
                    _pageItem.OriginalCorners = [.. _pageItem.Corners.Select(point => point with { })];
                }
                // Only the properties panel is refreshed here; no undo state is captured and no
                // preview refresh starts.
                _activeModule = EditorModule.Page;
                RefreshProperties();
                return;
            }
            if (message?.Kind == UiStrings.cH())
            {
                // Switches scenes only when the id exists and names a different scene object than
                // the current one; the hotspot selection is cleared.
                var target = _project.Scenes.FirstOrDefault(scene => scene.Id == message.SceneId);
                if (target is not null && !ReferenceEquals(target, _scene))
                {
                    _scene = target;
                    _item = null;
                    RefreshAll(true);
                }
                return;
            }
            // The remaining kinds all address a hotspot in the current scene. The hotspot is
            // selected before the kind is checked, so even an unmatched kind selects it and
            // refreshes.
            if (message?.Id is null || _scene is null || message.SceneId != _scene.Id) return;
            var item = _scene.Elements.FirstOrDefault(element => element.Id == message.Id);
            if (item is null) return;
            _item = item;
            _activeModule = EditorModule.Hotspot;
            // Content corners follow the same rule as page corners: exactly four finite points.
            if (message.Kind == UiStrings.ch() && message.Corners.Count == 4
                && message.Corners.All(corner => double.IsFinite(corner.X) && double.IsFinite(corner.Y)))
                item.ContentCorners = message.Corners;
            if (message.Kind == UiStrings.cI())
            {
                // Angles are clamped to the panorama's range, so Ath 200 becomes 180 and Atv -95
                // becomes -90.
                item.Ath = Math.Clamp(message.Ath, -180, 180);
                item.Atv = Math.Clamp(message.Atv, -90, 90);
            }
            else if (message.Kind == UiStrings.ci())
            {
                if (!double.IsFinite(message.Width) || !double.IsFinite(message.Height)) return;
                // Icon size is clamped to 8..3840 pixels, so a width of 4 becomes 8.
                item.IconWidth = Math.Clamp(message.Width, 8, 3840);
                item.IconHeight = Math.Clamp(message.Height, 8, 3840);
            }
            else if (message.Kind == UiStrings.cJ())
            {
                // Follows the hotspot to its target scene. If no scene has that id, control falls
                // through to RefreshAll(false) and the hotspot stays selected.
                TourScene? target = _project.Scenes.FirstOrDefault(scene => scene.Id == item.TargetSceneId);
                if (target is not null)
                {
                    _scene = target;
                    _item = null;
                    RefreshAll(true);
                    return;
                }
            }
            RefreshAll(false);
        }
        catch
        {
        }
    }
    private void New_Click(object sender, RoutedEventArgs e)
    {
        // Nothing changes if the user cancels the unsaved-changes prompt.
        if (!ConfirmUnsavedChanges()) return;
        _previewRevision++;
        _previewDebounceTimer.Stop();
        PanoWebView.Visibility = Visibility.Collapsed;
        if (UiStrings.cj().Length > 0) PanoWebView.CoreWebView2?.Navigate(UiStrings.cj());
        // Every selection is reset and the Global module is shown for the empty project.
        _project = new TourProject();
        _scene = null;
        _item = null;
        _pageItem = null;
        _activeModule = EditorModule.Global;
        RefreshAll(true);
        // The snapshot is taken after the reset, so the new project counts as unchanged. Undo
        // history is cleared so undo cannot return to the previous project.
        _savedProjectSnapshot = ProjectStore.Snapshot(_project);
        ResetUndoHistory();
    }
    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmUnsavedChanges()) return;
        var dialog = new OpenFileDialog { Filter = UiStrings.cL() };
        if (dialog.ShowDialog(this) != true) return;
        // A missing or damaged file leaves the open project as it is and shows why.
        TourProject? project = null;
        // ProjectStore.Load runs on a worker thread. The project stays null unless loading
        // completes.
        await TryAsync(async () => project = await Task.Run(() => ProjectStore.Load(dialog.FileName)));
        if (project is null) return;
        _project = project;
        _scene = _project.Scenes.FirstOrDefault();
        // The opened path is remembered before the views are reset to the first scene, or to none
        // if the project has no scenes.
        RememberProject(dialog.FileName);
        _scene = _project.Scenes.FirstOrDefault();
        _item = null;
        _pageItem = null;
        _activeModule = EditorModule.Global;
        RefreshAll(true);
        // Taking the snapshot right after loading makes the opened project count as saved, and
        // clearing the history stops undo from crossing into the previous project.
        _savedProjectSnapshot = ProjectStore.Snapshot(_project);
        ResetUndoHistory();
        await RefreshPreviewAsync(true);
    }
    private void Save_Click(object sender, RoutedEventArgs e) => SaveProject();
    /// <summary>With unsaved changes, asks the user before the project is replaced.</summary>
    private bool ConfirmUnsavedChanges()
    {
        // Identical snapshots mean there is nothing to lose, so no prompt appears.
        if (ProjectStore.Snapshot(_project) == _savedProjectSnapshot) return true;
        var answer = MessageBox.Show(this, UiStrings.cK(), UiStrings.ck(), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
        // Because && binds tighter than ||, SaveProject runs only after Yes. No proceeds without
        // saving. Yes proceeds only if the save succeeds, and closing the save dialog counts as
        // failure. Cancel, which is also the default button, returns false.
        return answer == MessageBoxResult.No || answer == MessageBoxResult.Yes && SaveProject();
    }
    /// <summary>
    /// Returns true only after the project is written. A cancelled file dialog or a failed write
    /// returns false, and callers treat the project as unsaved.
    /// </summary>
    private bool SaveProject()
    {
        Keyboard.ClearFocus();
        var path = _project.FilePath;
        if (string.IsNullOrWhiteSpace(path))
        {
            // A default file name comes from the project name. Invalid file-name characters become
            // '-', then spaces and trailing dots are trimmed, so "Tour: A/B." becomes "Tour- A-B".
            // A blank result falls back to UiStrings.cl().
            string name = string.Concat(_project.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c)).Trim().TrimEnd('.');
            var dialog = new SaveFileDialog { Filter = UiStrings.cL(), FileName = (string.IsNullOrWhiteSpace(name) ? UiStrings.cl() : name) + UiStrings.cM() };
            if (dialog.ShowDialog(this) != true) return false;
            path = dialog.FileName;
        }
        // The saved snapshot moves only after Save succeeds. On an exception the old snapshot
        // stays, so the project still counts as having unsaved changes.
        try { ProjectStore.Save(_project, path); RememberProject(path); _savedProjectSnapshot = ProjectStore.Snapshot(_project); return true; }
        catch (Exception exception) { MessageBox.Show(this, UiStrings.cm() + exception.Message, UiStrings.cN(), MessageBoxButton.OK, MessageBoxImage.Error); return false; }
    }
    private async Task EnsureSceneTilesAsync()
    {
        try
        {
            // Tiles are reused only if the scene lists at least one and every listed file exists
            // in the preview tile folder. Otherwise the full tile set is regenerated.
            if (_scene.Tiles.Count > 0 && _scene.Tiles.All(tile => File.Exists(Path.Combine(_previewService.PreviewFolder, UiStrings.cZ(), tile.Path)))) return;
            var exporter = new TourExporter();
            try
            {
                // Tiling runs on a worker thread, and the exporter is disposed even when it
                // throws.
                _scene.Tiles = await Task.Run(() => exporter.CreateWebTiles(_scene.PanoramaPath, Path.Combine(_previewService.PreviewFolder, UiStrings.cZ()), _scene.Id, true));
            }
            finally { exporter.Dispose(); }
        }
        catch
        {
            // Any failure is reported in the status text instead of being rethrown, so
            // Preview_Click carries on and builds the preview anyway.
            PreviewStatusText.Text = UiStrings.da();
        }
    }
    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_project.Scenes.Count == 0) return;

            // The first preview builds the tiles and the preview folder, shows the web view and
            // relabels the primary button. Later calls only refresh.
            if (!_previewReady)
            {
                _activeModule = EditorModule.Global;
                RefreshProperties();
                await EnsureSceneTilesAsync();
                _ = _previewService.Build(_project);
                PanoWebView.Visibility = Visibility.Visible;
                _previewReady = true;
                PrimaryActionButton.Content = UiStrings.db();
            }
            RefreshPreviewAsync(true);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, UiStrings.dc() + exception.Message, UiStrings.dd(), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ModuleButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be an EditorModule name. Each click is logged with the import and
        // preview flags.
        var moduleName = (sender as Button)?.Tag?.ToString();
        PanelDiagnostic(UiStrings.cn() + moduleName + UiStrings.cO() + _importingPanorama + UiStrings.co() + _previewReady);
        if (!Enum.TryParse(moduleName, out EditorModule module))
        {
            PanelDiagnostic(UiStrings.cP() + moduleName);
            MessageBox.Show(this, UiStrings.cp() + moduleName, UiStrings.cQ());
            return;
        }

        try
        {
            _activeModule = module;
            RefreshProperties();
            // The layout update is queued on the dispatcher, so it runs after this handler
            // returns.
            Dispatcher.BeginInvoke(new Action(() => LayoutRoot.UpdateLayout()));
        }
        catch (Exception exception)
        {
            PanelDiagnostic(exception.ToString());
            MessageBox.Show(this, UiStrings.cq() + exception.Message + UiStrings.cR() + PanelDiagnosticPath, UiStrings.cQ());
        }
    }
    /// <summary>
    /// The diagnostics log sits under the local application data folder, in the program's own log.
    /// </summary>
    private static string PanelDiagnosticPath => DiagnosticLog.FilePath;
    /// <summary>
    /// Appends one timestamped line, creating the log folder first. IO and permission errors are
    /// ignored so logging cannot break the UI; any other exception propagates.
    /// </summary>
    private static void PanelDiagnostic(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PanelDiagnosticPath)!);
            File.AppendAllText(PanelDiagnosticPath, DateTimeOffset.Now.ToString(UiStrings.cs()) + UiStrings.cT() + message + Environment.NewLine);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private async void PrimaryAction_Click(object sender, RoutedEventArgs e)
    {
        // Before the preview is ready and while scenes exist, the button previews. Otherwise it
        // saves and, on success, shows the file path.
        if (_project.Scenes.Count > 0 && !_previewReady) Preview_Click(sender, e);
        else if (await SaveProjectAsync(true)) MessageBox.Show(this, UiStrings.@do() + Environment.NewLine + _project.FilePath, UiStrings.dp(), MessageBoxButton.OK, MessageBoxImage.Information);
    }
    /// <summary>
    /// Returns true when scene export is allowed or the project has at most one scene; otherwise it
    /// shows the reason and returns false. For example, a disallowed project with one scene may
    /// still add a second, but with two it is stopped.
    /// </summary>
    private bool CheckSceneExportLimit(TourProject project, bool allowed, string reason)
    {
        if (allowed || project.Scenes.Count <= 1) return true;
        MessageBox.Show(this, reason + UiStrings.ct(), UiStrings.cU(), MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }
    private async void AddScene_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!CheckSceneExportLimit(_project, WebProtectionService.AllowsSceneExport(), UiStrings.du()) || !await CanAddSceneAsync()) return;
            var path = PickPanoramaFile();
            if (path is null || path.Length == 0) return;
            SceneImportReport report = new();
            string sceneName = Path.GetFileNameWithoutExtension(path);
            // Import runs on a worker thread, and the new scene is numbered after the existing
            // ones, so with two scenes it gets 3.
            TourScene? scene = await Task.Run(() => ProjectStore.ImportScene(path, _project.Scenes.Count + 1, sceneName, report));
            string? error = null;
            // When the import returns nothing or the protection check reports an error, the
            // imported files are cleared and the error is shown. If there is no error text,
            // UiStrings.dv() is used instead.
            if (scene is null || PanotourStudio.Services.WebProtectionService.WebProtectionError(_project, scene, out error) is not null) { PanotourStudio.Services.ProjectStore.ClearSceneFiles(path); MessageBox.Show(this, error ?? UiStrings.dv(), UiStrings.dw(), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            string displayPath = UiStrings.dx() + sceneName + UiStrings.dy() + report.ReplacedSceneName;
            if (_project.Scenes.Count > 0)
            {
                TourExporter? destinationExporter = new(), sourceExporter = new();
                try
                {
                    // A panorama with the same content as the first scene's is discarded instead
                    // of added.
                    if (await Task.Run(() => sourceExporter.SameFileContent(_project.Scenes[0].PanoramaPath, scene.PanoramaPath)))
                    {
                        PanotourStudio.Services.ProjectStore.DiscardImportedPanorama(scene, scene.PanoramaPath);
                        MessageBox.Show(this, UiStrings.dz(), UiStrings.dB(), MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    // The new scene takes its SourceWidth from the first scene's panorama size.
                    scene.Panorama.SourceWidth = (await Task.Run(() => destinationExporter.SceneSize(_project.Scenes[0].PanoramaPath))).Width;
                }
                finally { destinationExporter.Dispose(); sourceExporter.Dispose(); }
            }
            // The scene is added to the model and saved before being loaded into the editor.
            _project.Scenes.Add(scene);
            RefreshAll();
            await SaveProjectAsync(false);
            await LoadScene(scene, false);
            MessageBox.Show(this, UiStrings.dC(displayPath), UiStrings.dD(), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception) { DiagnosticLog.Write(exception); MessageBox.Show(this, UiStrings.dE() + exception.Message, UiStrings.ct(), MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    private async void DeleteScene_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await DeleteSceneAsync(_scene);
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write(exception);
            MessageBox.Show(this, UiStrings.dF() + exception.Message, UiStrings.ct(), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// With no icon path, creates a content plane 260 wide, centred on the drop point or the
    /// default view, with aspect 1 while the text is empty. With a path, imports the icon as a
    /// project asset and places it. The element joins the scene only after everything else
    /// succeeds.
    /// </summary>
    private async Task AddHotspotAsync(string? iconPath = null, Point? dropPosition = null)
    {
        if (_scene is null) return;
        bool isContent = iconPath is null;
        var element = new SceneElement { Kind = isContent ? SceneElementKind.Content : SceneElementKind.Icon };
        try
        {
            if (iconPath is null)
            {
                Point point = dropPosition ?? new(_scene.Panorama.DefaultViewAth, _scene.Panorama.DefaultViewAtv);
                element.ContentCorners = ContentViewport.MakePlane(point.X, point.Y, 260, 1,
                    string.IsNullOrWhiteSpace(element.Text) ? 1 : PresentationValidation.DisplayAspect(PresentationValidation.ApplyText(element)));
            }
            else
            {
                var source = new Uri(Path.GetFullPath(iconPath));
                string iconName = Path.GetFileNameWithoutExtension(iconPath);
                // When the service says the icon's name must be replaced, the name returned by
                // ProjectStore is used instead, and the user is told which name was replaced.
                if (await Task.Run(() => PanotourStudio.Services.PresentationAssetPackageService.NameNeedsReplacement(_project, source.LocalPath, iconName)))
                {
                    string displayedName = iconName;
                    iconName = ProjectStore.ObfuscatedPackageName();
                    MessageBox.Show(this, UiStrings.dJ() + displayedName + UiStrings.dK(), UiStrings.dL(), MessageBoxButton.OK, MessageBoxImage.Information);
                }
                string iconPackagePath = await Task.Run(() => PanotourStudio.Services.PresentationAssetPackageService.Import(_project, source, iconName));
                string icon = Path.Combine(_project.AssetsRootFolder, iconPackagePath);
                // The horizontal view width in radians is 2·atan(2·tan(fov/2)). For a 90° field:
                // tan 45° = 1, times 2 is 2, atan 2 ≈ 1.107, so the width ≈ 2.214.
                double viewWidth = 2 * Math.Atan(Math.Tan(MathConstants.Deg2Rad * _scene.Panorama.DefaultViewFov / 2) * 2);
                // Icon width 9 is divided by the view width times the projection factor, but by no
                // less than 1. A product of 2.214 gives ≈ 4.07; a product of 1 or less keeps 9.
                double angularWidth = 9 / Math.Max(1, viewWidth * PanoramaProjection.ProjectionFactor(_scene.Panorama.ProjectionType));
                double angularHeight = angularWidth * 2500d / 2500;
                const double pole = 82.6;
                double alt = dropPosition?.Y ?? 0;
                // The altitude limit is 45 for Cube panoramas and 90 otherwise, capped by the
                // icon's angular height.
                double half = Math.Min(_scene.Panorama.Format == "Cube" ? 45 : 90, angularHeight);
                alt = Math.Clamp(alt, -_scene.Panorama.MaximumViewAtv, _scene.Panorama.MaximumViewAtv);
                // Only when the icon was not dropped and the format is not Cube, the icon is lowered
                // in proportion to its distance from the pole. At alt 0 with a 90° vertical FOV,
                // the drop is 45°.
                double drop = dropPosition is null && _scene.Panorama.Format != "Cube" ? (90 - Math.Abs(alt)) * _scene.Panorama.VerticalViewFov / 180 : 0;
                // Tiled Mesh lowers by drop and clamps within ±min(45, height), inset .25 from the
                // view limits. In other formats, an altitude beyond the limit snaps to ±min(82.6,
                // height) keeping its sign; otherwise it is lowered and clamped within ±limit,
                // inset .25 from the view limits.
                if (_scene.Panorama.Format == "Tiled Mesh") alt = Math.Clamp(alt - drop, Math.Max(-Math.Min(45, angularHeight), _scene.Panorama.MinimumViewAtv + .25), Math.Min(Math.Min(45, angularHeight), _scene.Panorama.MaximumViewAtv - .25)); else if (Math.Abs(alt) > half) alt = Math.Min(pole, angularHeight) * Math.Sign(alt); else alt = Math.Clamp(alt - drop, Math.Max(-half, _scene.Panorama.MinimumViewAtv + .25), Math.Min(half, _scene.Panorama.MaximumViewAtv - .25));
                element.Ath = dropPosition?.X ?? 0;
                // The asset is checked after import; a missing file throws into the catch before
                // the element is added.
                if (!File.Exists(icon)) throw new FileNotFoundException(UiStrings.dM(), icon);
                element.IconPath = iconPackagePath;
                element.IconWidth = 9;
                element.Atv = alt;
                element.Depth = .5;
            }
            _scene.Elements.Add(element);
            _item = element;
            // Drag state is cleared here too, for icons added without a drop message.
            _dragIconToken = null;
            _dragIconPath = null;
            _dragIconScene = null;
            RefreshAll();
            await SaveProjectAsync(false);
            ExitIconPlacement();
            // After an icon is placed, the panel returns to the Global module.
            if (!isContent)
            {
                _activeModule = EditorModule.Global;
                RefreshProperties();
            }
            // The preview first tries to add the element in place; if that returns false, it
            // reloads.
            if (!await AddHotspotToPreviewAsync(element))
                await RefreshPreviewAsync(false);
        }
        catch (Exception exception) { _scene.Elements.Remove(element); MessageBox.Show(this, UiStrings.dN() + exception.Message, UiStrings.cU(), MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    /// <summary>
    /// Deletes the selected element only after the user confirms with Yes.
    /// </summary>
    private async void DeleteElement_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!HasSelectedEditorElement()) return;
            if (MessageBox.Show(this, UiStrings.dO(), UiStrings.cU(), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            DeleteSelectedEditorElement();
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write(exception);
            MessageBox.Show(this, UiStrings.dP() + exception.Message, UiStrings.ct(), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
