/*
 * Event handlers for the main window's property panels: they copy edits from the dialogs, lists,
 * boxes and sliders into the selected project, scene and element (_project, _scene, _item). Some
 * edits are also written to the project file through TourProjectFile, and most are pushed to the
 * WebView2 preview. That happens either by calling a window.PANOTOUR_* script function or through
 * DebouncePreview and RefreshPreviewAsync. A shared _updating flag is raised whenever code writes
 * into controls, so the change handlers that check it return at once instead of feeding the value
 * back. Most script calls wait until _previewReady is true. RefreshAll, RefreshLists and
 * RefreshElementList rebuild the bound lists and reselect the current scene and element.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using PanotourStudio.Models;
using PanotourStudio.Services;

namespace PanotourStudio;

public partial class MainWindow : Window
{
    private async void FinishHotspot_Click(object sender, RoutedEventArgs e)
    {
        // The hotspot can only be finished while the preview page is ready to run script.
        if (!_previewReady) return;
        // The `&&` guard makes the call a no-op in a page that does not define the function.
        var result = await PanoWebView.ExecuteScriptAsync("window.PANOTOUR_FINISH_HOTSPOT && window.PANOTOUR_FINISH_HOTSPOT()");
        try
        {
            // ExecuteScriptAsync returns its result JSON-encoded, so a string result arrives as a
            // quoted literal. Trimming the quotes and unescaping `\"` and `\\` gives back the
            // object text. Any parse error or missing property lands in the empty catch and
            // changes nothing.
            using var document = JsonDocument.Parse(result.Trim('"').Replace("\\\"", "\"").Replace("\\\\", "\\"));
            var root = document.RootElement;
            // An "ok" of false, or no selected scene or element, leaves the element unchanged, but
            // the overlay is still switched off below.
            if (root.GetProperty("ok").GetBoolean() && _scene is not null && _item is not null)
            {
                _item.Type = SceneElementType.Mix;
                _item.Ath = NormalizeDegrees(root.GetProperty("ath").GetDouble());
                _item.Atv = root.GetProperty("atv").GetDouble();
                // The four corners are stored clockwise from top-left: top-left, top-right,
                // bottom-right, bottom-left.
                _item.ContentCorners = new List<PagePoint>
                {
                    new PagePoint { Ath = root.GetProperty("topLeft").GetProperty("ath").GetDouble(), Atv = root.GetProperty("topLeft").GetProperty("atv").GetDouble() },
                    new PagePoint { Ath = root.GetProperty("topRight").GetProperty("ath").GetDouble(), Atv = root.GetProperty("topRight").GetProperty("atv").GetDouble() },
                    new PagePoint { Ath = root.GetProperty("bottomRight").GetProperty("ath").GetDouble(), Atv = root.GetProperty("bottomRight").GetProperty("atv").GetDouble() },
                    new PagePoint { Ath = root.GetProperty("bottomLeft").GetProperty("ath").GetDouble(), Atv = root.GetProperty("bottomLeft").GetProperty("atv").GetDouble() }
                };
                // Content is reset for the Mix type only when the element's Url does not name a
                // local asset.
                if (!TourProjectFile.HasLocalAsset(_item.Url)) HotspotLibrary.ResetContent(_item, SceneElementType.Mix);
                // Passing false rebuilds only the element list, not the scene list.
                RefreshAll(false);
                DebouncePreview();
            }
        }
        catch
        {
        }
        // This runs after the try/catch, so the overlay is turned off whether or not the result
        // parsed.
        await PanoWebView.ExecuteScriptAsync("window.PANOTOUR_ENABLE_OVERLAY && window.PANOTOUR_ENABLE_OVERLAY(false)");
    }

    private async void BrowsePanorama_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Localization.UiStrings.cy(),
            CheckFileExists = true,
            Filter = $"{Localization.UiStrings.cQ()}|*.jpg;*.jpeg;*.png;*.webp;*.bmp|{Localization.UiStrings.cR()}|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        // With no scene selected the panorama goes to the first scene; First throws if the project
        // has no scenes.
        await SetScenePanoramaAsync(_scene ?? _project.Scenes.First(), dialog.FileName);
    }

    private async Task SetScenePanoramaAsync(TourScene scene, string panoramaPath, bool clearElements = false)
    {
        // Asset ids are ensured first, then the panorama is replaced in the project file, then the
        // lists are refreshed, and only then is the preview rebuilt.
        HotspotLibrary.EnsureAssetIds(_project);
        await TourProjectFile.ReplacePanoramaAsync(_project.ProjectFilePath, scene, panoramaPath, clearElements);
        RefreshAll();
        await ShowInitialPanoramaPreviewAsync(_project, scene);
    }

    private async Task ShowInitialPanoramaPreviewAsync(TourProject project, TourScene scene)
    {
        try
        {
            await PanoWebView.EnsureCoreWebView2Async();
            // The preview document is built on a thread-pool thread, and the HTML string it
            // returns is loaded with NavigateToString.
            var document = await Task.Run(() => PreviewServer.CreateDocument(project, scene));
            PanoWebView.NavigateToString(document);
        }
        catch (OperationCanceledException)
        {
        }
        catch (HttpRequestException ex)
        {
            // Cancellation is ignored silently and HTTP failures are shown in the preview area;
            // any other exception propagates.
            ShowPreviewMessage($"{Localization.UiStrings.db()}{ex.Message}");
        }
    }

    private void BrowseSource_Click(object sender, RoutedEventArgs e)
    {
        if (_item is null) return;
        var dialog = new OpenFileDialog
        {
            CheckFileExists = true,
            Filter = HotspotLibrary.AssetFilter(_item.Type)
        };
        if (dialog.ShowDialog(this) == true)
        {
            ItemUrlBox.Text = dialog.FileName;
            // A file picked for a video marks its source as local (false); for every other type
            // the flag is cleared to null.
            _item.VideoUseNetwork = _item.Type == SceneElementType.Video ? false : null;
            _item.Url = dialog.FileName;
            RefreshProperties();
            DebouncePreview();
        }
    }

    private void BrowseIcon_Click(object sender, RoutedEventArgs e)
    {
        // Only PNG files, or all files, are offered for user icons.
        var dialog = new OpenFileDialog { CheckFileExists = true, Filter = "PNG 图片|*.png|全部文件|*.*" };
        if (dialog.ShowDialog(this) == true)
        {
            try
            {
                // SetUserIcon can reject the file with an ArgumentException, which is reported in
                // an error box below.
                HotspotLibrary.SetUserIcon(_project, dialog.FileName);
                // With no element selected the icon only joins the user icons.
                if (_item is not null)
                {
                    _item.MetadataIconId = Localization.UiStrings.db() + System.IO.Path.GetFileNameWithoutExtension(dialog.FileName);
                    // The icon path is stored as an absolute path.
                    _item.IconPath = System.IO.Path.GetFullPath(dialog.FileName);
                }
                RefreshAll();
                DebouncePreview();
            }
            catch (ArgumentException ex) { MessageBox.Show(this, ex.Message, Localization.UiStrings.cV(), MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }

    private async void UserIconList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (UserIconList.SelectedItem is not IconChoice icon || _item is null) return;
        try
        {
            // ApplyIconAsync returns the path the element should use, which is stored before the
            // icon id. Any failure is shown as a warning and leaves the earlier values in place.
            _item.IconPath = await HotspotLibrary.ApplyIconAsync(_project, icon.Name);
            _item.MetadataIconId = icon.Name;
            RefreshAll();
            DebouncePreview();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Localization.UiStrings.cV(), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private async void IconStyleList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (IconStyleList.SelectedItem is not IconChoice style || _item is null) return;
        try
        {
            // The icon styles ship with the program, so only user icons are copied into the project.
            _item.IconPath = style.RuntimePath;
            _item.MetadataIconId = style.Name;
            RefreshAll();
            DebouncePreview();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Localization.UiStrings.cV(), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private async void MoveSelectedToCurrentView_Click(object sender, RoutedEventArgs e)
    {
        if (_scene is null || _item is null) return;
        // The view is read from the preview with no cancellation. A missing yaw or pitch, or no
        // answer at all, shows a message and moves nothing.
        var orientation = await PreviewServer.PollOrientationAsync(CancellationToken.None);
        if (orientation?.Yaw is null || orientation.Pitch is null)
        {
            MessageBox.Show(this, Localization.UiStrings.da(), Localization.UiStrings.cV(), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Yaw is relative to the initial view, so it is added to HlookAt and wrapped: HlookAt 170
        // plus yaw 30 gives 200, which becomes -160. Pitch is clamped instead of wrapped: VlookAt
        // 60 plus pitch 45 gives 105, stored as 90.
        _item.Ath = NormalizeDegrees(_scene.InitialView.HlookAt + orientation.Yaw.Value);
        _item.Atv = Math.Clamp(_scene.InitialView.VlookAt + orientation.Pitch.Value, -90, 90);
        RefreshProperties();
        DebouncePreview();
    }

    private async void SceneList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised while RefreshLists rebinds the list are ignored through
        // _updating.
        if (_updating || SceneList.SelectedItem is not TourScene scene) return;
        _scene = scene;
        // The new scene's first element becomes current, or none if the scene has no elements.
        _item = scene.Elements.FirstOrDefault();
        RefreshProperties();
        await RefreshPreviewAsync(true);
    }

    private void ElementList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating) return;
        _item = ElementList.SelectedItem as SceneElement;
        RefreshProperties();
    }

    private void ProjectProperty_Changed(object sender, TextChangedEventArgs e)
    {
        if (_updating) return;
        // A name edit updates the title text only; the preview is not refreshed.
        _project.Name = ProjectNameBox.Text;
        ProjectTitleText.Text = _project.Name;
    }

    private void ProjectOption_Changed(object sender, RoutedEventArgs e)
    {
        if (_updating) return;
        _project.StartSceneLittlePlanet = LittlePlanetBox.IsChecked == true;
        // The preview refresh is started without awaiting it.
        _ = RefreshPreviewAsync(false);
    }

    private void SceneProperty_Changed(object sender, TextChangedEventArgs e)
    {
        if (_updating || _scene is null) return;
        _scene.Name = SceneNameBox.Text;
        // RefreshLists rebinds the scene list so it shows the new name.
        RefreshLists();
        _ = RefreshPreviewAsync(false);
    }

    private void SceneView_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updating || _scene is null) return;
        _scene.InitialView.HlookAt = ViewHlookAtSlider.Value;
        _scene.InitialView.VlookAt = ViewVlookAtSlider.Value;
        _scene.InitialView.FovMin = ViewFovMinSlider.Value;
        _scene.InitialView.FovMax = ViewFovMaxSlider.Value;
        // FovMax is raised to at least FovMin, and Fov is clamped into that range. For example,
        // FovMin 90, FovMax slider 60 and Fov slider 40 give FovMax 90 and Fov 90.
        _scene.InitialView.FovMax = Math.Max(_scene.InitialView.FovMin, _scene.InitialView.FovMax);
        _scene.InitialView.Fov = Math.Clamp(ViewFovSlider.Value, _scene.InitialView.FovMin, _scene.InitialView.FovMax);
        _scene.ViewLimit.VAovMin = ViewVAovMinSlider.Value;
        _scene.ViewLimit.VAovMax = Math.Max(_scene.ViewLimit.VAovMin, ViewVAovMaxSlider.Value);
        // The corrected values are written back to the sliders under _updating, so the
        // value-changed events this raises return early instead of re-running this handler.
        _updating = true;
        ViewFovMaxSlider.Value = _scene.InitialView.FovMax;
        ViewFovSlider.Value = _scene.InitialView.Fov;
        ViewVAovMaxSlider.Value = _scene.ViewLimit.VAovMax;
        _updating = false;
        if (_previewReady)
        {
            // The whole view is sent as one JSON object literal embedded directly in the script
            // call.
            var payload = JsonSerializer.Serialize(new
            {
                hLookAt = _scene.InitialView.HlookAt,
                vLookAt = _scene.InitialView.VlookAt,
                fov = _scene.InitialView.Fov,
                fovMin = _scene.InitialView.FovMin,
                fovMax = _scene.InitialView.FovMax,
                vAovMin = _scene.ViewLimit.VAovMin,
                vAovMax = _scene.ViewLimit.VAovMax
            });
            TryAsync(() => PanoWebView.ExecuteScriptAsync($"window.PANOTOUR_APPLY_VIEW && window.PANOTOUR_APPLY_VIEW({payload})"), true);
        }
    }

    private async void SaveCurrentViewAsInitial_Click(object sender, RoutedEventArgs e)
    {
        if (_scene is null) return;
        var orientation = await PreviewServer.PollOrientationAsync(CancellationToken.None);
        if (orientation?.Yaw is null || orientation.Pitch is null || orientation.Fov is null)
        {
            MessageBox.Show(this, Localization.UiStrings.de(), Localization.UiStrings.cV(), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The FOV range is captured here and written back after the view fields are updated.
        var minimum = _scene.InitialView.FovMin;
        var maximum = _scene.InitialView.FovMax;
        // Rounded to two decimals, then wrapped into -180..180: yaw 190.456 becomes 190.46, then
        // -169.54. The preview reports its view relative to the initial view, as
        // MoveSelectedToCurrentView_Click reads it.
        _scene.InitialView.HlookAt = NormalizeDegrees(Math.Round((_scene.InitialView.HlookAt + orientation.Yaw.Value) * 100) / 100);
        _scene.InitialView.VlookAt = Math.Clamp(Math.Round((_scene.InitialView.VlookAt + orientation.Pitch.Value) * 100) / 100, -90, 90);
        // FOV is taken as reported, not relative to the initial view, and rounded to two decimals.
        _scene.InitialView.Fov = Math.Round(orientation.Fov.Value * 100) / 100;
        _scene.InitialView.FovMin = minimum;
        _scene.InitialView.FovMax = maximum;
        RefreshProperties();
        await RefreshPreviewAsync();
    }

    private void ItemProperty_Changed(object sender, EventArgs e)
    {
        if (_updating) return;
        // Without a selected element, edits are ignored. A type picked in the combo box is undone
        // under _updating, so the reset does not re-enter this handler, and a message is shown.
        if (_item is null)
        {
            if (sender == ElementTypeBox && ElementTypeBox.SelectedIndex >= 0)
            {
                _updating = true;
                try { ElementTypeBox.SelectedIndex = -1; } finally { _updating = false; }
                MessageBox.Show(this, Localization.UiStrings.cu(), Localization.UiStrings.cV(), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return;
        }
        _item.Name = ItemNameBox.Text;
        // When the combo box holds no type, the element's current type is used.
        var type = ElementTypeBox.SelectedValue is SceneElementType selected ? selected : _item.Type;
        // A type change resets the content for the new type and gives Mix and Image elements fresh
        // page corners around the current Ath/Atv. It then refreshes and returns, so no other box
        // is read in that event.
        if (type != _item.Type)
        {
            HotspotLibrary.ResetContent(_item, type);
            if (type is SceneElementType.Mix or SceneElementType.Image) _item.ContentCorners = PageCorners(_item.Ath, _item.Atv);
            RefreshAll(false);
            DebouncePreview();
            return;
        }
        if (type is SceneElementType.Mix or SceneElementType.Image && _item.Type is not SceneElementType.Mix and not SceneElementType.Image)
            _item.ContentCorners = PageCorners(_item.Ath, _item.Atv);
        if (ElementTypeBox.SelectedValue is SceneElementType)
            _item.Type = type;
        ApplyHotspotTypePanel();
        // ShowTitle comes from whichever of the two title check boxes raised the event; both are
        // then set to the result below.
        _item.ShowTitle = sender == ShowSceneNameBox ? ShowSceneNameBox.IsChecked == true : ShowTitleBox.IsChecked == true;
        _item.Text = ItemTextBox.Text;
        _item.Url = ItemUrlBox.Text;
        _item.OpenInNewWindow = OpenInNewWindowBox.IsChecked == true;
        if (_item.Type == SceneElementType.Link)
        {
            // Combo index 1 selects pixel units for the link window size.
            _item.LinkWindowPixels = LinkWindowUnitBox.SelectedIndex == 1;
            // The width is limited to 1..7680 in pixels and 1..100 otherwise. In pixel mode "9000"
            // gives 7680, and "abc" keeps the previous width.
            _item.LinkWindowWidth = Parse(LinkWindowWidthBox.Text, _item.LinkWindowWidth, 1, _item.LinkWindowPixels ? 7680 : 100);
            _item.LinkWindowHeight = Parse(LinkWindowHeightBox.Text, _item.LinkWindowHeight, 1, _item.LinkWindowPixels ? 4320 : 100);
        }
        _updating = true;
        ShowTitleBox.IsChecked = _item.ShowTitle;
        ShowSceneNameBox.IsChecked = _item.ShowTitle;
        _updating = false;
        // A non-numeric entry keeps the current value; an out-of-range one is clamped.
        _item.Ath = Parse(AthBox.Text, _item.Ath, -180, 180);
        _item.Atv = Parse(AtvBox.Text, _item.Atv, -90, 90);
        if (type is SceneElementType.Hotspot or SceneElementType.Switch)
            _item.TargetSceneId = (TargetSceneBox.SelectedItem as TourScene)?.Id ?? Localization.UiStrings.aJ();
        DebouncePreview();
        // Edits in the name, text, Ath and Atv boxes skip the element list rebuild, which clears
        // and resets ElementList.ItemsSource.
        if (sender != ItemTextBox && sender != ItemNameBox && sender != AthBox && sender != AtvBox)
        {
            RefreshElementList();
            DebouncePreview();
        }
    }

    private void SwitchSceneList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || _item is null || SwitchSceneList.SelectedItem is not TourScene target) return;
        _item.TargetSceneId = target.Id;
        // The target scene box is kept in step with the switch list, and the element text takes
        // the target's name.
        TargetSceneBox.SelectedItem = target;
        _item.Text = target.Name;
        // The element's name is replaced only when it is blank.
        if (string.IsNullOrWhiteSpace(_item.Name)) _item.Name = target.Name;
        RefreshProperties();
        DebouncePreview();
    }

    private void SwitchEffectBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || _item is null || SwitchEffectBox.SelectedValue is not HotspotSwitchType type) return;
        _item.SwitchType = type;
        DebouncePreview();
    }

    private async void BrowseBackgroundMusic_Click(object sender, RoutedEventArgs e)
    {
        if (_scene is null) return;
        var dialog = new OpenFileDialog { CheckFileExists = true, Filter = Localization.UiStrings.cS() };
        if (dialog.ShowDialog(this) == true)
        {
            // The chosen file is packaged into the project, and the returned value becomes the
            // music source.
            _scene.BackgroundMusic.Source = await HotspotLibrary.PackageFileAsync(_project, dialog.FileName);
            RefreshProperties();
            await UpdateSceneSettingsPreviewAsync();
        }
    }

    private async void BrowseVoiceOver_Click(object sender, RoutedEventArgs e)
    {
        if (_scene is null) return;
        var dialog = new OpenFileDialog { CheckFileExists = true, Filter = Localization.UiStrings.cS() };
        if (dialog.ShowDialog(this) == true)
        {
            _scene.VoiceOver.Source = await HotspotLibrary.PackageFileAsync(_project, dialog.FileName);
            RefreshProperties();
            await UpdateSceneSettingsPreviewAsync();
        }
    }

    private void AudioSettings_Changed(object sender, RoutedEventArgs e)
    {
        if (_updating || _scene is null) return;
        _scene.BackgroundMusic.Loop = MusicLoopBox.IsChecked == true;
        _scene.BackgroundMusic.AcrossScenes = MusicAcrossScenesBox.IsChecked == true;
        _scene.BackgroundMusic.Volume = MusicVolumeSlider.Value;
        _scene.VoiceOver.Loop = VoiceLoopBox.IsChecked == true;
        _scene.VoiceOver.Volume = VoiceVolumeSlider.Value;
        if (_previewReady)
            _ = PanoWebView.ExecuteScriptAsync($"{Localization.UiStrings.cv()}{JsonSerializer.Serialize(_scene.Id)}{Localization.UiStrings.cW()}{_scene.BackgroundMusic.AcrossScenes.ToString().ToLowerInvariant()}{Localization.UiStrings.cW()}{_scene.BackgroundMusic.Loop.ToString().ToLowerInvariant()}{Localization.UiStrings.cW()}{_scene.BackgroundMusic.Volume.ToString(System.Globalization.CultureInfo.InvariantCulture)}{Localization.UiStrings.cw()}{_scene.VoiceOver.Volume.ToString(System.Globalization.CultureInfo.InvariantCulture)}{Localization.UiStrings.cX()}{_scene.VoiceOver.Loop.ToString().ToLowerInvariant()}{Localization.UiStrings.cx()}");
    }

    private async Task UpdateSceneSettingsPreviewAsync()
    {
        // When the preview is not ready nothing happens, including the project-file write below.
        if (!_previewReady || _scene is null) return;
        await TourProjectFile.UpdateSceneSettingsAsync(_project.ProjectFilePath, _scene);
        // The scene id, its effects, and the preview data for the sky mask, ground mask and sand
        // table are passed as five JSON arguments.
        await PanoWebView.ExecuteScriptAsync($"window.PANOTOUR_APPLY_SCENE_SETTINGS && window.PANOTOUR_APPLY_SCENE_SETTINGS({JsonSerializer.Serialize(_scene.Id)},{JsonSerializer.Serialize(_scene.Effects)},{_previewService.PreviewData(_scene.SkyMask).ToJsonString()},{_previewService.PreviewData(_scene.GroundMask).ToJsonString()},{_previewService.PreviewData(_scene.SandTable).ToJsonString()})");
    }

    private async void RemoveMedia_Click(object sender, RoutedEventArgs e)
    {
        // The media entry to remove comes from the Tag of the button that was clicked.
        if (_scene is null || sender is not FrameworkElement { Tag: SceneMedia media }) return;
        await TourProjectFile.RemoveMediaAsync(_project.ProjectFilePath, _scene, media);
        // Removing photoshoot media also turns off the media preview loop and clears its selected
        // ids.
        if (media.Photoshoot != null)
        {
            _scene.MediaPreview.Loop = false;
            _scene.MediaPreview.SelectedMediaIds.Clear();
        }
        RefreshProperties();
        await RefreshPreviewAsync(true);
    }

    private void Effects_Changed(object sender, EventArgs e)
    {
        if (_updating || _scene is null) return;
        _scene.Effects.SunEnabled = SunEnabledBox.IsChecked == true;
        _scene.Effects.SunAth = SunAthSlider.Value;
        _scene.Effects.SunAtv = SunAtvSlider.Value;
        _scene.Effects.CustomParticleScale = ParticleScaleSlider.Value;
        // Each strength is copied only while its combo box holds an EffectStrength, so an empty
        // selection keeps the stored value.
        if (RainBox.SelectedItem is EffectStrength rain) _scene.Effects.Rain = rain;
        if (SnowBox.SelectedItem is EffectStrength snow) _scene.Effects.Snow = snow;
        if (ParticleStrengthBox.SelectedItem is EffectStrength particle) _scene.Effects.CustomParticleStrength = particle;
        _ = UpdateSceneSettingsPreviewAsync();
    }

    private async void BrowseParticle_Click(object sender, RoutedEventArgs e)
    {
        if (_scene is null) return;
        var dialog = new OpenFileDialog { CheckFileExists = true, Filter = HotspotLibrary.AssetFilter(SceneElementType.Image) };
        if (dialog.ShowDialog(this) != true) return;
        _scene.Effects.CustomParticleUrl = await HotspotLibrary.PackageFileAsync(_project, dialog.FileName);
        RefreshProperties();
        await UpdateSceneSettingsPreviewAsync();
    }

    private void Mask_Changed(object sender, EventArgs e)
    {
        if (_updating || _scene is null) return;
        _scene.SkyMask.FixedOnScreen = SkyFixedBox.IsChecked == true;
        _scene.GroundMask.FixedOnScreen = GroundFixedBox.IsChecked == true;
        _scene.SkyMask.Scale = SkyScaleSlider.Value;
        _scene.GroundMask.Scale = GroundScaleSlider.Value;
        // Moving a scale slider clears that mask's boundary angle, while moving a boundary slider
        // sets it.
        if (sender == SkyScaleSlider) _scene.SkyMask.BoundaryAngle = null;
        if (sender == GroundScaleSlider) _scene.GroundMask.BoundaryAngle = null;
        if (sender == SkyBoundarySlider) _scene.SkyMask.BoundaryAngle = SkyBoundarySlider.Value;
        if (sender == GroundBoundarySlider) _scene.GroundMask.BoundaryAngle = GroundBoundarySlider.Value;
        // A boundary angle can only be edited for a mask that is not fixed on screen.
        SkyBoundarySlider.IsEnabled = !_scene.SkyMask.FixedOnScreen;
        GroundBoundarySlider.IsEnabled = !_scene.GroundMask.FixedOnScreen;
        _ = UpdateSceneSettingsPreviewAsync();
    }

    private async void BrowseSkyMask_Click(object sender, RoutedEventArgs e)
    {
        if (_scene is null) return;
        var dialog = new OpenFileDialog { CheckFileExists = true, Filter = HotspotLibrary.AssetFilter(SceneElementType.Image) };
        if (dialog.ShowDialog(this) != true) return;
        _scene.SkyMask.Source = await HotspotLibrary.PackageFileAsync(_project, dialog.FileName);
        // The mask's dimensions are updated in the project file after its source is packaged.
        await TourProjectFile.UpdateVisualAssetDimensionsAsync(_project.ProjectFilePath, _scene.SkyMask);
        RefreshProperties();
        await UpdateSceneSettingsPreviewAsync();
    }

    private async void BrowseGroundMask_Click(object sender, RoutedEventArgs e)
    {
        if (_scene is null) return;
        var dialog = new OpenFileDialog { CheckFileExists = true, Filter = HotspotLibrary.AssetFilter(SceneElementType.Image) };
        if (dialog.ShowDialog(this) != true) return;
        _scene.GroundMask.Source = await HotspotLibrary.PackageFileAsync(_project, dialog.FileName);
        await TourProjectFile.UpdateVisualAssetDimensionsAsync(_project.ProjectFilePath, _scene.GroundMask);
        RefreshProperties();
        await UpdateSceneSettingsPreviewAsync();
    }

    private void SandTable_Changed(object sender, EventArgs e)
    {
        if (_updating || _scene is null) return;
        _scene.SandTable.AutoOpen = SandTableAutoOpenBox.IsChecked == true;
        _scene.SandTable.Scale = SandScaleSlider.Value;
        _scene.SandTable.ShowRadar = SandRadarBox.IsChecked == true;
        _scene.SandTable.Heading = SandHeadingSlider.Value;
        // Left and Top are clamped to 0..1; a non-numeric entry keeps the current value.
        _scene.SandTable.Left = Parse(SandLeftBox.Text, _scene.SandTable.Left, 0, 1);
        _scene.SandTable.Top = Parse(SandTopBox.Text, _scene.SandTable.Top, 0, 1);
        // Angle is reset to 0 on every sand table edit.
        _scene.SandTable.Angle = 0;
        _ = UpdateSceneSettingsPreviewAsync();
    }

    private void VideoSourceMode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The null-conditional check also covers having no selected element; combo index 1 means a
        // network source.
        if (_updating || _item?.Type != SceneElementType.Video || VideoSourceModeBox.SelectedIndex < 0) return;
        _item.VideoUseNetwork = VideoSourceModeBox.SelectedIndex == 1;
        RefreshProperties();
        DebouncePreview();
    }

    private async void SandThumbnail_Changed(object sender, RoutedEventArgs e)
    {
        if (_scene is null) return;
        // A new thumbnail image is only asked for when the box is checked and the table has its
        // full count of thumbnail views.
        if (SandThumbnailBox.IsChecked == true && _scene.SandTable.ThumbnailViews.Count == SceneSandTable.ThumbnailViewCount)
        {
            var dialog = new OpenFileDialog { CheckFileExists = true, Filter = $"{Localization.UiStrings.cQ()}|*.jpg;*.jpeg;*.png;*.webp|{Localization.UiStrings.cR()}|*.*" };
            // Only the first view's panorama is looked at, because of the break. If that path is
            // blank, no start folder is set.
            foreach (var path in _scene.SandTable.ThumbnailViews.Select(x => x.Panorama))
            {
                if (!string.IsNullOrWhiteSpace(path)) dialog.InitialDirectory = Path.GetDirectoryName(path)!;
                break;
            }
            // Cancelling the dialog, or choosing an empty file or one longer than int.MaxValue
            // bytes, ends the handler before anything changes.
            if (dialog.ShowDialog(this) != true || (new FileInfo(dialog.FileName) is var info && (info.Length == 0 || info.Length > int.MaxValue))) return;
            var image = await PreviewServer.AnalyzeThumbnailImageAsync(dialog.FileName);
            if (image == null) return;
            // A usable image clears the hotspot sectors, takes the analysed sky and ground
            // colours, and points every thumbnail view at the new file.
            _scene.SandTable.HotspotSectorIndexes.Clear();
            _scene.SandTable.HotspotSectorStates.Clear();
            _scene.SandTable.SkyRegionColor = image.SkyColor;
            _scene.SandTable.GroundRegionColor = image.GroundColor;
            foreach (var view in _scene.SandTable.ThumbnailViews) view.Panorama = dialog.FileName;
        }
        // Sand editing is refreshed on every call, including when the box is unchecked.
        await UpdateSandEditingAsync();
    }

    private async void ResetSandTable_Click(object sender, RoutedEventArgs e)
    {
        if (_scene is null) return;
        // The sand table is rebuilt from the scene's panorama path, noting whether that path is an
        // image. It is saved before the preview is reset.
        _scene.SandTable = SceneSandTable.Create(_scene.PanoramaPath, HotspotLibrary.IsImage(_scene.PanoramaPath));
        await TourProjectFile.UpdateSceneSettingsAsync(_project.ProjectFilePath, _scene);
        RefreshProperties();
        // The table is serialized with TourProjectFile.Options here, unlike the default options
        // used for the scene-settings calls.
        await PanoWebView.ExecuteScriptAsync($"window.PANOTOUR_RESET_SAND && window.PANOTOUR_RESET_SAND({JsonSerializer.Serialize(_scene.SandTable, TourProjectFile.Options)})");
    }

    private async Task UpdateSandEditingAsync()
    {
        if (_scene is null || !_previewReady) return;
        // This is the same preview call as UpdateSceneSettingsPreviewAsync, but it follows a
        // sand-editing update of the project file.
        await TourProjectFile.UpdateSandEditingAsync(_project.ProjectFilePath, _scene);
        await PanoWebView.ExecuteScriptAsync($"window.PANOTOUR_APPLY_SCENE_SETTINGS && window.PANOTOUR_APPLY_SCENE_SETTINGS({JsonSerializer.Serialize(_scene.Id)},{JsonSerializer.Serialize(_scene.Effects)},{_previewService.PreviewData(_scene.SkyMask).ToJsonString()},{_previewService.PreviewData(_scene.GroundMask).ToJsonString()},{_previewService.PreviewData(_scene.SandTable).ToJsonString()})");
    }

    private void BrowseSandTable_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens unless the project has another scene; All is true for an empty list or
        // when the current scene is the only one.
        if (_scene is null || _project.Scenes.All(x => x == _scene)) return;
        SandThumbnailBox.IsChecked = false;
        // Only other scenes whose panorama is an image, and which have an asset name, are scanned.
        foreach (var source in _project.Scenes.Where(x => x != _scene && HotspotLibrary.IsImage(x.PanoramaPath)))
        {
            var assetName = HotspotLibrary.AssetName(source.PanoramaPath);
            if (assetName == null) continue;
            // Elements are matched against the packaged panorama path when there is one, and
            // against the raw path otherwise.
            var oldPath = _project.PackageFilePath(source.PanoramaPath) ?? source.PanoramaPath;
            for (var index = 0; index < source.Elements.Count; index++)
            {
                var element = source.Elements[index];
                // Only elements that show a raster image of that old panorama are re-pointed to
                // this scene's panorama, fitted.
                if (!HotspotLibrary.ShowsRasterImage(element) || element.Url != oldPath) continue;
                element.Icon = _scene.PanoramaPath;
                element.IconStyle = assetName;
                element.IconStretch = HotspotIconStretch.Fit;
                // The element's position in its own scene's list is appended together with a false
                // state, so the two lists stay the same length. For example, a match at index 2
                // adds 2 and false.
                _scene.SandTable.HotspotSectorIndexes.Add(index);
                _scene.SandTable.HotspotSectorStates.Add(false);
            }
        }
        RefreshProperties();
        if (_previewReady)
        {
            // The preview receives the easy-mode flag, the start scene id, the current scene and
            // all scenes as one JSON object.
            var state = new { easyMode = _project.EasyMode, startSceneId = _project.StartSceneId, scene = _scene, allScenes = _project.Scenes };
            TryAsync(async () =>
            {
                await TourProjectFile.UpdateSandEditingAsync(_project.ProjectFilePath, _scene);
                await PanoWebView.ExecuteScriptAsync($"window.PANOTOUR_EDIT_SAND && window.PANOTOUR_EDIT_SAND({JsonSerializer.Serialize(_scene.Id)},{JsonSerializer.Serialize(state)})");
            });
        }
    }

    private void RefreshAll(bool refreshSceneList = true)
    {
        if (refreshSceneList) RefreshLists();
        else RefreshElementList();
        RefreshProperties();
        // The canvas hint is shown only while there is no preview input.
        CanvasHint.Visibility = HasPreviewInput() ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RefreshLists()
    {
        // The start flag follows list position: only the first scene is marked, whatever
        // StartSceneId holds.
        foreach (var scene in _project.Scenes)
            scene.IsStartScene = scene == _project.Scenes[0];

        _updating = true;
        // Setting ItemsSource to null first makes the list re-read the collection. The reselection
        // runs under _updating so SceneList_SelectionChanged returns early.
        SceneList.ItemsSource = null;
        SceneList.ItemsSource = _project.Scenes;
        SceneList.SelectedItem = _scene;
        _updating = false;
        RefreshElementList();
    }

    private void RefreshElementList()
    {
        _updating = true;
        ElementList.ItemsSource = null;
        // RefreshHotspotLibrary runs between clearing the list and reselecting the current
        // element, all under _updating.
        RefreshHotspotLibrary();
        ElementList.SelectedItem = _item;
        TargetSceneBox.ItemsSource = _project.Scenes;
        // The target box selects the scene whose Id matches the element's target, or nothing when
        // there is no element or no match.
        TargetSceneBox.SelectedItem = _project.Scenes.FirstOrDefault(x => x.Id == _item?.TargetSceneId);
        _updating = false;
    }
}
