using System;
using System.Runtime.InteropServices;
using WinRT.Interop;

namespace VallaTix.Helpers
{
    /// <summary>
    /// The keyboard's media keys (play/pause, next, previous, stop), registered as global hot
    /// keys of the main window so they work while another program has the focus or the window
    /// is in the tray; each press is handed to the music or the video player.
    /// </summary>
    public static partial class GlobalMediaKeyHelper
    {
        private const uint WmHotKey = 0x0312;
        private const uint WmNcDestroy = 0x0082;
        private const uint ModNoRepeat = 0x4000;
        private const int VkMediaNextTrack = 0xB0, VkMediaPrevTrack = 0xB1, VkMediaStop = 0xB2, VkMediaPlayPause = 0xB3;
        private static readonly int[] Keys = { VkMediaNextTrack, VkMediaPrevTrack, VkMediaStop, VkMediaPlayPause };
        private static readonly UIntPtr SubclassId = new(0x7A12);

        private static IntPtr _hwnd;
        private static TrayIconService.SubclassProc _subclassProc;

        private enum MediaKey { PlayPause, Next, Previous, Stop }

        /// <summary>Registers the media keys on <see cref="WindowHelper.MainWindow"/>; call on the UI thread.</summary>
        public static void Initialize()
        {
            if (_hwnd != IntPtr.Zero || WindowHelper.MainWindow == null) return;
            try
            {
                var hwnd = WindowNative.GetWindowHandle(WindowHelper.MainWindow);
                _subclassProc = WindowProc;
                if (hwnd == IntPtr.Zero || !TrayIconService.SetWindowSubclass(hwnd, _subclassProc, SubclassId, UIntPtr.Zero)) return;
                _hwnd = hwnd;
                // A key another program holds already stays with that program.
                foreach (var vk in Keys)
                    RegisterHotKey(hwnd, vk, ModNoRepeat, (uint)vk);
            }
            catch
            {
            }
        }

        /// <summary>Gives the media keys back to Windows; call when the main window closes.</summary>
        public static void Shutdown()
        {
            var hwnd = _hwnd;
            if (hwnd == IntPtr.Zero) return;
            _hwnd = IntPtr.Zero;
            try
            {
                foreach (var vk in Keys)
                    UnregisterHotKey(hwnd, vk);
                TrayIconService.RemoveWindowSubclass(hwnd, _subclassProc, SubclassId);
            }
            catch
            {
            }
        }

        /// <summary>Hands a media key to the player that is in use (UI thread).</summary>
        static partial void Route(MediaKey key);

        private static IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, UIntPtr id, UIntPtr refData)
        {
            try
            {
                if (msg == WmHotKey)
                {
                    switch ((int)wParam.ToInt64())
                    {
                        case VkMediaPlayPause: Route(MediaKey.PlayPause); return IntPtr.Zero;
                        case VkMediaNextTrack: Route(MediaKey.Next); return IntPtr.Zero;
                        case VkMediaPrevTrack: Route(MediaKey.Previous); return IntPtr.Zero;
                        case VkMediaStop: Route(MediaKey.Stop); return IntPtr.Zero;
                    }
                }
                else if (msg == WmNcDestroy)
                {
                    Shutdown();
                }
            }
            catch
            {
            }
            return TrayIconService.DefSubclassProc(hWnd, msg, wParam, lParam);
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    }
}
