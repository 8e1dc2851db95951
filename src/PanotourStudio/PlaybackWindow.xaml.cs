/*
 * Displays a folder of web content in a WebView2 browser, which serves the folder under the host
 * name pano.local. On load it creates the browser, attaches permission handling, injects an
 * embedded script, routes new-window requests, maps the host to the folder and opens its
 * index.html. On close it disposes the browser and deletes the folder if it lies in a temporary
 * location.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using App.Support;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace PanotourStudio
{
    public sealed class PlaybackWindow : Window
    {
        private readonly WebView2 _web;
        /// <summary>
        /// Set on close and checked after each await, so setup stops instead of using a browser
        /// that has already been disposed.
        /// </summary>
        private bool _closed;

        public PlaybackWindow(string folder)
        {
            _web = new WebView2();
            Title = "Panotour Studio — Vista previa";
            Width = 1200;
            Height = 800;
            MinWidth = 600;
            MinHeight = 400;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Content = _web;
            Loaded += async (_, _) =>
            {
                try
                {
                    string userData = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "PanotourStudio",
                        "WebView2");
                    var env = await CoreWebView2Environment.CreateAsync(null, userData);
                    if (_closed) return;
                    await _web.EnsureCoreWebView2Async(env);
                    if (_closed) return;
                    PermissionHandlers.SubscribePermissionRequests(this, _web.CoreWebView2);
                    using var script = new StreamReader(typeof(PlaybackWindow).Assembly.GetManifestResourceStream("pano.js")!);
                    // Added before navigating, so the script runs in the first page as well.
                    await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(await script.ReadToEndAsync());
                    _web.CoreWebView2.NewWindowRequested += (_, e) => BrowserWindow.OnNewWindowRequested(this, _web.CoreWebView2, "pano.local", folder, e);
                    _web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                        "pano.local", folder, CoreWebView2HostResourceAccessKind.Allow);
                    _web.CoreWebView2.Navigate("https://pano.local/index.html");
                }
                catch (Exception ex)
                {
                    if (!_closed) MessageBox.Show(this, ex.Message, "Panotour Studio");
                }
            };
            Closed += (_, _) =>
            {
                _closed = true;
                _web.Dispose();
                string temp = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "PanotourStudio-")) + Path.DirectorySeparatorChar;
                // Only folders inside the temp directory's PanotourStudio- subfolder match,
                // compared case-insensitively. The trailing separator keeps that subfolder itself
                // from matching.
                if (Path.GetFullPath(folder).StartsWith(temp, StringComparison.OrdinalIgnoreCase))
                {
                    // A failed delete leaves the folder in place and raises no error.
                    try { Directory.Delete(folder, true); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            };
        }
    }
}
