/*
 * Puts an icon in the notification area for a window, shows that window again when the icon is
 * clicked, and offers an Open and Exit menu on right-click. Initialize must run first: it
 * subclasses the window and registers the callback message, and EnsureTrayIcon does nothing while
 * _hwnd is still zero. WindowProc receives the icon's messages on the window's own thread and
 * sends them to Restore or ShowMenu. It adds the icon again after the taskbar is recreated and
 * clears all static state on WM_NCDESTROY. The OnLeftTray partial hook runs after each restore.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;

namespace VallaTix.Helpers
{
    /// <summary>
    /// The notification-area icon shown while the main window is hidden to the tray: a click
    /// brings the window back, its menu offers Open and Exit. The icon's messages reach the
    /// main window, which is subclassed for them.
    /// </summary>
    public static partial class TrayIconService
    {
        private const uint WmNcDestroy = 0x0082;
        private const uint WmContextMenu = 0x007B;
        private const uint WmLButtonDblClk = 0x0203;
        private const uint WmNull = 0x0000;
        private const uint WmGetIcon = 0x007F;
        /// <summary>
        /// NinSelect and NinKeySelect are the notifications used once NotifyIconVersion4 is set;
        /// WindowProc also accepts a double-click.
        /// </summary>
        private const uint NinSelect = 0x0400;
        private const uint NinKeySelect = 0x0401;

        /// <summary>
        /// The Nif flags mark which fields of NotifyIconData the shell reads for a call.
        /// </summary>
        private const int NimAdd = 0, NimDelete = 2, NimSetVersion = 4;
        private const int NifMessage = 0x01, NifIcon = 0x02, NifTip = 0x04, NifShowTip = 0x80;
        private const int NotifyIconVersion4 = 4;

        private const uint MfString = 0x0000, MfSeparator = 0x0800;
        private const uint TpmRightButton = 0x0002, TpmReturnCmd = 0x0100, TpmNoNotify = 0x0080;
        /// <summary>
        /// TpmReturnCmd makes TrackPopupMenuEx return one of these ids, or 0 when the menu is
        /// dismissed without a choice.
        /// </summary>
        private const int MenuOpen = 1, MenuExit = 2;

        /// <summary>
        /// IconId together with _hwnd identifies the icon, and CreateData sets both, so NimDelete
        /// matches the icon that NimAdd created.
        /// </summary>
        private const int IconId = 1;
        private static readonly UIntPtr SubclassId = new(0x7A11);

        private static IntPtr _hwnd;
        /// <summary>
        /// The delegate is kept in a static field so it stays alive while native code holds a
        /// pointer to it, and RemoveWindowSubclass gets the same instance.
        /// </summary>
        private static SubclassProc _subclassProc;
        /// <summary>
        /// Stays 0 when registration fails; WindowProc checks msg != 0 so that WM_NULL is not taken
        /// for a tray event.
        /// </summary>
        private static uint _trayMessage;
        private static uint _taskbarCreated;
        private static bool _iconAdded;
        /// <summary>
        /// An icon extracted from a file belongs to this class and is destroyed on WM_NCDESTROY; an
        /// icon handle returned by WM_GETICON is not stored here.
        /// </summary>
        private static IntPtr _ownedIcon;

        /// <summary>True once the user chose to quit: closing the window must not hide it to the tray.</summary>
        public static bool IsExiting { get; private set; }

        /// <summary>Subclasses the main window so it receives the tray icon's messages.</summary>
        public static void Initialize(IntPtr hwnd)
        {
            // Only the first valid handle is used. If SetWindowSubclass fails, _hwnd stays zero
            // and a later call can try again.
            if (hwnd == IntPtr.Zero || _hwnd != IntPtr.Zero) return;
            _trayMessage = RegisterWindowMessage("PrisarixPlayer.TrayIcon");
            _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
            _subclassProc = WindowProc;
            if (SetWindowSubclass(hwnd, _subclassProc, SubclassId, UIntPtr.Zero))
                _hwnd = hwnd;
        }

        /// <summary>Adds the icon to the notification area unless it is there already.</summary>
        public static void EnsureTrayIcon()
        {
            if (_hwnd == IntPtr.Zero || _iconAdded) return;
            // Under version 4 the standard tooltip appears only with NifShowTip set.
            var data = CreateData(NifMessage | NifIcon | NifTip | NifShowTip);
            data.uCallbackMessage = _trayMessage;
            data.hIcon = GetIcon();
            data.szTip = "AppDisplayName".GetLocalized("Prisarix Player");
            // If the add fails, _iconAdded stays false, so the next call tries again.
            if (!Shell_NotifyIcon(NimAdd, ref data)) return;
            _iconAdded = true;
            // The version is set after the add. It decides how the callback packs lParam and
            // wParam, which WindowProc reads.
            data.uTimeoutOrVersion = NotifyIconVersion4;
            Shell_NotifyIcon(NimSetVersion, ref data);
        }

        /// <summary>Takes the icon out of the notification area.</summary>
        public static void RemoveTrayIcon()
        {
            if (!_iconAdded) return;
            // The flag is cleared first, so a failed delete is not retried.
            _iconAdded = false;
            var data = CreateData(0);
            Shell_NotifyIcon(NimDelete, ref data);
        }

        /// <summary>Quits the program for real (from the tray menu, or when closing does not hide to the tray).</summary>
        public static void ExitApplication()
        {
            // Set before Exit so that code checking IsExiting sees that the window should close
            // instead of hiding.
            IsExiting = true;
            RemoveTrayIcon();
            Application.Current?.Exit();
        }

        /// <summary>Called on the UI thread after the window came back from the tray.</summary>
        static partial void OnLeftTray();

        private static void Restore()
        {
            WindowHelper.BringToForeground();
            OnLeftTray();
        }

        private static IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, UIntPtr id, UIntPtr refData)
        {
            try
            {
                // Under version 4 the low word of lParam holds the event, for example 0x0400 for
                // NinSelect, and the high word holds the icon id.
                if (msg == _trayMessage && msg != 0)
                {
                    var trayEvent = (uint)(lParam.ToInt64() & 0xFFFF);
                    if (trayEvent == NinSelect || trayEvent == NinKeySelect || trayEvent == WmLButtonDblClk)
                        Restore();
                    else if (trayEvent == WmContextMenu)
                        ShowMenu(hWnd, (short)(wParam.ToInt64() & 0xFFFF), (short)((wParam.ToInt64() >> 16) & 0xFFFF));
                    // Tray messages are handled here and are not passed to the default procedure.
                    return IntPtr.Zero;
                }
                // The icon is added again only if it was showing. The flag is cleared so that
                // EnsureTrayIcon does not return early.
                if (msg == _taskbarCreated && msg != 0 && _iconAdded)
                {
                    // Explorer restarted: the icon has to be added again.
                    _iconAdded = false;
                    EnsureTrayIcon();
                }
                else if (msg == WmNcDestroy)
                {
                    RemoveTrayIcon();
                    RemoveWindowSubclass(hWnd, _subclassProc, SubclassId);
                    if (_ownedIcon != IntPtr.Zero) DestroyIcon(_ownedIcon);
                    _ownedIcon = IntPtr.Zero;
                    _hwnd = IntPtr.Zero;
                }
            }
            catch
            {
            }
            return DefSubclassProc(hWnd, msg, wParam, lParam);
        }

        private static void ShowMenu(IntPtr hWnd, int x, int y)
        {
            var menu = CreatePopupMenu();
            if (menu == IntPtr.Zero) return;
            int command;
            try
            {
                AppendMenu(menu, MfString, MenuOpen, "TrayMenuOpen".GetLocalized("Open"));
                AppendMenu(menu, MfSeparator, UIntPtr.Zero, null);
                AppendMenu(menu, MfString, MenuExit, "TrayMenuExit".GetLocalized("Exit"));
                // The menu only closes on a click elsewhere when its owner is the foreground window.
                WindowHelper.SetForegroundWindow(hWnd);
                command = TrackPopupMenuEx(menu, TpmRightButton | TpmReturnCmd | TpmNoNotify, x, y, hWnd, IntPtr.Zero);
                // Posting a message to the owner after the menu closes lets the next right-click
                // menu open and close normally.
                PostMessage(hWnd, WmNull, IntPtr.Zero, IntPtr.Zero);
            }
            finally
            {
                // The menu is destroyed even if building or tracking it throws.
                DestroyMenu(menu);
            }

            // Open restores at once, while Exit is queued on the dispatcher instead of running
            // inside the window procedure. If there is no queue, nothing happens.
            if (command == MenuOpen)
                Restore();
            else if (command == MenuExit)
                WindowHelper.DispatcherQueue?.TryEnqueue(ExitApplication);
        }

        /// <summary>
        /// cbSize is the marshaled size of the struct, including the fixed-length strings.
        /// </summary>
        private static NotifyIconData CreateData(int flags) => new()
        {
            cbSize = Marshal.SizeOf<NotifyIconData>(),
            hWnd = _hwnd,
            uID = IconId,
            uFlags = flags,
        };

        /// <summary>The window's own icon (set from Assets\Logo.ico), else the executable's.</summary>
        private static IntPtr GetIcon()
        {
            // Tries the small icons first and then the big one, then falls back to the logo file,
            // then to the executable's first icon.
            var icon = SendMessage(_hwnd, WmGetIcon, 2 /* ICON_SMALL2 */, IntPtr.Zero);
            if (icon == IntPtr.Zero) icon = SendMessage(_hwnd, WmGetIcon, IntPtr.Zero /* ICON_SMALL */, IntPtr.Zero);
            if (icon == IntPtr.Zero) icon = SendMessage(_hwnd, WmGetIcon, 1 /* ICON_BIG */, IntPtr.Zero);
            if (icon != IntPtr.Zero) return icon;

            // Extraction runs only once. Later calls reuse the cached handle until WM_NCDESTROY
            // clears it.
            if (_ownedIcon == IntPtr.Zero)
            {
                var logo = Path.Combine(AppContext.BaseDirectory, "Assets", "Logo.ico");
                var exe = Environment.ProcessPath;
                if (File.Exists(logo))
                    ExtractIconEx(logo, 0, IntPtr.Zero, out _ownedIcon, 1);
                if (_ownedIcon == IntPtr.Zero && !string.IsNullOrEmpty(exe))
                    ExtractIconEx(exe, 0, IntPtr.Zero, out _ownedIcon, 1);
            }
            // The stock application icon is shared and is never stored in _ownedIcon, so it is
            // never destroyed.
            return _ownedIcon != IntPtr.Zero ? _ownedIcon : LoadIcon(IntPtr.Zero, 32512 /* IDI_APPLICATION */);
        }

        internal delegate IntPtr SubclassProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, UIntPtr id, UIntPtr refData);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NotifyIconData
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uID;
            public int uFlags;
            public uint uCallbackMessage;
            public IntPtr hIcon;
            /// <summary>
            /// The SizeConst values give fixed character buffers of 128, 256 and 64 UTF-16
            /// characters inline, the layout Shell_NotifyIconW expects.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public int dwState;
            public int dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            public int uTimeoutOrVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public int dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "Shell_NotifyIconW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool Shell_NotifyIcon(int message, ref NotifyIconData data);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "ExtractIconExW")]
        private static extern uint ExtractIconEx(string file, int index, IntPtr largeIcons, out IntPtr smallIcon, uint count);

        [DllImport("comctl32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetWindowSubclass(IntPtr hWnd, SubclassProc proc, UIntPtr id, UIntPtr refData);

        [DllImport("comctl32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool RemoveWindowSubclass(IntPtr hWnd, SubclassProc proc, UIntPtr id);

        [DllImport("comctl32.dll")]
        internal static extern IntPtr DefSubclassProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterWindowMessageW")]
        private static extern uint RegisterWindowMessage(string name);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageW")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "PostMessageW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "LoadIconW")]
        private static extern IntPtr LoadIcon(IntPtr instance, IntPtr name);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DestroyIcon(IntPtr icon);

        [DllImport("user32.dll")]
        private static extern IntPtr CreatePopupMenu();

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "AppendMenuW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool AppendMenu(IntPtr menu, uint flags, UIntPtr id, string text);

        [DllImport("user32.dll")]
        private static extern int TrackPopupMenuEx(IntPtr menu, uint flags, int x, int y, IntPtr hWnd, IntPtr parameters);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DestroyMenu(IntPtr menu);
    }
}
