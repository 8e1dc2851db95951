/*
 * Small handler objects tie the element-details panel's controls to the selected scene element.
 * Each holds the controls it reads, a delegate or element it writes, and an owning
 * ElementDetailsContext whose RefreshPreviews it calls after a change. A control event fires, the
 * handler checks or maps the control's value, writes it onto the element, then asks for fresh
 * previews. Async handlers check again after each await that the window's _item is still the same
 * element, because the selection can change while the web view runs a script. Batch settings copy
 * chosen scene settings to other scenes between undo captures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using PanotourStudio.Models;
using PanotourStudio.Services;
using UiStrings = Localization.UiStrings;
namespace PanotourStudio
{
    public partial class MainWindow
    {
        private sealed partial class ElementDetailsContext
        {
            /// <summary>
            /// Runs a script in the panorama web view made from two UiStrings pieces around the
            /// JSON-serialized element id, then copies the returned state onto the element; it does
            /// nothing until CoreWebView2 exists.
            /// </summary>
            internal async void OnHotspotPreviewRequested(object sender, RoutedEventArgs e)
            {
                if (Window.PanoWebView.CoreWebView2 == null) return;
                var result = await Window.PanoWebView.ExecuteScriptAsync(UiStrings.RS() + JsonSerializer.Serialize(Element.Id) + UiStrings.Rs());
                // The selection may have moved during the await, so the result is dropped unless
                // this element is still the window's _item.
                if (!ReferenceEquals(Window._item, Element)) return;
                // ExecuteScriptAsync returns the script result as JSON text; anything other than a
                // JSON object, such as null, is ignored below.
                using var state = JsonDocument.Parse(result);
                if (state.RootElement.ValueKind != JsonValueKind.Object) return;
                // Only Viewer elements take a frame start, read as an integer; Model3D elements
                // take yaw and pitch instead.
                if (Element.Type == SceneElementType.Viewer && state.RootElement.TryGetProperty(UiStrings.RT(), out var frame)) Element.FrameStart = frame.GetInt32();
                if (Element.Type == SceneElementType.Model3D && state.RootElement.TryGetProperty(UiStrings.Rt(), out var yaw))
                {
                    Element.ModelYaw = yaw.GetDouble();
                    // Pitch is read without a presence check, so the returned object must carry it
                    // whenever it carries yaw.
                    Element.ModelPitch = state.RootElement.GetProperty(UiStrings.RU()).GetDouble();
                }
                // The media panel is refreshed before the previews so both show the values just
                // captured.
                Window.RefreshHotspotMediaPanel();
                RefreshPreviews();
            }
            /// <summary>
            /// These one-line accessors match the Action and Func delegate fields of the handler
            /// classes below.
            /// </summary>
            internal void SetMediaVolume(double value) { Element.MediaVolume = value; }
            internal void SetMediaLoop(bool value) { Element.MediaLoop = value; }
            internal void SetPauseOtherMedia(bool value) { Element.PauseOtherMedia = value; }
            internal void SetMediaStart(double value) { Element.MediaStart = value; }
            internal void SetChromaEnabled(bool value) { Element.ChromaEnabled = value; }
            internal string GetChromaColor() => Element.ChromaColor;
            internal void SetChromaColor(string value) { Element.ChromaColor = value; }
            internal void SetChromaTolerance(double value) { Element.ChromaTolerance = value; }
            internal void SetChromaSoftness(double value) { Element.ChromaSoftness = value; }
        }
        private sealed class CheckBoxHandler
        {
            public Action<bool> Changed;
            public CheckBox ToggleBox;
            public ElementDetailsContext Owner;
            internal void OnClick(object sender, RoutedEventArgs e)
            {
                // An indeterminate check box, where IsChecked is null, is passed on as false.
                Changed(ToggleBox.IsChecked.GetValueOrDefault());
                Owner.RefreshPreviews();
            }
        }
        private sealed class VideoOptionsContext
        {
            public TextBlock FileNameLabel;
            public ElementDetailsContext Owner;
            internal void OnBrowseClick(object sender, RoutedEventArgs e)
            {
                // PickFile shows why a file is refused, and the poster then keeps its previous value.
                var poster = PickFile(HotspotLibrary.AssetFilter(SceneElementType.Image));
                // A null result means nothing usable was chosen, so the element and label stay as
                // they were.
                if (poster is null) return;
                Owner.Element.VideoPoster = poster;
                // The label shows only the file name, while the element keeps the full path.
                FileNameLabel.Text = Path.GetFileName(Owner.Element.VideoPoster);
                Owner.RefreshPreviews();
            }
            internal void OnClearPosterClick(object sender, RoutedEventArgs e)
            {
                // Clearing writes the same UiStrings value to both the element's poster and the
                // label.
                Owner.Element.VideoPoster = UiStrings.aJ();
                FileNameLabel.Text = UiStrings.aJ();
                Owner.RefreshPreviews();
            }
        }
        private sealed class NumberBoxHandler
        {
            public TextBox InputBox;
            public double MinValue;
            public double MaxValue;
            public Action<double> ValueApplied;
            public ElementDetailsContext Owner;
            internal void OnInputTextChanged(object sender, TextChangedEventArgs e)
            {
                // A value is applied only if it parses, is finite and lies within
                // MinValue..MaxValue inclusive. With a range of 0 to 1, typing 1.5 turns the
                // border red and the element keeps its last valid value. Parsing uses the current
                // culture.
                if (double.TryParse(InputBox.Text, out var value) && double.IsFinite(value) && value >= MinValue && value <= MaxValue)
                {
                    // ClearValue returns the border to its styled brush instead of fixing a new
                    // colour.
                    InputBox.ClearValue(Control.BorderBrushProperty);
                    ValueApplied(value);
                    Owner.RefreshPreviews();
                    return;
                }
                InputBox.BorderBrush = Brushes.IndianRed;
            }
        }
        private sealed class SliderHandler
        {
            public TextBlock LabelBlock;
            public string Prefix;
            public Slider Slider;
            public bool ShowDecimals;
            public Action<double> ValueApplied;
            public ElementDetailsContext Owner;
            internal void UpdateLabel()
            {
                // The label is the prefix, a separator and the slider value, formatted with one of
                // two format strings chosen by ShowDecimals.
                LabelBlock.Text = Prefix + UiStrings.MJ() + Slider.Value.ToString(ShowDecimals ? UiStrings.Mj() : UiStrings.MF());
            }
            internal void OnSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                // This runs on every value change while dragging, so the element and previews
                // follow the slider continuously.
                UpdateLabel();
                ValueApplied(Slider.Value);
                Owner.RefreshPreviews();
            }
        }
        private sealed class ColorButtonHandler
        {
            public Func<string> ColorSource;
            public Action<string> ColorApplied;
            public Button ColorButton;
            public ElementDetailsContext Owner;
            internal void OnPickColorClick(object sender, RoutedEventArgs e)
            {
                using var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true };
                // Text that FromHtml rejects with ArgumentException leaves the dialog on its
                // default colour.
                try { dialog.Color = System.Drawing.ColorTranslator.FromHtml(ColorSource()); }
                catch (ArgumentException) { }
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                // Stored as uppercase #RRGGBB with alpha dropped; R 255, G 128, B 0 becomes
                // #FF8000.
                ColorApplied($"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}");
                // The button is repainted from ColorSource, so it shows what the element actually
                // stored.
                ColorButton.Background = PageColorBrush(ColorSource());
                Owner.RefreshPreviews();
            }
        }
        private sealed class ResolutionLinkHandler
        {
            /// <summary>
            /// Re-entry guard: writing the other box's Text raises its TextChanged, which calls
            /// SyncDimension again, and this flag stops that call.
            /// </summary>
            public bool Syncing;
            public TextBox WidthBox;
            public TextBox HeightBox;
            public Func<double> WidthSource;
            public Func<double> HeightSource;
            public Action<double> ApplyWidth;
            public Func<bool> IsLinked;
            public Action<double> ApplyHeight;
            public CheckBox StickToPanoramaBox;
            public UniformGrid LockPanel;
            public ElementDetailsContext Owner;
            internal void SyncDimension(bool fromWidth)
            {
                if (Syncing) return;
                var box = fromWidth ? WidthBox : HeightBox;
                // Both dimensions must lie between 8 and 3840 inclusive; anything else marks the
                // box red and changes nothing.
                if (!double.TryParse(box.Text, out var value) || !double.IsFinite(value) || value < 8 || value > 3840)
                {
                    box.BorderBrush = Brushes.IndianRed;
                    return;
                }
                box.ClearValue(Control.BorderBrushProperty);
                Syncing = true;
                // The ratio comes from the stored size before the new value is applied, and falls
                // back to 1 if either side is not positive. With 1920 by 1080 stored, the ratio is
                // about 1.778, so typing width 960 sets height to 540.
                var ratio = WidthSource() > 0 && HeightSource() > 0 ? WidthSource() / HeightSource() : 1;
                if (fromWidth)
                {
                    ApplyWidth(value);
                    if (IsLinked())
                    {
                        // Clamping can break the ratio: with a ratio of 10, width 50 gives 5,
                        // which is raised to 8.
                        ApplyHeight(Math.Clamp(value / ratio, 8, 3840));
                        // The box shows the stored value, so it reflects any clamping.
                        HeightBox.Text = HeightSource().ToString(UiStrings.MF());
                    }
                }
                else
                {
                    ApplyHeight(value);
                    if (IsLinked())
                    {
                        ApplyWidth(Math.Clamp(value * ratio, 8, 3840));
                        WidthBox.Text = WidthSource().ToString(UiStrings.MF());
                    }
                }
                Syncing = false;
                Owner.RefreshPreviews();
            }
            internal void OnWidthChanged(object sender, TextChangedEventArgs e) => SyncDimension(true);
            internal void OnHeightChanged(object sender, TextChangedEventArgs e) => SyncDimension(false);
            internal void OnStickToPanoramaToggled(object sender, RoutedEventArgs e)
            {
                // Syncing is set so the text writes below do not reach SyncDimension. The 0
                // written when ticked would fail its minimum of 8 and turn the box red.
                Syncing = true;
                var sticks = StickToPanoramaBox.IsChecked.GetValueOrDefault();
                // While the element sticks to the panorama, the size and lock controls are
                // disabled.
                LockPanel.IsEnabled = !sticks;
                // Ticked sets both dimensions to 0 and unticked sets both to 50; the boxes then
                // show whatever the element now holds.
                ApplyWidth(sticks ? 0 : 50);
                ApplyHeight(sticks ? 0 : 50);
                WidthBox.Text = WidthSource().ToString(UiStrings.MF());
                HeightBox.Text = HeightSource().ToString(UiStrings.MF());
                Syncing = false;
                Owner.RefreshPreviews();
            }
        }
        private sealed class ContentCornersHandler
        {
            public ComboBox ContentCornersCombo;
            public ElementDetailsContext Owner;
            internal async void OnCornersSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                // Changes made while the window is filling the panel (_updating), or for an
                // element that is no longer selected, are ignored.
                if (Owner.Window._updating || !ReferenceEquals(Owner.Window._item, Owner.Element)) return;
                // Index 1 builds corners with PageCorners from the element's ath and atv; every
                // other index, including none, empties the list.
                Owner.Element.ContentCorners = ContentCornersCombo.SelectedIndex == 1 ? PageCorners(Owner.Element.Ath, Owner.Element.Atv) : new List<PagePoint>();
                await Owner.Window.UpdateSelectedHotspotPreviewAsync();
            }
            internal async void OnCornersClicked(object sender, RoutedEventArgs e)
            {
                if (!ReferenceEquals(Owner.Window._item, Owner.Element)) return;
                // Editing needs exactly four corners. Setting the combo to index 1 raises
                // SelectionChanged, and so creates them, only when it was not already 1.
                if (Owner.Element.ContentCorners.Count != 4)
                {
                    ContentCornersCombo.SelectedIndex = 1;
                    return;
                }
                await Owner.Window.UpdateSelectedHotspotPreviewAsync();
                // The preview update is awaited first, and readiness and selection are checked
                // again before the script for this element's id runs.
                if (!Owner.Window._previewReady || !ReferenceEquals(Owner.Window._item, Owner.Element)) return;
                await Owner.Window.PanoWebView.ExecuteScriptAsync(UiStrings.Ru() + JsonSerializer.Serialize(Owner.Element.Id) + UiStrings.IH());
            }
        }
        private sealed class TextAlignHandler
        {
            public ComboBox AlignCombo;
            public StackPanel OptionsPanel;
            public CheckBox AutoHeightCheck;
            public ElementDetailsContext Owner;
            internal void OnTextAlignChanged(object sender, SelectionChangedEventArgs e)
            {
                // Index 1 and 2 map to their own values; 0, -1 and any other index use the
                // default.
                Owner.Element.TextAlign = AlignCombo.SelectedIndex switch
                {
                    1 => UiStrings.ay(),
                    2 => UiStrings.aU(),
                    _ => UiStrings.at()
                };
                Owner.RefreshPreviews();
            }
            internal void OnAutoHeightToggled(object sender, RoutedEventArgs e)
            {
                OptionsPanel.IsEnabled = !AutoHeightCheck.IsChecked.GetValueOrDefault();
                // Auto height stores a line height of 0; unticking always restores 24, not any
                // earlier custom value.
                Owner.Element.LineHeight = OptionsPanel.IsEnabled ? 24 : 0;
                Owner.RefreshPreviews();
            }
        }
        private sealed class CaptionHandler
        {
            public ComboBox PositionCombo;
            public ComboBox WritingModeCombo;
            public TextAlignHandler Parent;
            internal void OnPositionChanged(object sender, SelectionChangedEventArgs e)
            {
                // Index 1, and any index other than 0, 2 or 3, falls to the last value.
                Parent.Owner.Element.CaptionPosition = PositionCombo.SelectedIndex switch
                {
                    0 => UiStrings.aT(),
                    2 => UiStrings.at(),
                    3 => UiStrings.aU(),
                    _ => UiStrings.js()
                };
                Parent.Owner.RefreshPreviews();
            }
            internal void OnWritingModeChanged(object sender, SelectionChangedEventArgs e)
            {
                Parent.Owner.Element.CaptionWritingMode = WritingModeCombo.SelectedIndex == 1 ? UiStrings.av() : UiStrings.jT();
                Parent.Owner.RefreshPreviews();
            }
        }
        private sealed class AssetNameMatcher
        {
            public string SourcePath;
            /// <summary>
            /// Plain == on strings, so this is an exact, case-sensitive ordinal match.
            /// </summary>
            internal bool MatchesSourcePath(HotspotAsset asset) => asset.SourcePath == SourcePath;
        }
        private sealed class BatchSectionContext
        {
            public StackPanel SettingsPanel;
            public MainWindow Host;
            internal void OnBatchSettingsClick(object sender, RoutedEventArgs e)
            {
                Host.ShowBatchSettings(SettingsPanel);
            }
        }
        private sealed class BatchSettingsContext
        {
            public TourScene SourceScene;
            public (TourScene, CheckBox)[] SceneCheckBoxes;
            public CheckBox SelectAllBox;
            public CheckBox[] OptionBoxes;
            public Window DialogWindow;
            public MainWindow Owner;
            /// <summary>
            /// Scenes are compared by Id, not by reference.
            /// </summary>
            internal bool IsOtherScene(TourScene scene) => scene.Id != SourceScene.Id;
            internal void OnSelectAllToggled(object sender, RoutedEventArgs e)
            {
                // The nullable state is copied as is, so an indeterminate select-all box makes
                // every scene box indeterminate.
                foreach (var entry in SceneCheckBoxes) entry.Item2.IsChecked = SelectAllBox.IsChecked;
            }
            internal void OnApplyClick(object sender, RoutedEventArgs e)
            {
                var targets = SceneCheckBoxes.Where(entry => entry.Item2.IsChecked == true).Select(entry => entry.Item1).ToArray();
                // Applying needs at least one ticked scene and at least one ticked option;
                // otherwise only a message is shown.
                if (targets.Length == 0 || !OptionBoxes.Any(box => box.IsChecked == true))
                {
                    MessageBox.Show(DialogWindow, UiStrings.Mk());
                    return;
                }
                // The confirmation text includes the number of target scenes; anything but OK
                // cancels.
                if (MessageBox.Show(DialogWindow, UiStrings.ML() + targets.Length + UiStrings.Ml(), UiStrings.MM(), MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                Owner.CaptureUndoState();
                // The option boxes are positional: the first four map to Apply's four flags in
                // order, so the array needs at least four entries.
                SceneSettingsTransfer.Apply(SourceScene, targets, OptionBoxes[0].IsChecked.GetValueOrDefault(), OptionBoxes[1].IsChecked.GetValueOrDefault(), OptionBoxes[2].IsChecked.GetValueOrDefault(), OptionBoxes[3].IsChecked.GetValueOrDefault());
                Owner.CaptureUndoState();
                // Setting DialogResult closes the window when it was opened with ShowDialog.
                DialogWindow.DialogResult = true;
            }
        }
        private sealed class GroupMatcher
        {
            public string GroupValue;
            public string GroupName;
            public Func<SceneElement, bool> Predicate;
            internal bool IsInGroup(SceneElement element) => element.Group == GroupName;
        }
        private sealed class GroupNameMatcher
        {
            public string TargetName;
            public GroupMatcher GroupFilter;
            /// <summary>
            /// Names match case-insensitively, so Hall matches HALL. When GroupValue equals the
            /// UiStrings value, the group's own name written exactly is excluded.
            /// </summary>
            internal bool MatchesName(string name) =>
                string.Equals(name, TargetName, StringComparison.OrdinalIgnoreCase) && (GroupFilter.GroupValue != UiStrings.BY() || name != GroupFilter.GroupName);
        }
        private sealed partial class CopyIdHandler
        {
            public string TextToCopy;
            public bool ShowFeedback;
            public Button CopyButton;
            public TextBlock StatusLabel;
            public MainWindow Owner;
            internal void OnCopyClick(object sender, RoutedEventArgs e)
            {
                // Clipboard.SetText rejects null, so TextToCopy must be set before a click.
                Clipboard.SetText(TextToCopy);
            }
        }
    }
}
