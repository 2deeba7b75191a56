using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace VallaTix.Helpers
{
    /// <summary>
    /// The program's main window and its UI thread's dispatcher queue, with hiding to and
    /// restoring from the notification area.
    /// </summary>
    public static class WindowHelper
    {
        public static Window MainWindow { get; private set; }

        public static DispatcherQueue DispatcherQueue { get; private set; }

        /// <summary>Records the main window; call on the UI thread once it is created.</summary>
        public static void SetMainWindow(Window window)
        {
            MainWindow = window;
            DispatcherQueue = window?.DispatcherQueue ?? DispatcherQueue.GetForCurrentThread();
        }

        /// <summary>Hides the main window (taskbar button included); the tray icon brings it back.</summary>
        public static void HideToTray()
        {
            MainWindow?.AppWindow?.Hide();
        }

        /// <summary>
        /// Shows the main window again, restores it if minimised and gives it the focus.
        /// Safe to call from any thread.
        /// </summary>
        public static void BringToForeground()
        {
            var queue = DispatcherQueue;
            if (queue == null) return;
            if (!queue.HasThreadAccess)
            {
                queue.TryEnqueue(BringToForeground);
                return;
            }

            var window = MainWindow;
            if (window == null) return;
            try
            {
                var appWindow = window.AppWindow;
                appWindow?.Show(true);
                if (appWindow?.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
                    presenter.Restore(true);
                window.Activate();
                var hwnd = WindowNative.GetWindowHandle(window);
                if (hwnd != IntPtr.Zero) SetForegroundWindow(hwnd);
            }
            catch
            {
            }
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
