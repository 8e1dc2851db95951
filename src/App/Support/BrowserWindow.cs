/*
 * Opens http and https links in a separate owned WPF window that hosts a WebView2 with back,
 * forward and reload buttons. OpenNavigationAsync builds and shows the window, initializes its
 * WebView2 on the caller's environment and maps the virtual host name to the folder. It then
 * either hands the new core to a pending new-window request or navigates to the URL. Each child
 * core routes its own pop-ups back through OnNewWindowRequested, and the isClosed flag lets the
 * async setup stop if the user closes the window mid-initialization.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

// Declared below the usings so that Localization names the string namespace, not WPF's class.
namespace App.Support;

internal sealed class BrowserWindow : Window
{
    /// <summary>
    /// Created along with the window and disposed in OnClosed, so it is used only while the window
    /// is open.
    /// </summary>
    private readonly WebView2 webView = new WebView2();
    /// <summary>
    /// Checked after each await, because the window can close while WebView2 initialization is
    /// still pending.
    /// </summary>
    private bool isClosed;

    private BrowserWindow(Window owner)
    {
        Owner = owner;
        Title = Localization.UiStrings.Et();
        Width = 1100;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var layout = new DockPanel();
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal };

        // Each button runs its action on Click and is appended left to right, so the toolbar order
        // follows the calls below.
        void AddButton(string text, Action action)
        {
            var button = new Button
            {
                Content = text,
                Margin = new Thickness(4)
            };
            button.Click += (_, _) => action();
            toolbar.Children.Add(button);
        }

        AddButton(Localization.UiStrings.EU(), GoBack);
        AddButton(Localization.UiStrings.Eu(), GoForward);
        AddButton(Localization.UiStrings.EV(), Reload);

        // The toolbar is docked to the top before the WebView2 is added, so the last child fills
        // the remaining space.
        DockPanel.SetDock(toolbar, Dock.Top);
        layout.Children.Add(toolbar);
        layout.Children.Add(webView);
        Content = layout;
        Closed += OnClosed;
    }

    internal static bool IsWebScheme(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    internal static async Task OpenNavigationAsync(Window owner, CoreWebView2 coreWebView, string hostName,
        string folderPath, string url, CoreWebView2NewWindowRequestedEventArgs? args = null)
    {
        // With a pending request, Handled is already set, so a non-web URL ends the request with
        // no window at all.
        if (!IsWebScheme(url))
        {
            return;
        }

        var window = new BrowserWindow(owner);
        var features = args?.WindowFeatures;
        if (features is not null && features.HasSize)
        {
            // A 100x100 request becomes 320x240, and a size larger than the work area is cut down
            // to it.
            window.Width = Math.Clamp(features.Width, 320, SystemParameters.WorkArea.Width);
            window.Height = Math.Clamp(features.Height, 240, SystemParameters.WorkArea.Height);
        }

        window.Show();

        try
        {
            // Reusing the opener's environment keeps the new WebView2 in the same browser
            // environment as the window that opened it.
            await window.webView.EnsureCoreWebView2Async(coreWebView.Environment);
            if (window.isClosed)
            {
                return;
            }

            var core = window.webView.CoreWebView2;
            PermissionHandlers.SubscribePermissionRequests(window, core);
            core.SetVirtualHostNameToFolderMapping(hostName, folderPath, CoreWebView2HostResourceAccessKind.Allow);
            // Pop-ups from this window come back through the same path with this window as owner,
            // so nested windows chain their ownership.
            core.NewWindowRequested += (_, e) => OnNewWindowRequested(window, core, hostName, folderPath, e);
            core.WindowCloseRequested += (_, _) => window.Close();

            if (args is not null)
            {
                // Assigning NewWindow while the deferral is held makes WebView2 load the request's
                // target into this core, so Navigate is only called when there is no request.
                args.NewWindow = core;
            }
            else
            {
                core.Navigate(url);
            }
        }
        catch (Exception exception)
        {
            // If the user already closed the window, the failure is dropped silently.
            if (!window.isClosed)
            {
                MessageBox.Show(window, exception.Message, Localization.UiStrings.Ns());
                window.Close();
            }
        }
    }

    internal static async void OnNewWindowRequested(Window owner, CoreWebView2 coreWebView, string hostName,
        string folderPath, CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Setting Handled stops WebView2 from opening its own default window; the deferral keeps
        // the request pending until OpenNavigationAsync returns.
        args.Handled = true;
        using var deferral = args.GetDeferral();
        await OpenNavigationAsync(owner, coreWebView, hostName, folderPath, args.Uri, args);
    }

    private void GoBack()
    {
        if (webView.CanGoBack)
        {
            webView.GoBack();
        }
    }

    private void GoForward()
    {
        if (webView.CanGoForward)
        {
            webView.GoForward();
        }
    }

    private void Reload()
    {
        webView.Reload();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Set before disposing so that pending setup sees the closed state after its await.
        isClosed = true;
        webView.Dispose();
    }
}
