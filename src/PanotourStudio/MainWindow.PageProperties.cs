/*
 * Keeps the selected page element in step with the page editor panel and acts on that panel's
 * buttons. PageEditor_Changed copies every control back into the element held in _pageItem. The
 * _updating and _refreshingPages flags make it ignore changes that come from code filling the
 * controls. The media picker and the preview-view reset change the element directly, then refresh
 * the panel and the preview in that order. AddElement_Click sends the shared add button to the
 * action for the active editor module.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Localization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using PanotourStudio.Models;
using PanotourStudio.Services;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace PanotourStudio;

public partial class MainWindow
{
    /// <summary>
    /// Handles edits from every page-editor control and copies the whole panel into the selected
    /// page; PageProperty_Changed, which follows it on each control, refreshes the preview.
    /// </summary>
    async void PageEditor_Changed(object sender, EventArgs e)
    {
        // Returning here stops programmatic refills of the controls from being written back, and
        // does nothing when no page is selected.
        if (_updating || _refreshingPages || _pageItem == null)
        {
            return;
        }
        _pageItem.Name = PageNameBox.Text;
        // Only an edit made in the content box clears RichText; changes from any other control
        // keep it.
        if (ReferenceEquals(sender, PageContentBox))
        {
            _pageItem.RichText = null;
        }
        if (_pageItem.Kind == PageElementKind.Web)
        {
            // For web elements the content box sets Source only while WebSourceKind has its
            // default value; otherwise Source stays as it was.
            if (_pageItem.WebSourceKind == default)
            {
                _pageItem.Source = PageContentBox.Text.Trim();
            }
        }
        else if (_pageItem.Kind == PageElementKind.Image)
        {
            _pageItem.ImageText = PageContentBox.Text;
        }
        else
        {
            _pageItem.Text = PageContentBox.Text;
        }
        if (_pageItem.Kind == PageElementKind.Image)
        {
            // Index 1 and any unlisted index, including -1 for no selection, fall to the default
            // arm.
            _pageItem.CaptionPosition = PageCaptionPositionBox.SelectedIndex switch
            {
                0 => UiStrings.aT(),
                2 => UiStrings.at(),
                3 => UiStrings.aU(),
                _ => UiStrings.js()
            };
            _pageItem.CaptionWritingMode = PageCaptionWritingBox.SelectedIndex == 1 ? UiStrings.av() : UiStrings.jT();
            _pageItem.CaptionWidth = Parse(PageCaptionWidthBox.Text, _pageItem.CaptionWidth, 0, 100);
            _pageItem.CaptionHeight = Parse(PageCaptionHeightBox.Text, _pageItem.CaptionHeight, 0, 100);
            _pageItem.TextAlign = PageTextAlignBox.SelectedIndex switch
            {
                1 => UiStrings.ay(),
                2 => UiStrings.aU(),
                _ => UiStrings.at()
            };
            _pageItem.Bold = PageBoldBox.IsChecked == true;
            _pageItem.Italic = PageItalicBox.IsChecked == true;
            _pageItem.Underline = PageUnderlineBox.IsChecked == true;
            _pageItem.LetterSpacing = Parse(PageLetterSpacingBox.Text, _pageItem.LetterSpacing, 0, 30);
            _pageItem.LineHeight = Parse(PageLineHeightBox.Text, _pageItem.LineHeight, 0, 200);
        }
        _pageItem.ChromaEnabled = PageChromaBox.IsChecked == true;
        _pageItem.AutoPlay = PageAutoPlayBox.IsChecked == true;
        _pageItem.Loop = PageLoopBox.IsChecked == true;
        _pageItem.PlaySound = PagePlaySoundBox.IsChecked == true;
        _pageItem.ClickToExpand = PageExpandBox.IsChecked == true;
        _pageItem.LockAspect = PageLockAspectBox.IsChecked == true;
        // A preset picked in the chroma list is echoed into the hex box with _refreshingPages
        // raised, so that box's own change event stops at the guard instead of running this
        // handler again.
        if (ReferenceEquals(sender, PageChromaColorBox) && PageChromaColorBox.SelectedIndex >= 0)
        {
            _pageItem.ChromaColor = PageChromaColorBox.SelectedIndex == 1 ? UiStrings.bK() : UiStrings.bk();
            _refreshingPages = true;
            PageKeyColorBox.Text = _pageItem.ChromaColor;
            _refreshingPages = false;
        }
        else if (ValidHexColor(PageKeyColorBox.Text))
        {
            _pageItem.ChromaColor = PageKeyColorBox.Text;
        }
        _pageItem.FontFamily = FontNames.Source(PageFontBox.SelectedItem as string ?? PageFontBox.Text);
        _pageItem.FontSize = Parse(PageFontSizeBox.Text, _pageItem.FontSize, 6, 240);
        // Turns transparency into opacity, so a slider value of 25 gives 1 - 0.25 = 0.75.
        _pageItem.BackgroundOpacity = 1 - PageBackgroundTransparency.Value / 100;
        _pageItem.ChromaTolerance = PageToleranceSlider.Value;
        _pageItem.ChromaSoftness = PageSoftnessSlider.Value;
    }
    /// <summary>
    /// Handles the media button, with a different branch for frames, 3D models and single-file
    /// media kinds.
    /// </summary>
    async void PickPageMedia_Click(object sender, RoutedEventArgs e)
    {
        if (_pageItem?.Kind == PageElementKind.Frames)
        {
            // Picked files are appended after IsNewCarouselFrame filters them, so frames already
            // in the list are not added twice.
            _pageItem.Frames.AddRange(PickFrameFiles().Where(IsNewCarouselFrame));
            RefreshPagePanel();
            await UpdatePagePreviewAsync(true);
            return;
        }
        if (_pageItem?.Kind == PageElementKind.Model3D)
        {
            string? model = PickFile(UiStrings.DJ());
            // A model becomes the Source only if ValidatePageModel accepts it. This branch
            // refreshes the preview but not the panel.
            if (model != null && ValidatePageModel(model))
            {
                _pageItem.Source = model;
                await UpdatePagePreviewAsync(true);
            }
            return;
        }
        // A null _pageItem yields a null Kind, which matches none of these kinds, so the code
        // below always has an element to work on.
        if (_pageItem?.Kind is not (PageElementKind.Image or PageElementKind.Video or PageElementKind.Movable or PageElementKind.Web))
        {
            return;
        }
        string? file = PickFile(PageMediaFilter(_pageItem.Kind));
        // Cancelling exits here. A Movable file whose extension matches UiStrings.ih(), compared
        // without regard to case, must also pass model validation.
        if (file == null || (_pageItem.Kind == PageElementKind.Movable && Path.GetExtension(file).Equals(UiStrings.ih(), StringComparison.OrdinalIgnoreCase) && !ValidatePageModel(file)))
        {
            return;
        }
        _pageItem.Source = file;
        if (_pageItem.Kind is PageElementKind.Video or PageElementKind.Movable or PageElementKind.Web)
        {
            // Only video, movable and web elements are set to fit on load with a locked aspect
            // ratio; images keep their current settings.
            _pageItem.FitMediaOnLoad = true;
            _pageItem.LockAspect = true;
        }
        RefreshPagePanel();
        await UpdatePagePreviewAsync(true);
    }
    async void ApplyPreviewView_Click(object sender, RoutedEventArgs e)
    {
        if (_pageItem == null)
        {
            return;
        }
        // Kept in a local so that, after the await, the code can tell whether the selection
        // changed.
        PageElement item = _pageItem;
        if (item.IsScreenFixed) item.ScreenCorners = new PageElement().ScreenCorners;
        // Stored original corners are cloned so later edits don't change them. Otherwise corners
        // come from the live view, and the method stops if no view is returned or another page was
        // selected during the await.
        if (item.OriginalCorners.Count == 4) item.Corners = item.OriginalCorners.Select(CloneCorner).ToList();
        else { ViewInfo? view = await GetCurrentViewAsync(); if (view == null || !ReferenceEquals(item, _pageItem)) return; item.Corners = PageCorners(view.Ath, view.Atv); }
        item.FontFamily = UiStrings.BZ(); item.FontSize = 32; item.TextColor = UiStrings.Bz(); item.BackgroundColor = UiStrings.bi();
        item.BackgroundOpacity = .35; item.ChromaEnabled = false; item.ChromaColor = UiStrings.bk(); item.ChromaTolerance = .08; item.ChromaSoftness = .03;
        RefreshPagePanel(); await UpdatePagePreviewAsync(true);
        if (_previewReady)
        {
            // Runs only once the preview is ready. The id is JSON-serialized so it enters the
            // script as a quoted and escaped string literal.
            _ = await PanoWebView.ExecuteScriptAsync(UiStrings.mt() + JsonSerializer.Serialize(item.Id) + UiStrings.IH());
        }
    }
    /// <summary>
    /// The View module returns right after saving the view. The Hotspot and Page modules run their
    /// own add actions, and any other module does nothing.
    /// </summary>
    async void AddElement_Click(object sender, RoutedEventArgs e)
    {
        if (_activeModule == EditorModule.View)
        {
            SaveCurrentViewAsInitial_Click(sender, e);
            return;
        }
        if (_activeModule == EditorModule.Hotspot)
        {
            await AddHotspotAsync(null, null);
        }
        if (_activeModule == EditorModule.Page)
        {
            AddPage_Click(sender, e);
        }
    }
}
