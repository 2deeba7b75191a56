/*
 * Hosts a WebView2 media viewer whose HTML is served by a local gallery HTTP server on the
 * loopback address, and bridges JSON messages between that web page and the desktop window. Setup
 * waits for the WebView's Loaded event: EnsureWebAsync starts the server if needed, wires settings
 * and handlers once per core instance, and navigates once. Messages from the page drive the rest:
 * "ready" hands over the static PendingPayload and records the current media path,
 * "requestMetadata" builds a text summary of that file, and the fullscreen commands switch the
 * main window presenter while hiding or restoring the shell's navigation chrome. Fullscreen state
 * lives in _isFullScreen plus the saved pane state, and the internal shell entry points reuse the
 * same paths.
 */
#pragma warning disable CS0105
#nullable enable
#pragma warning restore CS0105
#pragma warning disable CS0169
#pragma warning disable CS0219
#pragma warning disable CS8305

using System;
using System.Linq;
using System.Threading.Tasks;
using VallaTix.Helpers;
using VallaTix.Services;

namespace VallaTix.Views
{
    public sealed partial class WebMediaViewerPage : global::Microsoft.UI.Xaml.Controls.Page, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        /// <summary>
        /// True once Source has been set for the current core; reset when a different core is
        /// detected, so the new core navigates again.
        /// </summary>
        private bool _configured;
        /// <summary>
        /// Core whose settings and event handlers have been wired. It is compared by reference so
        /// handlers are attached once per core instance, and PostToWeb sends through it.
        /// </summary>
        private global::Microsoft.Web.WebView2.Core.CoreWebView2? _configuredCore;
        /// <summary>
        /// Set by EnterFullScreen and cleared by ExitFullScreen. The toggle and exit paths also
        /// check the presenter kind, so a window made fullscreen by other means still counts as
        /// active.
        /// </summary>
        private bool _isFullScreen;
        private global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode? _paneModeBefore;
        /// <summary>
        /// Pane open state captured when entering fullscreen and written back on exit; it is false
        /// when no NavigationView was found.
        /// </summary>
        private bool _paneOpenBefore;

        // One-shot payload posted to the viewer once the page reports it is ready.
        internal static string? PendingPayload;

        /// <summary>
        /// Path of the media named in the last "ready" payload. SendMetadataAsync reads it; it
        /// stays null until a payload carrying media.path arrives.
        /// </summary>
        private string? _currentPath;

        public WebMediaViewerPage()
        {
            InitializeComponent();
            // With caching disabled, each navigation to this page builds a new instance, so the
            // fields start fresh every time.
            this.NavigationCacheMode = global::Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Disabled;
            // Opaque dark background shown by the WebView before the page paints.
            ViewerWeb.DefaultBackgroundColor = global::Windows.UI.Color.FromArgb(255, 13, 16, 34);
            // Critical for content to show: defer all webview setup (including
            // the local gallery HTTP server) until the WebView2 is actually in
            // the visual tree. Creating the CoreWebView2 and running our
            // synchronous HTTP server at construction time prevents the surface
            // from painting (black page).
            ViewerWeb.Loaded += (_, _) => _ = EnsureWebAsync();
        }

        protected override void OnNavigatedTo(global::Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Records this page as the current context in the shared ViewState.
            Helpers.ViewState.CurrentContext = "MediaViewer";
        }

