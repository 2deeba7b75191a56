using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using VallaTix.Services;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;

namespace VallaTix.Helpers;

/// <summary>
/// Controller on an invisible WebView2 control: it loads the host page for a track and, via
/// <c>PostWebMessageAsString</c> / <c>WebMessageReceived</c>, commands playback inside the
/// browser and reads back its state. The control uses the shared environment from
/// <see cref="WebView2EnvironmentProvider"/>.
/// </summary>
internal sealed class WebPlaybackSession
{
    private readonly string _tag;
    private readonly string _hostLayerName;

    private WebView2? _web;
    /// <summary>
    /// ONE in-flight initialization at a time: a second caller awaits the shared task.
    /// </summary>
    private Task<bool>? _readyTask;
    /// <summary>
    /// Whether the host page's script_alive marker arrived. If it didn't within a few seconds
    /// after a load, the control is moved to a tiny on-screen position and the page is reloaded.
    /// </summary>
    private bool _scriptAliveSeen;
    /// <summary>
    /// Never reset in this class, so the fallback is applied at most once per session instance.
    /// </summary>
    private bool _fallbackApplied;

    private int _positionMs;
    private int _lengthMs;
    private bool _isPlaying;
    private string? _loadedUrl;
    /// <summary>
    /// The URL last requested for this engine, kept even when the load was not completed
    /// (so <see cref="Play"/> can reload it).
    /// </summary>
    public string? LastRequestedUrl { get; private set; }
    /// <summary>One load at a time. PostWebMessageAsString sent before the page is ready gets
    /// LOST, so loads are serialized.</summary>
    private bool _loadInFlight;
    private bool _endSeen;

    /// <summary>
    /// This track's total duration in ms, from the per-track cache. With this we can tell the
    /// difference between a real end and an AD item (way shorter).
    /// </summary>
    private int _trackDurationMs;
    /// <summary>The longest duration this engine instance has seen for the current track; a new
    /// high water mark is saved to the per-track cache.</summary>
    private int _maxSeenLengthMs;
    /// <summary>How many times we already replayed the item after an ad; resets when a new URL is loaded.</summary>
    private int _adReplays;

    /// <summary>
    /// Slider volume (0..100) and mute state forwarded to the engine output.
    /// </summary>
    public const int MaxSliderVolume = 100;
    /// <summary>
    /// A new session starts at full volume, unmuted.
    /// </summary>
    private int _sliderVolume = MaxSliderVolume;
    private bool _isMuted;

    /// <summary>
    /// Process-lifetime, NOT per-session: set once any engine reports a running position.
    /// </summary>
    private static bool _firstPlaybackStarted;
    /// <summary>
    /// Process-wide, like _firstPlaybackStarted.
    /// </summary>
    private static bool _connectOverlayConsumed;

    public static bool FirstPlaybackStarted => _firstPlaybackStarted;
    public static event EventHandler? FirstPlaybackStartedChanged;

    /// <summary>
    /// Gatekeeper for the in-page "tap to start / CONNECT" overlay: only the first caller
    /// may consume it.
    /// </summary>
    public static bool TryConsumeConnectOverlay()
    {
        // The first call in the process returns true; every later call, from any session, returns
        // false.
        if (_connectOverlayConsumed) return false;
        _connectOverlayConsumed = true;
        return true;
    }

    private static void MarkFirstPlaybackStarted()
    {
        // The event is raised at most once per process, with a null sender.
        if (_firstPlaybackStarted) return;
        _firstPlaybackStarted = true;
        try
        {
            FirstPlaybackStartedChanged?.Invoke(null!, EventArgs.Empty);
        }
        catch
        {
            // UI listeners may be gone during exit.
        }
    }

    public event EventHandler? TimeChanged;
    public event EventHandler? StateChanged;
    public event EventHandler? Ended;

    public WebPlaybackSession(string tag, string hostLayerName)
    {
        _tag = tag;
        _hostLayerName = hostLayerName;
    }

    public bool IsReady => _web?.CoreWebView2 is not null;
    public bool IsPlaying => _isPlaying;
    public long PositionMilliseconds => _positionMs;
    public long LengthMilliseconds => _lengthMs;
    /// <summary>
    /// Set at the start of a load, before the host page is located or navigated.
    /// </summary>
    public bool HasActiveTrack => !string.IsNullOrEmpty(_loadedUrl);
    public string? CurrentUrl => _loadedUrl;
    public string? CurrentTitle { get; private set; }
    public int SliderVolume => _sliderVolume;
    public bool IsMuted => _isMuted;

