/*
 * Edits the elements placed on the current scene's page: `_pageItem`, one entry of
 * `_scene.PageElements`, is the element the side panel shows, and `RefreshPagePanel` copies its
 * properties into the controls. Click and change handlers write back to that element, then persist
 * it with `StorePage` and redraw it through `UpdatePagePreviewAsync`, which clears the web view
 * overlay and loads the element again as JSON. `_refreshingPages` is set while the panel is being
 * filled, so the selection, kind and property handlers ignore the changes the refresh itself
 * makes. Most handlers first call `CommitFocusedEdit` so a half-typed value is not lost before the
 * element is stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using PanotourStudio.Models;
using PanotourStudio.Services;
using PanotourStudio.Dialogs;

namespace PanotourStudio;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds every page control from `_pageItem`; with no selected element, each control falls
    /// back to the default given after `??`. Callers run it after changing the element, so the
    /// panel matches what was stored.
    /// </summary>
    private void RefreshPagePanel()
    {
        // This stays true until the last line; without it, setting `SelectedItem`, `SelectedIndex`
        // and the check boxes below would re-enter the change handlers and store half-filled
        // values.
        _refreshingPages = true;
        // A selection that no longer belongs to the current scene, for example after a scene
        // switch or a removal, is dropped before the list is bound.
        if (_scene is null || !_scene.PageElements.Contains(_pageItem)) _pageItem = null;
        // Clearing the source before assigning the same collection makes the list rebuild its
        // rows, so renamed items show their new names.
        PageList.ItemsSource = null;
        PageList.ItemsSource = _scene?.PageElements;
        PageList.SelectedItem = _pageItem;
        if (_pageItem is not null) PageKindBox.SelectedIndex = (int)_pageItem.Kind;
        bool controlsVisible = _pageItem?.Kind is
            PageElementKind.Text or PageElementKind.Web or PageElementKind.Image;
        PageContentBox.Visibility = PageContentLabel.Visibility = controlsVisible
            ? Visibility.Visible : Visibility.Collapsed;
        PageContentLabel.Text = _pageItem?.Kind == PageElementKind.Web ? Localization.UiStrings.bF()
            : _pageItem?.Kind == PageElementKind.Image
            ? Localization.UiStrings.bb() : Localization.UiStrings.be();
        PageWebDragHint.Visibility = _pageItem?.Kind == PageElementKind.Web
            ? Visibility.Visible : Visibility.Collapsed;
        PageSourceButton.Visibility = _pageItem?.Kind is
            PageElementKind.Image or PageElementKind.Video or
            PageElementKind.DigitalHuman or PageElementKind.Frames or
            PageElementKind.Model3D or PageElementKind.Movable
            ? Visibility.Visible : Visibility.Collapsed;
        PageSourceButton.Content = _pageItem?.Kind switch
        {
            PageElementKind.DigitalHuman => Localization.UiStrings.bf(),
            PageElementKind.Video => Localization.UiStrings.bG(),
            PageElementKind.Frames => Localization.UiStrings.bg(),
            PageElementKind.Model3D => Localization.UiStrings.bH(),
            PageElementKind.Movable => Localization.UiStrings.bh(),
            _ => Localization.UiStrings.bI()
        };
        PageInteractionBox.Visibility = _pageItem?.Kind is
            PageElementKind.Frames or PageElementKind.Model3D
            ? Visibility.Visible : Visibility.Collapsed;
        RefreshPageObjectPanel();
        PageImageTypographyPanel.Visibility = _pageItem?.Kind == PageElementKind.Image
            ? Visibility.Visible : Visibility.Collapsed;
        // Only the three strings tested here map to other indexes; null and any other caption
        // position select index 1.
        PageCaptionPositionBox.SelectedIndex = _pageItem?.CaptionPosition switch
        {
            var value when value == Localization.UiStrings.aT() => 0,
            var value when value == Localization.UiStrings.at() => 2,
            var value when value == Localization.UiStrings.aU() => 3,
            _ => 1
        };
        // Writing mode index 1 only on an exact match with `av()`; everything else, null included,
        // shows 0.
        PageCaptionWritingBox.SelectedIndex = _pageItem?.CaptionWritingMode == Localization.UiStrings.av() ? 1 : 0;
        PageCaptionWidthBox.Text = Format(_pageItem?.CaptionWidth ?? 0);
        PageCaptionHeightBox.Text = Format(_pageItem?.CaptionHeight ?? 0);
        PageTextAlignBox.SelectedIndex = _pageItem?.TextAlign switch
        {
            var value when value == Localization.UiStrings.ay() => 1,
            var value when value == Localization.UiStrings.aU() => 2,
            _ => 0
        };
        PageBoldBox.IsChecked = _pageItem?.Bold ?? false;
        PageItalicBox.IsChecked = _pageItem?.Italic ?? false;
        PageUnderlineBox.IsChecked = _pageItem?.Underline ?? false;
        PageLetterSpacingBox.Text = Format(_pageItem?.LetterSpacing ?? 0);
        PageLineHeightBox.Text = Format(_pageItem?.LineHeight ?? 0);
        PageNameBox.Text = _pageItem?.Name ?? Localization.UiStrings.aJ();
        PageContentBox.Text = _pageItem?.Kind == PageElementKind.Web ? _pageItem.Source
            : _pageItem?.Kind == PageElementKind.Image ? _pageItem.ImageText
            : _pageItem?.Text ?? Localization.UiStrings.aJ();
        PageTextStylePanel.Visibility = _pageItem?.Kind is
            PageElementKind.Text or PageElementKind.Image
            ? Visibility.Visible : Visibility.Collapsed;
        if (PageFontBox.ItemsSource is null) PageFontBox.ItemsSource = FontNames.Choices;
        PageFontBox.Text = FontNames.Display(_pageItem?.FontFamily ?? Localization.UiStrings.BZ());
        PageFontSizeBox.Text = Format(_pageItem?.FontSize ?? 32);
        InitializePageSwatches();
        PageTextColorButton.BorderBrush = PageColorBrush(_pageItem?.TextColor ?? Localization.UiStrings.Bz());
        PageBackgroundColorButton.BorderBrush = PageColorBrush(_pageItem?.BackgroundColor ?? Localization.UiStrings.bi());
        // The slider shows transparency as a percentage, the inverse of opacity: the default
        // opacity .35 gives 100 * (1 - .35) = 65.
        PageBackgroundTransparency.Value = 100 * (1 - (_pageItem?.BackgroundOpacity ?? .35));
        PageChromaPanel.Visibility = _pageItem?.IsVideo == true ? Visibility.Visible : Visibility.Collapsed;
        PagePlaybackPanel.Visibility = _pageItem?.IsVideo == true || _pageItem?.IsGif == true
            ? Visibility.Visible : Visibility.Collapsed;
        PageHumanAudioPanel.Visibility = _pageItem?.Kind == PageElementKind.DigitalHuman
            ? Visibility.Visible : Visibility.Collapsed;
        PageChromaBox.IsChecked = _pageItem?.ChromaEnabled ?? false;
        PageAutoPlayBox.IsChecked = _pageItem?.AutoPlay ?? false;
        // Looping defaults to on when no element is selected, unlike the other playback boxes.
        PageLoopBox.IsChecked = _pageItem?.Loop ?? true;
        // Play once is checked only when `Loop` is explicitly false, so a null element leaves both
        // boxes in their default state.
        PagePlayOnceBox.IsChecked = _pageItem?.Loop == false;
        // Start paused is the inverse of autoplay; it is also checked when there is no element,
        // because null is not `true`.
        PageStartPausedBox.IsChecked = _pageItem?.AutoPlay != true;
        PagePlaySoundBox.IsChecked = _pageItem?.PlaySound ?? true;
        PageAudioSourceText.Text = string.IsNullOrWhiteSpace(_pageItem?.AudioSource)
            ? _pageItem?.IsGif == true ? Localization.UiStrings.bj() : Localization.UiStrings.bJ()
            : Path.GetFileName(_pageItem.AudioSource);
        PageExpandBox.IsChecked = _pageItem?.ClickToExpand ?? false;
        PageExpandBox.Visibility = _pageItem?.Kind == PageElementKind.Video
            ? Visibility.Visible : Visibility.Collapsed;
        PageLockAspectBox.IsChecked = _pageItem?.LockAspect ?? false;
        // Index 1 or 0 only for the two known key colours; any other value leaves the combo
        // unselected (-1) and appears only in `PageKeyColorBox`.
        PageChromaColorBox.SelectedIndex = _pageItem?.ChromaColor == Localization.UiStrings.bK()
            ? 1 : _pageItem?.ChromaColor == Localization.UiStrings.bk() ? 0 : -1;
        PageKeyColorBox.Text = _pageItem?.ChromaColor ?? Localization.UiStrings.bk();
        PageToleranceSlider.Value = _pageItem?.ChromaTolerance ?? .08;
        PageSoftnessSlider.Value = _pageItem?.ChromaSoftness ?? .03;
        RefreshWebPagePanel();
        _refreshingPages = false;
    }

    /// <summary>
    /// Adds an element of the kind chosen in `PageKindBox` at the position and size typed in the
    /// layout boxes, after asking for its file where the kind needs one. Cancelling a file dialog
    /// or failing model validation returns before anything is added.
    /// </summary>
    private async void AddPage_Click(object sender, RoutedEventArgs e)
    {
        CommitFocusedEdit();
        if (_scene is null) return;
        // With nothing selected, `SelectedIndex` is -1, which is raised to 0, so the combo's item
        // order must match the enum order.
        var kind = (PageElementKind)Math.Max(0, PageKindBox.SelectedIndex);
        string path = "";
        string[] frames = [];
        if (kind == PageElementKind.Frames)
        {
            frames = PickFrameFiles();
            if (frames.Length == 0) return;
            // The first picked frame doubles as the element's `Source` and `Name`.
            path = frames[0];
        }
        else if (kind is PageElementKind.Image or PageElementKind.Video or
            PageElementKind.DigitalHuman or PageElementKind.Model3D or PageElementKind.Movable)
        {
            var dialog = new OpenFileDialog
            {
                Filter = PageMediaFilter(kind)
            };
            if (dialog.ShowDialog(this) != true) return;
            path = dialog.FileName;
        }
        // Only model-like kinds are checked as GLB files; for Text and Web `path` stays empty, so
        // `Name` and `Source` are empty too.
        if (kind is PageElementKind.Model3D or PageElementKind.Movable && !ValidatePageModel(path)) return;

        // Each box is read through `Sanitizer.Range` with a lower bound, an upper bound and a
        // third value; the vertical range of -85 to 85 matches the clamp in `PageCorners`.
        var width = Sanitizer.Range(PageWidthBox.Text, 8, 240, 90);
        var height = Sanitizer.Range(PageHeightBox.Text, 8, 140, 45);
        var ath = Sanitizer.Range(PageXBox.Text, -180, 180, 0);
        var atv = Sanitizer.Range(PageYBox.Text, -85, 85, 20);
        var item = new PageElement
        {
            Kind = kind,
            Name = Path.GetFileNameWithoutExtension(path),
            Source = path,
            Text = kind is PageElementKind.Text or PageElementKind.Image
                ? Localization.UiStrings.Y() : "",
            Ath = ath,
            Atv = atv,
            Width = width,
            Height = height,
            Points = PageCorners(ath, atv)
        };
        // These kind-specific defaults match the ones `PageKind_Changed` applies when an existing
        // element changes kind.
        if (kind is PageElementKind.DigitalHuman)
        {
            item.ChromaEnabled = true;
            item.LockAspect = true;
        }
        if(kind == PageElementKind.Frames)
        {
            item.Frames = frames.ToList();
            item.FrameAutoPlay = true;
            item.FrameRate=12;
        }
        if(kind == PageElementKind.Model3D)
        {
            item.ModelBackground="#101623";
        }
        if(kind == PageElementKind.Movable)
        {
            item.ModelBackground="#00000000";
        }
        // A presenter video that `HotspotLibrary.IsTransparent` reports as transparent gets the
        // fully transparent eight-digit background; other presenters keep the element's default.
        if(kind == PageElementKind.DigitalHuman && HotspotLibrary.IsTransparent(path)) item.ModelBackground="#00000000";
        _scene.PageElements.Add(item);
        _pageItem = item;
        // The new element is stored before the panel refresh and preview, so the preview loads the
        // saved state.
        await StorePage();
        RefreshPagePanel();
        await UpdatePagePreviewAsync();
    }

    /// <summary>
    /// Builds a 24 by 14 degree rectangle around the point, corners in a consistent winding order.
    /// Only the vertical coordinate is clamped: at atv = 80 the corners get 73 and 85, not 87,
    /// while ath = 175 gives 163 and 187 unchanged.
    /// </summary>
    private static List<PagePoint> PageCorners(double ath, double atv) => [
        new(){Ath=ath-12,Atv=Math.Clamp(atv-7,-85,85)},
        new(){Ath=ath+12,Atv=Math.Clamp(atv-7,-85,85)},
        new(){Ath=ath+12,Atv=Math.Clamp(atv+7,-85,85)},
        new(){Ath=ath-12,Atv=Math.Clamp(atv+7,-85,85)}];

    /// <summary>
    /// Stores the element being left before switching, so its pending edits go to that element and
    /// not to the newly selected one.
    /// </summary>
    private async void PageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The identity test stops a reselection of the same item, including the one
        // `RefreshPagePanel` makes, from storing and redrawing again.
        if (_refreshingPages || _pageItem == PageList.SelectedItem) return;
        await StorePage();
        _pageItem = PageList.SelectedItem as PageElement;
        RefreshPagePanel();
        await UpdatePagePreviewAsync();
    }

    /// <summary>
    /// Changes the kind of the selected element in place, applying the same defaults
    /// `AddPage_Click` gives a new element of that kind.
    /// </summary>
    private async void PageKind_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshingPages || _pageItem?.Kind == (PageElementKind)PageKindBox.SelectedIndex) return;
        // Storing happens before the kind changes, so the element is saved under its old kind
        // first.
        await StorePage();
        if (_pageItem is null) return;
        _pageItem.Kind = (PageElementKind)PageKindBox.SelectedIndex;
        if (_pageItem.Kind == PageElementKind.DigitalHuman)
        {
            _pageItem.ChromaEnabled = true;
            _pageItem.LockAspect = true;
        }
        if(_pageItem.Kind == PageElementKind.Frames)
        {
            _pageItem.FrameAutoPlay = true;
            _pageItem.FrameRate = 12;
            // An element that becomes Frames without any frames asks for them at once; cancelling
            // leaves the list empty and clears `Source`.
            if(_pageItem.Frames.Count == 0)
            {
                _pageItem.Frames.AddRange(PickFrameFiles());
                if(_pageItem.Frames.Count == 0) _pageItem.Source = "";
            }
        }
        // Models, except Movable elements, get their background from whether the current source is
        // transparent, as in `PageSource_Click`.
        if(_pageItem.IsModel&&_pageItem.Kind != PageElementKind.Movable)
        {
            _pageItem.ModelBackground = HotspotLibrary.IsTransparent(_pageItem.Source)
                ? "#00000000" : "#101623";
        }
        RefreshPagePanel();
        // Only the selection notification is raised here; the overlay itself is not reloaded by
        // this handler.
        PageRendered?.Invoke(_pageItem);
    }

    /// <summary>
    /// Shared handler for the style controls; `sender` decides whether the element is stored or
    /// only restyled.
    /// </summary>
    private async void PageProperty_Changed(object sender, RoutedEventArgs e)
    {
        if (_refreshingPages) return;
        if (sender == PageFontBox)
        {
            // A typed font name is replaced by the name `FontNames.Resolve` finds; when it finds
            // none, the typed text is kept.
            PageFontBox.Text = FontNames.Resolve(PageFontBox.Text)
                ?? PageFontBox.Text;
        }
        // The font box and the size and content text boxes only restyle the preview here; every
        // other sender, checkboxes and the other combos included, is stored first.
        bool previewProperty = sender is Control control && (control.Name is
            nameof(PageFontBox) or nameof(PageFontSizeBox) or nameof(PageContentBox));
        if (!previewProperty) await StorePage();
        else ApplyStyle(_pageItem);
        // `false` keeps `PageRendered` from firing, so restyling does not reselect the element in
        // the view.
        await UpdatePagePreviewAsync(false);
    }

    /// <summary>
    /// Replaces the file of the selected element: several ordered images for Frames, one validated
    /// file for other kinds.
    /// </summary>
    private async void PageSource_Click(object sender, RoutedEventArgs e)
    {
        if (_pageItem is null) return;
        string[] files;
        if (_pageItem.Kind == PageElementKind.Frames)
        {
            files = PickFrameFiles();
            if (files.Length == 0) return;
        }
        else
        {
            var dialog = new OpenFileDialog
            {
                Filter = PageMediaFilter(_pageItem.Kind)
            };
            if (dialog.ShowDialog(this) != true) return;
            // `MediaInput.Picked` throws when the file does not fit the dialog's filter; its
            // message is shown and nothing changes.
            try { MediaInput.Picked(dialog.FileName, dialog.Filter); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message); return; }
            files = [dialog.FileName];
        }
        // `RejectOpenPresentation` is awaited only after a file is chosen; when it reports a
        // rejection, the element is left as it was.
        if (await RejectOpenPresentation(Localization.UiStrings.bP())) return;
        string path = files[0];
        if (_pageItem.IsModel && !ValidatePageModel(path)) return;
        // Every frame file is registered, not just the first, which becomes `Source`.
        foreach (string file in files) PresentationAssets.Add(file);
        if(_pageItem.IsModel) _pageItem.ModelBackground = HotspotLibrary.IsTransparent(path) ? "#00000000" : "#101623";
        _pageItem.Source = path;
        // Non-frame kinds drop any old frame list, and playback restarts at the first frame.
        _pageItem.Frames = _pageItem.Kind == PageElementKind.Frames
            ? files.ToList()
            : [];
        _pageItem.FrameIndex = 0;
        // An element with no width gets 90 by 60, the same default width `AddPage_Click` uses.
        if (_pageItem.Width == 0) { _pageItem.Width = 90; _pageItem.Height = 60; }
        if (_pageItem.IsVideo) _pageItem.ClickToExpand = false;
        // A new source always locks the aspect ratio, whatever it was before.
        _pageItem.LockAspect = true;
        await StorePage();
        await UpdatePagePreviewAsync();
        RefreshPagePanel();
    }

    // The hotspots' asset filters, whose first pattern list MediaInput.Picked checks: movable
    // elements and models are checked as models (ValidatePageModel), the presenter as a video.
    private static string PageMediaFilter(PageElementKind kind) => HotspotLibrary.AssetFilter(kind switch
    {
        PageElementKind.Image => SceneElementType.Image,
        PageElementKind.Video or PageElementKind.DigitalHuman => SceneElementType.Video,
        _ => SceneElementType.Model3D
    });

    /// <summary>
    /// Picks an audio file for the selected element; the file is checked by `MediaInput.File` and
    /// registered as a presentation asset before it is stored.
    /// </summary>
    private async void PageAudioSource_Click(object sender, RoutedEventArgs e)
    {
        CommitFocusedEdit();
        if (_pageItem is null) return;
        var dialog = new OpenFileDialog
        {
            Filter = Localization.UiStrings.bL()
        };
        if (dialog.ShowDialog(this) != true) return;
        try{MediaInput.File(dialog.FileName,Localization.UiStrings.A8());}
        catch(Exception ex){MessageBox.Show(this,ex.Message);return;}
        if (await RejectOpenPresentation(Localization.UiStrings.BO())) return;
        PresentationAssets.Add(dialog.FileName);
        _pageItem.AudioSource = dialog.FileName;
        await StorePage();
        RefreshPagePanel();
    }

    /// <summary>
    /// An empty string, not null, marks no audio; `RefreshPagePanel` treats both as empty with
    /// `IsNullOrWhiteSpace`.
    /// </summary>
    private async void PageClearAudio_Click(object sender, RoutedEventArgs e)
    {
        CommitFocusedEdit();
        if (_pageItem is null) return;
        _pageItem.AudioSource = "";
        await StorePage();
        RefreshPagePanel();
    }

    /// <summary>
    /// Accepts only `#` followed by exactly six hex digits: `#1A2B3C` passes, while `#ABC` and
    /// eight-digit forms with alpha fail.
    /// </summary>
    private static bool ValidHexColor(string value) => value.Length == 7 &&
        value[0] == '#' && value.Skip(1).All(System.Uri.IsHexDigit);

    /// <summary>
    /// Asks for a chroma key colour as text; a cancelled dialog or an answer that fails
    /// `ValidHexColor` leaves the element unchanged without a message.
    /// </summary>
    private async void PagePickColor_Click(object sender, RoutedEventArgs e)
    {
        CommitFocusedEdit();
        if (_pageItem is null) return;
        var dlg = new InputDialog(Localization.UiStrings.BP(), Localization.UiStrings.BQ(),
                _pageItem.ChromaColor ?? Localization.UiStrings.bk())
        {
            Owner = this
        };
        if (dlg.ShowDialog() != true || !ValidHexColor(dlg.Answer)) return;
        _pageItem.ChromaColor = dlg.Answer;
        PageKeyColorBox.Text = dlg.Answer;
        await StorePage();
        RefreshPagePanel();
    }

    /// <summary>
    /// Moves a Text, Image or Web element to the current view centre; other kinds and no selection
    /// are ignored.
    /// </summary>
    private async void PageCenter_Click(object sender, RoutedEventArgs e)
    {
        CommitFocusedEdit();
        if (_pageItem?.Kind is not (PageElementKind.Text or PageElementKind.Image or PageElementKind.Web)) return;
        ViewCentre centre = await GetViewCentreAsync();
        _pageItem.Ath = centre.Ath;
        _pageItem.Atv = centre.Atv;
        // The page is drawn at the centre of its corners, so they move with it, as AdjustPageLayout_Click moves them.
        _pageItem.Corners = PageCorners(centre.Ath, centre.Atv);
        await StorePage();
        RefreshPagePanel();
        await UpdatePagePreviewAsync(false);
    }

    /// <summary>
    /// Invalid colours fall back to the default background colour instead of making the brush
    /// converter throw; with no valid fallback either, there is no brush.
    /// </summary>
    private static Brush? PageColorBrush(string color) =>
        ValidHexColor(color) || ValidHexColor(color = Localization.UiStrings.bi())
            ? (Brush)new BrushConverter().ConvertFromString(color)! : null;

    /// <summary>
    /// Fills both swatch panels once, with the same palette in the same order; the count check on
    /// the text panel makes later calls do nothing.
    /// </summary>
    private void InitializePageSwatches()
    {
        if (PageTextSwatches.Children.Count > 0) return;
        (string Name, string Color)[] palette =
        [
            (Localization.UiStrings.bN(), Localization.UiStrings.Bz()), (Localization.UiStrings.bn(), Localization.UiStrings.bi()), (Localization.UiStrings.bO(), Localization.UiStrings.bo()),
            (Localization.UiStrings.bP(), Localization.UiStrings.bp()), (Localization.UiStrings.bQ(), Localization.UiStrings.bq()), (Localization.UiStrings.bR(), Localization.UiStrings.br()),
            (Localization.UiStrings.bS(), Localization.UiStrings.bs()), (Localization.UiStrings.bT(), Localization.UiStrings.bt()), (Localization.UiStrings.bU(), Localization.UiStrings.bu()),
            (Localization.UiStrings.bV(), Localization.UiStrings.bv())
        ];
        foreach (var panel in new[] { PageTextSwatches, PageBackgroundSwatches })
            foreach (var (name, color) in palette)
            {
                var button = new Button
                {
                    Width = 26,
                    Height = 26,
                    Margin = new Thickness(2),
                    Background = PageColorBrush(color),
                    ToolTip = name
                };
                AutomationProperties.SetName(button, name);
                // Each iteration captures its own `panel` and `color`, so each button knows its
                // target and colour; the task is not awaited, so a click does not block.
                button.Click += (_, _) => { _ = SetPageColorAsync(panel == PageBackgroundSwatches, color); };
                panel.Children.Add(button);
            }
    }

    /// <summary>
    /// Sets the text or background colour and restyles the preview; it does not call `StorePage`
    /// itself.
    /// </summary>
    private async Task SetPageColorAsync(bool background, string color)
    {
        if (_pageItem is null) return;
        if (background)
        {
            _pageItem.BackgroundColor = color;
            PageBackgroundColorButton.BorderBrush = PageColorBrush(color);
            // Only for backgrounds of non-model, non-image elements, the opacity magnitude is
            // reset to .35 while its sign is kept: -0.8 becomes -0.35, and 0 or 0.6 become .35.
            if (!_pageItem.IsModel && _pageItem.Kind != PageElementKind.Image)
            {
                _pageItem.BackgroundOpacity = double.Sign(_pageItem.BackgroundOpacity) == 0
                    ? .35 : double.Sign(_pageItem.BackgroundOpacity) * .35;
                // 65 is the slider value for opacity .35, matching the formula in
                // `RefreshPagePanel`.
                PageBackgroundTransparency.Value = 65;
            }
        }
        else
        {
            _pageItem.TextColor = color;
            PageTextColorButton.BorderBrush = PageColorBrush(color);
        }
        ApplyStyle(_pageItem);
        await UpdatePagePreviewAsync(false);
    }

    /// <summary>
    /// Opens the colour picker for the text or the background, chosen by which button was clicked.
    /// </summary>
    private async void PagePalette_Click(object sender, RoutedEventArgs e)
    {
        CommitFocusedEdit();
        if (_pageItem is null || sender is not Button button) return;
        bool background = button == PageBackgroundColorButton;
        // Swatch brushes are turned back into `#RRGGBB`; a button without a solid brush counts as
        // the default background colour.
        string ColorOf(Button item) => (item.Background as SolidColorBrush)?.Color is { } color
            ? $"#{color.R:X2}{color.G:X2}{color.B:X2}" : Localization.UiStrings.bi();
        // The swatches are offered as history in reverse order, last palette entry first.
        var history = (background ? PageBackgroundSwatches : PageTextSwatches).Children.OfType<Button>()
            .Select(ColorOf).Reverse().ToArray();
        var picker = new ColorPicker(
            background ? _pageItem.BackgroundColor ?? Localization.UiStrings.bi() : _pageItem.TextColor ?? Localization.UiStrings.Bz(),
            new ColorSample(null, (color, apply) =>
            {
                // The sample callback applies a colour live whenever the picker reports `apply`,
                // before the dialog closes.
                if (apply) _ = SetPageColorAsync(background, color);
            }), history, Localization.UiStrings.BR()) { Owner = this };
        if (picker.ShowDialog() != true) return;
        // With no selection in the picker, the element's current colour, or its default, is
        // applied again.
        await SetPageColorAsync(background, picker.Selected ?? (background
            ? _pageItem.BackgroundColor ?? Localization.UiStrings.bi() : _pageItem.TextColor ?? Localization.UiStrings.Bz()));
    }

    /// <summary>
    /// Puts the text and caption styling back to the defaults `RefreshPagePanel` falls back to
    /// (size 32, opacity .35), leaving position, source and media settings alone.
    /// </summary>
    private async void PageReset_Click(object sender, RoutedEventArgs e)
    {
        CommitFocusedEdit();
        if (_pageItem is null) return;
        _pageItem.FontFamily = "";
        _pageItem.FontSize = 32;
        _pageItem.TextColor = Localization.UiStrings.Bz();
        _pageItem.BackgroundColor = Localization.UiStrings.bi();
        _pageItem.BackgroundOpacity = .35;
        _pageItem.CaptionPosition = Localization.UiStrings.aT();
        _pageItem.CaptionWritingMode = Localization.UiStrings.aA();
        _pageItem.CaptionWidth = 0;
        _pageItem.CaptionHeight = 0;
        _pageItem.TextAlign = Localization.UiStrings.aU();
        _pageItem.Bold = false;
        _pageItem.Italic = false;
        _pageItem.Underline = false;
        _pageItem.LetterSpacing = 0;
        _pageItem.LineHeight = 0;
        await StorePage();
        RefreshPagePanel();
        await UpdatePagePreviewAsync(false);
    }

    private async void PageDelete_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is removed unless the user confirms with OK.
        if (_pageItem is null || MessageBox.Show(Localization.UiStrings.BI(), Title, MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        CommitFocusedEdit();
        int previousIndex = PageList.SelectedIndex;
        _scene!.PageElements.Remove(_pageItem);
        _pageItem = null;
        // With `_pageItem` null, the preview update only clears the overlay, so the deleted
        // element disappears.
        await UpdatePagePreviewAsync();
        RefreshPagePanel();
        // Selects the element that moved into the deleted row, or the new last one; in an empty
        // list this is -1, which means no selection.
        PageList.SelectedIndex = Math.Min(previousIndex, PageList.Items.Count - 1);
    }

    /// <summary>
    /// Redraws the selected element in the panorama preview; before a panorama is loaded it does
    /// nothing.
    /// </summary>
    private async Task UpdatePagePreviewAsync(bool selectPage = true)
    {
        if (!HasLoadedPanorama) return;

        if (selectPage && _pageItem is not null) PageRendered?.Invoke(_pageItem);

        // The old overlay is cleared before the element is loaded, so the preview never shows two
        // copies; with no element (one just deleted), it stays empty.
        await PanoWebView.ExecuteScriptAsync("clearPageOverlay();");
        // The element's preview data is passed to the page script as a JSON literal inside the
        // call text.
        if (_pageItem is not null) await PanoWebView.ExecuteScriptAsync("loadPage(" + JsonSerializer.Serialize(_previewService.PageData(_pageItem)) + ");");
    }

    /// <summary>
    /// Lets the user pick several images as frames. An empty array means the dialog was cancelled
    /// or a file was rejected, and callers treat it as no change.
    /// </summary>
    private string[] PickFrameFiles()
    {
        var dialog = new OpenFileDialog
        {
            Filter = HotspotLibrary.AssetFilter(SceneElementType.Image),
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != true) return [];
        try
        {
            // One rejected file aborts the whole selection; its message is shown and no frames are
            // returned.
            Array.ForEach(dialog.FileNames, file =>
                MediaInput.Picked(file, dialog.Filter));
            // Files are returned in `HotspotLibrary.NaturalOrder` order, not in the order the
            // dialog reports them.
            return HotspotLibrary.NaturalOrder(dialog.FileNames).ToArray();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Localization.UiStrings.bX());
            return [];
        }
    }

    /// <summary>
    /// Checks a model file with `HotspotLibrary.ValidateGlb`; only IO and access errors are turned
    /// into a message and `false`, and any other exception goes on to the caller.
    /// </summary>
    private bool ValidatePageModel(string path)
    {
        try{HotspotLibrary.ValidateGlb(path);return true;}
        catch(Exception ex) when(ex is IOException||ex is UnauthorizedAccessException)
        {MessageBox.Show(this,ex.Message,Localization.UiStrings.bx());return false;}
    }

    /// <summary>
    /// The panel is refreshed even with no selected element, so it always reflects the current
    /// state.
    /// </summary>
    private async void PageInteraction_Click(object sender,RoutedEventArgs e)
    {if(_pageItem!=null) await StorePage();RefreshPagePanel();}

    /// <summary>
    /// Rebuilds the extra controls for Frames and model elements on every refresh; other kinds
    /// leave the panel empty.
    /// </summary>
    private void RefreshPageObjectPanel()
    {
        PageObjectPanel.Children.Clear();
        // The handlers below capture this local, so a slider keeps editing the element it was
        // built for even after `_pageItem` changes.
        var page=_pageItem;
        if(page is null||(page.Kind!=PageElementKind.Frames&&!page.IsModel))return;

        void Add(string label,double value,double minimum,double maximum,Action<double> apply)
        {
            PageObjectPanel.Children.Add(new TextBlock{Text=label});
            var slider=new Slider{Minimum=minimum,Maximum=maximum,Value=value};
            // Each slider move stores the element and redraws it without reselecting it.
            slider.ValueChanged+=async(_,args)=>{apply(args.NewValue);await StorePage();await UpdatePagePreviewAsync(false);};
            PageObjectPanel.Children.Add(slider);
        }

        void PageCheck(string label,bool value,Action<bool> apply)
        {
            var box=new CheckBox{Content=label,IsChecked=value};
            box.Click+=async(_,_)=>{apply(box.IsChecked==true);await StorePage();await UpdatePagePreviewAsync(false);};
            PageObjectPanel.Children.Add(box);
        }

        if(page.Kind==PageElementKind.Frames)
        {
            var list=new ListBox{Height=110,ItemsSource=page.Frames.Select(frame=>Path.GetFileName(frame)).ToArray()};
            PageObjectPanel.Children.Add(list);var row=new StackPanel{Orientation=Orientation.Horizontal};PageObjectPanel.Children.Add(row);
            // The direction picks the button's action: -1 replaces the selected frame with the
            // first newly picked file, 1 appends the picked files, and 0 removes the selected
            // frame; each action then restarts at frame 0 and rebuilds the panel.
            foreach((string label,int direction) in new[]{(Localization.UiStrings.bY(),-1),(Localization.UiStrings.by(),1),(Localization.UiStrings.bZ(),0)})
            {var button=new Button{Content=label};row.Children.Add(button);button.Click+=async(_,_)=>{if(direction<0){if(list.SelectedIndex<0)return;string picked=PickFrameFiles().FirstOrDefault()??"";if(string.IsNullOrWhiteSpace(picked))return;page.Frames[list.SelectedIndex]=picked;PresentationAssets.Add(picked);}else if(direction>0)page.Frames.AddRange(PickFrameFiles());else if(list.SelectedIndex>=0)page.Frames.RemoveAt(list.SelectedIndex);page.FrameIndex=0;await StorePage();await UpdatePagePreviewAsync();RefreshPagePanel();};}
            // The slider is one-based while `FrameStart` is zero-based: slider value 3 stores 2.
            // The maximum is at least 1, so an empty frame list still gives a valid range.
            Add(Localization.UiStrings.BD(),page.FrameStart+1,1,Math.Max(1,page.Frames.Count),v=>page.FrameStart=(int)v-1);
            Add(Localization.UiStrings.bz(),page.FrameRate,1,24,v=>page.FrameRate=v);PageCheck(Localization.UiStrings.BE(),page.FrameAutoPlay,v=>page.FrameAutoPlay=v);return;
        }
        // Yaw covers a full turn, -180 to 180, and pitch the same -85 to 85 range as element
        // positions; light runs from 0 to 6.
        Add(Localization.UiStrings.BF(),page.ModelYaw,-180,180,v=>page.ModelYaw=v);Add(Localization.UiStrings.Bf(),page.ModelPitch,-85,85,v=>page.ModelPitch=v);
        Add(Localization.UiStrings.BG(),page.ModelLight,0,6,v=>page.ModelLight=v);PageCheck(Localization.UiStrings.BE(),page.ModelAutoRotate,v=>page.ModelAutoRotate=v);PageCheck(Localization.UiStrings.Bg(),page.ModelTransparent,v=>page.ModelTransparent=v);
        var background=new Button{Content=Localization.UiStrings.ao(),Background=PageColorBrush(page.ModelBackground)};
        // The background colour is taken as typed text and kept only when it passes
        // `ValidHexColor`; the button's brush is updated alongside the stored value.
        background.Click+=async(_,_)=>{var dlg=new InputDialog(Localization.UiStrings.BJ(),Localization.UiStrings.ao(),page.ModelBackground){Owner=this};if(dlg.ShowDialog()!=true||!ValidHexColor(dlg.Answer))return;page.ModelBackground=dlg.Answer;background.Background=PageColorBrush(dlg.Answer);await StorePage();};
        PageObjectPanel.Children.Add(background);
    }

    /// <summary>
    /// Adds a gallery to the current scene's page elements, sized to the preview area, then
    /// refreshes, notifies and saves the project; any exception is shown as a message.
    /// </summary>
    private async void AddGallery_Click(object sender,RoutedEventArgs e)
    {CommitFocusedEdit();if(await RejectOpenPresentation(Localization.UiStrings.BS()))return;try{SceneGallery.Add(_scene!.PageElements,PreviewAreaSize.Width,PreviewAreaSize.Height,_scene,Scenes);RefreshPagePanel();PageRendered?.Invoke(_pageItem);await SaveProjectAsync(false);}catch(Exception ex){MessageBox.Show(this,ex.Message);}}

    /// <summary>
    /// Opens the image editor for an Image element. When the source start or end that
    /// `ImageEditing` reads changes, the old image is cleaned up, and the new source and its backup
    /// are registered as assets.
    /// </summary>
    private async void EditPicture_Click(object sender,RoutedEventArgs e)
    {
        CommitFocusedEdit();
        if(_pageItem?.Kind!=PageElementKind.Image)return;
        if(await RejectOpenPresentation(Localization.UiStrings.B3()))return;
        int originalStart=ImageEditing.SourceStart(_pageItem.Source),originalEnd=ImageEditing.SourceEnd(_pageItem.Source);
        var editor=new ImageEditor(_pageItem){Owner=this};if(editor.ShowDialog()!=true)return;
        if(originalStart!=ImageEditing.SourceStart(_pageItem.Source)||originalEnd!=ImageEditing.SourceEnd(_pageItem.Source))
        {PresentationAssets.Cleanup(_pageItem.Image);PresentationAssets.Add(_pageItem.Source);
            PresentationAssets.Add(ImageEditing.BackupPath(_pageItem.Source));}
        await StorePage();await UpdatePagePreviewAsync();
    }

    private void CleanupPresentationReferences()
    {
        // Shows a message only when at least one missing reference was removed, with the count
        // placed between the two text parts.
        int removed = PresentationValidation.RemoveMissingReferences(_project);
        if (removed > 0) MessageBox.Show($"{Localization.UiStrings.CA()}{removed}{Localization.UiStrings.Ca()}");
    }
}