        /// <summary>
        /// May run on every Loaded event, so each step is guarded: the server starts only when not
        /// running, handlers are wired only for a new core, and navigation happens only while
        /// unconfigured. It is called fire-and-forget, so failures are logged rather than thrown.
        /// </summary>
        private async Task EnsureWebAsync()
        {
            try
            {
                if (ViewerWeb == null) return;

                var server = MediaGalleryServer.Instance;
                if (!server.IsRunning)
                {
                    // The server is given the library's video paths, with null and empty entries
                    // dropped.
                    var paths = LibraryCache.Current.Videos
                        .Select(v => v.Path)
                        .Where(p => !string.IsNullOrEmpty(p))
                        .ToList();
                    // The server always receives at least one path; with an empty library a
                    // placeholder path is passed instead.
                    if (paths.Count == 0)
                        paths.Add(@"C:\__prisarix_viewer_placeholder__");
                    server.Start(8453, paths, null);
                }

                var env = await WebView2EnvironmentProvider.GetOrCreateAsync();
                await ViewerWeb.EnsureCoreWebView2Async(env);
                var core = ViewerWeb.CoreWebView2;
                // If no core exists after initialisation there is nothing to configure, and the
                // page is left blank.
                if (core == null) return;

                // If the WebView now holds a different core, that core gets the settings and both
                // handlers, and _configured is cleared so it navigates.
                if (!ReferenceEquals(core, _configuredCore))
                {
                    _configuredCore = core;
                    _configured = false;
                    // Browser zoom, accelerator keys and the default context menu are turned off,
                    // so the viewer page handles its own input without browser defaults.
                    core.Settings.IsZoomControlEnabled = false;
                    core.Settings.IsPinchZoomEnabled = false;
                    core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                    core.Settings.AreDefaultContextMenusEnabled = false;
                    core.WebMessageReceived += OnViewerMessage;
                    core.NavigationCompleted += OnNavigationCompleted;
                }

                if (!_configured)
                {
                    _configured = true;
                    // The URL uses the server's Port property and a tick-count query value, so
                    // every load has a unique URL and a cached copy of MediaViewer.html is not
                    // reused.
                    ViewerWeb.Source = new Uri($"http://127.0.0.1:{server.Port}/MediaViewer.html?v={DateTime.UtcNow.Ticks}");
                    PerfLog.Mark("WebMediaViewer: page loading");
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("WebMediaViewerPage.EnsureWebAsync failed", ex);
            }
        }

        private void OnNavigationCompleted(
            Microsoft.Web.WebView2.Core.CoreWebView2 sender,
            Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs args)
        {
            // Every navigation result is logged, whether or not it succeeded.
            PerfLog.Mark($"WebMediaViewer: navigation done ok={args.IsSuccess} status={args.WebErrorStatus}");
            if (args.IsSuccess)
            {
                // On success the WebView takes focus so keyboard input reaches the viewer; a focus
                // failure is ignored.
                try { ViewerWeb.Focus(Microsoft.UI.Xaml.FocusState.Programmatic); }
                catch { }
            }
        }

        /// <summary>
        /// Each message is expected to be a JSON object with a "cmd" field. Unknown commands are
        /// ignored, and a message that is not an object fails to parse and is only logged.
        /// </summary>
        private void OnViewerMessage(
            Microsoft.Web.WebView2.Core.CoreWebView2 sender,
            Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs args)
        {
            try
            {
                var json = Newtonsoft.Json.Linq.JObject.Parse(args.WebMessageAsJson);
                string? cmd = json.Value<string>("cmd");
                switch (cmd)
                {
                    case "ready":
                        PerfLog.Mark("WebMediaViewer: web ready");
                        // The payload is consumed once. It is cleared before posting, so a later
                        // "ready" from a reload gets nothing unless new data has been set.
                        if (!string.IsNullOrEmpty(PendingPayload))
                        {
                            string payload = PendingPayload!;
                            PendingPayload = null;
                            try
                            {
                                // For a payload like {"media":{"path":"C:\\a.jpg"}}, _currentPath
                                // becomes C:\a.jpg. A payload that fails to parse here only loses
                                // the path and is still posted below.
                                var pj = Newtonsoft.Json.Linq.JObject.Parse(payload);
                                var media = pj["media"];
                                OnCurrentMediaChanged(media?.Value<string>("path"));
                            }
                            catch { }
                            // The payload is forwarded to the page unchanged.
                            sender.PostWebMessageAsJson(payload);
                            try
                            {
                                var osdOn = Helpers.AppSettings.ShowNavigationLoopOsd;
                                // The OSD setting is sent only right after a pending payload, as a
                                // literal true or false in a small JSON message.
                                sender.PostWebMessageAsJson("{\"cmd\":\"osdSetting\",\"on\":" + (osdOn ? "true" : "false") + "}");
                            }
                            catch { }
                        }
                        break;
                    case "mark":
                        PerfLog.Mark("WebMediaViewer: " + json.Value<string>("text"));
                        break;
                    case "requestMetadata":
                        // Fire-and-forget: the reply arrives later as a separate "metadata"
                        // message, or not at all when the file is missing.
                        _ = SendMetadataAsync();
                        break;
                    case "toggleFullScreen":
                        ToggleWindowFullScreen();
                        break;
                    case "exitFullScreen":
                        ExitFullScreenIfActive();
                        break;
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("WebMediaViewerPage.OnViewerMessage failed", ex);
            }
        }

        /// <summary>
        /// With no main window or AppWindow this does nothing. Otherwise it exits when either the
        /// flag or the presenter says fullscreen, and enters in every other case.
        /// </summary>
        private void ToggleWindowFullScreen()
        {
            try
            {
                var window = Helpers.WindowHelper.MainWindow;
                if (window == null) return;
                var appWindow = window.AppWindow;
                if (appWindow == null) return;

                if (_isFullScreen || appWindow.Presenter.Kind == Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen)
                    ExitFullScreen(appWindow);
                else
                    EnterFullScreen(appWindow);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("WebMediaViewerPage.ToggleWindowFullScreen failed", ex);
            }
        }

        /// <summary>
        /// Order matters here: save the pane state, suppress transitions, switch the presenter
        /// while the chrome is still visible, then hide the chrome and tell the page to drop its
        /// margin.
        /// </summary>
        private void EnterFullScreen(Microsoft.UI.Windowing.AppWindow appWindow)
        {
            _isFullScreen = true;
            var shell = ShellPage.Current?.ViewModel;
            var nav = shell?.NavigationView;
            _paneModeBefore = nav?.PaneDisplayMode;
            // The pane state is saved before anything changes, so ExitFullScreen can put the pane
            // back as it was.
            _paneOpenBefore = nav?.IsPaneOpen ?? false;

            // Disable NavigationView theme transitions BEFORE toggling so no
            // slide animation runs during fullscreen (pane close/open animations
            // keep the content in a shifted state and produce empty black space).
            if (nav != null)
                SuppressNavigationViewTransitions(nav);

            // Fullscreen first while chrome is still visible.
            appWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen);

            if (shell != null)
            {
                // Hides the back and pane buttons and collapses the app-name row to zero height;
                // ExitFullScreen sets the row back to 52.
                shell.IsBackVisible = false;
                shell.IsPaneButtonVisible = false;
                shell.AppNameHeight = 0;
                if (nav != null)
                {
                    // The pane is switched to minimal mode, closed and hidden. Setting
                    // IsPaneVisible is wrapped in its own try so a failure there does not skip the
                    // rest.
                    nav.PaneDisplayMode = Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftMinimal;
                    nav.IsPaneOpen = false;
                    try { nav.IsPaneVisible = false; } catch { }
                }
                // Forces an immediate layout pass so the content fills the space freed by the
                // hidden chrome.
                nav?.UpdateLayout();
            }

            // Stage margin is 0 in fullscreen and 8 after exit.
            PostToWeb("{\"cmd\":\"setStageMargin\",\"margin\":0}");
            // The global music bar is refreshed after the chrome change; any failure is ignored.
            try { ShellPage.Current?.UpdateGlobalBottomMusicBar(); } catch { }
            PerfLog.Mark("WebMediaViewer: full screen ON (chrome y columna ocultos)");
        }

        /// <summary>
        /// Runs in reverse order to entering: restore the chrome and layout, clear leftover
        /// translations, and only then return the window to its default presenter.
        /// </summary>
        private void ExitFullScreen(Microsoft.UI.Windowing.AppWindow appWindow)
        {
            _isFullScreen = false;
            var shell = ShellPage.Current?.ViewModel;
            var nav = shell?.NavigationView;

            if (nav != null)
                SuppressNavigationViewTransitions(nav);

            if (shell != null)
            {
                shell.IsBackVisible = true;
                shell.IsPaneButtonVisible = true;
                shell.AppNameHeight = 52;
                if (nav != null)
                {
                    try { nav.IsPaneVisible = true; } catch { }
                }
                // The shell's CheckDisplayMode runs before the saved open state is reapplied, so
                // that state is set on the resulting display mode.
                shell.CheckDisplayMode();
                if (nav != null) nav.IsPaneOpen = _paneOpenBefore;
                nav?.UpdateLayout();
            }

            // Safety net: any residual ContentRoot transform (e.g. the NavigationView
            // Hiding or MinimalModeTransition had already started) would keep the
            // content translated until a clean layout cycle resets it.
            if (nav != null)
            {
                var contentRoot = Helpers.VisualExtensions.FindDescendantByName(nav, "ContentRoot");
                if (contentRoot != null) ResetTransforms(contentRoot.RenderTransform);
            }

            // Return to the normal window layout now that NavigationView/content are repositioned.
            appWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.Default);

            PostToWeb("{\"cmd\":\"setStageMargin\",\"margin\":8}");
            try { ShellPage.Current?.UpdateGlobalBottomMusicBar(); } catch { }
            // Focus goes back to the WebView so the viewer keeps receiving keys after the window
            // layout changes.
            try { ViewerWeb?.Focus(Microsoft.UI.Xaml.FocusState.Programmatic); } catch { }
            PerfLog.Mark("WebMediaViewer: full screen OFF");
        }

