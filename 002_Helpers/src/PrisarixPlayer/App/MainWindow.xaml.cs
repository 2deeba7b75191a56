/*
 * Hosts the application's main window: it restores and saves the window's size and position
 * through AppSettings, scales the shell page to the user's UI scale, colours the title bar dark,
 * and handles closing to the tray. The constructor restores the saved geometry before it
 * subscribes to AppWindow.Changed. It also applies the UI scale once and then again on every root
 * grid size change. Size changes restart a 500 ms one-shot timer whose tick calls SaveWindowSize,
 * and the closing handler runs the same save at once, so both paths write the same four settings
 * keys. Minimizing, restoring and hiding to the tray switch IdleMemoryService between its idle and
 * active states.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using VallaTix.Helpers;
using VallaTix.Services;
using VallaTix.Views;
using Windows.UI;
using WinRT.Interop;

namespace VallaTix
{
    public class ControlFadeChangedEventArgs
    {
        public bool Appeared { get; set; }
    }

    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Set by the constructor to the most recently created MainWindow, so other code can reach
        /// it statically; nothing here clears it.
        /// </summary>
        public static MainWindow? Current { get; private set; }

        // coalesces rapid resize events into one settings write once the user stops dragging
        private readonly DispatcherTimer _sizeSaveTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };

        /// <summary>
        /// Settings keys for the saved window bounds; SaveWindowSize writes all four together and
        /// RestoreWindowSize reads them back.
        /// </summary>
        private const string WindowWidthKey = "WindowWidth";
        private const string WindowHeightKey = "WindowHeight";
        private const string WindowXKey = "WindowX";
        private const string WindowYKey = "WindowY";

        // DWM Titlebar dark mode attribute (20H1 / win11 build 22000+)
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1 = 19;
        /// <summary>
        /// Attribute identifiers passed to DwmSetWindowAttribute in ApplyDarkTitleBar; the older
        /// dark-mode id is tried only when the newer one returns a nonzero result.
        /// </summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_CAPTION_COLOR = 35;
        private const int DWMWA_TEXT_COLOR = 36;

        /// <summary>
        /// Native DWM call that sets one window attribute from an int passed by reference; a zero
        /// result signals success, which ApplyDarkTitleBar checks before falling back.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        public MainWindow()
        {
            // Assigned first, so Current already refers to this window during every later setup
            // step.
            Current = this;
            InitializeComponent();
            UpdateTitle();
            // The handler hops onto this window's dispatcher queue, so the title is rewritten on
            // the UI thread whichever thread raises the license event.
            LicenseService.LicenseStateChanged += (_, _) =>
                DispatcherQueue?.TryEnqueue(UpdateTitle);
            SystemBackdrop = new MicaBackdrop();
            ApplyDarkTitleBar();
            SetWindowIcon();
            // Runs before the Changed handler is attached, so its MoveAndResize does not start the
            // save timer.
            RestoreWindowSize();

            // recompute scale whenever the content size changes
            this.RootWindowGrid.SizeChanged += (s, e) => ApplyUiScale();
            // Initial pass; it returns early while the grid has no size yet, and the SizeChanged
            // handler above applies the scale once layout provides one.
            ApplyUiScale();

            AppWindow.Changed += OnAppWindowChanged;
            AppWindow.Closing += OnAppWindowClosing;
            // One-shot: the tick stops the timer before saving, so each burst of size changes
            // produces a single save.
            _sizeSaveTimer.Tick += (_, _) =>
            {
                _sizeSaveTimer.Stop();
                SaveWindowSize();
            };

            TrayIconService.Initialize(WindowNative.GetWindowHandle(this));
        }

        /// <summary>
        /// Scales the shell by laying it out at a smaller size and enlarging it with a render
        /// transform. At scale 1.25 in a 1600x1000 window, the page is laid out at 1280x800 and
        /// drawn back up to fill 1600x1000. It returns without changes while the named elements
        /// don't exist yet or the grid has no measured size.
        /// </summary>
        public void ApplyUiScale()
        {
            if (RootWindowGrid == null || RootShellPage == null || RootScaleCanvas == null)
            {
                return;
            }

            double scale = AppSettings.UiScale;
            double width = RootWindowGrid.ActualWidth;
            double height = RootWindowGrid.ActualHeight;

            if (width <= 0 || height <= 0)
            {
                return;
            }

            // keep the canvas sized to the window so the shell fills at 100%
            RootScaleCanvas.Width = width;
            RootScaleCanvas.Height = height;

            // Scales within 0.01 of 1, and zero or negative scales, fall back to an unscaled
            // layout; this also keeps the division below away from zero.
            if (Math.Abs(scale - 1.0) < 0.01 || scale <= 0)
            {
                // reset to 100%
                RootShellPage.Width = width;
                RootShellPage.Height = height;
                // Clearing the transform removes any scaling left from an earlier scale other than
                // 1.
                RootShellPage.RenderTransform = null;
            }
            else
            {
                double shrinkW = width / scale;
                double shrinkH = height / scale;

                RootShellPage.Width = shrinkW;
                RootShellPage.Height = shrinkH;

                // hosting the shell on a canvas via a render transform keeps
                // the positional coordinates stable while scaling content
                RootShellPage.RenderTransformOrigin = new Windows.Foundation.Point(0, 0);
                RootShellPage.RenderTransform = new ScaleTransform { ScaleX = scale, ScaleY = scale };
            }
        }

        /// <summary>
        /// Builds the title from the localized app name plus a Pro or Free suffix taken from
        /// LicenseService; it runs at startup and again after each license state change.
        /// </summary>
        public void UpdateTitle()
        {
            var appName = "AppDisplayName".GetLocalized("Prisarix Player");
            var suffix = LicenseService.IsPro ? " (Pro)" : " (Free)";
            Title = appName + suffix;
        }

        private void SetWindowIcon()
        {
            try
            {
                // Looks for Logo.ico in the Assets folder beside the executable; a missing file is
                // skipped and any exception is swallowed, leaving the window's default icon.
                var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Logo.ico");
                if (File.Exists(iconPath))
                {
                    AppWindow.SetIcon(iconPath);
                }
            }
            catch
            {
                // icon fallback handled by exe default
            }
        }

        /// <summary>
        /// Colours the title bar twice. It first uses the AppWindow title bar API, with separate
        /// active and inactive colours, and then sets DWM attributes on the native handle. Only the
        /// dark-mode call's result is checked, and any exception is swallowed.
        /// </summary>
        private void ApplyDarkTitleBar()
        {
            var titleBar = AppWindow.TitleBar;

            // flat obsidian titlebar with light text for high contrast
            var obsidian = Windows.UI.Color.FromArgb(0xFF, 0x08, 0x0A, 0x18);
            var fgLight = Windows.UI.Color.FromArgb(0xFF, 0xEE, 0xEE, 0xFA);
            var obsidianInactive = Windows.UI.Color.FromArgb(0xFF, 0x0C, 0x0E, 0x1C);
            var fgGray = Windows.UI.Color.FromArgb(0xFF, 0xAC, 0xAF, 0xC2);

            // Content stays below a system-drawn title bar, so the colours set here are the ones
            // shown.
            titleBar.ExtendsContentIntoTitleBar = false;
            titleBar.BackgroundColor = obsidian;
            titleBar.ForegroundColor = fgLight;
            titleBar.ButtonBackgroundColor = obsidian;
            titleBar.ButtonForegroundColor = fgLight;
            titleBar.InactiveBackgroundColor = obsidianInactive;
            titleBar.InactiveForegroundColor = fgGray;
            titleBar.ButtonInactiveBackgroundColor = obsidianInactive;
            titleBar.ButtonInactiveForegroundColor = fgGray;

            // Native DWM Dark Mode for fully flat dark titlebar
            try
            {
                var hwnd = WindowNative.GetWindowHandle(this);
                if (hwnd != IntPtr.Zero)
                {
                    int useDark = 1;
                    // A nonzero result means the attribute was not accepted, so the same value is
                    // retried with the older attribute id.
                    if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDark, sizeof(int)) != 0)
                    {
                        // fallback to pre-20H1 flag
                        DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1, ref useDark, sizeof(int));
                    }

                    // custom obsidian titlebar colors
                    int captionColor = 0x00180A08; // obsidian in BGR
                    DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref captionColor, sizeof(int));

                    int textColor = 0x00FAEEEE; // light text in BGR
                    DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref textColor, sizeof(int));
                }
            }
            catch
            {
                // Fallback silently for older OS versions
            }
        }

        /// <summary>
        /// Positions the window from saved settings, or centers a default size when there is no
        /// usable saved width and height. Stored values are read as objects and parsed from their
        /// text, so any value whose ToString gives an integer works. A missing, unparsable or
        /// non-positive width or height takes the first-run path. Any exception leaves the window
        /// where the platform placed it.
        /// </summary>
        private void RestoreWindowSize()
        {
            try
            {
                bool hasSize = AppSettings.Values.TryGetValue(WindowWidthKey, out var width);
                bool hasHeight = AppSettings.Values.TryGetValue(WindowHeightKey, out var height);
                bool hasX = AppSettings.Values.TryGetValue(WindowXKey, out var xObj);
                bool hasY = AppSettings.Values.TryGetValue(WindowYKey, out var yObj);
                // Logs what was found, and which presenter is active, before any of it is used.
                StartupDiagnostics.Log(
                    $"WindowRestore: w={hasSize}/{width} h={hasHeight}/{height} x={hasX}/{xObj} y={hasY}/{yObj} presenter={AppWindow.Presenter?.Kind}");

                if (hasSize && hasHeight &&
                    int.TryParse(width?.ToString(), out int w) && w > 0 &&
                    int.TryParse(height?.ToString(), out int h) && h > 0)
                {
                    // restore the last position and size
                    int x;
                    int y;

                    if (hasX && hasY &&
                        int.TryParse(xObj?.ToString(), out x) &&
                        int.TryParse(yObj?.ToString(), out y))
                    {
                        // GetFromPoint falls back to the primary display when the saved point lies
                        // on no display, so such a point is tested against the primary work area
                        // and, lying outside it, gets recentered.
                        var workArea = DisplayArea.GetFromPoint(
                            new Windows.Graphics.PointInt32(x, y),
                            DisplayAreaFallback.Primary).WorkArea;

                        // keep the window on a still-attached monitor; recenter if the saved
                        // position has lost a display so it doesn't restore somewhere unreachable
                        if (x < workArea.X || x >= workArea.X + workArea.Width ||
                            y < workArea.Y || y >= workArea.Y + workArea.Height)
                        {
                            var monitor = DisplayArea.GetFromWindowId(
                                AppWindow.Id,
                                DisplayAreaFallback.Primary).WorkArea;
                            // Centering uses the saved size, before the enlarging and clamping
                            // further down.
                            x = monitor.X + (monitor.Width - w) / 2;
                            y = monitor.Y + (monitor.Height - h) / 2;
                        }
                    }
                    else
                    {
                        var monitor = DisplayArea.GetFromWindowId(
                            AppWindow.Id,
                            DisplayAreaFallback.Primary).WorkArea;
                        x = monitor.X + (monitor.Width - w) / 2;
                        y = monitor.Y + (monitor.Height - h) / 2;
                    }

                    // keep the size within the visible screen
                    var display = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
                    // A saved width under 1200 on a work area at least 1920 wide is enlarged. For
                    // a 2560x1400 work area and a saved 1000x700, w becomes max(1000, 2048) = 2048
                    // and h becomes max(700, 1120) = 1120.
                    if (w < 1200 && display.Width >= 1920)
                    {
                        // if saved width is tiny on a large display, default to a comfortable window size
                        w = Math.Max(w, (int)(display.Width * 0.8));
                        h = Math.Max(h, (int)(display.Height * 0.8));
                    }
                    // The clamp comes after the enlarging, so neither the saved size nor the
                    // enlarged size exceeds the work area.
                    w = Math.Min(w, display.Width);
                    h = Math.Min(h, display.Height);

                    AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(x, y, w, h));
                }
                else
                {
                    // no saved size: 82% of work area, never below 1280x800, centered
                    var display = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
                    // Example: a 1920x1040 work area gives max(1280, 1574) = 1574 by max(800, 852)
                    // = 852, placed 173, 94 from the work area origin.
                    int iw = Math.Max(1280, (int)(display.Width * 0.82));
                    int ih = Math.Max(800, (int)(display.Height * 0.82));
                    // The 1280x800 floor can be larger than a small work area, so the size is
                    // clamped back to the display.
                    iw = Math.Min(iw, display.Width);
                    ih = Math.Min(ih, display.Height);
                    int ix = display.X + (display.Width - iw) / 2;
                    int iy = display.Y + (display.Height - ih) / 2;
                    AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(ix, iy, iw, ih));
                }
            }
            catch (Exception)
            {
                // Keep default window size if everything fails
            }
        }

        /// <summary>
        /// Handles both kinds of change independently, since one event can report a size change and
        /// a presenter change together.
        /// </summary>
        private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
        {
            // resize fires continuously while dragging, so debounce the settings write too —
            // otherwise every pixel of a live resize hits the settings file
            if (args.DidSizeChange)
            {
                // Stop then Start restarts the 500 ms countdown, so the save runs only after
                // changes pause for that long.
                _sizeSaveTimer.Stop();
                _sizeSaveTimer.Start();
            }

            if (args.DidPresenterChange)
            {
                if (sender.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
                {
                    // Minimized enters idle, and any other overlapped state, such as restored or
                    // maximized, exits it; a presenter that is not overlapped leaves idle
                    // untouched.
                    if (presenter.State == OverlappedPresenterState.Minimized)
                    {
                        VallaTix.Services.IdleMemoryService.EnterIdle();
                    }
                    else
                    {
                        VallaTix.Services.IdleMemoryService.ExitIdle();
                    }
                }
            }
        }

        /// <summary>
        /// Saves the bounds first, then either lets the close go ahead or cancels it and hides the
        /// window to the tray. Because this is async void, args.Cancel is set before the first
        /// await: the closing event only sees values set before the handler returns at that await.
        /// </summary>
        private async void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
        {
            // final flush so a resize-then-immediate-close never loses the last pending save
            _sizeSaveTimer.Stop();
            StartupDiagnostics.Log("WindowClosing: saving bounds");
            SaveWindowSize();

            // When the tray service reports an exit in progress, the tray icon is removed and the
            // close is not cancelled.
            if (TrayIconService.IsExiting)
            {
                TrayIconService.RemoveTrayIcon();
                return;
            }

            if (AppSettings.MinimizeToTrayOnClose)
            {
                args.Cancel = true;

                if (!AppSettings.HasSeenTrayMinimizeTip)
                {
                    // The flag is set before the dialog is shown, so the tip appears at most once,
                    // even if showing it fails.
                    AppSettings.HasSeenTrayMinimizeTip = true;
                    try
                    {
                        var dialog = new ContentDialog
                        {
                            XamlRoot = Content.XamlRoot,
                            Title = "TrayFirstTimeTitle".GetLocalized(),
                            Content = "TrayFirstTimeContent".GetLocalized(),
                            CloseButtonText = "DialogAcceptText".GetLocalized()
                        };
                        DialogHelper.Apply(dialog, true);
                        // Applies the app's primary button style to the close button when that
                        // resource exists and is a Style.
                        if (Application.Current.Resources.TryGetValue("DialogPrimaryButtonStyle", out var stObj) && stObj is Style ds)
                        {
                            dialog.CloseButtonStyle = ds;
                        }
                        await dialog.ShowAsync();
                    }
                    catch
                    {
                        // Ignore dialog errors
                    }
                }

                // Saved again after the dialog, before the window is hidden.
                SaveWindowSize();
                WindowHelper.HideToTray();
                TrayIconService.EnsureTrayIcon();
                // Hiding to the tray counts as idle, matching the minimize path in
                // OnAppWindowChanged.
                VallaTix.Services.IdleMemoryService.EnterIdle();
            }
            else
            {
                // A close that doesn't minimize to the tray also removes the tray icon.
                TrayIconService.RemoveTrayIcon();
            }
        }

        /// <summary>
        /// Flushes pending window geometry if the shell closes the window outside a closing event.
        /// </summary>
        public void PersistWindowBoundsNow()
        {
            SaveWindowSize();
        }

        /// <summary>
        /// Writes the current size, clamped to the work area of the window's display, and the
        /// unclamped position into the four settings keys, then calls AppSettings.Save. Zero-sized
        /// windows are skipped. Exceptions are logged rather than thrown, since callers include a
        /// timer tick and the closing handler.
        /// </summary>
        private void SaveWindowSize()
        {
            try
            {
                // full screen, compact overlay and minimized sizes shouldn't overwrite the normal window size
                var presenterKind = AppWindow.Presenter?.Kind;
                if (presenterKind is AppWindowPresenterKind.FullScreen or AppWindowPresenterKind.CompactOverlay ||
                    AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized })
                {
                    StartupDiagnostics.Log($"WindowSave: skipped, presenter={presenterKind}");
                    return;
                }

                // AppWindow.Size covers the whole window, the same size that RestoreWindowSize
                // later passes to MoveAndResize.
                var size = AppWindow.Size;
                if (size.Width > 0 && size.Height > 0)
                {
                    var display = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
                    int width = Math.Min(size.Width, display.Width);
                    int height = Math.Min(size.Height, display.Height);

                    AppSettings.Values[WindowWidthKey] = width;
                    AppSettings.Values[WindowHeightKey] = height;

                    var pos = AppWindow.Position;
                    AppSettings.Values[WindowXKey] = pos.X;
                    AppSettings.Values[WindowYKey] = pos.Y;

                    AppSettings.Save();
                    StartupDiagnostics.Log($"WindowSave: {width}x{height} @({pos.X},{pos.Y}) presenter={presenterKind}");
                }
                else
                {
                    StartupDiagnostics.Log($"WindowSave: skipped, size={size.Width}x{size.Height}");
                }
            }
            catch (Exception ex)
            {
                // best effort only; log and continue
                StartupDiagnostics.Log("WindowSave: failed", ex);
            }
        }
    }
}
