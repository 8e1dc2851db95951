/*
 * Rebuilds the property panel for the selected scene element (`_item`), adding only the sections
 * that match its `SceneElementType`, and wires each control to write straight back into that
 * element and then call a refresh method. Controls are built through an `ElementDetailsContext`,
 * which also carries the tags of sections that were expanded before the rebuild. A second part
 * adds a batch button to each of four group panels; the button opens a modal dialog listing the
 * project's other scenes. That dialog passes the chosen groups and scenes to `ApplyBatchSettings`.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Localization;
using PanotourStudio.Models;
using PanotourStudio.Services;

namespace PanotourStudio;

public partial class MainWindow
{
    /// <summary>
    /// Throws away every control in `HotspotDetailsPanel` and builds them again from the current
    /// element, so it must run again whenever the selection or the element's type changes.
    /// </summary>
    private void RefreshHotspotDetails()
    {
        // The `Tag` of each open `Expander` is collected before `Clear` destroys the controls,
        // then handed to the context as `ExpandedHeaders`; duplicate tags collapse into one set
        // entry.
        var expandedHeaders = HotspotDetailsPanel.Children.OfType<Expander>().Where(expander => expander.IsExpanded).Select(expander => expander.Tag).ToHashSet();
        HotspotDetailsPanel.Children.Clear();
        // Copies `_item` into a local so that every lambda below keeps editing this element even
        // if `_item` later points elsewhere.
        var element = _item;
        // With nothing selected, the panel stays empty.
        if (element is null)
        {
            return;
        }

        var details = new ElementDetailsContext { Window = this, Element = element, ExpandedHeaders = expandedHeaders };
        // This section is created before the corners block but only gets its size row afterwards,
        // at the `AddSizeRow` call for the icon.
        var sizeSection = details.AddSection(UiStrings.aK());

        if (element.Type is SceneElementType.Mix or SceneElementType.Image)
        {
            var corners = details.AddSection(UiStrings.ak());
            ComboBox cornersCombo = new();
            cornersCombo.ItemsSource = new[] { UiStrings.aL(), UiStrings.al() };
            // Index 1 only when the element has exactly four content corners; zero, three or five
            // corners all select index 0.
            cornersCombo.SelectedIndex = element.ContentCorners.Count == 4 ? 1 : 0;
            corners.Children.Add(cornersCombo);
            // The handler gets both the combo and the context, and serves both the combo's
            // selection event and the button's click.
            var cornersHandler = new ContentCornersHandler { ContentCornersCombo = cornersCombo, Owner = details };
            cornersCombo.SelectionChanged += cornersHandler.OnCornersSelectionChanged;
            Button centerQuad = new Button { Content = UiStrings.aM(), Margin = new Thickness(0, 6, 0, 0) };
            corners.Children.Add(centerQuad);
            centerQuad.Click += cornersHandler.OnCornersClicked;
        }

        // Icon width and height edits both call `HotspotDeformation`, while the aspect lock only
        // stores the flag.
        details.AddSizeRow(sizeSection, () => element.IconWidth, () => element.IconHeight, value => { element.IconWidth = value; HotspotDeformation(element); }, value => { element.IconHeight = value; HotspotDeformation(element); }, () => element.IconAspectLocked, value => element.IconAspectLocked = value);

        var style = details.AddSection(UiStrings.am());
        style.Children.Add(new TextBlock { Text = UiStrings.aN() });
        ComboBox fontCombo = new ComboBox();
        fontCombo.ItemsSource = FontNames.Choices;
        // `FontNames.Display` maps the stored family to a list entry, and `Actual` maps the chosen
        // entry back; `as string` yields null when nothing is selected.
        fontCombo.SelectedItem = FontNames.Display(element.TitleFontFamily);
        fontCombo.SelectionChanged += (_, _) => { element.TitleFontFamily = FontNames.Actual(fontCombo.SelectedItem as string); HotspotStyle(element); };
        style.Children.Add(fontCombo);
        // The final flag passed to `AddSlider` is true only for sliders whose range is 0 to 1
        // (opacity, volume, tolerance, softness).
        details.AddSlider(style, UiStrings.an(), element.TitleFontSize, 10, 96, value => { element.TitleFontSize = value; HotspotStyle(element); }, false);
        details.AddColorButton(style, UiStrings.aO(), () => element.TitleFontColor, value => { element.TitleFontColor = value; HotspotStyle(element); });
        details.AddColorButton(style, UiStrings.ao(), () => element.TitleBackgroundColor, value => { element.TitleBackgroundColor = value; HotspotStyle(element); });
        details.AddSlider(style, UiStrings.aP(), element.TitleOpacity, 0, 1, value => { element.TitleOpacity = value; HotspotStyle(element); }, true);

        // Seven of the element types get a content size row; its edits call `HotspotUpdating`
        // instead of `HotspotDeformation`.
        if (element.Type is SceneElementType.Album or SceneElementType.Text or SceneElementType.Mix or SceneElementType.Video or SceneElementType.Viewer or SceneElementType.Image or SceneElementType.Model3D)
        {
            var layout = details.AddSection(UiStrings.ap());
            details.AddSizeRow(layout, () => element.Width, () => element.Height, value => { element.Width = value; HotspotUpdating(element); }, value => { element.Height = value; HotspotUpdating(element); }, () => element.ContentAspectLocked, value => element.ContentAspectLocked = value);
        }

        if (element.Type is SceneElementType.Text or SceneElementType.Mix or SceneElementType.Image)
        {
            var caption = details.AddSection(UiStrings.aQ());
            // Created before the caption controls so the caption handler can reference it; its
            // `AlignCombo` is filled in later, once the align combo exists.
            var alignHandler = new TextAlignHandler { Owner = details };
            if (element.Type is SceneElementType.Mix or SceneElementType.Image)
            {
                caption.Children.Add(new TextBlock { Text = UiStrings.aq() });
                ComboBox captionPosition = new ComboBox();
                captionPosition.ItemsSource = new[] { UiStrings.aR(), UiStrings.ar(), UiStrings.aS(), UiStrings.@as() };
                // A stored value equal to the first compared string gives index 0, the second
                // gives 2, the third gives 3, and anything else, including null, gives 1; the same
                // `aU` string is also matched by the text-align switch below.
                captionPosition.SelectedIndex = element.CaptionPosition switch { var value when value == UiStrings.aT() => 0, var value when value == UiStrings.at() => 2, var value when value == UiStrings.aU() => 3, _ => 1 };
                caption.Children.Add(captionPosition);
                ComboBox captionWritingMode = new ComboBox();
                captionWritingMode.ItemsSource = new[] { UiStrings.au(), UiStrings.aV() };
                captionWritingMode.SelectedIndex = element.CaptionWritingMode == UiStrings.av() ? 1 : 0;
                // `SelectedIndex` is set on both combos before their `SelectionChanged` handlers
                // are attached, so filling the panel does not write back to the element.
                var captionHandler = new CaptionHandler { PositionCombo = captionPosition, WritingModeCombo = captionWritingMode, Parent = alignHandler };
                captionPosition.SelectionChanged += captionHandler.OnPositionChanged;
                captionWritingMode.SelectionChanged += captionHandler.OnWritingModeChanged;
                caption.Children.Add(captionWritingMode);
                // Caption width and height changes call `RefreshLayout` rather than the preview
                // refresh used by the text styling controls.
                details.AddSlider(caption, UiStrings.aW(), element.CaptionWidth, 0, 100, value => { element.CaptionWidth = value; RefreshLayout(); }, false);
                details.AddSlider(caption, UiStrings.aw(), element.CaptionHeight, 0, 100, value => { element.CaptionHeight = value; RefreshLayout(); }, false);
            }

            ComboBox textAlign = new ComboBox();
            textAlign.ItemsSource = new[] { UiStrings.aX(), UiStrings.ax(), UiStrings.aY() };
            textAlign.SelectedIndex = element.TextAlign switch { var value when value == UiStrings.ay() => 1, var value when value == UiStrings.aU() => 2, _ => 0 };
            alignHandler.AlignCombo = textAlign;
            textAlign.SelectionChanged += alignHandler.OnTextAlignChanged;
            caption.Children.Add(textAlign);
            details.AddCheckBox(caption, UiStrings.aZ(), element.Bold, value => { element.Bold = value; RefreshPreview(); RefreshPropertyDescriptions(); });
            details.AddCheckBox(caption, UiStrings.az(), element.Italic, value => { element.Italic = value; RefreshPreview(); RefreshPropertyDescriptions(); });
            details.AddCheckBox(caption, UiStrings.BA(), element.Underline, value => { element.Underline = value; RefreshPreview(); RefreshPropertyDescriptions(); });
            details.AddSlider(caption, UiStrings.Ba(), element.LetterSpacing, 0, 30, value => { element.LetterSpacing = value; RefreshPreview(); RefreshPropertyDescriptions(); }, false);
            // A line height of zero or less means the line height follows the font, so the box
            // starts checked and the custom controls start disabled.
            CheckBox lineHeightFollowsFont = new CheckBox { Content = UiStrings.BB(), IsChecked = element.LineHeight <= 0 };
            caption.Children.Add(lineHeightFollowsFont);
            StackPanel lineHeightControls = new StackPanel { IsEnabled = element.LineHeight > 0 };
            // When no custom height is stored, the slider starts at 24 but the element keeps its
            // non-positive value; for example, LineHeight 0 shows 24 and stays 0 until the box is
            // unchecked or the slider moves.
            details.AddSlider(lineHeightControls, UiStrings.Bb(), element.LineHeight > 0 ? element.LineHeight : 24, 10, 200, value => { element.LineHeight = value; RefreshPreview(); RefreshPropertyDescriptions(); }, false);
            // Unchecking reads the first `Slider` among the panel's direct children and stores at
            // least 1, so the element is never left in the follows-font state while the box is
            // clear; checking stores 0.
            lineHeightFollowsFont.Click += (_, _) => { var followsFont = lineHeightFollowsFont.IsChecked == true; element.LineHeight = followsFont ? 0d : Math.Max(1d, lineHeightControls.Children.OfType<Slider>().First().Value); lineHeightControls.IsEnabled = !followsFont; RefreshPreview(); RefreshPropertyDescriptions(); };
            caption.Children.Add(lineHeightControls);
        }

        if (element.Type is SceneElementType.Viewer or SceneElementType.Model3D)
        {
            var media = details.AddSection(element.Type == SceneElementType.Viewer ? UiStrings.Bc() : UiStrings.BC());
            if (element.Type == SceneElementType.Viewer)
            {
                // Frames are shown 1-based while `FrameStart` is 0-based, and the upper bound is
                // at least 1 even with no assets; for example, FrameStart 4 with 10 assets shows
                // 5, and entering 5 stores 4.
                var maximum = Math.Max(1, element.Assets.Count);
                // `Math.Max(0, …)` keeps a typed value below 1 from producing a negative start
                // frame.
                details.AddNumberBox(media, UiStrings.BD(), Math.Clamp(element.FrameStart + 1, 1, maximum), 1, maximum, value => { element.FrameStart = Math.Max(0, (int)value - 1); RefreshPreview(); });
                // Frame rate and autoplay are only stored; unlike most other edits they trigger no
                // preview refresh.
                details.AddSlider(media, UiStrings.Bd(), element.FrameRate, 1, 24, value => element.FrameRate = value, false);
                details.AddCheckBox(media, UiStrings.BE(), element.FrameAutoPlay, value => element.FrameAutoPlay = value);
                Button frameFolder = new Button { Content = UiStrings.Be() };
                frameFolder.Click += (_, _) => SelectSceneFrames();
                media.Children.Add(frameFolder);
            }
            else
            {
                // Yaw covers a full turn of -180 to 180, while pitch stops at ±85.
                details.AddSlider(media, UiStrings.BF(), element.ModelYaw, -180, 180, value => { element.ModelYaw = value; RefreshPreview(); RefreshPropertyDescriptions(); }, false);
                details.AddSlider(media, UiStrings.Bf(), element.ModelPitch, -85, 85, value => { element.ModelPitch = value; RefreshPreview(); RefreshPropertyDescriptions(); }, false);
                details.AddSlider(media, UiStrings.BG(), element.ModelLight, 0, 6, value => { element.ModelLight = value; RefreshPreview(); RefreshPropertyDescriptions(); }, false);
                details.AddColorButton(media, UiStrings.ao(), () => element.ModelBackgroundColor, value => { element.ModelBackgroundColor = value; RefreshPreview(); });
                details.AddCheckBox(media, UiStrings.Bg(), element.ModelTransparent, value => { element.ModelTransparent = value; RefreshPreview(); });
                details.AddCheckBox(media, UiStrings.BE(), element.ModelAutoRotate, value => element.ModelAutoRotate = value);
            }
            // Both Viewer and Model3D get the replace and clear buttons; only the clear button's
            // label depends on the type.
            Button swapAssets = new Button { Content = UiStrings.BH(), Margin = new Thickness(0, 8, 0, 0) };
            swapAssets.Click += (_, _) => SelectAssetReplacement();
            media.Children.Add(swapAssets);
            Button removeAssets = new Button { Content = element.Type == SceneElementType.Viewer ? UiStrings.BI() : UiStrings.Bh() };
            removeAssets.Click += (_, _) => ClearElementAssets();
            media.Children.Add(removeAssets);
        }

        // Volume, loop and pause-others apply to both Video and Viewer; start time, poster and
        // chroma key are added for Video only.
        if (element.Type is SceneElementType.Video or SceneElementType.Viewer)
        {
            var playback = details.AddSection(UiStrings.Bi());
            details.AddSlider(playback, UiStrings.BJ(), element.MediaVolume, 0, 1, value => { element.MediaVolume = value; RefreshPreview(); }, true);
            details.AddCheckBox(playback, UiStrings.Bj(), element.MediaLoop, value => element.MediaLoop = value);
            details.AddCheckBox(playback, UiStrings.BK(), element.PauseOtherMedia, value => element.PauseOtherMedia = value);
            if (element.Type == SceneElementType.Video)
            {
                details.AddNumberBox(playback, UiStrings.Bk(), element.MediaStart, 0, 86400, value => element.MediaStart = value);
                // The label shows only the file name of the poster path, and stays empty when no
                // poster is set.
                var posterText = new TextBlock { Text = Path.GetFileName(element.VideoPoster), TextWrapping = TextWrapping.Wrap };
                Button choosePoster = new Button { Content = UiStrings.BL(), Margin = new Thickness(0, 8, 0, 0) };
                // Each poster button gets its own `VideoOptionsContext`, but both contexts share
                // the same label, so either button can update it.
                choosePoster.Click += new VideoOptionsContext { FileNameLabel = posterText, Owner = details }.OnBrowseClick;
                Button clearPoster = new Button { Content = UiStrings.Bl() };
                clearPoster.Click += new VideoOptionsContext { FileNameLabel = posterText, Owner = details }.OnClearPosterClick;
                playback.Children.Add(choosePoster);
                playback.Children.Add(posterText);
                playback.Children.Add(clearPoster);

                var chroma = details.AddSection(UiStrings.BM());
                details.AddCheckBox(chroma, UiStrings.Bm(), element.ChromaEnabled, value => element.ChromaEnabled = value);
                // A null color from the picker is stored as `#00FF00` rather than as null.
                details.AddColorButton(chroma, UiStrings.BN(), () => element.ChromaKeyColor, value => element.ChromaKeyColor = value ?? "#00FF00");
                details.AddSlider(chroma, UiStrings.Bn(), element.ChromaTolerance, 0, 1, value => element.ChromaTolerance = value, true);
                details.AddSlider(chroma, UiStrings.BO(), element.ChromaSoftness, 0, 1, value => element.ChromaSoftness = value, true);
            }
        }
    }

    /// <summary>
    /// Appends one batch button to each of the four group panels, so calling it more than once adds
    /// duplicate buttons.
    /// </summary>
    private void InitializeBatchSettings()
    {
        var groupPanels = new[] { ViewPanel, AudioPanel, EffectsPanel, MaskPanel };
        foreach (var panel in groupPanels)
        {
            var button = new Button
            {
                Content = UiStrings.Bo(),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 14, 0, 8)
            };
            // Each lambda captures its own `panel`, so the dialog knows which group the button was
            // pressed in.
            button.Click += (_, _) => ShowBatchSettings(panel);
            panel.Children.Add(button);
        }
    }

    /// <summary>
    /// Builds and shows a modal dialog for copying settings groups from the current scene to other
    /// scenes in the project.
    /// </summary>
    private void ShowBatchSettings(StackPanel sourcePanel)
    {
        var scene = _scene;
        // Without a current scene there is nothing to copy from, so no dialog opens.
        if (scene is null)
        {
            return;
        }

        Window window = new Window
        {
            Owner = this,
            Title = UiStrings.BP(),
            Width = 460,
            Height = 560,
            MinWidth = 380,
            MinHeight = 380,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brushes.WhiteSmoke
        };

        DockPanel layout = new DockPanel { Margin = new Thickness(18) };
        window.Content = layout;

        StackPanel content = new StackPanel();
        DockPanel.SetDock(content, Dock.Top);
        layout.Children.Add(content);
        content.Children.Add(new TextBlock
        {
            Text = UiStrings.Bp() + scene.Name,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        });

        // The checkbox order matches the panel order in `InitializeBatchSettings`, and only the
        // group whose panel launched the dialog starts checked.
        CheckBox[] groupChecks =
        {
            new CheckBox { Content = UiStrings.BQ(), IsChecked = sourcePanel == ViewPanel },
            new CheckBox { Content = UiStrings.Bq(), IsChecked = sourcePanel == AudioPanel },
            new CheckBox { Content = UiStrings.BR(), IsChecked = sourcePanel == EffectsPanel },
            new CheckBox { Content = UiStrings.Br(), IsChecked = sourcePanel == MaskPanel }
        };

        foreach (var check in groupChecks)
        {
            check.Margin = new Thickness(0, 4, 0, 4);
            content.Children.Add(check);
        }

        // Every project scene except the current one becomes a target, paired with its own
        // checkbox as `Item2`; `_project` is assumed non-null here.
        var targets = _project!.Scenes
            .Where(candidate => candidate != scene)
            .Select(candidate => (candidate, new CheckBox
            {
                Content = candidate.Name,
                Margin = new Thickness(0, 4, 0, 4)
            }))
            .ToArray();

        var selectAll = new CheckBox
        {
            Content = UiStrings.BS(),
            Margin = new Thickness(0, 12, 0, 8)
        };
        // The select-all box pushes its state to every target, but checking targets one by one
        // does not update it.
        selectAll.Click += (_, _) =>
        {
            foreach (var target in targets)
            {
                target.Item2.IsChecked = selectAll.IsChecked == true;
            }
        };

        content.Children.Add(selectAll);

        StackPanel actionPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // The action row is docked to the bottom before the `ScrollViewer` is added last, so the
        // scroll list fills the space left between the header content and the buttons.
        DockPanel.SetDock(actionPanel, Dock.Bottom);
        layout.Children.Add(actionPanel);

        // `IsDefault` lets Enter trigger Apply, and `IsCancel` lets Escape or Cancel close the
        // modal dialog.
        var apply = new Button
        {
            Content = UiStrings.Bs(),
            MinWidth = 80,
            IsDefault = true
        };
        var cancel = new Button
        {
            Content = UiStrings.ah(),
            MinWidth = 80,
            IsCancel = true
        };

        actionPanel.Children.Add(apply);
        actionPanel.Children.Add(cancel);

        StackPanel targetPanel = new StackPanel();
        foreach (var target in targets)
        {
            targetPanel.Children.Add(target.Item2);
        }

        layout.Children.Add(new ScrollViewer
        {
            Content = targetPanel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });

        // The checkbox array, the scene/checkbox pairs and the window itself are passed as they
        // are, so `ApplyBatchSettings` reads the selections when Apply is clicked.
        apply.Click += (_, _) => ApplyBatchSettings(scene, groupChecks, targets, window);

        // Blocks until the dialog closes.
        window.ShowDialog();
    }
}
