/*
 * Handles several main-window concerns: a dark/light theme remembered in a local text file,
 * icon-list click gestures and the Delete key, delete and export confirmation prompts, undo
 * snapshots, and a recent-projects list kept as JSON. Theme changes swap merged resource
 * dictionaries in place. A single icon click is held on a timer for the system double-click time
 * so a double click can cancel it. Undo states are whole-project snapshots taken after each
 * completed dispatcher operation, except while the _restoringUndo, _updating or _refreshingPages
 * flags are set. _refreshingRecent keeps list rebuilds from acting as a user's pick.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using PanotourStudio.Models;
using PanotourStudio.Services;
using System.Security.Cryptography;
using System.Windows.Input;
using System.Windows.Threading;
using System.Linq;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Numerics;
using System.Runtime.InteropServices;
using System.IO;
namespace PanotourStudio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set from the appearance file and flipped by the appearance button; true means the dark
    /// dictionaries are active.
    /// </summary>
    private bool _darkAppearance;
    private readonly DispatcherTimer _iconClickTimer = new();
    /// <summary>
    /// Captured when a single click is queued, so a delayed apply targets the element selected at
    /// click time even if selection moves before the timer fires.
    /// </summary>
    private PanotourStudio.Models.SceneElement _pendingIconItem;
    private string _pendingIconPath;
    private Point _iconPointerStart;
    private IconChoice _pressedIcon;
    /// <summary>
    /// When set, mouse-up does not queue a single-click apply.
    /// </summary>
    private bool _iconDoubleClick;
    private string _dragIconToken;
    private string _dragIconPath;
    private TourScene _dragIconScene;
    /// <summary>
    /// Guards against a second delete prompt, since both the Delete key and the delete commands
    /// lead to ConfirmElementDeletion.
    /// </summary>
    private bool _deleteConfirmationOpen;
    /// <summary>
    /// A list rather than a stack so CaptureUndoState can drop the oldest entry when the cap is
    /// passed.
    /// </summary>
    private readonly List<string> _undoStates = new();
    private readonly Stack<string> _redoStates = new();
    private bool _restoringUndo;
    private bool _refreshingRecent;
    private bool _filteringHotspots;
    private string _hotspotLibraryScene;
    private bool _packagingProject;
    private PageElement _pageItem;
    private bool _refreshingPages;
    private Point _sceneDragOrigin;
    private TourScene _dragScene;
    private SceneDragAdorner _sceneDragAdorner;
    private readonly ComboBox _webSource;
    private readonly ComboBox _webMode;
    private readonly ComboBox _webDesktopUnit;
    private readonly ComboBox _webMobileUnit;
    private readonly TextBox _webDesktopWidth;
    private readonly TextBox _webDesktopHeight;
    private readonly TextBox _webMobileWidth;
    private readonly TextBox _webMobileHeight;
    private readonly CheckBox _webPopup;
    private readonly CheckBox _webPause;
    private readonly StackPanel _webLocal;
    private readonly TextBlock _webRoot;
    private readonly KrpanoPreviewService _previewService = new();
    private TourProject _project;
    private TourScene _scene;
    private PanotourStudio.Models.SceneElement _item;
    private EditorModule _activeModule = EditorModule.Hotspot;
    private readonly DispatcherTimer _previewDebounceTimer;
    private List<IconChoice> _iconChoices = [];
    private bool _previewReady;
    private bool _updating;
    private bool _draggingSandSpot;
    private string _savedProjectSnapshot = "";
    private readonly System.Threading.SemaphoreSlim _previewBuildLock = new(1, 1);
    private bool _importingPanorama;
    private int _previewRevision;
    private bool _exporting;
    private bool _addingScene;
    private bool _previewUses3D;

    private static string AppearanceFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PanotourStudio", "appearance.txt");

    private void InitializeAppearance()
    {
        // A missing file means dark; any content other than "Light" also means dark. If the read
        // throws an IOException, the field keeps its default of false, so the light theme is used.
        try { _darkAppearance = !File.Exists(AppearanceFile) || File.ReadAllText(AppearanceFile).Trim() != "Light"; }
        catch (IOException) { }
        ApplyAppearance();
    }

    private void ApplyAppearance()
    {
        var dark = _darkAppearance;
        void Replace(string darkSource, string lightSource, string brush)
        {
            // This decides which way to swap. Only dictionaries whose Source ends with the file for
            // the theme being left are touched, so running it again in the same theme changes
            // nothing.
            var from = dark ? lightSource : darkSource;
            var to = dark ? darkSource : lightSource;
            for (var i = 0; i < Resources.MergedDictionaries.Count; i++)
            {
                if (Resources.MergedDictionaries[i].Source?.OriginalString is not ({ } source) ||
                    !source.EndsWith("/" + from, StringComparison.Ordinal)) continue;
                // Keeps the dictionary's path and changes only the file name, so the replacement
                // loads from the same folder as the dictionary it replaces.
                var replacement = new ResourceDictionary { Source = new Uri(source.Replace(from, to), UriKind.RelativeOrAbsolute) };
                // The new dictionary's Background entry is overwritten with the window resource
                // named by brush, when it has one.
                if (replacement.Contains("Background")) replacement["Background"] = Resources[brush];
                Resources.MergedDictionaries[i] = replacement;
            }
        }
        Replace("Dark.xaml", "Light.xaml", "Page");
        Replace("ControlDark.xaml", "ControlLight.xaml", "ControlBack");
        Replace("ControlDark.xaml", "ControlLight.xaml", "ControlMid");
        Replace("InputDark.xaml", "InputLight.xaml", "InputBack");
        Replace("BlueDark.xaml", "BlueLight.xaml", "BlueAction");
        Replace("Text.xaml", "TextMuted.xaml", "Muted");
        Replace("TitlebarDark.xaml", "TitlebarLight.xaml", "TitlebarBorder");
        Replace("ActionDark.xaml", "ActionLight.xaml", "ActionBorder");
        Replace("ToolbarDark.xaml", "ToolbarLight.xaml", "ToolbarBorder");
        Replace("StatusDark.xaml", "StatusLight.xaml", "StatusBorder");
        // Null-checked in case this runs before the named button exists. The label names the theme
        // a click switches to: light while dark is active, and dark otherwise.
        if (AppearanceButton != null)
            AppearanceButton.Content = _darkAppearance ? "浅色" : "深色";
    }

    private void Appearance_Click(object sender, RoutedEventArgs e)
    {
        // The theme switches even if saving fails below; only the next start is affected by a
        // failed write.
        _darkAppearance = !_darkAppearance;
        ApplyAppearance();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppearanceFile)!);
            File.WriteAllText(AppearanceFile, _darkAppearance ? "Dark" : "Light");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("外观设置保存失败：" + error.Message);
        }
    }

    private void InitializeEditorGestures()
    {
        // Matching the system double-click time means a second click always arrives before a
        // pending single-click apply would run.
        _iconClickTimer.Interval = TimeSpan.FromMilliseconds(System.Windows.Forms.SystemInformation.DoubleClickTime);
        _iconClickTimer.Tick += (_, _) => ApplyPendingIconImage();

        foreach (var list in new[] { IconStyleList, UserIconList })
        {
            list.PreviewKeyUp += IconList_PreviewKeyUp;
            list.PreviewMouseLeftButtonDown += IconList_PreviewLeftButtonDown;
            list.PreviewMouseLeftButtonUp += (_, _) =>
            {
                // A press that became a double click or a drag leaves nothing to queue;
                // _pressedIcon is cleared either way so a later mouse-up does not reuse it.
                if (!_iconDoubleClick && _pressedIcon is { } pressed) QueueIconClick(pressed.RuntimePath);
                _pressedIcon = null;
            };
            list.PreviewMouseMove += IconList_PreviewMouseMove;
        }

        PreviewKeyDown += (_, e) =>
        {
            // Delete with any modifier, or while typing in a text box, password box or editable
            // combo box, is left to the focused control.
            if (e.Key != Key.Delete || Keyboard.Modifiers != ModifierKeys.None || IsTextEditing(Keyboard.FocusedElement)) return;
            if (!HasSelectedEditorElement()) return;
            // Marked handled even on key repeat, so holding Delete deletes once and the repeats
            // are not passed on to other handlers.
            e.Handled = true;
            if (!e.IsRepeat) DeleteSelectedEditorElement();
        };
        // Stops a queued icon apply from firing after the window has closed.
        Closed += (_, _) => CancelIconClick();
    }

    private static bool IsTextEditing(IInputElement element) =>
        element is System.Windows.Controls.Primitives.TextBoxBase or PasswordBox ||
        element is ComboBox combo && combo.IsEditable;

    private bool HasSelectedEditorElement() =>
        _activeModule == EditorModule.Hotspot && _item != null || _activeModule == EditorModule.Page && _pageItem != null;

    private void DeleteSelectedEditorElement()
    {
        if (_deleteConfirmationOpen) return;
        if (_activeModule == EditorModule.Hotspot) DeleteElement_OnClick(this, new RoutedEventArgs());
        else if (_activeModule == EditorModule.Page) DeletePage(this, new RoutedEventArgs());
    }

    private bool ConfirmElementDeletion(string name)
    {
        if (_deleteConfirmationOpen) return false;
        _deleteConfirmationOpen = true;
        try
        {
            // No is the default button, so pressing Enter does not delete.
            return MessageBox.Show(this, "确定删除“" + name + "”吗？此操作无法撤销。", "删除元素", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        }
        finally { _deleteConfirmationOpen = false; }
    }

    private void QueueIconClick(string path)
    {
        // A newer click replaces any pending one, so at most one icon apply waits on the timer.
        CancelIconClick();
        if (_updating || _item == null) return;
        _pendingIconItem = _item;
        _pendingIconPath = path;
        _iconClickTimer.Start();
    }

    private void CancelIconClick()
    {
        _iconClickTimer.Stop();
        _pendingIconItem = null;
        _pendingIconPath = null;
    }

    private bool ConfirmNonEmptyExport()
    {
        var window = new Window
        {
            Owner = this, Title = "导出确认", Width = 460,
            SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
        };
        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(new TextBlock
        {
            Text = "导出文件夹已有内容。继续导出将清空此文件夹中所有已有的文件和子文件夹。确定继续导出吗？",
            TextWrapping = TextWrapping.Wrap
        });
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
        var confirm = new Button { Content = "清空并导出", MinWidth = 100, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 12, 0) };
        // Cancel is both default and cancel, so Enter and Esc both decline. Only the confirm
        // button sets DialogResult to true; closing the window also counts as no.
        var cancel = new Button { Content = "取消", MinWidth = 80, Padding = new Thickness(10, 6, 10, 6), IsCancel = true, IsDefault = true };
        confirm.Click += (_, _) => { window.DialogResult = true; window.Close(); };
        actions.Children.Add(confirm); actions.Children.Add(cancel);
        content.Children.Add(actions);
        window.Content = content;
        return window.ShowDialog() == true;
    }

    private static string RecentFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PanotourStudio", "recent.json");

    private void InitializeProjectHistory()
    {
        // Seeds the undo list with the current project as its baseline entry.
        ResetUndoHistory();
        RefreshRecentProjects();
        // A snapshot is compared after every dispatcher operation, so edits are recorded without
        // each handler having to call CaptureUndoState.
        Dispatcher.Hooks.OperationCompleted += HistoryOperationCompleted;
        Closed += (_, _) => Dispatcher.Hooks.OperationCompleted -= HistoryOperationCompleted;
        PreviewKeyDown += async (_, e) =>
        {
            // Requires Ctrl alone; Ctrl+Shift+Z and held keys are ignored, as are keys aimed at
            // text entry.
            if (Keyboard.Modifiers != ModifierKeys.Control || e.IsRepeat || IsTextEntry(e.OriginalSource)) return;
            if (e.Key == Key.Z) { e.Handled = true; await UndoAsync(); }
            else if (e.Key == Key.Y) { e.Handled = true; await RedoProjectAsync(); }
        };
    }

    private void HistoryOperationCompleted(object? sender, DispatcherHookEventArgs e) => CaptureUndoState();

    private void ResetUndoHistory()
    {
        _undoStates.Clear(); _redoStates.Clear();
        _undoStates.Add(ProjectStore.Snapshot(_project));
    }

    private void CaptureUndoState()
    {
        if (_restoringUndo || _updating || _refreshingPages) return;
        var state = ProjectStore.Snapshot(_project);
        // Operations that did not change the project produce an identical snapshot and add
        // nothing.
        if (_undoStates.Count > 0 && _undoStates[^1] == state) return;
        // A new change ends the redo chain.
        _redoStates.Clear();
        _undoStates.Add(state);
        // Keeps the baseline plus 100 changes: adding the 102nd state removes the oldest, so undo
        // can go back at most 100 steps.
        if (_undoStates.Count > 101) _undoStates.RemoveAt(0);
    }

    private List<string> ReadRecentProjects()
    {
        // A missing file raises FileNotFoundException, an IOException, and gives an empty list; a
        // JSON null also gives an empty list.
        try { return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(RecentFile)) ?? []; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    private void RefreshRecentProjects()
    {
        _refreshingRecent = true;
        // The first entry is a placeholder with an empty path; RecentProject_Changed ignores it.
        RecentProjectsBox.ItemsSource = new[] { new RecentProjectEntry("", "最近打开") }
            .Concat(ReadRecentProjects().Select(path => new RecentProjectEntry(path, System.IO.Path.GetFileNameWithoutExtension(path))))
            .ToArray();
        // Reselecting the placeholder lets the same project be chosen again later. The flag keeps
        // this from opening anything.
        RecentProjectsBox.SelectedIndex = 0;
        _refreshingRecent = false;
    }

    private void RememberProject(string path)
    {
        try
        {
            var projects = ReadRecentProjects();
            // Removes the path whichever case it was stored in, so reopening a project moves it to
            // the front instead of duplicating it.
            projects.RemoveAll(value => string.Equals(value, path, StringComparison.OrdinalIgnoreCase));
            projects.Insert(0, path);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(RecentFile)!);
            // Keeps 12 entries; with 12 stored, remembering a new path drops the oldest.
            File.WriteAllText(RecentFile, JsonSerializer.Serialize(projects.Take(12)));
            RefreshRecentProjects();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "最近项目记录保存失败：" + error.Message);
        }
    }

    private async void RecentProject_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshingRecent || RecentProjectsBox.SelectedItem is not RecentProjectEntry recent || recent.Path.Length == 0) return;
        // As with Open, unsaved changes are saved or dropped by the user's choice; a cancel keeps the project.
        if (!ConfirmUnsavedChanges()) { RefreshRecentProjects(); return; }
        await TryAsync(new ProjectOpenContext { Entry = recent, Window = this }.OpenProjectAsync);
    }
}