    /// <summary>
    /// True while the embedded player is currently running an advertisement (per-track baseline
    /// compare — see <see cref="IsAdLength"/>).
    /// </summary>
    public bool IsAdPlaying => IsAdLength(_lengthMs);

    /// <summary>
    /// The Spotify user is not signed in in the shared browser -> no track can be loaded.
    /// </summary>
    public bool NeedsSignIn { get; private set; }

    /// <summary>
    /// Example: length 30000, position 12500 gives 17 (integer division).
    /// </summary>
    public int AdRemainingSeconds
        => IsAdPlaying ? Math.Max(0, (_lengthMs - _positionMs) / 1000) : 0;

    private void Log(string message)
        => StartupDiagnostics.Log($"WebPlayback[{_tag}]: {message}");

    /// <summary>
    /// Idempotent: first call creates the control in the shared environment
    /// (<see cref="WebView2EnvironmentProvider"/>).
    /// </summary>
    public async Task<bool> EnsureReadyAsync()
    {
        if (IsReady) return true;
        // One shared initialization: the second caller awaits the first task.
        if (_readyTask != null) return await _readyTask;
        var task = InitializeCoreAsync();
        _readyTask = task;
        var ready = await task;
        // Cleared once finished, so a failed initialization can be tried again by the next call.
        _readyTask = null;
        return ready;
    }

    private async Task<bool> InitializeCoreAsync()
    {
        try
        {
            if (_web != null && _web.CoreWebView2 != null) return true;

            // The stale control is detached from its parent before a new one is built.
            if (_web != null)
            {
                Log("stale webview control (core unavailable) -> recreating");
                try
                {
                    if (_web.Parent is Panel parent)
                        parent.Children.Remove(_web);
                }
                catch
                {
                }
                _web = null;
            }

            var environment = await WebView2EnvironmentProvider.GetOrCreateAsync();
            if (environment is null)
            {
                Log("could not obtain the WebView2 environment");
                return false;
            }

            // Created off-screen (negative margin), not hit-testable.
            _web = new WebView2
            {
                Width = 420,
                Height = 360,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(-4400, 0, 0, 0),
                IsHitTestVisible = false,
            };

            // The control is 420x360 at a -4400 left margin, so it is laid out but off view. It
            // still needs a live host panel.
            var host = ResolveHostContainer();
            if (host is null)
            {
                Log("no host visual tree available");
                _web = null;
                return false;
            }
            // Index 0 puts it beneath its siblings. It is inserted before EnsureCoreWebView2Async,
            // since the control must be in a live visual tree.
            host.Children.Insert(0, _web);

            await _web.EnsureCoreWebView2Async(environment);
            if (_web.CoreWebView2 is null)
            {
                Log("null core after EnsureCoreWebView2Async");
                _web = null;
                return false;
            }

            // These handlers are attached once per core. LoadTrackAsync re-attaches
            // NavigationCompleted with -= first, so it never runs twice.
            _web.CoreWebView2.WebMessageReceived += OnWebMessage;
            _web.CoreWebView2.NavigationStarting += (s, e) => Log("NavigationStarting " + e.Uri);
            _web.CoreWebView2.NavigationCompleted += OnEngineNavigationCompleted;
            // Every request of every kind raises WebResourceRequested; only iframe-api requests
            // are logged.
            _web.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            _web.CoreWebView2.WebResourceRequested += (s, e) =>
            {
                if (e.Request.Uri.Contains("iframe-api", StringComparison.OrdinalIgnoreCase))
                    Log("iframe-api script requested");
            };

            Log("core ready (shared environment)");
            return true;
        }
        catch (Exception ex)
        {
            Log($"init failed: {ex}");
            _web = null;
            return false;
        }
    }

