/*
 * Small context classes that carry state into event handlers, LINQ predicates and async work for
 * the main window. Preview refreshes start in PreviewRefreshContext, which holds the window's
 * preview lock while PreviewBuildContext builds the preview on a thread-pool thread. The refresh
 * then either runs an in-place scene-switch script in the WebView or navigates it to the rebuilt
 * preview. ProjectOpenContext loads a recent project and resets the window's project, undo and
 * selection state before refreshing. ElementDetailsContext fills the hotspot inspector with
 * expander sections and controls, each wired to a handler object that writes changes back to the
 * selected element through delegates such as the getters and setters declared here.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Localization;
using PanotourStudio.Models;
using PanotourStudio.Services;
using Microsoft.Web.WebView2.Core;
using WinForms = System.Windows.Forms;

namespace PanotourStudio;

public partial class MainWindow : Window
{
    private sealed partial class SceneViewChangeContext
    {
        /// <summary>
        /// Wraps ScriptArgument between the two UiStrings pieces and runs the result in the preview
        /// WebView; the script's return value is ignored.
        /// </summary>
        internal async Task RunScriptAsync()
        {
            await Window.PanoWebView.ExecuteScriptAsync(UiStrings.RP() + ScriptArgument + UiStrings.Rp());
        }
    }

    /// <summary>
    /// LINQ predicate holder: Spot must be assigned before MatchesTargetScene is used, or the
    /// comparison throws a NullReferenceException.
    /// </summary>
    private sealed class SandTableSceneFilter
    {
        public SandTableSpot Spot;

        internal bool MatchesTargetScene(TourScene scene) => scene.Id == Spot.TargetSceneId;
    }

    private sealed class SandTableSpotFilter
    {
        public SandTableSpot Spot;

        internal bool MatchesTargetScene(TourScene scene) => scene.Id == Spot.TargetSceneId;
    }

    private sealed class SandTableLinkFilter
    {
        public SandTableSpot Spot;

        internal bool MatchesTargetScene(TourScene scene) => scene.Id == Spot.TargetSceneId;
    }

    private sealed class SandTableTargetFilter
    {
        public SandTableSpot Spot;

        internal bool MatchesTargetScene(TourScene scene) => scene.Id == Spot.TargetSceneId;
    }

    /// <summary>
    /// Carries one preview refresh request. Revision is captured when the request is made, so any
    /// later request bumps the window's _previewRevision and makes this one stop at its next check.
    /// </summary>
    private sealed class PreviewRefreshContext
    {
        public MainWindow Window;
        public int Revision;
        public TourProject Project;
        public string? SceneId;
        public bool NavigateOnly;

        internal async Task RunRefreshAsync()
        {
            // Serialises refreshes so that two builds never write the preview at the same time;
            // the finally block releases the lock on every early return as well.
            await Window._previewBuildLock.WaitAsync();
            try
            {
                var build = new PreviewBuildContext { Parent = this };
                // A newer request may have been queued while this one waited for the lock, in
                // which case building would be wasted work.
                if (Revision != Window._previewRevision) return;

                var editExpiry = await LicenseService.GetEditingExpiryAsync();
                // The timestamp passed to the build is the editing expiry in Unix milliseconds, or
                // 0 when there is no expiry.
                build.Timestamp = editExpiry.HasValue ? editExpiry.Value.ToUnixTimeMilliseconds() : 0L;
                await Task.Run(build.BuildPreviewHtml);
                // Each await can let the user change revision or scene, so the check is repeated
                // after every await before the WebView is touched.
                if (Revision != Window._previewRevision || Window._scene?.Id != SceneId) return;
                Window.PanoWebView.Visibility = Visibility.Visible;

                build.TargetScene = Project.Scenes.FirstOrDefault(MatchesSceneId);
                // The preview is in 3D mode if any scene has the type "panorama3D"; this flag is
                // compared with the mode the current page was loaded in.
                var requires3D = Project.Scenes.Any(scene => scene.SceneType == "panorama3D");
                // An in-place switch is only tried when a full reload was not requested, the 3D
                // mode is unchanged and the target scene exists; otherwise control falls through
                // to navigation.
                if (!NavigateOnly && Window._previewUses3D == requires3D && build.TargetScene != null)
                {
                    var script = await Task.Run(build.BuildSwitchScript);
                    if (Revision != Window._previewRevision || Window._scene?.Id != SceneId) return;
                    var switched = await Window.PanoWebView.ExecuteScriptAsync(script);
                    // ExecuteScriptAsync returns the script result as JSON, so a true result
                    // arrives as the text "true", which is what the lowercased TrueString gives.
                    if (switched == bool.TrueString.ToLowerInvariant())
                    {
                        if (Revision != Window._previewRevision || Window._scene?.Id != SceneId) return;
                        Window.CanvasHint.Visibility = Visibility.Collapsed;
                        return;
                    }
                }

                if (Revision != Window._previewRevision || Window._scene?.Id != SceneId) return;
                // Appending the current Unix milliseconds makes each navigation URL distinct, so
                // the WebView loads the rebuilt files rather than reusing the previous page.
                Window.PanoWebView.CoreWebView2.Navigate(Window._previewService.PreviewUrl + DateTimeOffset.Now.ToUnixTimeMilliseconds());
                // The 3D flag is only updated on a full navigation, because only a fresh page load
                // changes which mode is actually running.
                Window._previewUses3D = requires3D;
                Window.CanvasHint.Visibility = Visibility.Collapsed;
            }
            finally
            {
                Window._previewBuildLock.Release();
            }
        }

        internal bool MatchesSceneId(TourScene scene) => scene.Id == SceneId;
    }

    /// <summary>
    /// Methods are passed to Task.Run, so they read the parent's project, scene id and window
    /// service from a worker thread.
    /// </summary>
    private sealed class PreviewBuildContext
    {
        public long Timestamp;
        public TourScene? TargetScene;
        public PreviewRefreshContext Parent;

        internal string BuildPreviewHtml() => Parent.Window._previewService.BuildPreview(Parent.Project, Parent.SceneId, Timestamp);

        internal string BuildSwitchScript() => KrpanoExporter.BuildSceneSwitchScript(Parent.Project, TargetScene, Parent.Window._previewService.PreviewFolder);
    }

    private sealed class DialogOkHandler
    {
        public Window Dialog;

        /// <summary>
        /// Setting DialogResult on a window shown with ShowDialog closes it and makes ShowDialog
        /// return true.
        /// </summary>
        internal void OnOkClick(object sender, RoutedEventArgs e) => Dialog.DialogResult = true;
    }

    /// <summary>
    /// Predicates for LINQ lookups of a scene, element or page by id; each compares only its own
    /// field, so unused ids may stay null.
    /// </summary>
    private sealed class ElementIdFilter
    {
        public string SceneId;
        public string ElementId;
        public string PageId;

        internal bool MatchesScene(TourScene scene) => scene.Id == SceneId;

        internal bool MatchesElement(SceneElement element) => element.Id == ElementId;

        internal bool MatchesPage(PageElement page) => page.Id == PageId;
    }

    private sealed class ElementIdMatcher
    {
        public string SceneId;
        public string ElementId;
        public string PageId;

        internal bool MatchesScene(TourScene scene) => scene.Id == SceneId;

        internal bool MatchesElement(SceneElement element) => element.Id == ElementId;

        internal bool MatchesPage(PageElement page) => page.Id == PageId;
    }

    private sealed class CaseInsensitiveMatcher
    {
        public string Expected;

        /// <summary>
        /// Ordinal, case-insensitive equality; two nulls compare equal, and null never equals a
        /// non-null string.
        /// </summary>
        internal bool Matches(string item) => string.Equals(item, Expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The order of steps matters: the saved snapshot is taken right after loading, and undo is
    /// reset before any refresh. The first scene is selected, or null for a project with no scenes,
    /// and the item selections are cleared so that no stale element from the previous project stays
    /// selected. If Load throws, none of the window's fields have been changed yet.
    /// </summary>
    private sealed class ProjectOpenContext
    {
        public RecentProjectEntry Entry;
        public MainWindow Window;

        internal async Task OpenProjectAsync()
        {
            Window._project = ProjectStore.Load(Entry.Path);
            Window._savedProjectSnapshot = ProjectStore.Snapshot(Window._project);
            Window.ResetUndoHistory();
            Window._scene = Window._project.Scenes.FirstOrDefault();
            Window._item = null;
            Window._pageItem = null;
            Window.RefreshAll(true);
            Window.RememberProject(Entry.Path);
            await Window.RefreshPreviewAsync(true);
        }
    }

    // Layout for the right-side Hotspot inspector: every control sits at the tiny panel width.
    private sealed partial class ElementDetailsContext
    {
        public MainWindow Window;
        public SceneElement Element;
        /// <summary>
        /// Headers of sections the user had open, so rebuilding the panel keeps their expanded
        /// state.
        /// </summary>
        public HashSet<object> ExpandedHeaders;
        public ComboBox FontCombo;

        internal void RefreshPreviews()
        {
            // Skips refreshes caused by programmatic updates, and those from controls whose
            // element is no longer the selected item.
            if (Window._updating || !ReferenceEquals(Window._item, Element)) return;
            Window.RefreshHotspotTextPreview();
            Window.DebouncePreview();
        }

        internal StackPanel AddSection(string header)
        {
            var panel = new StackPanel { Margin = new Thickness(4, 8, 4, 10) };
            // The header text is also stored in Tag, and the section starts expanded only if that
            // header is in ExpandedHeaders.
            var expander = new Expander { Header = header, Tag = header, Content = panel, IsExpanded = ExpandedHeaders.Contains(header), Margin = new Thickness(0, 10, 0, 0) };
            Window.HotspotDetailsPanel.Children.Add(expander);
            return panel;
        }

        internal void AddCheckBox(StackPanel parent, string text, bool value, Action<bool> onChanged)
        {
            // The handler object keeps both the checkbox and the callback, so the Click event can
            // report the new state.
            var handler = new CheckBoxHandler { Owner = this, Changed = onChanged };
            handler.ToggleBox = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 5, 0, 5) };
            handler.ToggleBox.Click += handler.OnClick;
            parent.Children.Add(handler.ToggleBox);
        }

        internal void AddNumberBox(StackPanel parent, string text, double value, double min, double max, Action<double> onChanged)
        {
            var handler = new NumberBoxHandler { Owner = this, MinValue = min, MaxValue = max, ValueApplied = onChanged };
            parent.Children.Add(new TextBlock { Text = text, Margin = new Thickness(0, 5, 0, 3) });
            // The value is formatted with the number box format and with CurrentCulture as
            // the format provider.
            handler.InputBox = new TextBox { Text = value.ToString(TourProject.NumberBoxFormat, CultureInfo.CurrentCulture) };
            handler.InputBox.TextChanged += handler.OnInputTextChanged;
            parent.Children.Add(handler.InputBox);
        }

        /// <summary>
        /// The label text is built by the handler from Prefix and the slider value; showDecimals
        /// controls how that value is shown.
        /// </summary>
        internal void AddSlider(StackPanel parent, string text, double value, double min, double max, Action<double> onChanged, bool showDecimals = false)
        {
            var handler = new SliderHandler { Owner = this, Prefix = text, ShowDecimals = showDecimals, ValueApplied = onChanged };
            handler.LabelBlock = new TextBlock { Margin = new Thickness(0, 6, 0, 3) };
            // The initial value is clamped into range, e.g. 150 with max 100 shows 100. Math.Clamp
            // throws if min is greater than max.
            handler.Slider = new Slider { Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max) };
            handler.UpdateLabel();
            // ValueChanged is subscribed only after Value is set, so building the slider does not
            // fire onChanged.
            handler.Slider.ValueChanged += handler.OnSliderChanged;
            parent.Children.Add(handler.LabelBlock);
            parent.Children.Add(handler.Slider);
        }

        internal void AddColorButton(StackPanel parent, string tooltip, Func<string> color, Action<string> onChanged)
        {
            var handler = new ColorButtonHandler { Owner = this, ColorSource = color, ColorApplied = onChanged };
            parent.Children.Add(new TextBlock { Text = tooltip, Margin = new Thickness(0, 6, 0, 3) });
            // The button's background is taken from the colour getter at build time.
            handler.ColorButton = new Button { ToolTip = tooltip, Background = PageColorBrush(handler.ColorSource()), Width = 48, Height = 26,
                HorizontalAlignment = HorizontalAlignment.Left, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
            handler.ColorButton.Click += handler.OnPickColorClick;
            parent.Children.Add(handler.ColorButton);
        }

        internal void AddSizeRow(StackPanel parent, Func<double> getWidth, Func<double> getHeight, Action<double> setWidth, Action<double> setHeight,
            Func<bool> isLinked, Action<bool> setLinked)
        {
            var handler = new ResolutionLinkHandler { Owner = this, WidthSource = getWidth, HeightSource = getHeight, ApplyWidth = setWidth, IsLinked = isLinked, ApplyHeight = setHeight };
            // The stick-to-panorama box starts checked when both stored sizes are 0, and while it
            // is checked the size boxes are disabled.
            handler.StickToPanoramaBox = new CheckBox { Content = AppLanguage.Get("Spot3D.StickToPano"), IsChecked = handler.WidthSource() == 0 && handler.HeightSource() == 0 };
            parent.Children.Add(handler.StickToPanoramaBox);
            handler.LockPanel = new UniformGrid { Columns = 2 };
            handler.WidthBox = new TextBox { Text = handler.WidthSource().ToString(TourProject.NumberBoxFormat), Margin = new Thickness(0, 0, 5, 0), ToolTip = AppLanguage.Get("Spot3D.PitchTip") };
            handler.HeightBox = new TextBox { Text = handler.HeightSource().ToString(TourProject.NumberBoxFormat), ToolTip = AppLanguage.Get("Spot3D.YawTip") };
            foreach (var field in new[] { (AppLanguage.Get("Spot3D.Pitch"), handler.WidthBox), (AppLanguage.Get("Spot3D.Yaw"), handler.HeightBox) })
            {
                var panel = new StackPanel(); panel.Children.Add(new TextBlock { Text = field.Item1 }); panel.Children.Add(field.Item2); handler.LockPanel.Children.Add(panel);
            }
            handler.LockPanel.IsEnabled = !handler.StickToPanoramaBox.IsChecked.GetValueOrDefault();
            parent.Children.Add(handler.LockPanel);
            // Syncing starts false, and the TextChanged handlers are attached only after the boxes
            // have their initial text, so setting that text does not write back.
            handler.Syncing = false;
            handler.WidthBox.TextChanged += handler.OnWidthChanged;
            handler.HeightBox.TextChanged += handler.OnHeightChanged;
            handler.StickToPanoramaBox.Click += handler.OnStickToPanoramaToggled;
            // The linked state is a plain checkbox wired straight to setLinked through
            // AddCheckBox.
            AddCheckBox(parent, AppLanguage.Get("Spot3D.FreePlane"), handler.IsLinked(), setLinked);
        }

        internal double GetIconWidth() => Element.IconWidth;
        internal double GetIconHeight() => Element.IconHeight;
        internal void SetIconWidth(double v) => Element.IconWidth = v;
        internal void SetIconHeight(double v) => Element.IconHeight = v;
        internal bool GetIconAspectLocked() => Element.IconAspectLocked;
        internal void SetIconAspectLocked(bool v) => Element.IconAspectLocked = v;

        internal void OnFontSelected(object sender, SelectionChangedEventArgs e)
        {
            // Only string items are used; the displayed font name is mapped through
            // FontNames.Source before it is stored.
            if (FontCombo.SelectedItem is string f) { Element.TitleFontFamily = FontNames.Source(f); RefreshPreviews(); }
        }

        internal void SetTitleFontSize(double v) => Element.TitleFontSize = v;
        internal string GetTitleColor() => Element.TitleColor;
        internal void SetTitleColor(string v) => Element.TitleColor = v;
        internal string GetTitleBackground() => Element.TitleBackground;
        internal void SetTitleBackground(string v) => Element.TitleBackground = v;
        internal void SetTitleOpacity(double v) => Element.TitleOpacity = v;
        internal double GetContentWidth() => Element.ContentWidth;
        internal double GetContentHeight() => Element.ContentHeight;
        internal void SetContentWidth(double v) => Element.ContentWidth = v;
        internal void SetContentHeight(double v) => Element.ContentHeight = v;
        internal bool GetContentAspectLocked() => Element.ContentAspectLocked;
        internal void SetContentAspectLocked(bool v) => Element.ContentAspectLocked = v;
        internal void SetCaptionWidth(double v) => Element.CaptionWidth = v;
        internal void SetCaptionHeight(double v) => Element.CaptionHeight = v;
        internal void SetBold(bool v) => Element.Bold = v;
        internal void SetItalic(bool v) => Element.Italic = v;
        internal void SetUnderline(bool v) => Element.Underline = v;
        internal void SetLetterSpacing(double v) => Element.LetterSpacing = v;
        internal void SetLineHeight(double v) => Element.LineHeight = v;
        /// <summary>
        /// The control value is 1-based and the stored frame is 0-based; the cast truncates, so 1
        /// stores 0 and 2.7 stores 1.
        /// </summary>
        internal void SetFrameStart(double v) => Element.FrameStart = (int)v - 1;
        internal void SetFrameRate(double v) => Element.FrameRate = v;
        internal void SetFrameAutoPlay(bool v) => Element.FrameAutoPlay = v;

        internal void OnAssetsChanged(object sender, RoutedEventArgs e)
        {
            // Asset paths are reordered with HotspotLibrary.NaturalOrder before the list is
            // rebuilt.
            var paths = HotspotLibrary.NaturalOrder(Element.Assets.Select(a => a.SourcePath)).ToArray();
            // Select is lazy, but ToList runs before the assignment, so CreateAsset still searches
            // the old asset list.
            Element.Assets = paths.Select(CreateAsset).ToList();
            // The element's main path follows the first asset after reordering, or is empty when
            // no assets remain.
            Element.SourcePath = Element.Assets.FirstOrDefault()?.SourcePath ?? "";
            Window.RefreshHotspotMediaPanel();
            RefreshPreviews();
        }

        /// <summary>
        /// Maps a path back to an existing asset object, so the reordered list keeps the original
        /// asset instances rather than creating new ones.
        /// </summary>
        internal HotspotAsset CreateAsset(string path)
        {
            var matcher = new AssetNameMatcher { SourcePath = path };
            // First throws if no asset matches; the paths come from the same asset list, so each
            // one is expected to match.
            return Element.Assets.First(matcher.MatchesSourcePath);
        }

        internal void SetModelYaw(double v) => Element.ModelYaw = v;
        internal void SetModelPitch(double v) => Element.ModelPitch = v;
        internal void SetModelLight(double v) => Element.ModelLight = v;
        internal string GetModelBackground() => Element.ModelBackground;
        internal void SetModelBackground(string v) => Element.ModelBackground = v;
        internal void SetModelTransparent(bool v) => Element.ModelTransparent = v;
        internal void SetModelAutoRotate(bool v) => Element.ModelAutoRotate = v;
    }
}
