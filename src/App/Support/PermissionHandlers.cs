/*
 * Answers clipboard-read permission requests from a WebView2 core by asking the user on the
 * window's dispatcher. A request is allowed only for an https or loopback http origin, a Yes
 * answer and a window that is still open. The closure-shared windowClosed flag drops late answers.
 */
namespace App.Support;

using System;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

internal static class PermissionHandlers
{
    internal static void SubscribePermissionRequests(Window window, CoreWebView2 sourceCore)
    {
        var windowClosed = false;

        async void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs request)
        {
            CoreWebView2Deferral? permissionDeferral = null;

            try
            {
                // Only clipboard read requests are handled here; every other kind keeps WebView2's
                // default handling.
                if (request.PermissionKind != CoreWebView2PermissionKind.ClipboardRead)
                {
                    return;
                }

                permissionDeferral = request.GetDeferral();
                // Denying first and not saving means that every early return leaves the request
                // denied and unstored.
                request.SavesInProfile = false;
                request.State = CoreWebView2PermissionState.Deny;

                // Plain http passes only for loopback hosts such as localhost; other origins stay
                // denied without a prompt.
                if (!Uri.TryCreate(request.Uri, UriKind.Absolute, out var requestUri) ||
                    !(requestUri.Scheme == Uri.UriSchemeHttps ||
                      (requestUri.Scheme == Uri.UriSchemeHttp && requestUri.IsLoopback)))
                {
                    return;
                }

                var canRead = await window.Dispatcher.InvokeAsync(
                    () => !windowClosed &&
                          MessageBox.Show(window,
                              "Allow clipboard reading only for " + requestUri.GetLeftPart(UriPartial.Authority) + "?",
                              "Clipboard access", MessageBoxButton.YesNo, MessageBoxImage.Question,
                              MessageBoxResult.No) == MessageBoxResult.Yes,
                    DispatcherPriority.Normal);

                // Checked again because the window may close while the prompt is open.
                if (canRead && !windowClosed)
                {
                    request.State = CoreWebView2PermissionState.Allow;
                }
            }
            finally
            {
                // Non-clipboard requests never take a deferral.
                permissionDeferral?.Dispose();
            }
        }

        window.Closed += (_, _) => windowClosed = true;
        sourceCore.PermissionRequested += OnPermissionRequested;
    }
}
