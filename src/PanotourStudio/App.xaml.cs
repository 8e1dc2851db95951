/*
 * Runs a package verification and exits with code 1 if it throws, then keeps the app to one
 * instance through a named mutex. A later process signals a named auto-reset event and quits,
 * while the first process waits on that event on the thread pool and raises its main window on the
 * UI thread.
 */
using System;
using System.Threading;
using System.Windows;
using App.Support;

namespace PanotourStudio
{
    public partial class App : Application
    {
        #region Single instance

        private Mutex? _instanceMutex;
        private EventWaitHandle? _activateEvent;
        private RegisteredWaitHandle? _activationWait;

        protected override async void OnStartup(StartupEventArgs e)
        {
            try { PackageVerifier.VerifyEmbeddedPackage(); }
            catch (InvalidOperationException ioe)
            {
                MessageBox.Show(ioe.Message, Localization.UiStrings.UpdateTitle(), MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            // createdNew is false when another process already holds this named mutex.
            _instanceMutex = new Mutex(true, Localization.UiStrings.InstanceMutexName(), out bool createdNew);
            _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, Localization.UiStrings.ActivationEventName());

            if (!createdNew)
            {
                // Wakes the first instance's registered wait before this duplicate shuts down.
                _activateEvent.Set();
                Shutdown();
                return;
            }

            // executeOnlyOnce is false, so every later signal is handled; the callback goes
            // through the Dispatcher because window calls must run on the UI thread.
            _activationWait = ThreadPool.RegisterWaitForSingleObject(
                _activateEvent,
                (_, _) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    var w = MainWindow;
                    // A signal that arrives during the awaited startup check finds no MainWindow
                    // yet and is dropped.
                    if (w == null) return;
                    if (w.WindowState == WindowState.Minimized)
                        w.WindowState = WindowState.Maximized;
                    w.Show();
                    w.Activate();
                    SetForegroundWindow(new System.Windows.Interop.WindowInteropHelper(w).Handle);
                })),
                null, Timeout.Infinite, false);

            // A failed check only warns, and startup continues.
            if (!await StartupCheck.CheckAsync())
                MessageBox.Show(Localization.UiStrings.StartupCheckFailedMessage(), Localization.UiStrings.StartupCheckFailedTitle(), MessageBoxButton.OK, MessageBoxImage.Warning);

            base.OnStartup(e);
            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The wait is unregistered before the event is disposed, so the pool stops waiting on
            // that handle.
            _activationWait?.Unregister(null);
            _activateEvent?.Dispose();
            _instanceMutex?.Dispose();
            base.OnExit(e);
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);

        #endregion
    }
}