        /// <summary>
        /// Disables NavigationView/SplitView visual-state transitions so a fullscreen
        /// toggle never runs a delayed slide animation behind the app window. Pane states must be
        /// suppressed too: closing the pane animates content transforms and leaves empty black space.
        /// </summary>
        private void SuppressNavigationViewTransitions(Microsoft.UI.Xaml.Controls.NavigationView nav)
        {
            if (nav == null) return;

            try
            {
                // Parts are found by name; any missing part is skipped. Only the SplitView's
                // direct children are handled, not deeper descendants.
                if (Helpers.VisualExtensions.FindDescendantByName(nav, "RootSplitView") is Microsoft.UI.Xaml.Controls.SplitView splitView)
                {
                    DisableTransitionsOnElement(splitView);

                    int splitChildren = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(splitView);
                    for (int i = 0; i < splitChildren; i++)
                    {
                        if (Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(splitView, i) is Microsoft.UI.Xaml.FrameworkElement child)
                            DisableTransitionsOnElement(child);
                    }
                }

                DisableTransitionsOnElement(nav);

                // Any translation left on ContentRoot is cleared before the toggle, so the content
                // does not start from a shifted position.
                var contentRoot = Helpers.VisualExtensions.FindDescendantByName(nav, "ContentRoot");
                if (contentRoot != null)
                {
                    ResetTransforms(contentRoot.RenderTransform);
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("WebMediaViewerPage.SuppressNavigationViewTransitions failed", ex);
            }
        }

        /// <summary>
        /// Only translation is reset; scale, rotation and other transform types are left alone.
        /// Groups are walked recursively. For example, a CompositeTransform with TranslateX 320 and
        /// ScaleX 1.5 ends with TranslateX 0 and ScaleX 1.5.
        /// </summary>
        private static void ResetTransforms(Microsoft.UI.Xaml.Media.Transform? transform)
        {
            if (transform == null) return;
            if (transform is Microsoft.UI.Xaml.Media.TranslateTransform tt)
            {
                tt.X = 0;
                tt.Y = 0;
                return;
            }
            if (transform is Microsoft.UI.Xaml.Media.CompositeTransform ct)
            {
                ct.TranslateX = 0;
                ct.TranslateY = 0;
                return;
            }
            if (transform is Microsoft.UI.Xaml.Media.TransformGroup group)
            {
                foreach (var child in group.Children)
                    ResetTransforms(child);
            }
        }

        /// <summary>
        /// Changes the element's own visual state groups in place. Transitions get a zero generated
        /// duration and lose their storyboard, and every state storyboard and its child animations
        /// get zero duration. The changes stay on the element afterwards.
        /// </summary>
        private static void DisableTransitionsOnElement(Microsoft.UI.Xaml.FrameworkElement fe)
        {
            if (fe == null) return;

            var groups = Microsoft.UI.Xaml.VisualStateManager.GetVisualStateGroups(fe);
            if (groups == null || groups.Count == 0) return;

            foreach (var group in groups)
            {
                if (group.Transitions != null)
                {
                    foreach (var transition in group.Transitions)
                    {
                        transition.GeneratedDuration = new Microsoft.UI.Xaml.Duration(TimeSpan.Zero);
                        // A storyboard that is already running is stopped before it is detached,
                        // so it cannot keep moving content; errors from Stop are ignored.
                        try { transition.Storyboard?.Stop(); }
                        catch { }
                        transition.Storyboard = null;
                    }
                }

                if (group.States != null)
                {
                    foreach (var state in group.States)
                    {
                        if (state.Storyboard != null)
                        {
                            // The storyboard's own duration is set to zero here; the loop below
                            // then does the same for each child animation.
                            state.Storyboard.Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.Zero);
                            // Also shorten any child animations so they don't run after the
                            // storyboard resumes (some states carry translate animations with
                            // their own durations that override the parent).
                            foreach (var anim in state.Storyboard.Children)
                                anim.Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.Zero);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds plain-text lines for the file at _currentPath and posts them as
        /// {"cmd":"metadata","text":...}. A null, empty or missing path returns without sending
        /// anything.
        /// </summary>
        private async Task SendMetadataAsync()
        {
            try
            {
                var path = _currentPath;
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return;

                var sb = new System.Text.StringBuilder();
                var fileInfo = new System.IO.FileInfo(path);
                sb.AppendLine(fileInfo.Name);
                // Size is shown in mebibytes with up to two decimals; 1,500,000 bytes gives
                // 1500000 / 1048576 = 1.4305, printed as "1.43 MB".
                sb.AppendLine($"{fileInfo.Length / (1024.0 * 1024.0):0.##} MB");

                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
                if (file != null)
                {
                    // Image properties are read for any file type. The size, title, camera,
                    // keyword and rating lines appear only when those values are non-empty or
                    // positive.
                    var img = await file.Properties.GetImagePropertiesAsync();
                    if (img.Width > 0 && img.Height > 0)
                        sb.AppendLine($"{img.Width} x {img.Height} px");
                    if (!string.IsNullOrEmpty(img.Title))
                        sb.AppendLine($"Title: {img.Title}");
                    var dateTaken = img.DateTaken;
                    // Unlike the lines around it, the date-taken line is always added, even when
                    // no date is set.
                    sb.AppendLine($"Date taken: {dateTaken.LocalDateTime:g}");
                    if (!string.IsNullOrEmpty(img.CameraManufacturer))
                        sb.AppendLine($"Camera: {img.CameraManufacturer}");
                    if (!string.IsNullOrEmpty(img.CameraModel))
                        sb.AppendLine($"Model: {img.CameraModel}");
                    if (img.Keywords?.Count > 0)
                        sb.AppendLine($"Keywords: {string.Join(", ", img.Keywords)}");
                    if (img.Rating > 0)
                        sb.AppendLine($"Rating: {img.Rating}");

                    var extraProps = new System.Collections.Generic.List<string>
                    {
                        "System.Photo.FNumber",
                        "System.Photo.ExposureTime",
                        "System.Photo.ISOSpeed",
                        "System.Photo.FocalLength",
                        "System.Photo.LensModel",
                        "System.Photo.WhiteBalance",
                        "System.Image.ColorSpace",
                        "System.Image.HorizontalSize",
                        "System.Image.VerticalSize",
                        "System.Image.BitDepth",
                        "System.Photo.Orientation",
                        "System.Photo.PeopleNames",
                        "System.Author",
                        "System.Comment",
                        "System.Subject"
                    };

                    // Each value below is used only when it exists and has the expected boxed
                    // type; values of any other type are skipped.
                    var props = await file.Properties.RetrievePropertiesAsync(extraProps);

                    if (props.TryGetValue("System.Photo.FNumber", out var fn) && fn is double fnum)
                        sb.AppendLine($"F: {fnum:0.#}");
                    if (props.TryGetValue("System.Photo.ISOSpeed", out var iso) && iso is uint isoVal)
                        sb.AppendLine($"ISO: {isoVal}");
                    if (props.TryGetValue("System.Photo.ExposureTime", out var exp) && exp is double et)
                        sb.AppendLine($"Exposure: 1/{Math.Round(1 / Math.Max(0.0001, et))}");
                    if (props.TryGetValue("System.Photo.FocalLength", out var fl) && fl is double flen)
                        sb.AppendLine($"Focal: {flen:0.#} mm");
                    if (props.TryGetValue("System.Author", out var author) && author is string authStr && !string.IsNullOrEmpty(authStr))
                        sb.AppendLine($"Author: {authStr}");
                    if (props.TryGetValue("System.Comment", out var comment) && comment is string commStr && !string.IsNullOrWhiteSpace(commStr))
                    {
                        string formatted = FormatMetadataValue(commStr);
                        // A comment that is valid JSON comes back indented and starting with a
                        // brace or bracket, so it is printed under its own heading instead of
                        // inline.
                        if (formatted.StartsWith("{") || formatted.StartsWith("["))
                        {
                            sb.AppendLine("Workflow / Parameters:");
                            sb.AppendLine(formatted);
                        }
                        else
                        {
                            sb.AppendLine($"Comment: {formatted}");
                        }
                    }
                }

                var msg = new Newtonsoft.Json.Linq.JObject
                {
                    ["cmd"] = "metadata",
                    ["text"] = sb.ToString()
                };
                PostToWeb(msg.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("WebMediaViewerPage.SendMetadataAsync failed", ex);
            }
        }

        /// <summary>
        /// Null or whitespace input is returned unchanged. Text that looks like a JSON object or
        /// array after trimming is parsed and re-serialised indented. If parsing fails, the
        /// original untrimmed string is returned.
        /// </summary>
        private static string FormatMetadataValue(string? val)
        {
            if (string.IsNullOrWhiteSpace(val)) return val!;
            string trimmed = val.Trim();
            if ((trimmed.StartsWith("{") && trimmed.EndsWith("}")) || 
                (trimmed.StartsWith("[") && trimmed.EndsWith("]")))
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(trimmed);
                    return System.Text.Json.JsonSerializer.Serialize(doc.RootElement, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                }
                catch { }
            }
            return val;
        }

        private void OnCurrentMediaChanged(string? path)
        {
            // Only records the path; nothing is sent to the page until metadata is requested.
            _currentPath = path;
        }

        private void PostToWeb(string json)
        {
            try
            {
                // Sends through the wired core; before any core exists this does nothing, and send
                // errors are ignored.
                _configuredCore?.PostWebMessageAsJson(json);
            }
            catch { }
        }

        /// <summary>
        /// Entry point for the shell; it exits fullscreen only if it is active.
        /// </summary>
        internal void ExitFullScreenFromShell()
        {
            ExitFullScreenIfActive();
        }

        /// <summary>
        /// Entry point for the shell that runs the same toggle as the viewer's "toggleFullScreen"
        /// message.
        /// </summary>
        internal void ToggleFullScreenFromShell()
        {
            ToggleWindowFullScreen();
        }

        /// <summary>
        /// Like the toggle but one-way: when fullscreen is not active, or there is no window,
        /// nothing happens.
        /// </summary>
        private void ExitFullScreenIfActive()
        {
            try
            {
                var window = Helpers.WindowHelper.MainWindow;
                if (window == null) return;
                var appWindow = window.AppWindow;
                if (appWindow == null) return;

                if (_isFullScreen || appWindow.Presenter.Kind == Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen)
                    ExitFullScreen(appWindow);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("WebMediaViewerPage.ExitFullScreenIfActive failed", ex);
            }
        }
    }
}

#pragma warning restore CS0105
#pragma warning restore CS0169
#pragma warning restore CS0219
#pragma warning restore CS8305
