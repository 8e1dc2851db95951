/*
 * Helper members for the main editor window: they show or hide property panels to match the chosen
 * scene element type and editor module, pick and check input files through dialogs, and find
 * template folders and hotspot icons by walking up from the app folder. The panel methods read
 * shared window state such as _item, _activeModule and _updating. Preview refreshes go through a
 * restartable timer or run only when the preview is ready. Parse and Format turn numbers to and
 * from text in the current culture, and Try and TryAsync turn thrown exceptions into message
 * boxes.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using App.Support;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using PanotourStudio.Models;
using PanotourStudio.Services;

namespace PanotourStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows each field group in the hotspot panel only when it applies to the element type, then
    /// sets the browse-button and URL-label text to match that type.
    /// </summary>
    private void ApplyHotspotTypePanel()
    {
        // The selected item's own type wins over the type combo box, and Image is the default when
        // neither gives a value.
        var selectedType = _item?.Type ?? ((ElementTypeBox.SelectedValue as SceneElementType?) ?? SceneElementType.Image);
        var showSwitch = selectedType is SceneElementType.None or SceneElementType.Hotspot;
        var showText = selectedType is SceneElementType.Text or SceneElementType.Link or SceneElementType.Hotspot or SceneElementType.Image;
        var showNetworkVideo = selectedType == SceneElementType.Video && _item?.UsesNetworkVideo == true;
        var showLink = selectedType is SceneElementType.Link || showNetworkVideo;
        var showSource = selectedType is SceneElementType.Album or SceneElementType.Mix or SceneElementType.Audio or SceneElementType.Video or SceneElementType.Viewer or SceneElementType.Image or SceneElementType.Model3D;
        var showOpenWindow = selectedType is SceneElementType.Link;
        if (showNetworkVideo) showSource = false;
        VideoSourceModeBox.Visibility = selectedType == SceneElementType.Video ? Visibility.Visible : Visibility.Collapsed;
        // The prior _updating value is saved and restored rather than reset to false, so a caller
        // that was already updating keeps its flag. Code that checks _updating then sees this
        // index change as coming from the program.
        var updating = _updating;
        _updating = true;
        VideoSourceModeBox.SelectedIndex = showNetworkVideo ? 1 : 0;
        _updating = updating;
        SwitchConfigPanel.Visibility = showSwitch ? Visibility.Visible : Visibility.Collapsed;
        TargetSceneLabel.Visibility = showSwitch ? Visibility.Visible : Visibility.Collapsed;
        TargetSceneBox.Visibility = showSwitch ? Visibility.Visible : Visibility.Collapsed;
        ItemTextLabel.Visibility = showText ? Visibility.Visible : Visibility.Collapsed;
        ItemTextBox.Visibility = showText ? Visibility.Visible : Visibility.Collapsed;
        ItemUrlLabel.Visibility = showLink ? Visibility.Visible : Visibility.Collapsed;
        ItemUrlBox.Visibility = showLink ? Visibility.Visible : Visibility.Collapsed;
        OpenInNewWindowBox.Visibility = showOpenWindow ? Visibility.Visible : Visibility.Collapsed;
        LinkWindowPanel.Visibility = selectedType == SceneElementType.Link ? Visibility.Visible : Visibility.Collapsed;
        BrowseSourceButton.Visibility = showSource ? Visibility.Visible : Visibility.Collapsed;
        HotspotSourceText.Visibility = showSource ? Visibility.Visible : Visibility.Collapsed;
        AlbumPanel.Visibility = selectedType is SceneElementType.Album or SceneElementType.Viewer ? Visibility.Visible : Visibility.Collapsed;
        HotspotTextStylePanel.Visibility = selectedType is SceneElementType.Link or SceneElementType.Hotspot or SceneElementType.Image ? Visibility.Visible : Visibility.Collapsed;
        RefreshHotspotTextPreview();
        // The button text matches the file filter that SourceFilter gives for the same type, and
        // any other type falls back to a generic browse label.
        BrowseSourceButton.Content = selectedType switch
        {
            SceneElementType.Audio => Strings.Get("BrowseAudio"),
            SceneElementType.Video => Strings.Get("BrowseVideo"),
            SceneElementType.Viewer => Strings.Get("BrowsePanorama"),
            SceneElementType.Model3D => Strings.Get("BrowseModel"),
            SceneElementType.Image or SceneElementType.Album or SceneElementType.Mix => Strings.Get("BrowseImage"),
            _ => Strings.Get("BrowseFile")
        };
        ItemUrlLabel.Text = selectedType switch
        {
            SceneElementType.Link => Strings.Get("ExternalAddress"),
            SceneElementType.Video => Strings.Get("VideoPlayLink"),
            _ => Strings.Get("Url")
        };
    }

    /// <summary>
    /// Shows only the panel for _activeModule and sets the panel title and primary button from it.
    /// </summary>
    private void ApplyModulePanel()
    {
        GlobalPanel.Visibility = _activeModule == EditorModule.Global ? Visibility.Visible : Visibility.Collapsed;
        ViewPanel.Visibility = _activeModule == EditorModule.View ? Visibility.Visible : Visibility.Collapsed;
        HotspotPanel.Visibility = _activeModule == EditorModule.Hotspot ? Visibility.Visible : Visibility.Collapsed;
        AudioPanel.Visibility = _activeModule == EditorModule.Audio ? Visibility.Visible : Visibility.Collapsed;
        EffectsPanel.Visibility = _activeModule == EditorModule.Effects ? Visibility.Visible : Visibility.Collapsed;
        MaskPanel.Visibility = _activeModule == EditorModule.Mask ? Visibility.Visible : Visibility.Collapsed;
        SandTablePanel.Visibility = _activeModule == EditorModule.SandTable ? Visibility.Visible : Visibility.Collapsed;
        // The returned task is discarded. This call runs after the sand table panel's visibility
        // is set, so it sees the new module state.
        _ = UpdateSandEditingAsync();
        PagePanel.Visibility = _activeModule == EditorModule.Page ? Visibility.Visible : Visibility.Collapsed;
        PanelTitleText.Text = ModuleName(_activeModule);
        PrimaryActionButton.Visibility = _activeModule is EditorModule.View or EditorModule.Hotspot or EditorModule.Page ? Visibility.Visible : Visibility.Collapsed;
        // The button is visible only for View, Hotspot and Page, so the final branch labels the
        // Page case.
        PrimaryActionButton.Content = _activeModule == EditorModule.Hotspot ? Strings.Get("AddHotspot") : _activeModule == EditorModule.View ? Strings.Get("AddView") : Strings.Get("Update");
    }

    private async Task UpdateSelectedHotspotPreviewAsync()
    {
        // Skips the refresh until the preview is ready, while fields are being filled by code, or
        // when no element is selected.
        if (_previewReady && !_updating && _item != null)
            await UpdateElementPreviewAsync(_item);
    }

    private Task UpdateSelectedHotspotIconPreviewAsync() => UpdateSelectedHotspotPreviewAsync();

    /// <summary>
    /// Stopping before starting restarts the interval, so a burst of calls triggers only one tick
    /// after the last call.
    /// </summary>
    private void DebouncePreview()
    {
        _previewDebounceTimer.Stop();
        _previewDebounceTimer.Start();
    }

    /// <summary>
    /// 3D scenes need their world source file, and other scenes need their panorama image, to exist
    /// on disk.
    /// </summary>
    private bool HasPreviewInput() => _scene != null && File.Exists(_scene.Is3D ? _scene.World3D.SourcePath : _scene.PanoramaPath);

    /// <summary>
    /// Returns the chosen path, or null if the dialog is cancelled or MediaInput.Picked throws. In
    /// that case the message is shown under the select-file title.
    /// </summary>
    private static string? PickFile(string filter)
    {
        var dialog = new OpenFileDialog { Filter = filter };
        if (dialog.ShowDialog() != true) return null;
        try
        {
            MediaInput.Picked(dialog.FileName, filter);
            return dialog.FileName;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Strings.Get("SelectFile"));
            return null;
        }
    }

    private static string SourceFilter(SceneElementType type) => type switch
    {
        SceneElementType.Audio => Strings.Get("AudioFiles"),
        SceneElementType.Video => Strings.Get("VideoFiles"),
        SceneElementType.Model3D => Strings.Get("ModelFiles"),
        SceneElementType.Viewer => Strings.Get("PanoramaViewerFiles"),
        SceneElementType.Album or SceneElementType.Mix or SceneElementType.Image => Strings.Get("ImageFiles"),
        _ => Strings.Get("AllFiles")
    };

    /// <summary>
    /// Single-select dialog whose result must pass ValidateSceneFile. Otherwise null is returned
    /// and the user has already seen a warning.
    /// </summary>
    private static string? PickPanoramaFile()
    {
        var path = PickPanoramaFiles(false).FirstOrDefault();
        return path != null && ValidateSceneFile(path) ? path : null;
    }

    private static string[] PickPanoramaFiles(bool multiselect)
    {
        var dialog = new OpenFileDialog { Filter = Strings.Get("SceneFiles"), Multiselect = multiselect };
        return dialog.ShowDialog() == true ? dialog.FileNames : [];
    }

    /// <summary>
    /// Paths that Scene3DAssets counts as models are checked as 3D files, and all others go to the
    /// panorama check. Each failure shows its own warning and returns false.
    /// </summary>
    private static bool ValidateSceneFile(string path)
    {
        if (!Scene3DAssets.IsModel(path)) return ValidatePanoramaFile(path);
        try
        {
            Scene3DAssets.Validate(path);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Strings.Get("Unsupported3DFile"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private static bool ValidatePanoramaFile(string path)
    {
        try
        {
            PanoramaInput.ValidateFile(path, true);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"{Path.GetFileName(path)}\n\n{ex.Message}", Strings.Get("UnsupportedPanoramaFormat"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Non-numeric, NaN or infinite text gives the fallback, and valid numbers are clamped. For
    /// example, with min 0 and max 360, "500" gives 360 and "abc" gives the fallback.
    /// </summary>
    private static double Parse(string text, double fallback, double min, double max)
    {
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var value) || !double.IsFinite(value)) return fallback;
        return Math.Clamp(value, min, max);
    }

    /// <summary>
    /// A null value gives an empty string, so an unset field shows as a blank box.
    /// </summary>
    private static string Format(double? value) => value?.ToString(TourProject.NumberBoxFormat, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
    private static string ModuleName(EditorModule module) => module switch
    {
        EditorModule.Global => Strings.Get("EditorGlobal"),
        EditorModule.View => Strings.Get("EditorView"),
        EditorModule.Hotspot => Strings.Get("EditorHotspot"),
        EditorModule.Audio => Strings.Get("EditorAudio"),
        EditorModule.Effects => Strings.Get("EditorEffects"),
        EditorModule.Mask => Strings.Get("EditorMask"),
        EditorModule.SandTable => Strings.Get("EditorSandTable"),
        EditorModule.Page => Strings.Get("EditorPage"),
        _ => Strings.Get("EditorScene")
    };
    /// <summary>
    /// Builds a one-line report of three parts (runtime template, web template and pano tool), each
    /// marked ready or missing from file and folder checks under the workspace root.
    /// </summary>
    private static string BuildTemplateStatus()
    {
        var root = FindWorkspaceRoot();
        var runtimeFolder = Path.Combine(root, "Templates/PanoStudioTour");
        var webFolder = Path.Combine(root, "Templates/web");
        var runtimeReady = File.Exists(Path.Combine(runtimeFolder, "tour.zip")) && File.Exists(Path.Combine(runtimeFolder, "plugin", "PanoStudioPlugin.dll"));
        var webReady = File.Exists(Path.Combine(webFolder, "dist/assets/index.css")) && Directory.Exists(Path.Combine(webFolder, "web"));
        // IsAvailable is checked first, and && short-circuits, so FindToolPath is called only when
        // the tool is available.
        var panoReady = PanoToolService.IsAvailable && File.Exists(Path.Combine(Path.GetDirectoryName(PanoToolService.FindToolPath()!)!, "CudaExt", "CudaExt.exe"));
        return $"{Strings.Get("TemplateRuntime")} {(runtimeReady ? Strings.Get("Ready") : Strings.Get("Missing"))} · {Strings.Get("TemplateWeb")} {(webReady ? Strings.Get("Ready") : Strings.Get("Missing"))} · {Strings.Get("TemplatePano")} {(panoReady ? Strings.Get("Ready") : Strings.Get("Missing"))}";
    }

    /// <summary>
    /// Walks parent folders upward from the app base folder until one holds
    /// Templates/PanoStudioTour/tour.zip. If none does, it returns AppPaths.Directory.
    /// </summary>
    private static string FindWorkspaceRoot()
    {
        for (var current = new DirectoryInfo(AppContext.BaseDirectory); current != null; current = current.Parent)
        {
            if (File.Exists(Path.Combine(current.FullName, "Templates/PanoStudioTour/tour.zip"))) return current.FullName;
        }
        return AppPaths.Directory;
    }

    private static string? FindDefaultHotspotIcon()
    {
        var root = FindWorkspaceRoot();
        // Candidates are tried in this order, and the first file that exists wins. If none exists,
        // an empty string is returned rather than null.
        var candidates = new[]
        {
            Path.Combine(root, "Templates/PanoStudioTour/web/assets/icons/circle-default.png"),
            Path.Combine(root, "Templates/web/web/assets/icons/circle-default.png"),
            @"G:\Rider\panopublish\PanoTourPublish\Templates\default\Circle_none.png",
            Path.Combine(root, "Templates/PanoStudioTour/plugin/1/content/icons/circle-default.png")
        };
        return candidates.FirstOrDefault(File.Exists) ?? string.Empty;
    }

    private static List<IconChoice> LoadIconChoices()
    {
        var root = FindWorkspaceRoot();
        // Uses the first of these folders that exists. If none exists, the method returns an empty
        // list.
        var directory = new[]
        {
            Path.Combine(root, "Templates/PanoStudioTour/web/assets/icons"),
            Path.Combine(root, "Templates/web/web/assets/icons"),
            @"G:\Rider\panopublish\PanoTourPublish\Templates\default"
        }.FirstOrDefault(Directory.Exists);
        // Lists the PNG files in that folder, leaving out defaultpanorama.png under any casing,
        // sorted by file name without extension. That name is also the choice's display label.
        return directory == null ? [] : Directory.GetFiles(directory, "*.png")
            .Where(path => !string.Equals(Path.GetFileName(path), "defaultpanorama.png", StringComparison.OrdinalIgnoreCase))
            .OrderBy(Path.GetFileNameWithoutExtension)
            .Select(path => new IconChoice(Path.GetFileNameWithoutExtension(path) ?? string.Empty, path))
            .ToList();
    }

    /// <summary>
    /// False if either path is blank. Otherwise both are made absolute, relative ones against the
    /// current folder, and compared without regard to case.
    /// </summary>
    private static bool SamePath(string? left, string? right) => !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right) && string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only files inside an images/hotspots folder map to a preview URL. For example,
    /// C:\p\images\hotspots\a.png becomes /asset/hotspots/a.png, and any other path gives an empty
    /// string.
    /// </summary>
    private static string PreviewHotspotUrl(string path)
    {
        var name = Path.GetFileName(path);
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        return !path.Replace('\\', '/').Contains("/images/hotspots/", StringComparison.OrdinalIgnoreCase) ? string.Empty : "/asset/hotspots/" + name;
    }

    /// <summary>
    /// Paths of 52 characters or fewer are kept as they are. A 60-character path becomes "..." plus
    /// its last 49 characters, which is again 52.
    /// </summary>
    private static string ShortPath(string? path) => string.IsNullOrWhiteSpace(path) ? "-" : path.Length <= 52 ? path : "..." + path[^49..];

    /// <summary>
    /// Runs the action and shows any exception's message in an error box, so the caller continues.
    /// </summary>
    private static void Try(Action action)
    {
        try { action(); }
        catch (Exception ex) { MessageBox.Show(ex.Message, Strings.Get("Error"), MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// With showError false the exception is written only to the debug output, and no dialog
    /// interrupts the user.
    /// </summary>
    private static async Task TryAsync(Func<Task> action, bool showError = true)
    {
        try { await action(); }
        catch (Exception ex)
        {
            if (showError) MessageBox.Show(ex.Message, Strings.Get("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            else System.Diagnostics.Debug.WriteLine(ex);
        }
    }

}