    /// <summary>
    /// Finds the nearest panel of the main-window content and inserts a non-hit-testable grid
    /// into it as the host layer for the WebView. The browser control must be part of a live
    /// visual tree.
    /// </summary>
    private Panel? ResolveHostContainer()
    {
        try
        {
            var main = WindowHelper.MainWindow;
            if (main?.Content is FrameworkElement content)
            {
                // This can be the content element itself when it is a panel.
                var root = FindRootGrid(content);
                if (root != null)
                {
                    var layer = new Grid
                    {
                        Name = _hostLayerName,
                        IsHitTestVisible = false,
                        Background = null,
                    };
                    // Each call inserts a new layer at index 0, behind the other children.
                    root.Children.Insert(0, layer);
                    return layer;
                }
            }
        }
        catch
        {
            // Fall through.
        }

        return null;
    }

    /// <summary>Nearest panel at or above the given element.</summary>
    private static Panel? FindRootGrid(DependencyObject? current)
    {
        for (; current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is Panel panel) return panel;
        }

        return null;
    }

    /// <summary>
    /// Loads a track into the engine by navigating the control to the host page with the
    /// item URL in the query string.
    /// </summary>
    public async Task LoadTrackAsync(string canonicalUrl)
    {
        // The host page knows only the canonical forms (not youtu.be, /shorts/ or localised Spotify links).
        canonicalUrl = WebMediaResolver.Canonicalize(canonicalUrl);
        // Only web player items need Spotify auth; the shared browser must be signed in
        // before loading.
        if (WebMediaResolver.GetSourceBadgeText(canonicalUrl) == "Spotify")
        {
            // Only a false result refuses the load; any other result continues.
            var signIn = await SpotifyAuthHelper.EnsureVerifiedAsync();
            if (signIn == false)
            {
                NeedsSignIn = true;
                StateChanged?.Invoke(this, EventArgs.Empty);
                Log("load refused: no Spotify session");
                return;
            }
        }
        // Cleared for every load that gets this far, Spotify or not.
        NeedsSignIn = false;
        // The first call creates the control; afterwards the page only responds to messages.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (await EnsureReadyAsync()) break;
            if (attempt == 2)
            {
                // Could not initialize: we abandon this load. We do NOT set _loadedUrl, so a
                // later load isn't mistaken for a reload.
                Log("engine not ready after retries - load abandoned");
                return;
            }
            await Task.Delay(800);
        }

        // Never two simultaneous loads on the control: messages sent ahead of a not-yet-ready
        // page are silently lost.
        if (_loadInFlight)
        {
            // A repeat of the URL now loading is dropped, rather than navigating again.
            if (string.Equals(canonicalUrl, _loadedUrl, StringComparison.OrdinalIgnoreCase))
            {
                Log($"reload ignored (same url in flight) {canonicalUrl}");
                return;
            }
            // Waits at most 50 x 20 ms = 1 s, then proceeds even if the earlier load has not
            // completed.
            for (int wait = 0; wait < 50 && _loadInFlight; wait++)
                await Task.Delay(20);
        }

        try
        {
            _loadedUrl = canonicalUrl;
            LastRequestedUrl = canonicalUrl;
            CurrentTitle = null;
            _positionMs = 0;
            _lengthMs = 0;
            _isPlaying = false;
            _endSeen = false;
            _maxSeenLengthMs = 0;
            _adReplays = 0;

            // From the per-track cache: the duration seeds the basis for the ad test. If none is
            // stored (a never-seen track), it starts as "unknown" and gets recorded on first play.
            _trackDurationMs = (WebMediaCache.GetLocal(canonicalUrl)?.DurationSec ?? 0) * 1000;

            // Returns with _loadedUrl already set and no load in flight.
            var hostPath = ResolveHostPath();
            if (string.IsNullOrEmpty(hostPath))
            {
                Log("host page not found");
                return;
            }

            // The item itself goes in via the query string of the host page.
            var hostUri = new Uri(new Uri(hostPath).AbsoluteUri
                                  + "?url=" + Uri.EscapeDataString(canonicalUrl));

            var core = _web?.CoreWebView2;
            if (core is null)
            {
                // Do not mark the load in-flight here: EnsureReadyAsync will rebuild on the next attempt.
                Log("core unavailable at load -> will reinitialize on the next attempt");
                _loadInFlight = false;
                return;
            }
            // Set only just before Navigate; OnEngineNavigationCompleted clears it.
            _loadInFlight = true;
            // Not awaited. The artist lookup runs alongside the navigation, handles its own errors
            // and throttles per URL.
            WebMediaResolver.EnsureArtistAsync(canonicalUrl);
            // NavigationCompleted fires on success and on error; it ends the in-flight state.
            core.NavigationCompleted -= OnEngineNavigationCompleted;
            core.NavigationCompleted += OnEngineNavigationCompleted;

            core.Navigate(hostUri.AbsoluteUri);
            Log($"loading {canonicalUrl}");
        }
        catch (Exception ex)
        {
            Log($"LoadTrackAsync failed: {ex}");
            _loadInFlight = false;
        }
    }

    private void OnEngineNavigationCompleted(CoreWebView2 sender,
        CoreWebView2NavigationCompletedEventArgs args)
    {
        // Cleared on both success and failure, so the next load is not held up.
        _loadInFlight = false;
        Log($"NavigationCompleted ok={args.IsSuccess} status={args.WebErrorStatus}");
        // script_alive arrives as a WebMessage later, not in this event; a 6 s timer waits for it.
        if (args.IsSuccess && !_scriptAliveSeen)
            StartScriptAliveWatchdog();
    }

    /// <summary>
    /// After a load, waits 6 s for the "script_alive" marker. If it did not arrive (and the same
    /// URL is still loaded), the control is moved to a tiny 2x2 on-screen position and the page
    /// is reloaded. Applied at most once per session.
    /// </summary>
    private async void StartScriptAliveWatchdog()
    {
        try
        {
            // The URL is captured before the delay. If another item is loaded within 6 s, no
            // fallback is applied.
            var loaded = _loadedUrl;
            await Task.Delay(6000);
            if (_scriptAliveSeen || _fallbackApplied) return;
            if (!string.Equals(loaded, _loadedUrl, StringComparison.OrdinalIgnoreCase)) return;
            // Set before the enqueue, so even a failed enqueue uses up the single fallback.
            _fallbackApplied = true;
            Log("no script_alive after load -> moving the control ON screen (2x2) and reloading");
            try
            {
                // The layout change and the Reload both run through the control's DispatcherQueue.
                _web?.DispatcherQueue?.TryEnqueue(() =>
                {
                    try
                    {
                        // A 2x2 control placed at the bottom-right, inside the visible area.
                        _web.Margin = new Thickness(0);
                        _web.Width = 2;
                        _web.Height = 2;
                        _web.HorizontalAlignment = HorizontalAlignment.Right;
                        _web.VerticalAlignment = VerticalAlignment.Bottom;
                        _web.CoreWebView2?.Reload();
                    }
                    catch
                    {
                    }
                });
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            Log($"script_alive watchdog failed: {ex.Message}");
        }
    }

    private void Post(string json)
    {
        try
        {
            // Without a core the message is dropped.
            _web?.CoreWebView2?.PostWebMessageAsString(json);
        }
        catch
        {
            // A stale command must not crash the message pump.
        }
    }

    /// <summary>
    /// Starts playback. If nothing is loaded but a track was requested before, that track is
    /// reloaded first and then played.
    /// </summary>
    public void Play()
    {
        // Applies after Stop or Prepare: nothing is loaded, but an earlier request is remembered.
        if (!HasActiveTrack && !string.IsNullOrEmpty(LastRequestedUrl))
        {
            var url = LastRequestedUrl!;
            var dq = _web?.DispatcherQueue;
            if (dq != null)
            {
                // Runs on the control's dispatcher when there is one; otherwise it runs directly.
                dq.TryEnqueue(() => _ = ReloadAndPlayAsync(url));
                return;
            }

            _ = ReloadAndPlayAsync(url);
            return;
        }

        Post("{\"cmd\":\"play\"}");
    }

    private async Task ReloadAndPlayAsync(string url)
    {
        await LoadTrackAsync(url);
        Post("{\"cmd\":\"play\"}");
    }

    public void Pause() => Post("{\"cmd\":\"pause\"}");

    /// <summary>
    /// Toggles the player's own playback state inside the embedded page.
    /// </summary>
    public void TogglePlayPause() => Post("{\"cmd\":\"toggle\"}");

    /// <summary>
    /// Seeks inside the track already loaded in the engine; nothing is reloaded.
    /// </summary>
    public void SeekToMilliseconds(long ms)
        => Post("{\"cmd\":\"seek\",\"ms\":" + ms + "}");

    /// <summary>
    /// Clears the engine and remembers the item as the next request, WITHOUT loading it now.
    /// </summary>
    public void Prepare(string canonicalUrl)
    {
        try
        {
            _loadInFlight = false;
            // Navigating to an empty page silences the current item.
            _web?.CoreWebView2?.NavigateToString("<html><body></body></html>");
        }
        catch
        {
            // nothing loaded yet
        }
        _loadedUrl = null; // the upcoming load goes THROUGH the engine — not a "reload"
        // Stored in canonical form, so Play reloads the same item LoadTrackAsync would.
        LastRequestedUrl = WebMediaResolver.Canonicalize(canonicalUrl);
        _isPlaying = false;
        _positionMs = 0;
        _lengthMs = 0;
        _endSeen = false;
        _adReplays = 0;

        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Stops whatever the engine is playing by navigating to a blank local page, so there is
    /// never more than one track playing at the same time.
    /// </summary>
    public void Stop()
    {
        try
        {
            _loadInFlight = false;   // we abandon the load in progress
            _web?.CoreWebView2?.NavigateToString("<html><body></body></html>");
            // LastRequestedUrl is kept, so a later Play reloads the stopped item.
            _loadedUrl = null;
            _isPlaying = false;
            _positionMs = 0;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
        catch
        {
            // no page yet / already stopped
        }
    }

    /// <summary>Stops only an engine that is actually playing/loaded.</summary>
    public void StopIfActive()
    {
        if (HasActiveTrack || _isPlaying)
            Stop();
    }

    /// <summary>
    /// Takes over the app's slider volume and mute state and forwards them to the engine output.
    /// </summary>
    public void AdoptAppVolume(int sliderVolume, bool muted)
    {
        // Example: 150 becomes 100, and -5 becomes 0.
        _sliderVolume = Math.Clamp(Math.Min(sliderVolume, MaxSliderVolume), 0, MaxSliderVolume);
        _isMuted = muted;
        RequestVolume();
    }

    /// <summary>Slider 0..100 -> engine output.</summary>
    public void SetVolume(int sliderUnits)
    {
        _sliderVolume = Math.Clamp(sliderUnits, 0, MaxSliderVolume);
        RequestVolume();
    }

    public bool ToggleMute()
    {
        _isMuted = !_isMuted;
        RequestVolume();
        return _isMuted;
    }

    public void SetMuted(bool muted)
    {
        // An unchanged state sends no volume request.
        if (_isMuted == muted) return;
        _isMuted = muted;
        RequestVolume();
    }

    private void RequestVolume()
    {
        // Slider units are scaled to 0..1: 50 becomes 0.5.
        AudioSessionNameHelper.RequestWebVolume(_sliderVolume / 100f, _isMuted);
    }

    /// <summary>
    /// Engine state messages: "WEBITEM STATE pos_ms=.. dur_ms=.. paused=..",
    /// "WEBITEM started uri=.." at start, "WEBITEM ENDED" at end.
    /// (WebMessageReceived runs on the UI thread — TimeChanged / StateChanged / Ended are raised there.)
    /// </summary>
    private void OnWebMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        try
        {
            var msg = args.TryGetWebMessageAsString();
            if (string.IsNullOrEmpty(msg)) return;
            // Only the first 200 characters are logged.
            Log("msg " + (msg.Length > 200 ? msg[..200] : msg));

            // Handled before, and separately from, the playback messages.
            if (msg.StartsWith("WEBITEM script_alive", StringComparison.Ordinal))
            {
                // Checked by the post-load watchdog.
                _scriptAliveSeen = true;
                return;
            }

            if (msg.StartsWith("WEBITEM started uri=", StringComparison.Ordinal))
            {
                _isPlaying = true;
                RequestVolume();
                Log($"started -> engine volume={_sliderVolume} muted={_isMuted} " +
                    $"idle={IdleMemoryService.IsIdle}");
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
            else if (msg.StartsWith("WEBITEM STATE ", StringComparison.Ordinal))
            {
                // Skips "WEBITEM STATE " (14 characters). Example payload: "pos_ms=1200
                // dur_ms=215000 paused=false".
                foreach (var pair in msg[14..].Split(' ', StringSplitOptions.None))
                {
                    var eq = pair.IndexOf('=');
                    // Tokens without a key before "=" are skipped. Values that fail to parse keep
                    // the previous state.
                    if (eq <= 0) continue;
                    var key = pair[..eq];
                    var val = pair[(eq + 1)..];
                    if (key == "pos_ms" && int.TryParse(val, out var p)) _positionMs = p;
                    if (key == "dur_ms" && int.TryParse(val, out var d)) _lengthMs = d;
                    if (key == "paused" && bool.TryParse(val, out var paused))
                        _isPlaying = !paused; // paused=false means it IS PLAYING
                }

                // The longest duration = the song; a new high water mark is saved to the cache.
                if (_lengthMs > _maxSeenLengthMs)
                {
                    _maxSeenLengthMs = _lengthMs;
                    // Writes only when the rounded seconds exceed the cached value.
                    CaptureDurationOnce();
                }
                // The volume is sent again with every state report.
                RequestVolume();
                // A report at position 0 does not count as playback having started.
                if (_positionMs > 0) MarkFirstPlaybackStarted();
                TimeChanged?.Invoke(this, EventArgs.Empty);
                StateChanged?.Invoke(this, EventArgs.Empty);
            }
            else if (msg.StartsWith("WEBITEM ENDED", StringComparison.Ordinal))
            {
                // Too-early ENDED: without a known duration the embed has not loaded yet.
                if (_lengthMs <= 0)
                {
                    Log("ENDED ignored (duration unknown - embed not loaded)");
                    return;
                }
                // A repeated ENDED is ignored until the next load resets _endSeen.
                if (_endSeen) return;
                _endSeen = true;
                _isPlaying = false;

                // An ad ended (shorter than the track's own baseline): reload the same item
                // (bounded) instead of advancing.
                if (IsAdLength(_lengthMs) && _adReplays < 3)
                {
                    _adReplays++;
                    Log($"ad finished ({_lengthMs / 1000}s vs {_trackDurationMs / 1000}s) -> replaying the item (no advance)");
                    // Cleared so that the replayed item's own ENDED is handled.
                    _endSeen = false;
                    var again = _loadedUrl;
                    // Not awaited; this goes through the full LoadTrackAsync, sign-in check
                    // included.
                    if (!string.IsNullOrEmpty(again))
                        LoadTrackAsync(again);
                    StateChanged?.Invoke(this, EventArgs.Empty);
                    return;
                }

                // Ended is raised for a real end, or for an ad end once 3 replays have been used.
                StateChanged?.Invoke(this, EventArgs.Empty);
                Ended?.Invoke(this, EventArgs.Empty);
            }
        }
        catch
        {
            // a malformed message has no effect
        }
    }

    private bool IsAdLength(int reportedMs)
    {
        // The reported duration is SHORTER than this track's own established duration.
        // No baseline (track never fully observed yet) -> never an ad.
        if (_trackDurationMs <= 0 || reportedMs <= 0) return false;
        // Example: with a 200000 ms baseline, 169999 counts as an ad and 180000 does not.
        return reportedMs < _trackDurationMs * 0.85;
    }

    /// <summary>Save this track's duration (monotonic, only if longer than the cached value)
    /// to the per-track cache — the ad discriminator.</summary>
    private void CaptureDurationOnce()
    {
        if (_lengthMs <= 0 || string.IsNullOrEmpty(_loadedUrl)) return;
        // Example: 215400 ms rounds to 215 s.
        var sec = (int)Math.Round(_lengthMs / 1000.0);
        var cached = WebMediaCache.GetLocal(_loadedUrl)?.DurationSec ?? 0;
        // The cached value is never lowered. It becomes the ad baseline at the next load; this
        // load's _trackDurationMs is left unchanged.
        if (sec <= cached) return;
        WebMediaCache.SetDurationSec(_loadedUrl, sec);
    }

    private static string? ResolveHostPath()
    {
        // The shipped asset next to the exe first, then the project folder three levels up.
        try
        {
            var shipped = System.IO.Path.Combine(
                AppContext.BaseDirectory, "Assets", "Web", "web_item_host.html");
            if (System.IO.File.Exists(shipped)) return shipped;
        }
        catch
        {
        }

        try
        {
            // Three levels above the base directory.
            string[] up = [AppContext.BaseDirectory, "..", "..", "..", "Assets", "Web", "web_item_host.html"];
            var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(up));
            if (System.IO.File.Exists(path)) return path;
        }
        catch
        {
        }

        return null;
    }

}
