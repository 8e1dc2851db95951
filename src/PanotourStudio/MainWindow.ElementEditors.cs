/*
 * Event handlers that open the preview's editors for the selected item, plus one native dialog for
 * subtitles and the element list's selection handler. Most handlers build one script string by
 * joining UiStrings results with JSON-serialized values and run it in PanoWebView. They share
 * window state: _previewReady and _scene gate most of them, and _activeModule decides whether the
 * page item (_pageItem) or the scene element (_item) is the target. The subtitle editor works on a
 * copy of the cues and writes them back, sorted, only when confirmed; it then captures undo state
 * and refreshes the preview.
 */
using PanotourStudio.Models;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace PanotourStudio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns without doing anything when the preview isn't ready, there is no scene, or the
        /// active module has no selected item. Otherwise it sends the item together with a payload
        /// of id/name pairs for every scene and for the current scene's items.
        /// </summary>
        private async void EditInteractions_Click(object sender, RoutedEventArgs e)
        {
            if (!_previewReady || _scene == null)
            {
                return;
            }

            // In the Page module the page item is the target; in every other module the scene
            // element is.
            object? target = _activeModule == EditorModule.Page ? _pageItem : _item;
            if (target == null)
            {
                return;
            }

            // The null-forgiving operators rely on the target check above, which tested the same
            // field for the same module.
            var id = _activeModule == EditorModule.Page ? _pageItem!.Id : _item!.Id;
            // The item list holds the current scene's page elements first, followed by its scene
            // elements.
            var payload = new SceneGraphPayload<string, string, IEnumerable<IdNamePair<string, string>>, IEnumerable<IdNamePair<string, string>>>(
                _scene.Id,
                id,
                _project.Scenes.Select(scene => new IdNamePair<string, string>(scene.Id, scene.Name)),
                _scene.PageElements.Select(item => new IdNamePair<string, string>(item.Id, item.Name))
                    .Concat(_scene.Elements.Select(item => new IdNamePair<string, string>(item.Id, item.Name))));
            await PanoWebView.ExecuteScriptAsync(Localization.UiStrings.Mw() + JsonSerializer.Serialize(target) + Localization.UiStrings.cW() + JsonSerializer.Serialize(payload) + Localization.UiStrings.IH());
        }

        /// <summary>
        /// Same guards as the interactions editor, but the item is sent with only a scene/item
        /// reference.
        /// </summary>
        private async void EditLanguages_Click(object sender, RoutedEventArgs e)
        {
            if (!_previewReady || _scene == null)
            {
                return;
            }

            object? target = _activeModule == EditorModule.Page ? _pageItem : _item;
            if (target == null)
            {
                return;
            }

            var id = _activeModule == EditorModule.Page ? _pageItem!.Id : _item!.Id;
            await PanoWebView.ExecuteScriptAsync(Localization.UiStrings.MX() + JsonSerializer.Serialize(target) + Localization.UiStrings.cW() + JsonSerializer.Serialize(new SceneItemRef<string, string>(_scene.Id, id)) + Localization.UiStrings.IH());
        }

        /// <summary>
        /// Needs a scene but no selected item: it sends the scene's id, name and picture
        /// adjustment.
        /// </summary>
        private async void EditPictureAdjustmentClicked(object sender, RoutedEventArgs e)
        {
            if (!_previewReady || _scene == null)
            {
                return;
            }

            await PanoWebView.ExecuteScriptAsync(Localization.UiStrings.Mx() + JsonSerializer.Serialize(new PictureRef<string, string, PictureAdjustment>(_scene.Id, _scene.Name, _scene.Picture)) + Localization.UiStrings.IH());
        }

        private async void EditPresentation_Click(object sender, RoutedEventArgs e)
        {
            if (!_previewReady || _scene == null)
            {
                return;
            }

            object? target = _activeModule == EditorModule.Page ? _pageItem : _item;
            if (target == null)
            {
                return;
            }

            var id = _activeModule == EditorModule.Page ? _pageItem!.Id : _item!.Id;
            // The type text comes from ToString of Kind for page items and of Type for scene
            // elements.
            var type = _activeModule == EditorModule.Page ? _pageItem!.Kind.ToString() : _item!.Type.ToString();
            await PanoWebView.ExecuteScriptAsync(Localization.UiStrings.MY() + JsonSerializer.Serialize(target) + Localization.UiStrings.My() + JsonSerializer.Serialize(type) + Localization.UiStrings.MZ() + JsonSerializer.Serialize(new SceneItemRef<string, string>(_scene.Id, id)) + Localization.UiStrings.IH());
        }

        /// <summary>
        /// Unlike the other editors, this one tells the user with a message box when the preview
        /// isn't ready, and it runs without a current scene, in which case the reference carries a
        /// null scene id.
        /// </summary>
        private async void EditProjectPresentation_Click(object sender, RoutedEventArgs e)
        {
            if (!_previewReady)
            {
                MessageBox.Show(Localization.UiStrings.Mz());
                return;
            }

            await PanoWebView.ExecuteScriptAsync(Localization.UiStrings.mA() + JsonSerializer.Serialize(_project) + Localization.UiStrings.cW() + JsonSerializer.Serialize(new ProjectRef<string, string>(_scene?.Id, _project.Name)) + Localization.UiStrings.IH());
        }

        private async void EditRichText_Click(object sender, RoutedEventArgs e)
        {
            if (!_previewReady || _scene == null)
            {
                return;
            }

            // The null-conditional reads let a missing item for the active module end the handler
            // through the id check below.
            var id = _activeModule == EditorModule.Page ? _pageItem?.Id : _item?.Id;
            if (id == null)
            {
                return;
            }

            var richText = _activeModule == EditorModule.Page ? _pageItem?.RichText : _item?.RichText;
            // For an image page element, the text edited is ImageText rather than Text.
            var text = _activeModule == EditorModule.Page
                ? (_pageItem?.Kind == PageElementKind.Image ? _pageItem.ImageText : _pageItem?.Text)
                : _item?.Text;
            // Rich text, when present, is used before plain text. With neither, the aJ() result is
            // serialized instead, so content is always JSON.
            var content = richText == null
                ? JsonSerializer.Serialize(text ?? Localization.UiStrings.aJ())
                : JsonSerializer.Serialize(richText);
            // content is already JSON, so it is inserted as it stands, while the scene id and item
            // id are serialized here.
            await PanoWebView.ExecuteScriptAsync(Localization.UiStrings.ma() + content + Localization.UiStrings.mB() + JsonSerializer.Serialize(_scene.Id) + Localization.UiStrings.mb() + JsonSerializer.Serialize(id) + Localization.UiStrings.mC());
        }

        private async void EditSubtitles_Click(object sender, RoutedEventArgs e)
        {
            var state = new SubtitleEditorState();
            var pageItem = _activeModule == EditorModule.Page ? _pageItem : null;
            var item = _activeModule == EditorModule.Page ? null : _item;
            if (pageItem == null && item == null)
            {
                return;
            }

            // Serializing and then deserializing the cue list gives the grid new cue objects. Grid
            // edits therefore don't reach the item's subtitles, and a cancelled dialog leaves them
            // unchanged.
            state.Cues = new ObservableCollection<SubtitleCue>(JsonSerializer.Deserialize<List<SubtitleCue>>(JsonSerializer.Serialize(pageItem?.Subtitles ?? item!.Subtitles))!);
            state.Dialog = new Window
            {
                Title = Localization.UiStrings.mc(),
                Owner = this,
                Width = 760,
                Height = 520,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                // The window's own theme brushes: the application's resources hold none.
                Background = this.Background,
                Foreground = this.Foreground
            };
            // The bottom-docked button bar is added before the grid, so the grid, as the last
            // child, fills the remaining space.
            var layout = new DockPanel { Margin = new Thickness(18) };
            state.Buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            DockPanel.SetDock(state.Buttons, Dock.Bottom);
            layout.Children.Add(state.Buttons);
            // CanUserAddRows shows a blank row where a new cue can be typed straight into the
            // grid.
            state.Grid = new DataGrid
            {
                ItemsSource = state.Cues,
                AutoGenerateColumns = false,
                CanUserAddRows = true,
                CanUserDeleteRows = true
            };
            state.Grid.Columns.Add(new DataGridTextColumn
            {
                Header = Localization.UiStrings.mD(),
                Binding = new Binding(nameof(SubtitleCue.Start)),
                Width = 110
            });
            state.Grid.Columns.Add(new DataGridTextColumn
            {
                Header = Localization.UiStrings.md(),
                Binding = new Binding(nameof(SubtitleCue.End)),
                Width = 110
            });
            // The text column takes all width left after the two fixed 110-unit time columns.
            state.Grid.Columns.Add(new DataGridTextColumn
            {
                Header = Localization.UiStrings.mE(),
                Binding = new Binding(nameof(SubtitleCue.Text)),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
            layout.Children.Add(state.Grid);
            state.AddButton(Localization.UiStrings.mF(), state.AddCue);
            state.AddButton(Localization.UiStrings.ah(), state.RemoveCue);
            state.AddButton(Localization.UiStrings.mf(), state.Confirm);
            state.Dialog.Content = layout;
            // Only a DialogResult of true applies the edits; closing the dialog any other way
            // discards the copy.
            if (state.Dialog.ShowDialog() != true)
            {
                return;
            }

            if (pageItem != null)
            {
                // Cues are saved ordered by Start whatever their order in the grid: cues starting
                // at 5 and 2 are stored as 2, then 5.
                pageItem.Subtitles = state.Cues.OrderBy(cue => cue.Start).ToList();
            }
            else
            {
                item!.Subtitles = state.Cues.OrderBy(cue => cue.Start).ToList();
            }

            // The undo snapshot is taken after the new subtitles are assigned, and then the
            // preview is refreshed.
            CaptureUndoState();
            await RefreshPreviewAsync(false);
        }

        private async void ElementListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var context = new ElementSelectionContext { Owner = this };
            // Selection changes are ignored while _updating or _filteringHotspots is set, and that
            // includes the reentrant change caused by setting the group selector below.
            if (_updating || _filteringHotspots)
            {
                return;
            }

            _item = ElementList.SelectedItem as SceneElement;
            RefreshProperties();
            _filteringHotspots = true;
            try
            {
                // An element with a null or empty group shows the BU() entry. The flag is cleared
                // in finally, so an exception can't leave selection handling switched off.
                HotspotGroupAssignment.SelectedItem = string.IsNullOrEmpty(_item?.Group) ? Localization.UiStrings.BU() : _item!.Group;
                HotspotGroupAssignment.IsEnabled = _item != null;
            }
            finally
            {
                _filteringHotspots = false;
            }

            // The element and scene are copied before the await so the code can tell afterwards
            // whether either changed in the meantime.
            var element = _item;
            var scene = _scene;
            if (element == null || !_previewReady)
            {
                return;
            }

            await UpdateSelectedHotspotPreviewAsync();
            // If another element was selected or the scene changed during the preview update, the
            // rest of the work is dropped so it doesn't act on a stale element.
            if (element != _item || scene != _scene)
            {
                return;
            }

            // The context gets the element id as JSON before TryAsync runs its RunAsync.
            context.ElementIdJson = JsonSerializer.Serialize(element.Id);
            await TryAsync(context.RunAsync, true);
        }
    }
}
