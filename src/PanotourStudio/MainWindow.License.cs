using System.Security.Cryptography;
using System.Windows;
using App.Support;
using PanotourStudio.Services;

namespace PanotourStudio;

public partial class MainWindow
{
    private async void License_Click(object sender, RoutedEventArgs e)
    {
        string fingerprint;
        // The fingerprint is shown even when it cannot be read, so the user can report why.
        try { fingerprint = DeviceIdentity.Identity; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or PlatformNotSupportedException) { fingerprint = "无法读取（" + ex.Message + "）"; }
        // The server is asked even when the fingerprint could not be read.
        var answer = await LicenseService.CheckEditingAsync();
        // Only a refusal shows the server's reason, and only a refusal switches the icon to a
        // warning.
        MessageBox.Show(this, "本机机器码：" + fingerprint + Environment.NewLine + "授权服务器答复：" + (answer.Allowed ? "已授权" : answer.Reason),
            "授权", MessageBoxButton.OK, answer.Allowed ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }
}
