using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Pickers that work in a desktop window: they are parented to a real window handle and
    /// give the focus back to that window once they close.
    /// </summary>
    public static class WindowFocusHelper
    {
        /// <summary>
        /// Lets the user pick a folder, starting at <paramref name="startLocation"/>. The picker is
        /// owned by <paramref name="window"/>, or by the main window when that is null (as
        /// <c>Window.Current</c> is in a desktop app). When the WinRT picker cannot run (an elevated
        /// process), the shell's folder dialog is used instead. Null on cancel or failure.
        /// </summary>
        public static async Task<StorageFolder> SafePickSingleFolderAsync(Window window, PickerLocationId startLocation)
        {
            window ??= WindowHelper.MainWindow;
            if (window == null) return null;
            var hwnd = WindowNative.GetWindowHandle(window);
            if (hwnd == IntPtr.Zero) return null;

            try
            {
                var picker = new FolderPicker
                {
                    SuggestedStartLocation = startLocation,
                    ViewMode = PickerViewMode.List,
                };
                picker.FileTypeFilter.Add("*");
                InitializeWithWindow.Initialize(picker, hwnd);
                return await picker.PickSingleFolderAsync();
            }
            catch
            {
                return await PickWithShellDialogAsync(hwnd);
            }
            finally
            {
                RestoreFocus(window);
            }
        }

        private static async Task<StorageFolder> PickWithShellDialogAsync(IntPtr hwnd)
        {
            try
            {
                var path = FolderDialogHelper.PickFolder(hwnd, null);
                return string.IsNullOrEmpty(path) ? null : await StorageFolder.GetFolderFromPathAsync(path);
            }
            catch
            {
                return null;
            }
        }

        private static void RestoreFocus(Window window)
        {
            try
            {
                if (ReferenceEquals(window, WindowHelper.MainWindow))
                    WindowHelper.BringToForeground();
                else
                    window.Activate();
            }
            catch
            {
            }
        }
    }
}
