/*
 * Refreshes the main window's panels and preview from the project model, and holds small context
 * classes that carry state into preview scripts, imports, batch edits and the subtitle dialog.
 * Loading a scene or replacing the project clears the selected hotspot and page element, refills
 * the panels through RefreshAll, then refreshes the preview. ReplaceProjectAsync also resets undo
 * history and rebuilds tiles once the preview is done. RefreshProperties keeps _updating set while
 * it writes controls, so the change handlers it triggers write nothing back into the model. The
 * hotspot edit hooks all go through DebouncePreview, and _previewRevision is raised for every
 * preview refresh and every project replacement.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Localization;
using PanotourStudio.Models;
using PanotourStudio.Services;

namespace PanotourStudio;

public partial class MainWindow
{
    /// <summary>Raised when a page element is shown in the panel, so the preview selects it too.</summary>
    private event Action<PageElement> PageRendered;

    private bool HasLoadedPanorama => _previewReady && HasPreviewInput();

    private static bool IsTextEntry(object source) => source is IInputElement element && IsTextEditing(element);

    /// <summary>
    /// Wraps any angle into [-180, 180). In C# the inner % can be negative, so 360 is added and the
    /// modulo is taken again. Example: 190 gives 370 % 360 = 10, then 10 - 180 = -170. -190 gives
    /// -10 + 360 = 350, then 170. 180 itself maps to -180.
    /// </summary>
    private static double NormalizeDegrees(double degrees) => ((degrees + 180) % 360 + 360) % 360 - 180;

    /// <summary>
    /// Builds a new point with the same Ath and Atv, so edits to the copy leave the original corner
    /// unchanged.
    /// </summary>
    private static PagePoint CloneCorner(PagePoint point) => new() { Ath = point.Ath, Atv = point.Atv };

    // A focused text box holds its edit until it loses focus, so handlers commit it first.
    private static void CommitFocusedEdit() => Keyboard.ClearFocus();

    private Task ImportPanoramaFileAsync(TourScene scene) => ImportPanoramaAsync(scene, scene.PanoramaPath, false);

    /// <summary>
    /// Pre-increments _previewRevision, so each refresh context carries a revision higher than any
    /// issued before it. The context also gets the current project, the scene id (null without a
    /// scene) and the navigate-only flag.
    /// </summary>
    private Task RunPreviewRefreshAsync(bool navigateOnly) =>
        new PreviewRefreshContext { Window = this, Revision = ++_previewRevision, Project = _project, SceneId = _scene?.Id, NavigateOnly = navigateOnly }.RunRefreshAsync();

    /// <summary>
    /// Runs the batch dialog's apply step directly: a context is built from the given controls and
    /// handed a fresh RoutedEventArgs, as if the apply button had been clicked.
    /// </summary>
    private void ApplyBatchSettings(TourScene scene, CheckBox[] groupChecks, (TourScene, CheckBox)[] targets, Window window) =>
        new BatchSettingsContext { SourceScene = scene, OptionBoxes = groupChecks, SceneCheckBoxes = targets, DialogWindow = window, Owner = this }.OnApplyClick(window, new RoutedEventArgs());

    // The hotspot detail controls change the element directly; each of these pushes the change
    // to the preview.
    private void RefreshPreview() => DebouncePreview();
    private void RefreshLayout() => DebouncePreview();
    private void HotspotStyle(SceneElement element) => DebouncePreview();
    private void HotspotUpdating(SceneElement element) => DebouncePreview();
    private void HotspotDeformation(SceneElement element) => DebouncePreview();
    /// <summary>
    /// With no selected hotspot the summary is empty. Otherwise it joins the name, the type and the
    /// Format output of Ath and Atv with middle dots.
    /// </summary>
    private void RefreshPropertyDescriptions() => SceneElementSummary.Text = _item is null ? "" : $"{_item.Name} · {_item.Type} · {Format(_item.Ath)}, {Format(_item.Atv)}";

    private void ShowPreviewMessage(string message) => PreviewStatusText.Text = message;

    private Task LoadScene(TourScene scene, bool refreshSceneList)
    {
        _scene = scene;
        // The selected hotspot and page element belong to the previous scene, so both are cleared
        // before the panels refill.
        _item = null;
        _pageItem = null;
        // The scene list is rebuilt when the caller asks for it or when its selection is not
        // already this scene. A load that came from selecting this scene in the list can therefore
        // skip the rebuild.
        RefreshAll(refreshSceneList || !ReferenceEquals(SceneList.SelectedItem, scene));
        return RefreshPreviewAsync(true);
    }

    private List<TourScene> Scenes => _project.Scenes;

    // Galleries are laid out in the space the preview has on screen.
    private Size PreviewAreaSize => new(PreviewHost.ActualWidth, PreviewHost.ActualHeight);

    private void ExitIconPlacement() => CancelIconClick();

    private Task UpdateElementPreviewAsync(SceneElement element) => AddHotspotToPreviewAsync(element);

    // Saving after an edit writes only a project that already has a file; only the user's own
    // save asks for a path.
    private Task<bool> SaveProjectAsync(bool askForPath) =>
        Task.FromResult((askForPath || !string.IsNullOrWhiteSpace(_project.FilePath)) && SaveProject());

    /// <summary>
    /// A successful navigation clears the status. A failed one shows a UiStrings text followed by
    /// the WebView2 error status.
    /// </summary>
    private void PanoWebView_NavigationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e) =>
        PreviewStatusText.Text = e.IsSuccess ? "" : UiStrings.da() + e.WebErrorStatus;

    private void RefreshHotspotMediaPanel()
    {
        // Clearing ItemsSource first makes the list rebuild even when _item.Assets is the same
        // list instance as before, because assigning an unchanged value to ItemsSource does not
        // refresh the list.
        AlbumAssetsList.ItemsSource = null;
        AlbumAssetsList.ItemsSource = _item?.Assets;
        HotspotSourceText.Text = ShortPath(_item?.SourcePath);
        RefreshHotspotDetails();
    }

    private void RefreshHotspotTextPreview()
    {
        CurrentItemTitle.Text = _item?.Name ?? "";
        // Without an item the title uses a default font, white text, a black background and
        // opacity 1. With an item, a blank font name also falls back to the default font.
        CurrentItemTitle.FontFamily = new System.Windows.Media.FontFamily(string.IsNullOrWhiteSpace(_item?.TitleFontFamily) ? "Microsoft YaHei" : _item.TitleFontFamily);
        CurrentItemTitle.Foreground = PageColorBrush(_item?.TitleColor ?? "#FFFFFF");
        CurrentItemTitle.Background = PageColorBrush(_item?.TitleBackground ?? "#000000");
        CurrentItemTitle.Opacity = _item?.TitleOpacity ?? 1;
    }

    /// <summary>
    /// Lists the scene's hotspots that pass the search text, type filter and group filter, and
    /// refills the group lists from the project's groups.
    /// </summary>
    private void RefreshHotspotLibrary()
    {
        // The filters are read before the lists are replaced, because a new ItemsSource drops the
        // current selection. Index 0 is the leading all-groups entry, so only a later index gives
        // a group filter.
        var groupFilter = HotspotGroupFilter.SelectedIndex > 0 ? HotspotGroupFilter.SelectedItem as string : null;
        // The as-cast yields null when the selected entry is not a SceneElementType, which means
        // no type filter applies.
        var typeFilter = HotspotTypeFilter.SelectedItem as SceneElementType?;
        var search = HotspotSearchBox.Text.Trim();
        HotspotGroupFilter.ItemsSource = new[] { "全部分组" }.Concat(_project.Groups).ToArray();
        // A remembered group that the project no longer has falls back to the all-groups entry.
        HotspotGroupFilter.SelectedItem = groupFilter != null && _project.Groups.Contains(groupFilter) ? groupFilter : "全部分组";
        HotspotGroupAssignment.ItemsSource = new[] { UiStrings.BU() }.Concat(_project.Groups).ToArray();
        // An empty search matches every name, and the name match ignores case. With no scene the
        // list source is null.
        ElementList.ItemsSource = _scene?.Elements.Where(element => (search.Length == 0 || element.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
            && (typeFilter is null || element.Type == typeFilter) && (groupFilter is null || element.Group == groupFilter)).ToList();
        UserIconList.ItemsSource = _project.UserHotspotIcons.Select(path => new IconChoice(Path.GetFileNameWithoutExtension(path), path)).ToList();
        // New lists lose their selection; the callers' flags keep these assignments from being handled as choices.
        ElementList.SelectedItem = _item;
        // A hotspot without a group shows the UiStrings entry that heads the assignment list.
        HotspotGroupAssignment.SelectedItem = string.IsNullOrEmpty(_item?.Group) ? UiStrings.BU() : _item.Group;
    }

    private void RefreshWebPagePanel()
    {
        // Only a Web page element fills this panel. Any other element hides the panel and leaves
        // its controls as they were.
        var page = _pageItem?.Kind == PageElementKind.Web ? _pageItem : null;
        PageWebPanel.Visibility = page is null ? Visibility.Collapsed : Visibility.Visible;
        if (page is null) return;
        // The enum values double as combo indexes, so the combo's entries must stay in the enum's
        // order.
        _webSource.SelectedIndex = (int)page.WebSourceKind;
        _webLocal.Visibility = page.WebSourceKind == WebSourceKind.Local ? Visibility.Visible : Visibility.Collapsed;
        _webRoot.Text = page.WebRootPath;
        // WebOpenMode.None leaves the mode combo with no selection (index -1).
        _webMode.SelectedIndex = page.WebOpenMode == WebOpenMode.None ? -1 : (int)page.WebOpenMode;
        _webPopup.IsChecked = page.WebPopupWindow;
        // The popup option applies only to opening in a new window, so it is disabled for every
        // other mode.
        _webPopup.IsEnabled = page.WebOpenMode == WebOpenMode.NewWindow;
        _webPause.IsChecked = page.WebPauseMusic;
        // Index 1 is the pixel unit and index 0 the percent unit, matching the *Pixels flags.
        _webDesktopUnit.SelectedIndex = page.WebDesktopPixels ? 1 : 0;
        _webMobileUnit.SelectedIndex = page.WebMobilePixels ? 1 : 0;
        _webDesktopWidth.Text = Format(page.WebDesktopWidth);
        _webDesktopHeight.Text = Format(page.WebDesktopHeight);
        _webMobileWidth.Text = Format(page.WebMobileWidth);
        _webMobileHeight.Text = Format(page.WebMobileHeight);
    }

    private async Task ReplaceProjectAsync(TourProject project)
    {
        // Raising the revision first means no preview context issued earlier still holds the
        // current revision.
        _previewRevision++;
        _project = project;
        // The snapshot is taken from the project as it arrives, before any edit.
        _savedProjectSnapshot = ProjectStore.Snapshot(_project);
        ResetUndoHistory();
        // The first scene becomes current, or none if the project has no scenes.
        _scene = _project.Scenes.FirstOrDefault();
        _item = null;
        _pageItem = null;
        RefreshAll(true);
        await RefreshPreviewAsync(true);
        // A package brings panoramas but not their tiles, which are built again here.
        await RebuildMissingTilesAsync();
    }

    private sealed partial class SceneViewChangeContext
    {
        public MainWindow Window;
        public string ScriptArgument;
    }

    private sealed class ImportContext
    {
        public MainWindow Window;
        public TourScene Scene;
        public TourProject Project;
        public Stopwatch Clock;

        internal void ShowProgress(PanoProgress progress)
        {
            // Once real progress arrives, the bar switches from indeterminate to percentages.
            // Elapsed time shows in whole seconds, so 12.6 s shows as 13.
            Window.ImportProgress.IsIndeterminate = false;
            Window.ImportProgress.Value = progress.Percent;
            Window.ImportStatusText.Text = $"{progress.Message} {Clock.Elapsed.TotalSeconds:0}";
        }

        // While tiles are built the preview shows the imported panorama as it is.
        internal Task ShowImportedPanoramaAsync() => Window.RefreshPreviewAsync(true);
    }

    private sealed class PreviewContext
    {
        public TourScene Scene;
        public MainWindow Window;
        public TourProject ProjectCopy;
        public TourScene SceneCopy;
        public long akz;
        public string SceneImagePath;

        /// <summary>
        /// Compares by Id rather than by reference, so a copied scene still matches its source.
        /// </summary>
        internal bool MatchesScene(TourScene scene) => scene.Id == Scene.Id;

        /// <summary>
        /// The preview is built from the copies, not the live project, using the copy's scene id.
        /// </summary>
        internal void BuildPreview() => Window._previewService.BuildPreview(ProjectCopy, SceneCopy.Id, akz);
    }

    private sealed class DeleteElementContext
    {
        public MainWindow Owner;
        public string ElementId;
        public string SceneId;

        internal async Task RemoveFromPreviewAsync() =>
            await Owner.PanoWebView.ExecuteScriptAsync("hotspotPreview({remove:" + JsonSerializer.Serialize(ElementId) + ",sceneId:" + JsonSerializer.Serialize(SceneId) + "})");
    }

    private sealed class ElementSelectionContext
    {
        public MainWindow Owner;
        public string ElementIdJson;

        /// <summary>
        /// ElementIdJson is inserted as it is, so it must already be a JSON literal, such as a
        /// serialized id string.
        /// </summary>
        internal async Task RunAsync() => await Owner.PanoWebView.ExecuteScriptAsync("hotspotPreview({select:" + ElementIdJson + "})");
    }

    private sealed class SceneRemovalContext
    {
        public TourScene Scene;

        /// <summary>
        /// A spot links to the removed scene when its TargetSceneId equals that scene's Id.
        /// </summary>
        internal bool TargetsRemovedScene(SandTableSpot spot) => spot.TargetSceneId == Scene.Id;
    }

    private sealed class SubtitleEditorState
    {
        public System.Collections.ObjectModel.ObservableCollection<SubtitleCue> Cues;
        public Window Dialog;
        public WrapPanel Buttons;
        public DataGrid Grid;

        internal void AddButton(string text, RoutedEventHandler click)
        {
            // The right margin keeps buttons added in a row apart.
            var button = new Button { Content = text, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
            button.Click += click;
            Buttons.Children.Add(button);
        }

        // A new cue starts where the last one ends, so added cues follow each other.
        internal void AddCue(object sender, RoutedEventArgs e)
        {
            // The new cue starts at the largest End among all cues, not at the last cue's End.
            // Cues ending at 3 and 8 give a new cue from 8 to 11, and an empty list gives 0 to 3.
            var start = Cues.Count == 0 ? 0 : Cues.Max(cue => cue.End);
            Cues.Add(new SubtitleCue { Start = start, End = start + 3 });
        }

        internal void RemoveCue(object sender, RoutedEventArgs e)
        {
            // Nothing happens when no cue row is selected.
            if (Grid.SelectedItem is SubtitleCue cue) Cues.Remove(cue);
        }

        internal void Confirm(object sender, RoutedEventArgs e)
        {
            // A row still being edited is committed before DialogResult is set and the dialog
            // closes, so the edit reaches Cues.
            Grid.CommitEdit(DataGridEditingUnit.Row, true);
            Dialog.DialogResult = true;
        }
    }

    /// <summary>
    /// Fills every panel from the model. _updating is set while filling, so the change handlers
    /// that the filling raises write nothing back.
    /// </summary>
    private void RefreshProperties()
    {
        // The previous flag is restored rather than cleared, so a refresh nested inside another
        // update keeps _updating set for the outer caller.
        var wasUpdating = _updating;
        _updating = true;
        try
        {
            ProjectTitleText.Text = _project.Name;
            ProjectNameBox.Text = _project.Name;
            LittlePlanetBox.IsChecked = _project.StartSceneLittlePlanet;
            var scene = _scene;
            // Without a scene these panels are disabled, and the scene fields below keep whatever
            // they last showed.
            foreach (var panel in new UIElement[] { ViewPanel, AudioPanel, EffectsPanel, MaskPanel, SandTablePanel }) panel.IsEnabled = scene != null;
            if (scene != null)
            {
                SceneNameBox.Text = scene.Name;
                SceneAutoRoamBox.IsChecked = scene.AutoRoam;
                PanoramaPathText.Text = ShortPath(scene.PanoramaPath);
                ViewHlookAtSlider.Value = scene.InitialView.HlookAt;
                ViewVlookAtSlider.Value = scene.InitialView.VlookAt;
                ViewFovMinSlider.Value = scene.InitialView.FovMin;
                ViewFovMaxSlider.Value = scene.InitialView.FovMax;
                ViewFovSlider.Value = scene.InitialView.Fov;
                ViewVAovMinSlider.Value = scene.ViewLimit.VAovMin;
                ViewVAovMaxSlider.Value = scene.ViewLimit.VAovMax;
                BackgroundMusicPathText.Text = ShortPath(scene.BackgroundMusic.SourcePath);
                MusicLoopBox.IsChecked = scene.BackgroundMusic.Loop;
                MusicAcrossScenesBox.IsChecked = scene.BackgroundMusic.AcrossScenes;
                MusicVolumeSlider.Value = scene.BackgroundMusic.Volume;
                VoiceOverPathText.Text = ShortPath(scene.VoiceOver.SourcePath);
                VoiceLoopBox.IsChecked = scene.VoiceOver.Loop;
                VoiceVolumeSlider.Value = scene.VoiceOver.Volume;
                SunEnabledBox.IsChecked = scene.Effects.SunEnabled;
                SunAthSlider.Value = scene.Effects.SunAth;
                SunAtvSlider.Value = scene.Effects.SunAtv;
                RainBox.SelectedItem = scene.Effects.Rain;
                SnowBox.SelectedItem = scene.Effects.Snow;
                ParticlePathText.Text = ShortPath(scene.Effects.CustomParticleUrl);
                ParticleStrengthBox.SelectedItem = scene.Effects.CustomParticleStrength;
                ParticleScaleSlider.Value = scene.Effects.CustomParticleScale;
                SkyMaskPathText.Text = ShortPath(scene.SkyMask.Source);
                SkyFixedBox.IsChecked = scene.SkyMask.FixedOnScreen;
                SkyScaleSlider.Value = scene.SkyMask.Scale;
                // A null boundary angle shows as 0. The boundary slider is disabled while the mask
                // is fixed on screen.
                SkyBoundarySlider.Value = scene.SkyMask.BoundaryAngle ?? 0;
                SkyBoundarySlider.IsEnabled = !scene.SkyMask.FixedOnScreen;
                GroundMaskPathText.Text = ShortPath(scene.GroundMask.Source);
                GroundFixedBox.IsChecked = scene.GroundMask.FixedOnScreen;
                GroundScaleSlider.Value = scene.GroundMask.Scale;
                GroundBoundarySlider.Value = scene.GroundMask.BoundaryAngle ?? 0;
                GroundBoundarySlider.IsEnabled = !scene.GroundMask.FixedOnScreen;
                SandTablePathText.Text = ShortPath(scene.SandTable.ImagePath);
                SandTableAutoOpenBox.IsChecked = scene.SandTable.AutoOpen;
                SandScaleSlider.Value = scene.SandTable.Scale;
                SandRadarBox.IsChecked = scene.SandTable.ShowRadar;
                SandHeadingSlider.Value = scene.SandTable.Heading;
                SandLeftBox.Text = Format(scene.SandTable.Left);
                SandTopBox.Text = Format(scene.SandTable.Top);
                SandThumbnailBox.IsChecked = scene.SandTable.UseSceneThumbnail;
                SandTargetBox.ItemsSource = _project.Scenes;
                // Every scene except the current one is offered, compared by reference.
                SwitchSceneList.ItemsSource = _project.Scenes.Where(other => other != scene).ToList();
            }
            RefreshSandEditor();
            var item = _item;
            ElementTypeBox.SelectedItem = item?.Type;
            ItemNameBox.Text = item?.Name ?? "";
            ItemTextBox.Text = item?.Text ?? "";
            ItemUrlBox.Text = item?.Url ?? "";
            // Both title check boxes take the same value. With no item they are unchecked.
            ShowTitleBox.IsChecked = ShowSceneNameBox.IsChecked = item?.ShowTitle ?? false;
            OpenInNewWindowBox.IsChecked = item?.OpenInNewWindow ?? false;
            // Only true selects the network source. False and null, which non-video hotspots have,
            // select index 0.
            VideoSourceModeBox.SelectedIndex = item?.VideoUseNetwork == true ? 1 : 0;
            LinkWindowUnitBox.SelectedIndex = item?.LinkWindowPixels == true ? 1 : 0;
            LinkWindowWidthBox.Text = Format(item?.LinkWindowWidth);
            LinkWindowHeightBox.Text = Format(item?.LinkWindowHeight);
            SwitchEffectBox.SelectedItem = item?.SwitchType;
            IconPathText.Text = ShortPath(item?.IconPath);
            AthBox.Text = Format(item?.Ath);
            AtvBox.Text = Format(item?.Atv);
            HotspotFontBox.SelectedItem = item is null ? null : FontNames.Display(item.TitleFontFamily);
            // With no item the slider rests at its minimum.
            HotspotFontSizeSlider.Value = item?.TitleFontSize ?? HotspotFontSizeSlider.Minimum;
            HotspotOpacitySlider.Value = item?.TitleOpacity ?? 1;
            HotspotDetailsPanel.IsEnabled = item != null;
            // The dependent panels refresh after the fields and still under _updating, so the
            // changes they raise are covered by the flag too.
            RefreshPropertyDescriptions();
            ApplyModulePanel();
            ApplyHotspotTypePanel();
            RefreshHotspotMediaPanel();
            RefreshPagePanel();
        }
        finally { _updating = wasUpdating; }
    }
}
