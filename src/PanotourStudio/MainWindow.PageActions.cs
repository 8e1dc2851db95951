/*
 * Event handlers for importing and exporting project packages and for editing the selected page
 * element of the current scene. The page handlers change _pageItem, then call RefreshPagePanel,
 * then await UpdatePagePreviewAsync(true), so the side panel and the WebView preview stay in step.
 * Handlers that run preview scripts return early until _previewReady is set. The _packagingProject
 * and _importingPanorama flags stop a package operation from starting while another is running.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using PanotourStudio.Dialogs;
using PanotourStudio.Models;
using PanotourStudio.Security;
using PanotourStudio.Services;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;
using PanotourStudio.Packaging;
using PanotourStudio.Runtime;

namespace PanotourStudio;

public partial class MainWindow { private async void ImportPackage_Click(object s, RoutedEventArgs e) { if(_packagingProject || _importingPanorama) return; var dialog = new OpenFileDialog { Filter = PtsConstants.ImportFilter }; if(dialog.ShowDialog() != true || !ConfirmUnsavedChanges()) return; await TryAsync(async () => { await ReplaceProjectAsync(ProjectPackage.Import(dialog.FileName)); }, true); }
 /// <summary>
 /// The export runs on a worker thread and uses the object returned by restoring a snapshot of
 /// _project, not _project itself. Characters that are invalid in file names become '_', and
 /// trailing dots are trimmed, so "My:Tour." becomes "My_Tour". If nothing is left, the default
 /// name is used. Progress text goes to the button's tooltip. The finally block clears the flag and
 /// restores the button even when the export throws.
 /// </summary>
 private async void PackageProject_Click(object sender, RoutedEventArgs e) { if(_packagingProject || _importingPanorama) return; var dialog=new OpenFolderDialog { Title=PtsConstants.PackageFolderTitle }; if(dialog.ShowDialog(this) != true) return; Keyboard.ClearFocus(); var project=ProjectStore.Restore(ProjectStore.Snapshot(_project)); var invalid=Path.GetInvalidFileNameChars(); var name=string.Concat(project.Name.Select(c=>invalid.Contains(c) ? '_' : c)).Trim().TrimEnd('.'); if(string.IsNullOrWhiteSpace(name)) name=PtsConstants.DefaultPackageName; var outputPath=Path.Combine(dialog.FolderName, name+PtsConstants.PackageNameSeparator+DateTime.Now.ToString(PtsConstants.PackageTimestampFormat)); _packagingProject=true; try { try { var button=sender as System.Windows.Controls.Button; if(button is not null) { button.IsEnabled=false; button.Content=PtsConstants.PackagingButtonText; } var progress=new Progress<string>(status => { if(sender is System.Windows.Controls.Button b) b.ToolTip=status; }); var result=await Task.Run(() => ProjectPackage.Export(project, outputPath, progress)); System.Windows.MessageBox.Show(this, PtsConstants.PackageDoneMessage+result, PtsConstants.PackageDoneTitle, MessageBoxButton.OK, MessageBoxImage.Information); } catch(Exception ex) { System.Windows.MessageBox.Show(this, ex.Message, PtsConstants.PackageFailedTitle, MessageBoxButton.OK, MessageBoxImage.Warning); } } finally { _packagingProject=false; if(sender is System.Windows.Controls.Button button) { button.IsEnabled=true; button.Content=PtsConstants.PackageButtonText; button.ToolTip=null; } } }
 /// <summary>
 /// A screen-fixed item is re-centred by subtracting the mean corner position, so X values
 /// 10,30,30,10 become -10,10,10,-10. Otherwise the corners are rebuilt from the current view. The
 /// check after the await drops the result if another item was selected while the view was being
 /// fetched.
 /// </summary>
 private async void AdjustPageLayout_Click(object s, RoutedEventArgs e) { if(_pageItem is not { } item) return; if(item.IsScreenFixed) { var ox=item.ScreenCorners.Average(p=>p.X); var oy=item.ScreenCorners.Average(p=>p.Y); item.ScreenCorners=item.ScreenCorners.Select(p=>new ScreenPoint(p.X-ox,p.Y-oy)).ToList(); await UpdatePagePreviewAsync(true); return; } var view=await GetCurrentViewAsync(); if(view is null||!ReferenceEquals(item,_pageItem)) return; item.Corners=PageCorners(view.Ath,view.Atv); await UpdatePagePreviewAsync(true); }
 /// <summary>
 /// Only digital-human elements take a source here, and the filter accepts both audio and video
 /// files.
 /// </summary>
 private async void PickAudio(object sender,RoutedEventArgs e) { if(_pageItem?.Kind==PageElementKind.DigitalHuman) { var p=PickFile("音频或视频|*.mp3;*.wav;*.ogg;*.m4a;*.mp4;*.webm;*.mov;*.mkv"); if(p is null) return; _pageItem.AudioSource=p; RefreshPagePanel(); await UpdatePagePreviewAsync(true); } }
 /// <summary>
 /// Sets an empty string rather than null to mean no audio.
 /// </summary>
 private async void ClearAudio(object s,RoutedEventArgs e) { if(_pageItem is not null) { _pageItem.AudioSource=string.Empty; RefreshPagePanel(); await UpdatePagePreviewAsync(true); } }
 /// <summary>
 /// PageSelectionChanged ignores programmatic changes raised while _updating or _refreshingPages is
 /// set. The Id is JSON-serialized so that it arrives in the script as a quoted string literal. An
 /// empty string is sent when nothing is selected.
 /// </summary>
 private async void DeletePage(object sender, RoutedEventArgs e) { if(_scene is null || _pageItem is null) return; if(!ConfirmElementDeletion(_pageItem.Name)) return; _scene.PageElements.Remove(_pageItem); _pageItem=null; CleanupPresentationReferences(); RefreshPagePanel(); await UpdatePagePreviewAsync(true); } private async void PageInteractionChanged(object s, RoutedEventArgs e) { if(!_previewReady) return; await PanoWebView.ExecuteScriptAsync(PreviewUiScript.UpdateModeScript((PageInteractionBox.IsChecked==true))); } private async void PageSelectionChanged(object s,SelectionChangedEventArgs e) { if(_updating || _refreshingPages) return; _pageItem=PageList.SelectedItem as PageElement; PageInteractionBox.IsChecked=false; RefreshPagePanel(); if(_previewReady) await PanoWebView.ExecuteScriptAsync(PreviewUiScript.SelectPageScript(JsonSerializer.Serialize(_pageItem?.Id ?? string.Empty))); }
 /// <summary>
 /// SelectedIndex is cast straight to the enum, so the combo items must follow the enum order.
 /// Picking the kind the item already has keeps its content, while any other kind resets it.
 /// </summary>
 private async void PageKindChanged(object s,SelectionChangedEventArgs e) { if(_updating || _refreshingPages || _pageItem is null || PageKindBox.SelectedIndex < 0) return; var kind=(PageElementKind)PageKindBox.SelectedIndex; if(kind==_pageItem.Kind) return; HotspotLibrary.ResetContent(_pageItem,kind); RefreshPagePanel(); await UpdatePagePreviewAsync(true); }
 /// <summary>
 /// The button's Tag "background" selects the background colour, and any other Tag selects the text
 /// colour. The result is written as #RRGGBB without alpha, for example R=255, G=128, B=0 gives
 /// "#FF8000".
 /// </summary>
 private async void PageColor(object sender,RoutedEventArgs e) { if(_pageItem is null) return; var isBackground=(sender as System.Windows.Controls.Button)?.Tag as string=="background"; using var d=new Forms.ColorDialog { FullOpen=true, Color=Drawing.ColorTranslator.FromHtml(isBackground ? _pageItem.BackgroundColor : _pageItem.TextColor) }; if(d.ShowDialog() == Forms.DialogResult.OK) await SetPageColorAsync(isBackground,$"#{d.Color.R:X2}{d.Color.G:X2}{d.Color.B:X2}"); }
 /// <summary>
 /// Chroma is turned on and the preview re-rendered before playback is requested.
 /// ExecuteScriptAsync returns JSON, so only a script result of boolean true counts as success.
 /// </summary>
 private async void PlayPreviewedAudio(object sender,RoutedEventArgs e) { if(!_previewReady || _pageItem?.IsVideo != true) return; _pageItem.ChromaEnabled=true; RefreshPagePanel(); await UpdatePagePreviewAsync(true); var result=await PanoWebView.ExecuteScriptAsync(PreviewUiScript.PlayPageScript(JsonSerializer.Serialize(_pageItem.Id))); if(result!="true") System.Windows.MessageBox.Show("当前对象暂时无法自动播放，请稍后再试。"); }

}
