using System.Diagnostics;
using System.Windows;
using PanotourStudio.Dialogs;
using PanotourStudio.Models;
using PanotourStudio.Services;

namespace PanotourStudio;

public partial class MainWindow
{
    /// <summary>A published tour, the exported one and the one played back alike, is watermarked without a licence.</summary>
    private static async Task<KrpanoExportOptions> PublishOptionsAsync(TourProject project) =>
        new(false, project.StartSceneId, project.Name, !(await LicenseService.CheckEditingAsync()).Allowed, 0);

    /// <summary>
    /// Exports the detached project into the folder; with overwrite the folder is emptied first, as the
    /// confirmation told the user.
    /// </summary>
    private async Task ExportAsync(TourProject project, string folder, string busyText, string doneText, bool openFolder, bool overwrite)
    {
        var progress = new ProgressWindow(busyText) { Owner = this };
        progress.Show();
        try
        {
            var options = await PublishOptionsAsync(project);
            await Task.Run(() =>
            {
                if (overwrite)
                {
                    foreach (var directory in Directory.EnumerateDirectories(folder)) Directory.Delete(directory, true);
                    foreach (var file in Directory.EnumerateFiles(folder)) File.Delete(file);
                }
                KrpanoExporter.Export(project, folder, KrpanoPreviewService.FindTemplateRoot(), options);
            });
        }
        finally
        {
            progress.Close();
        }
        MessageBox.Show(this, doneText + Environment.NewLine + folder, "导出", MessageBoxButton.OK, MessageBoxImage.Information);
        if (openFolder) Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }

    /// <summary>Plays the tour as exported, from a temporary folder that the playback window deletes on close.</summary>
    private async void PlaybackPreview_Click(object sender, RoutedEventArgs e)
    {
        if (_project.Scenes.Count == 0) return;
        await TryAsync(async () =>
        {
            var project = ProjectStore.Restore(ProjectStore.Snapshot(_project));
            var folder = Path.Combine(Path.GetTempPath(), "PanotourStudio-", Guid.NewGuid().ToString("N"));
            // Playback exports the whole tour, so it passes the export's scene gate first.
            var (allowed, reason, _) = await LicenseService.RequestExportAsync(project, folder);
            if (!CheckSceneExportLimit(project, allowed, reason)) return;
            var options = await PublishOptionsAsync(project);
            await Task.Run(() => KrpanoExporter.Export(project, folder, KrpanoPreviewService.FindTemplateRoot(), options));
            new PlaybackWindow(folder) { Owner = this }.Show();
        });
    }
}
