using Microsoft.UI.Xaml.Controls;
using Windows.UI;

namespace VallaTix.Helpers;

/// <summary>
/// Helpers that theme the main window's native title bar, when the window is available.
///
/// Design intent: a plain native title bar strip that matches the app
/// palette, with the native close / maximize / minimize buttons.
/// </summary>
public static class TitleBarExtensions
{
    private static bool _titleBarInitialized = false;

    // DWM window attributes (dark mode, caption color, caption text color).
    [System.Runtime.InteropServices.DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(
        nint hwnd, int attr, ref int attrValue, int attrSize);

    /// <summary>
    /// Title bar colors are assigned once per process. Later calls only re-assert the DWM
    /// attributes below.
    /// </summary>
    public static void ApplyDarkTitleBar(Microsoft.UI.Xaml.Controls.Page page)
    {
        var titleBar = WindowHelper.MainWindow?.AppWindow?.TitleBar;
        if (titleBar == null) return;

        if (!_titleBarInitialized)
        {
            _titleBarInitialized = true;

            // Explicit native colors matching the app palette. Inactive-state
            // values are set explicitly as well.
            //
            //    Bar bg #080A18   deep navy-black
            //    Ink    #EEEEFA   near-white icons
            //    Inact  #0C0E1C   inactive bar
            //    Mute   #ACAFC2   muted icons
            var barBg   = Color.FromArgb(255, 0x08, 0x0A, 0x18);
            var ink     = Color.FromArgb(255, 0xEE, 0xEE, 0xFA);
            var inactBg = Color.FromArgb(255, 0x0C, 0x0E, 0x1C);
            var mute    = Color.FromArgb(255, 0xAC, 0xAF, 0xC2);

            // The colors below style the system-drawn bar, which exists only while content is not
            // extended into it.
            titleBar.ExtendsContentIntoTitleBar = false;
            titleBar.BackgroundColor = barBg;
            titleBar.ForegroundColor = ink;

            // Caption (minimize / maximize / close) buttons use the same app
            // colors in both active and inactive states.
            titleBar.ButtonBackgroundColor   = barBg;
            titleBar.ButtonForegroundColor   = ink;
            titleBar.InactiveBackgroundColor       = inactBg;
            titleBar.InactiveForegroundColor       = mute;
            titleBar.ButtonInactiveBackgroundColor = inactBg;
            titleBar.ButtonInactiveForegroundColor = mute;
        }

        // Re-assert the dark window chrome (DWM dark mode, caption color and
        // caption text color) on every call. Idempotent.
        try
        {
            if (WindowHelper.MainWindow != null)
            {
                var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(WindowHelper.MainWindow);
                // There is no native handle yet. Nothing is set, and the next call tries again.
                if (hWnd != nint.Zero)
                {
                    int dark = 1;
                    // A non-zero HRESULT means the attribute id was rejected. The same value is
                    // then tried under id 19, which older Windows 10 builds use for dark mode.
                    if (DwmSetWindowAttribute(hWnd, 20, ref dark, sizeof(int)) != 0)
                        DwmSetWindowAttribute(hWnd, 19, ref dark, sizeof(int));

                    // Caption color — #080A18 as COLORREF (0x00BBGGRR).
                    int captionBgr = 0x00180A08;
                    DwmSetWindowAttribute(hWnd, 35, ref captionBgr, sizeof(int));

                    // Title text — #EEEEFA as COLORREF (0x00BBGGRR).
                    int textBgr = 0x00FAEEEE;
                    DwmSetWindowAttribute(hWnd, 36, ref textBgr, sizeof(int));
                }
            }
        }
        catch
        {
            // DWM caption theming is best-effort chrome; never throw to the caller.
        }
    }

    public static void SetButtonBackgroundColor(Microsoft.UI.Xaml.Controls.Page page, Color color)
    {
        var titleBar = WindowHelper.MainWindow?.AppWindow?.TitleBar;
        if (titleBar != null) titleBar.ButtonBackgroundColor = color;
    }

    public static void SetButtonForegroundColor(Microsoft.UI.Xaml.Controls.Page page, Color color)
    {
        var titleBar = WindowHelper.MainWindow?.AppWindow?.TitleBar;
        if (titleBar != null) titleBar.ButtonForegroundColor = color;
    }
}
