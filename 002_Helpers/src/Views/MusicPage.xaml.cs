/*
 * Mirrors the shared MusicPlayerService singleton into the music page's controls, and sends
 * button, wheel, tap and drag input back to that service. Service, cover and artist events are
 * subscribed in OnNavigatedTo and removed in OnNavigatedFrom. Every service handler queues its
 * work on the page's DispatcherQueue before it touches any control. The cover image comes from a
 * fallback chain: resolver path, web thumbnail, embedded tag, item thumbnail, then a placeholder;
 * _musicCoverPath remembers the last URI source so that repeated refreshes do not reassign it. A
 * 33 ms timer animates simulated visualizer bars and a background pulse only while the page is
 * navigated to. Playlist dialogs and full-screen toggling also go through the service and
 * ShellPage.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using VallaTix.Controls;
using VallaTix.Helpers;
using VallaTix.Services;
using VallaTix.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Media.Devices;

namespace VallaTix.Views
{
    public sealed partial class MusicPage : Page
    {
        /// <summary>
        /// Created in the constructor, started in OnNavigatedTo and stopped in OnNavigatedFrom, so
        /// the bars only animate while the page is shown.
        /// </summary>
        private DispatcherQueueTimer? _visualizerTimer;
        /// <summary>
        /// Phase of the simulated analyzer. It grows by 0.08 on every tick, paused or not, and is
        /// never reset, so the waves continue from where they were.
        /// </summary>
        private double _visualizerTime;
        /// <summary>
        /// Filled once by InitVisualizerBars. A non-empty list also tells InitVisualizerBars that
        /// the bars are already built.
        /// </summary>
        private readonly List<Border> _visualizerBars = new();
        /// <summary>
        /// Flipped by the queue toggle button. It drives both the queue grid's visibility and the
        /// toggle glyph.
        /// </summary>
        private bool _queueColumnVisible = true;
        /// <summary>
        /// Re-entrancy guard. It is true while UpdateProgressDisplay writes to the slider, so
        /// MusicProgressSlider_ValueChanged can tell those writes apart from user drags and does
        /// not seek.
        /// </summary>
        private bool _updatingProgress;

        /// <summary>
        /// Built by AttachVolumeFlyout in the constructor. UpdateVolumeDisplay calls Update on it
        /// so the flyout follows volume changes made elsewhere.
        /// </summary>
        private Helpers.VolumeFlyout? _volumeFlyout;
        /// <summary>
        /// One-shot 20 s timer that hides the connecting overlay. It is created lazily the first
        /// time the overlay is shown and reused after that.
        /// </summary>
        private DispatcherQueueTimer? _spotifyOverlayTimer;
        /// <summary>
        /// Latch for the connecting overlay. It is set only when
        /// WebPlaybackSession.TryConsumeConnectOverlay succeeds, and cleared when the show
        /// conditions fail or the 20 s timer fires.
        /// </summary>
        private bool _connectOverlayActive;

        /// <summary>
        /// Path of the background image currently assigned as Source, compared case-insensitively
        /// so an unchanged path does not reload the bitmap.
        /// </summary>
        private string? _musicBackgroundPath;
        /// <summary>
        /// Last cover assigned from a file URI. Null means the current source is not such a URI
        /// (cleared, an item thumbnail or an embedded bitmap), so the next URI cover is always
        /// assigned.
        /// </summary>
        private string? _musicCoverPath;

        /// <summary>
        /// Set to the most recently constructed page; nothing in this class clears it.
        /// </summary>
        public static MusicPage? Current { get; private set; }
        public MusicViewModel ViewModel { get; } = new();

        /// <summary>
        /// Order matters here: InitializeComponent must run first so that the canvas, the volume
        /// button and DispatcherQueue exist for the steps that follow.
        /// </summary>
        public MusicPage()
        {
            Current = this;
            InitializeComponent();
            // With caching enabled the same instance is reused across navigations, so the
            // constructor's subscriptions are made once per instance and are not undone in
            // OnNavigatedFrom.
            NavigationCacheMode = Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Enabled;

            // Reads MusicVisualizerCanvas.Width and Height, so it depends on the XAML having been
            // loaded just above.
            InitVisualizerBars();

            _visualizerTimer = DispatcherQueue.CreateTimer();
            _visualizerTimer.Interval = TimeSpan.FromMilliseconds(33); // 30 FPS
            _visualizerTimer.Tick += VisualizerTimer_Tick;

            // Needs MusicVolumeButton from InitializeComponent and runs once per page instance.
            AttachVolumeFlyout();

            // Unlike the OnNavigatedTo subscriptions, this one stays for the page's lifetime, so
            // the volume dialog closes on a track change even while another page is shown.
            MusicPlayerService.Current.TrackChanged += () => VolumeDialog.CloseIfOpen();

            // This handler calls UpdateSpotifyConnectingOverlay directly instead of queuing it on
            // the DispatcherQueue, as the service handlers do.
            WebPlaybackSession.FirstPlaybackStartedChanged += (_, _) => UpdateSpotifyConnectingOverlay();
            AppSettings.MusicPlayerBackgroundChanged += OnBackgroundChanged;

            // Runs on every Loaded event, so the strings are applied again each time the cached
            // page re-enters the tree.
            Loaded += (_, _) => ApplyLocalization();
        }

        /// <summary>
        /// Re-reads every localized string and supplies English fallback text. The text shown when
        /// no track is loaded comes from UpdateTrackDisplay, so that runs first. Each element is
        /// null-checked. An exception anywhere ends the pass at that point and is swallowed, so the
        /// elements after it keep their previous text.
        /// </summary>
        public void ApplyLocalization()
        {
            try
            {
                UpdateTrackDisplay();
                if (MusicGridButton != null)          ToolTipService.SetToolTip(MusicGridButton, ResourceExtensions.GetLocalized("ShowInGridButton.ToolTipService.ToolTip", "Show in grid (Batch actions)"));
                if (SpotifyConnectingText != null)    SpotifyConnectingText.Text      = ResourceExtensions.GetLocalized("SpotifyConnectingText", "Connecting to Spotify…");
                if (SpotifySignInGateText != null)    SpotifySignInGateText.Text      = ResourceExtensions.GetLocalized("SpotifySignInRequired", "Sign in to Spotify to play this item. Without a session, Spotify items cannot be played.");
                if (SpotifySignInGateButtonText != null) SpotifySignInGateButtonText.Text = ResourceExtensions.GetLocalized("Settings_SpotifySignIn", "Sign in with Spotify");
                if (MusicClearBackgroundButton != null)   ToolTipService.SetToolTip(MusicClearBackgroundButton, ResourceExtensions.GetLocalized("ResetBackground", "Reset background"));
                if (MusicLoadPlaylistButton != null)  ToolTipService.SetToolTip(MusicLoadPlaylistButton, ResourceExtensions.GetLocalized("LoadPlaylist", "Load playlist"));
                if (MusicAudioDeviceButton != null)   ToolTipService.SetToolTip(MusicAudioDeviceButton, ResourceExtensions.GetLocalized("AudioDeviceAppBarButton.ToolTipService.ToolTip", "Audio device"));
                if (MusicAddSongsTopButton != null)   ToolTipService.SetToolTip(MusicAddSongsTopButton, ResourceExtensions.GetLocalized("MusicAddSongsToQueue", "Add songs to queue"));
                if (MusicFavoriteButton != null)      ToolTipService.SetToolTip(MusicFavoriteButton, ResourceExtensions.GetLocalized("AddToFavorites", "Add to favorites"));
                if (MusicRateButton != null)          ToolTipService.SetToolTip(MusicRateButton, ResourceExtensions.GetLocalized("RateAction", "Rate"));
                if (MusicOpenFolderButton != null)    ToolTipService.SetToolTip(MusicOpenFolderButton, ResourceExtensions.GetLocalized("OpenFolder", "Open folder in explorer"));
                if (MusicDeleteButton != null)        ToolTipService.SetToolTip(MusicDeleteButton, ResourceExtensions.GetLocalized("DeleteSong", "Delete song from system"));
                if (MusicEmptyQueueTitleText != null)    MusicEmptyQueueTitleText.Text    = ResourceExtensions.GetLocalized("MusicEmptyQueueTitle", "Your music queue is empty");
                if (MusicEmptyQueueSubtitleText != null) MusicEmptyQueueSubtitleText.Text = ResourceExtensions.GetLocalized("MusicEmptyQueueSubtitle", "Choose what you want to listen to start background playback");
                if (MusicEmptyLoadPlaylistText != null)  MusicEmptyLoadPlaylistText.Text  = ResourceExtensions.GetLocalized("MusicEmptyLoadPlaylist", "Load a playlist...");
                if (MusicEmptyPlayLibraryText != null)   MusicEmptyPlayLibraryText.Text   = ResourceExtensions.GetLocalized("MusicEmptyPlayLibrary", "Play all music from library");
                if (MusicEmptySelectFilesText != null)   MusicEmptySelectFilesText.Text   = ResourceExtensions.GetLocalized("MusicEmptySelectFiles", "Select audio files...");
                if (MusicVolumeButton != null)        ToolTipService.SetToolTip(MusicVolumeButton, ResourceExtensions.GetLocalized("Volume", "Volume"));
                if (MusicShuffleButton != null)       ToolTipService.SetToolTip(MusicShuffleButton, ResourceExtensions.GetLocalized("MiniPlayerShuffleButton.ToolTipService.ToolTip", "Shuffle mode"));
                if (MusicPrevButton != null)          ToolTipService.SetToolTip(MusicPrevButton, ResourceExtensions.GetLocalized("MiniPlayerPrevButton.ToolTipService.ToolTip", "Previous track (Q)"));
                if (MusicPlayPauseButton != null)     ToolTipService.SetToolTip(MusicPlayPauseButton, ResourceExtensions.GetLocalized("MiniPlayerPlayPauseButton.ToolTipService.ToolTip", "Play / Pause (Space)"));
                if (MusicNextButton != null)          ToolTipService.SetToolTip(MusicNextButton, ResourceExtensions.GetLocalized("MiniPlayerNextButton.ToolTipService.ToolTip", "Next track (E)"));
                if (MusicRepeatButton != null)        ToolTipService.SetToolTip(MusicRepeatButton, ResourceExtensions.GetLocalized("MiniPlayerRepeatButton.ToolTipService.ToolTip", "Repeat mode (L)"));
                if (MusicQueueToggleButton != null)   ToolTipService.SetToolTip(MusicQueueToggleButton, ResourceExtensions.GetLocalized("MusicShowHideQueue", "Show / hide playlist"));
                if (MusicQueueTitleText != null)      MusicQueueTitleText.Text        = ResourceExtensions.GetLocalized("MusicQueueTitle", "Playback Queue");
                if (SaveQueueAsNewListButton != null)
                    ToolTipService.SetToolTip(SaveQueueAsNewListButton, ResourceExtensions.GetLocalized("SaveQueueNewPlaylist", "Save queue as new playlist..."));
                if (AppendToListButton != null)
                    ToolTipService.SetToolTip(AppendToListButton, ResourceExtensions.GetLocalized("AddQueueExistingPlaylist", "Add queue to existing playlist..."));
                if (OverwriteListButton != null)
                    ToolTipService.SetToolTip(OverwriteListButton, ResourceExtensions.GetLocalized("OverwriteExistingPlaylist", "Overwrite existing playlist..."));
                if (ClearQueueButton != null)
                    ToolTipService.SetToolTip(ClearQueueButton, ResourceExtensions.GetLocalized("ClearPlaybackQueue", "Clear playback queue"));
            }
            catch { }
        }

        /// <summary>
        /// Each subscription here is paired with a removal in OnNavigatedFrom. Because the cached
        /// page is entered many times, this pairing keeps handlers from stacking and firing twice.
        /// </summary>
        protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            MusicPlayerService.Current.StateChanged += OnServiceStateChanged;
            MusicPlayerService.Current.TrackChanged += OnServiceTrackChanged;
            MusicPlayerService.Current.PositionChanged += OnServicePositionChanged;
            MusicPlayerService.Current.QueueChanged += OnServiceQueueChanged;
            MusicPlayerService.Current.VolumeChanged += OnServiceVolumeChanged;
            MusicPlayerService.Current.NavigationLoopReached += OnNavigationLoopReached;
            CoverArtResolver.CoverChanged += OnCoverArtChanged;
            WebMediaResolver.ArtistResolved += OnWebArtistResolved;

            // Pulls the shared volume into the service before UpdateVolumeDisplay reads
            // EffectiveVolume, so the icon and badge show the current level.
            MusicPlayerService.Current.SyncFromSharedVolume();

            // Full refresh, because events that fired while the page was away were not received.
            UpdateAudioBackground();
            UpdateTrackDisplay();
            UpdateVolumeDisplay();
            UpdateControlsState();
            SyncTopBarButtonsState();
            _visualizerTimer?.Start();
            // Not awaited: the playlist list loads in the background while navigation completes.
            ViewModel.LoadAvailablePlaylistsAsync();
        }

        /// <summary>
        /// Removes the same eight handlers that OnNavigatedTo added. Work those handlers already
        /// queued on the dispatcher can still run after this.
        /// </summary>
        protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            MusicPlayerService.Current.StateChanged -= OnServiceStateChanged;
            MusicPlayerService.Current.TrackChanged -= OnServiceTrackChanged;
            MusicPlayerService.Current.PositionChanged -= OnServicePositionChanged;
            MusicPlayerService.Current.QueueChanged -= OnServiceQueueChanged;
            MusicPlayerService.Current.VolumeChanged -= OnServiceVolumeChanged;
            MusicPlayerService.Current.NavigationLoopReached -= OnNavigationLoopReached;
            CoverArtResolver.CoverChanged -= OnCoverArtChanged;
            WebMediaResolver.ArtistResolved -= OnWebArtistResolved;
            _visualizerTimer?.Stop();
        }

        // ------------------------------------------------------------
        // Event handlers from Service
        // ------------------------------------------------------------

        private void OnBackgroundChanged() =>
            DispatcherQueue?.TryEnqueue(UpdateAudioBackground);

        /// <summary>
        /// Play/pause, shuffle or repeat may have changed, so this refresh also updates the
        /// transport controls, which a plain track change does not.
        /// </summary>
        private void OnServiceStateChanged()
        {
            DispatcherQueue?.TryEnqueue(() =>
            {
                UpdateControlsState();
                UpdateTrackDisplay();
                UpdateVolumeDisplay();
                UpdateSpotifyConnectingOverlay();
                UpdateSpotifySignInGate();
            });
        }

        /// <summary>
        /// Same refresh as a state change, minus UpdateControlsState. The Spotify overlays are
        /// re-evaluated because the new track may or may not be a web item.
        /// </summary>
        private void OnServiceTrackChanged()
        {
            DispatcherQueue?.TryEnqueue(() =>
            {
                UpdateTrackDisplay();
                UpdateVolumeDisplay();
                UpdateSpotifyConnectingOverlay();
                UpdateSpotifySignInGate();
            });
        }

        // ============================================================
        // Transition overlay while the Web Playback SDK initializes + connects
        // on the first Spotify Connect track.
        // ============================================================

        private void UpdateSpotifyConnectingOverlay()
        {
            try
            {
                if (SpotifyConnectingOverlay == null) return;
                // All four conditions must hold: a web track, no first playback yet, a signed-in
                // user, and an engine that does not need sign-in. The last one leaves that case to
                // the sign-in gate instead.
                bool show =
                    MusicPlayerService.Current.CurrentTrackIsWeb &&
                    !WebPlaybackSession.FirstPlaybackStarted &&
                    SpotifyAuthHelper.IsSignedIn &&
                    !WebPlaybackEngine.NeedsSignIn;
                // Only show when this page opened it for the current connect (not on return
                // navigation or when another playback path shouldn't show it).
                if (show && !_connectOverlayActive && WebPlaybackSession.TryConsumeConnectOverlay())
                    _connectOverlayActive = true;
                // Any failed condition clears the latch, so the next connect attempt has to
                // consume a new token from TryConsumeConnectOverlay.
                if (!show)
                    _connectOverlayActive = false;

                // Visibility follows the latch, not the raw conditions. If every condition holds
                // but no token was consumed (for example on returning to the page), the overlay
                // stays hidden.
                show = _connectOverlayActive;
                SpotifyConnectingOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                if (!show)
                {
                    _spotifyOverlayTimer?.Stop();
                    return;
                }
                // Created on first use and reused after that.
                _spotifyOverlayTimer ??= DispatcherQueue.CreateTimer();
                _spotifyOverlayTimer.Interval = TimeSpan.FromSeconds(20);
                _spotifyOverlayTimer.IsRepeating = false;
                // Removing the handler before adding it keeps exactly one Tick handler attached,
                // however often this method runs.
                _spotifyOverlayTimer.Tick -= SpotifyOverlayTimer_Tick;
                _spotifyOverlayTimer.Tick += SpotifyOverlayTimer_Tick;
                // Stop then Start restarts the full 20 s window. Each refresh while the overlay is
                // visible pushes the hide deadline further out: a state change at 15 s moves it to
                // 35 s.
                _spotifyOverlayTimer.Stop();
                _spotifyOverlayTimer.Start();
            }
            catch { }
        }

        /// <summary>
        /// Timeout path: hides the overlay after 20 s even if FirstPlaybackStarted never changes.
        /// Clearing the latch means the overlay only comes back if TryConsumeConnectOverlay hands
        /// out another token.
        /// </summary>
        private void SpotifyOverlayTimer_Tick(DispatcherQueueTimer sender, object args)
        {
            try
            {
                sender.Stop();
                _connectOverlayActive = false;
                if (SpotifyConnectingOverlay != null)
                    SpotifyConnectingOverlay.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Shown for a web track whose engine needs sign-in. Showing it also collapses the
        /// connecting overlay, so the two never overlap even if the latch was still set.
        /// </summary>
        private void UpdateSpotifySignInGate()
        {
            try
            {
                if (SpotifySignInOverlay == null) return;
                bool show = MusicPlayerService.Current.CurrentTrackIsWeb &&
                            WebPlaybackEngine.NeedsSignIn;
                SpotifySignInOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                if (show && SpotifyConnectingOverlay != null)
                    SpotifyConnectingOverlay.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// After a successful sign-in, the current track is reloaded into the web engine if its
        /// path is a web URL; that load is not awaited. The gate is re-evaluated whatever the
        /// sign-in result, so a cancelled sign-in keeps the gate visible.
        /// </summary>
        private async void SpotifySignInGateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ok = await SpotifyAuthHelper.SignInAsync(XamlRoot);
                if (ok)
                {
                    var path = MusicPlayerService.Current.CurrentTrack?.Path;
                    if (!string.IsNullOrEmpty(path) && WebMediaResolver.IsWebUrl(path))
                        WebPlaybackEngine.LoadTrackAsync(path);
                }
                UpdateSpotifySignInGate();
            }
            catch { }
        }

        /// <summary>
        /// Queue edits can change the index/count text and the selected list row, both written by
        /// UpdateTrackDisplay.
        /// </summary>
        private void OnServiceQueueChanged()
        {
            DispatcherQueue?.TryEnqueue(UpdateTrackDisplay);
        }

        /// <summary>
        /// The new volume argument is ignored; UpdateVolumeDisplay reads EffectiveVolume and
        /// IsMuted from the service itself.
        /// </summary>
        private void OnServiceVolumeChanged(int volume)
        {
            DispatcherQueue?.TryEnqueue(UpdateVolumeDisplay);
        }

        // Navigation reached an end (first/last item) — show an on-screen
        // toast explaining the wrap.
        private void OnNavigationLoopReached(string message)
        {
            DispatcherQueue?.TryEnqueue(() =>
            {
                ShowMediaLoopToast(message, "\uE8EE");
            });
        }

        // Artist lines of web sources resolve asynchronously; refresh the
        // display when the current track's one arrives.
        private void OnWebArtistResolved(string path)
        {
            // CurrentTrack is read on the raising thread. Only a case-insensitive path match
            // queues a refresh, so artists resolved for other queue items cost nothing here.
            var p = MusicPlayerService.Current.CurrentTrack?.Path;
            if (!string.IsNullOrEmpty(p) && string.Equals(p, path, StringComparison.OrdinalIgnoreCase))
                DispatcherQueue?.TryEnqueue(UpdateTrackDisplay);
        }

        // Fetch-on-demand covers land in the shared memory cache off-thread.
        private void OnCoverArtChanged(string path)
        {
            // The path check runs inside the queued lambda, so it compares against whichever track
            // is current when the lambda executes. RefreshCoverAsync is not awaited, and any
            // exception is logged instead of being thrown.
            DispatcherQueue?.TryEnqueue(() =>
            {
                try
                {
                    var track = MusicPlayerService.Current.CurrentTrack;
                    if (track != null && string.Equals(track.Path, path, StringComparison.OrdinalIgnoreCase))
                    {
                        track.RefreshCoverAsync();
                        UpdateTrackDisplay();
                    }
                }
                catch (Exception ex)
                {
                    Services.StartupDiagnostics.Log("MusicPage cover refresh failed", ex);
                }
            });
        }

        // In-app mini-HUD (global navigation loop OSD setting): flashes
        // briefly in the corner, then fades out. Repeated calls restart the timer.
        public void ShowMediaLoopToast(string message = "Primer elemento", string glyph = "\uE8EE")
        {
            // Does nothing when the setting is off or the toast elements are missing; the message
            // is then simply dropped.
            if (!AppSettings.ShowNavigationLoopOsd) return;
            if (MediaLoopToast == null || MediaLoopToastText == null) return;

            MediaLoopToastText.Text = message;
            if (MediaLoopToastIcon != null) MediaLoopToastIcon.Glyph = glyph;

            // The timer is stopped and opacity is reset to 1 because an earlier call may have left
            // the toast faded out or in its countdown.
            _mediaLoopToastTimer?.Stop();
            MediaLoopToast.Visibility = Visibility.Visible;
            MediaLoopToast.Opacity = 1;

            // The timer and its handler are created only once. The handler stops the timer, so it
            // fires once per show and then fades the toast over 350 ms. Two calls 1.5 s apart keep
            // the toast fully visible until 2 s after the second call, 3.5 s in all.
            if (_mediaLoopToastTimer == null)
            {
                _mediaLoopToastTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(2000)
                };
                _mediaLoopToastTimer.Tick += (s, e) =>
                {
                    _mediaLoopToastTimer.Stop();
                    new Helpers.OpacityAnimation
                    {
                        To = 0.0,
                        Duration = TimeSpan.FromMilliseconds(350)
                    }.StartAnimation(MediaLoopToast);
                };
            }
            _mediaLoopToastTimer.Start();
        }

        // Corner toast timer.
        private DispatcherTimer? _mediaLoopToastTimer;

        /// <summary>
        /// Fires often during playback; each call queues one slider and time-text update.
        /// </summary>
        private void OnServicePositionChanged()
        {
            DispatcherQueue?.TryEnqueue(UpdateProgressDisplay);
        }

        // ============================================================
        // Visualizer & Animations
        // ============================================================

        private void InitVisualizerBars()
        {
            // The early return makes this idempotent: if the canvas is missing or the bars already
            // exist, nothing is rebuilt or duplicated.
            if (MusicVisualizerCanvas == null || _visualizerBars.Count > 0) return;
            MusicVisualizerCanvas.Children.Clear();
            _visualizerBars.Clear();

            // 40 bars of width 4, gap of 6 (total 394) horizontally centered within the canvas
            double barWidth = 4;
            double barGap = 6;
            int barsCount = 40;
            // 40 × 4 + 39 × 6 = 160 + 234. startX splits the leftover canvas width evenly: a
            // canvas 500 wide gives startX = 53.
            double totalWidth = (barsCount * barWidth) + ((barsCount - 1) * barGap); // 394
            double startX = (MusicVisualizerCanvas.Width - totalWidth) / 2.0;

            for (int i = 0; i < barsCount; i++)
            {
                var bar = new Border
                {
                    Width = barWidth,
                    Height = 4,
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(235, 224, 36, 124)),
                    Opacity = 0.85
                };
                // Each bar is 10 units right of the previous one (width 4 plus gap 6). Bar 39
                // starts at startX + 390 and ends at startX + 394.
                Canvas.SetLeft(bar, startX + (i * (barWidth + barGap)));
                // Bars start at the minimum height of 4, centered vertically; the tick handler
                // re-centers them as they grow.
                Canvas.SetTop(bar, (MusicVisualizerCanvas.Height - 4) / 2.0);
                MusicVisualizerCanvas.Children.Add(bar);
                _visualizerBars.Add(bar);
            }
        }

        /// <summary>
        /// Returns early if the bars were never built. Otherwise it moves every bar a fraction of
        /// the way toward a target height and re-centers it, and pulses the background scale.
        /// </summary>
        private void VisualizerTimer_Tick(object? sender, object e)
        {
            if (MusicVisualizerCanvas == null || _visualizerBars.Count == 0) return;

            // Advance simulated analyzer time (0.08 per tick)
            _visualizerTime += 0.08;
            // Read once per tick so that every bar in this pass uses the same play state.
            bool isPlaying = MusicPlayerService.Current.IsPlaying;

            double canvasHeight = MusicVisualizerCanvas.Height;

            // Dynamic background scaling on audio rhythm (only if a custom image is loaded)
            if (MusicBgScale != null && MusicBackgroundImage.Visibility == Visibility.Visible)
            {
                // Scale swings between 1.03 and 1.09 and pulses whether or not music is playing.
                // One cycle is 2π / 0.3 ≈ 20.9 phase units, about 262 ticks of 0.08, or roughly
                // 8.6 s at 33 ms per tick.
                double pulseScale = 1.06 + (0.03 * Math.Sin(_visualizerTime * 0.3));
                MusicBgScale.ScaleX = pulseScale;
                MusicBgScale.ScaleY = pulseScale;
            }

            for (int i = 0; i < _visualizerBars.Count; i++)
            {
                var bar = _visualizerBars[i];
                double targetHeight;
                if (isPlaying)
                {
                    // Dynamic sum of sine waves with base frequency and random noise for smooth, non-repetitive analyzer bars
                    double freq1 = 1.6 + (i % 5) * 0.35;
                    double freq2 = 0.8 + (i % 7) * 0.25;
                    // The absolute value of a sine times a cosine always lies in 0..1. The i-based
                    // phase offsets keep bars with equal frequencies from moving in step.
                    double wave = Math.Abs(Math.Sin(_visualizerTime * freq1 + (i * 0.3)) * Math.Cos(_visualizerTime * freq2 + (i * 0.18)));
                    
                    // Apply symmetrical envelope in middle (sin curve) to create high dynamic peak in center
                    double envelope = Math.Sin(((i + 1) / (double)(_visualizerBars.Count + 1)) * Math.PI);
                    
                    // The raw range is 4 to 40. The clamp caps it at 38, so any wave × envelope
                    // above 34/36 ≈ 0.944 flattens at the top.
                    targetHeight = Math.Clamp(4 + (wave * 36 * envelope), 4, 38);
                }
                else
                {
                    // When paused, every bar eases back down to the 4-unit resting height.
                    targetHeight = 4;
                }

                // Smoothly animate height change (lerp) to avoid visual jumping
                double currentH = bar.Height;
                // Moves 30% of the remaining gap on each tick. Going from 4 to 38, the gap shrinks
                // as 34 × 0.7ⁿ: after 10 ticks (about 330 ms) the bar is within 1 unit of its
                // target.
                double nextH = currentH + (targetHeight - currentH) * 0.3;
                bar.Height = nextH;
                
                // Vertically center it
                Canvas.SetTop(bar, (canvasHeight - nextH) / 2.0);
            }
        }

        // ============================================================
        // UI Sync
        // ============================================================

        private void UpdateAudioBackground()
        {
            try
            {
                // hasBg needs both a non-empty setting and a file that exists at call time. A file
                // deleted later clears the image on the next refresh.
                string? bgPath = AppSettings.MusicPlayerBackgroundPath;
                bool hasBg = !string.IsNullOrEmpty(bgPath) && System.IO.File.Exists(bgPath);
                // Only (re)assign the Source when the path actually changes.
                if (hasBg && !string.Equals(bgPath, _musicBackgroundPath, StringComparison.OrdinalIgnoreCase))
                {
                    MusicBackgroundImage.Source = new BitmapImage(new Uri(bgPath!));
                    _musicBackgroundPath = bgPath;
                }
                else if (!hasBg)
                {
                    // Clearing the remembered path means a file that reappears at the same path is
                    // loaded again instead of being skipped as unchanged.
                    _musicBackgroundPath = null;
                    MusicBackgroundImage.Source = null;
                }
                // Visibility is set on every call, and the tick handler's background pulse checks
                // this Visibility.
                MusicBackgroundImage.Visibility = hasBg ? Visibility.Visible : Visibility.Collapsed;
                if (MusicClearBackgroundButton != null)
                    MusicClearBackgroundButton.Visibility = hasBg ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        private void UpdateTrackDisplay()
        {
            // Called from many event paths, and always reads live state from the service instead
            // of any cached copy.
            var track = MusicPlayerService.Current.CurrentTrack;
            string playerTitleText = ResourceExtensions.GetLocalized("MusicPlayerTitle", "Music player");

            if (track == null)
            {
                // Without a track, the page resets to neutral text and the default cover icon, and
                // disables the track-specific top-bar buttons.
                MusicTitleText.Text = ResourceExtensions.GetLocalized("Shell_MusicPlayer.Content", "Music Player");
                MusicTopTitleText.Text = playerTitleText;
                MusicArtistText.Text = string.Empty;
                MusicCoverImage.Source = null;
                MusicDefaultCoverIcon.Visibility = Visibility.Visible;
                if (MusicWebSourceBadge != null) MusicWebSourceBadge.Visibility = Visibility.Collapsed;
                SyncFavoriteIcon(false);
                SyncTopBarButtonsState();
                return;
            }

            // An empty title falls back to the file name without its extension.
            // GetFileNameWithoutExtension returns null for a null path, which is why the two ??
            // fallbacks follow.
            string displayTitle = !string.IsNullOrEmpty(track.Title) ? track.Title : System.IO.Path.GetFileNameWithoutExtension(track.Path);
            MusicTitleText.Text = displayTitle ?? "Track Title";
            MusicTopTitleText.Text = displayTitle ?? playerTitleText;
            MusicArtistText.Text = WebMediaResolver.GetArtistLine(track.Path);
            UpdateCoverArt(track);

            // Web source badge (YouTube/SoundCloud) — these items play through a
            // webview and have no local audio.
            if (MusicWebSourceBadge != null)
                MusicWebSourceBadge.Visibility = MusicPlayerService.Current.CurrentTrackIsWeb
                    ? Visibility.Visible : Visibility.Collapsed;

            SyncFavoriteIcon(track.IsFavorite);
            SyncTopBarButtonsState();

            // Sync queue index text
            int curIndex = MusicPlayerService.Current.CurrentIndex + 1;
            int total = MusicPlayerService.Current.Queue.Count;
            if (QueueIndexText != null) QueueIndexText.Text = Math.Max(1, curIndex).ToString();
            if (QueueCountText != null) QueueCountText.Text = total.ToString();

            // Sync queue selected item
            if (QueueListView != null && MusicPlayerService.Current.CurrentIndex >= 0 && MusicPlayerService.Current.CurrentIndex < total)
            {
                QueueListView.SelectedIndex = MusicPlayerService.Current.CurrentIndex;
            }
        }

        /// <summary>
        /// The four top-bar buttons that act on the current track are enabled only when there is
        /// one; disabled buttons are dimmed to 0.35 opacity.
        /// </summary>
        private void SyncTopBarButtonsState()
        {
            bool hasTrack = MusicPlayerService.Current.CurrentTrack != null;
            
            if (MusicFavoriteButton != null)
            {
                MusicFavoriteButton.IsEnabled = hasTrack;
                MusicFavoriteButton.Opacity = hasTrack ? 1 : 0.35;
            }
            if (MusicRateButton != null)
            {
                MusicRateButton.IsEnabled = hasTrack;
                MusicRateButton.Opacity = hasTrack ? 1 : 0.35;
            }
            if (MusicOpenFolderButton != null)
            {
                MusicOpenFolderButton.IsEnabled = hasTrack;
                MusicOpenFolderButton.Opacity = hasTrack ? 1 : 0.35;
            }
            if (MusicDeleteButton != null)
            {
                MusicDeleteButton.IsEnabled = hasTrack;
                MusicDeleteButton.Opacity = hasTrack ? 1 : 0.35;
            }
        }

        /// <summary>
        /// Resolves the cover through a chain: the resolver's best path, then a cached web
        /// thumbnail, then embedded art for audio files, then the item's thumbnail, then the
        /// placeholder. Any exception falls through to the placeholder.
        /// </summary>
        private void UpdateCoverArt(Models.Video? track)
        {
            try
            {
                if (track == null || string.IsNullOrEmpty(track.Path))
                {
                    MusicCoverImage.Source = null;
                    MusicDefaultCoverIcon.Visibility = Visibility.Visible;
                    _musicCoverPath = null;
                    return;
                }

                // First choice. A non-null result is loaded as a file URI and remembered in
                // _musicCoverPath.
                string? coverPath = CoverArtResolver.GetBestCoverPath(track.Path);
                if (coverPath != null)
                {
                    // 512px decode is ample for this 215px player cover; full
                    // decode of sidecar art left several MB of GPU surface
                    // resident per cover. Same-path calls reuse the Source.
                    if (!string.Equals(coverPath, _musicCoverPath, StringComparison.OrdinalIgnoreCase))
                    {
                        var bitmap = new BitmapImage(new Uri(coverPath)) { DecodePixelWidth = 512 };
                        MusicCoverImage.Source = bitmap;
                        _musicCoverPath = coverPath;
                    }
                    MusicDefaultCoverIcon.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // Web items take their thumbnail from the local cache entry. If it is missing,
                    // the default icon is shown, not the placeholder image, and OnCoverArtChanged
                    // refreshes the cover later.
                    if (WebMediaResolver.IsWebUrl(track.Path))
                    {
                        // Web source: thumbnail lands later — refresh on arrival.
                        string? thumb = WebMediaCache.GetLocal(track.Path)?.ThumbnailPath;
                        if (!string.IsNullOrEmpty(thumb) && System.IO.File.Exists(thumb))
                        {
                            if (!string.Equals(thumb, _musicCoverPath, StringComparison.OrdinalIgnoreCase))
                            {
                                MusicCoverImage.Source = new BitmapImage(new Uri(thumb)) { DecodePixelWidth = 512 };
                                _musicCoverPath = thumb;
                            }
                            MusicDefaultCoverIcon.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            MusicCoverImage.Source = null;
                            MusicDefaultCoverIcon.Visibility = Visibility.Visible;
                            _musicCoverPath = null;
                        }
                    }
                    else if (FileHelper.IsAudioPath(track.Path))
                    {
                        // Not awaited: the embedded cover is applied when extraction finishes, and
                        // until then the previous Source stays on screen.
                        LoadEmbeddedCoverAsync(track);
                    }
                    else if (track.Thumbnail != null)
                    {
                        // The item's own thumbnail is not a file URI, so the remembered path is
                        // cleared; a later URI cover will then always be assigned.
                        MusicCoverImage.Source = track.Thumbnail;
                        MusicDefaultCoverIcon.Visibility = Visibility.Collapsed;
                        _musicCoverPath = null;
                    }
                    else
                    {
                        ShowNoCoverPlaceholder();
                    }
                }
            }
            catch
            {
                ShowNoCoverPlaceholder();
            }
        }

        /// <summary>
        /// Checks before the await that the track is still current, and checks again afterwards,
        /// because the current track can change while extraction is in flight.
        /// </summary>
        private async Task LoadEmbeddedCoverAsync(Models.Video track)
        {
            string? path = track?.Path;
            var cur = MusicPlayerService.Current.CurrentTrack;
            if (string.IsNullOrEmpty(path) || cur == null || !string.Equals(path, cur.Path, StringComparison.OrdinalIgnoreCase))
                return;
            var bitmap = await Helpers.EmbeddedCoverHelper.GetEmbeddedCoverBitmapOnUiThreadAsync(path);
            if (bitmap != null)
            {
                // Skip if the track changed while the extraction was in
                // flight — otherwise a stale cover overwrites the new one.
                var now = MusicPlayerService.Current.CurrentTrack;
                if (now != null && string.Equals(now.Path, path, StringComparison.OrdinalIgnoreCase))
                {
                    // Same-path re-applies now return the cached bitmap, so they
                    // must not force a redundant Source reassignment.
                    if (!ReferenceEquals(MusicCoverImage.Source, bitmap))
                    {
                        MusicCoverImage.Source = bitmap;
                        _musicCoverPath = null; // sentinel: URI path changed to bitmap mode
                    }
                    MusicDefaultCoverIcon.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // A null bitmap means no embedded art was found, so the bundled placeholder is
                // used.
                ShowNoCoverPlaceholder();
            }
        }

        /// <summary>
        /// Uses no_cover.png from the app's Assets folder, skipping the reassignment when it is
        /// already the source. If the file is absent, it falls back to the default cover icon.
        /// </summary>
        private void ShowNoCoverPlaceholder()
        {
            string placeholderPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "no_cover.png");
            if (System.IO.File.Exists(placeholderPath))
            {
                if (!string.Equals(placeholderPath, _musicCoverPath, StringComparison.OrdinalIgnoreCase))
                {
                    MusicCoverImage.Source = new BitmapImage(new Uri(placeholderPath));
                    _musicCoverPath = placeholderPath;
                }
                MusicDefaultCoverIcon.Visibility = Visibility.Collapsed;
            }
            else
            {
                MusicCoverImage.Source = null;
                MusicDefaultCoverIcon.Visibility = Visibility.Visible;
                _musicCoverPath = null;
            }
        }

        /// <summary>
        /// Chooses one of two glyphs and colours it by favourite state. New brushes are created on
        /// every call.
        /// </summary>
        private void SyncFavoriteIcon(bool isFav)
        {
            if (MusicFavoriteIcon == null) return;
            MusicFavoriteIcon.Glyph = isFav ? "\uEB52" : "\uEB51";
            MusicFavoriteIcon.Foreground = isFav
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 64, 96))
                : new SolidColorBrush(Microsoft.UI.Colors.White);
        }

        /// <summary>
        /// Reads the service once and updates three controls: the play/pause icon kind, the shuffle
        /// checked state and colour, and the repeat checked state, icon kind and colour.
        /// </summary>
        private void UpdateControlsState()
        {
            var svc = MusicPlayerService.Current;
            if (MusicPlayPauseIcon != null)
            {
                MusicPlayPauseIcon.Kind = svc.IsPlaying ? PackIconMaterialDesignKind.Pause : PackIconMaterialDesignKind.PlayArrow;
            }

            if (MusicShuffleButton != null)
            {
                MusicShuffleButton.IsChecked = svc.ShuffleEnabled;
                if (MusicShuffleIcon != null)
                    MusicShuffleIcon.Foreground = new SolidColorBrush(svc.ShuffleEnabled ? Windows.UI.Color.FromArgb(255, 224, 36, 124) : Microsoft.UI.Colors.White);
            }

            if (MusicRepeatButton != null)
            {
                // Any repeat mode other than None counts as checked. Only RepeatMode.One switches
                // to the single-repeat icon.
                bool isRepeat = svc.RepeatMode != Helpers.RepeatMode.None;
                MusicRepeatButton.IsChecked = isRepeat;
                if (MusicRepeatIcon != null)
                {
                    MusicRepeatIcon.Kind = svc.RepeatMode == Helpers.RepeatMode.One ? PackIconMaterialDesignKind.RepeatOne : PackIconMaterialDesignKind.Repeat;
                    MusicRepeatIcon.Foreground = new SolidColorBrush(isRepeat ? Windows.UI.Color.FromArgb(255, 224, 36, 124) : Microsoft.UI.Colors.White);
                }
            }
        }

        private void UpdateVolumeDisplay()
        {
            try
            {
                if (MusicVolumeIcon == null) return;
                var svc = MusicPlayerService.Current;
                int vol = svc.EffectiveVolume;
                bool isMuted = svc.IsMuted;
                // Four glyph buckets: muted or 0 gets the first, 1–41 the second, 42–82 the third,
                // and 83 and above the fourth. For example, 50 falls in the third, and a local
                // boost to 125 in the fourth.
                MusicVolumeIcon.Glyph = isMuted || vol == 0 ? "\uE74F" : (vol < 42 ? "\uE992" : (vol < 83 ? "\uE993" : "\uE767"));
                // The badge is resolved against the current track's path, so it follows the track
                // when it changes.
                VolumeDialog.UpdateBadge(MusicVolumeBadge, MusicVolumeBadgeText, svc.CurrentTrack?.Path);
                _volumeFlyout?.Update();
            }
            catch { }
        }

        /// <summary>
        /// Writes the slider with the guard flag raised. Setting Maximum can itself move Value, so
        /// it is guarded too. The finally block lowers the flag even if a write throws.
        /// </summary>
        private void UpdateProgressDisplay()
        {
            try
            {
                var pos = MusicPlayerService.Current.Position;
                var dur = MusicPlayerService.Current.Duration;

                // When the duration is zero or unknown, the slider is left alone, but the time
                // texts are still written.
                if (dur.TotalMilliseconds > 0 && MusicProgressSlider != null)
                {
                    _updatingProgress = true;
                    MusicProgressSlider.Maximum = dur.TotalMilliseconds;
                    // The clamp keeps a position that briefly runs past the end from going above
                    // the new Maximum.
                    MusicProgressSlider.Value = Math.Clamp(pos.TotalMilliseconds, 0, dur.TotalMilliseconds);
                    _updatingProgress = false;
                }

                if (MusicCurrentTimeText != null)
                {
                    // Both labels switch to the hour format together when the duration reaches an
                    // hour. At 5 min into a 1 h 10 min track they read 0:05:00 and 1:10:00; a 3
                    // min track gives 0:42 and 3:00.
                    MusicCurrentTimeText.Text = dur.TotalHours >= 1 ? pos.ToString(@"h\:mm\:ss") : pos.ToString(@"m\:ss");
                }
                if (MusicTotalTimeText != null)
                {
                    MusicTotalTimeText.Text = dur.TotalHours >= 1 ? dur.ToString(@"h\:mm\:ss") : dur.ToString(@"m\:ss");
                }
            }
            catch
            {
            }
            finally
            {
                _updatingProgress = false;
            }
        }

        private void MusicProgressSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            // Ignores writes made by UpdateProgressDisplay, so only user drags and clicks reach
            // the service.
            if (_updatingProgress) return;
            // Seek with 1 ms resolution.
            MusicPlayerService.Current.SeekToMilliseconds((long)e.NewValue);
        }

        private void AttachVolumeFlyout()
        {
            // Every delegate reads the service at call time, not at attach time. The default
            // maximum is 100 for web tracks and 125 for local ones. The mute and change callbacks
            // refresh the display directly instead of waiting for VolumeChanged.
            _volumeFlyout = Helpers.VolumeFlyout.Attach(
                MusicVolumeButton,
                get: () => MusicPlayerService.Current.EffectiveVolume,
                set: v => MusicPlayerService.Current.Volume = v,
                isMuted: () => MusicPlayerService.Current.IsMuted,
                setMuted: m => MusicPlayerService.Current.IsMuted = m,
                defaultMax: () => MusicPlayerService.Current.CurrentTrackIsWeb ? 100 : 125,
                context: () => new VolumeDialogContext
                {
                    ItemPath = MusicPlayerService.Current.CurrentTrack?.Path,
                    ItemTitle = MusicPlayerService.Current.CurrentTrackTitle,
                    IsMuted = () => MusicPlayerService.Current.IsMuted,
                    ToggleMute = () => { MusicPlayerService.Current.IsMuted = !MusicPlayerService.Current.IsMuted; UpdateVolumeDisplay(); },
                    SetMuted = m => { MusicPlayerService.Current.IsMuted = m; UpdateVolumeDisplay(); },
                    OnChanged = () => { MusicPlayerService.Current.ReapplyCurrentVolume(); UpdateVolumeDisplay(); }
                },
                onMuteClick: () => { MusicPlayerService.Current.IsMuted = !MusicPlayerService.Current.IsMuted; UpdateVolumeDisplay(); }
            );
        }

        // ============================================================
        // Button Handlers
        // ============================================================
        private void MusicPlayPauseButton_Click(object sender, RoutedEventArgs e)
        {
            // The control icons are refreshed right away; StateChanged refreshes them again when
            // it arrives.
            MusicPlayerService.Current.TogglePlayPause();
            AudioSessionNameHelper.SetSessionDisplayName("Prisarix Media Player");
            UpdateControlsState();
        }

        private void MusicShuffleButton_Click(object sender, RoutedEventArgs e)
        {
            MusicPlayerService.Current.ToggleShuffle();
            UpdateControlsState();
        }

        private void MusicRepeatButton_Click(object sender, RoutedEventArgs e)
        {
            MusicPlayerService.Current.CycleRepeatMode();
            UpdateControlsState();
        }

        private void MusicPrevButton_Click(object sender, RoutedEventArgs e)
        {
            // Prev and next rely on the TrackChanged and StateChanged events to refresh the page.
            MusicPlayerService.Current.PrevTrack();
        }

        private void MusicNextButton_Click(object sender, RoutedEventArgs e)
        {
            MusicPlayerService.Current.NextTrack();
        }

        private void MusicQueueToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // Local UI state only. The queue's visibility is not saved, so a new page instance
            // starts with the queue shown.
            _queueColumnVisible = !_queueColumnVisible;
            if (MusicQueueGrid != null)
            {
                MusicQueueGrid.Visibility = _queueColumnVisible ? Visibility.Visible : Visibility.Collapsed;
            }
            if (MusicQueueToggleIcon != null)
            {
                MusicQueueToggleIcon.Glyph = _queueColumnVisible ? "\uE89F" : "\uE8A0";
            }
        }

        private async void MusicFavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            var track = MusicPlayerService.Current.CurrentTrack;
            if (track == null) return;
            // ToggleFavoriteAsync returns the new favourite state, which drives the heart icon
            // directly.
            SyncFavoriteIcon(await MediaContextMenu.ToggleFavoriteAsync(track));
        }

        private void MusicRateButton_Click(object sender, RoutedEventArgs e)
        {
            var track = MusicPlayerService.Current.CurrentTrack;
            if (track == null) return;
            var menu = new MenuFlyout();
            // Builds five items, indexed 0–4 in StarNames. The copy into stars gives each click
            // handler its own value of i.
            for (int i = 1; i <= 5; i++)
            {
                int stars = i;
                var item = new MenuFlyoutItem { Text = PlaylistDefaults.StarNames[i - 1] };
                // Captures the track as it was when the menu opened, so the rating goes to that
                // track even if playback moves on before the click.
                item.Click += async (s, a) => await MediaContextMenu.SetRatingAsync(track, stars);
                menu.Items.Add(item);
            }
            menu.ShowAt(MusicRateButton);
        }

        private void MusicOpenFolderButton_Click(object sender, RoutedEventArgs e)
        {
            var track = MusicPlayerService.Current.CurrentTrack;
            // Does nothing when there is no current track or its path is empty.
            if (!string.IsNullOrEmpty(track?.Path)) FileHelper.OpenInExplorer(track.Path);
        }

        private async void MusicDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var track = MusicPlayerService.Current.CurrentTrack;
            if (track == null || string.IsNullOrEmpty(track.Path)) return;
            // Removes the track from the queue only when DeleteVideoAsync returns true.
            if (!await MediaContextMenu.DeleteVideoAsync(track)) return;
            MusicPlayerService.Current.RemoveFromQueue(track);
        }

        private async void MusicClearBackgroundButton_Click(object sender, RoutedEventArgs e)
        {
            // The background is refreshed only if the helper reports that the user confirmed the
            // clear.
            if (await MusicBackgroundHelper.ClearWithConfirmationAsync(XamlRoot))
            {
                UpdateAudioBackground();
            }
        }

        private void MusicAddSongsTopButton_Click(object sender, RoutedEventArgs e)
        {
            // Not awaited: the file picker and any queue additions finish in the background.
            ViewModel.AddAudioFilesAsync();
        }

        private void EmptyStateAddSongsButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.AddAudioFilesAsync();
        }

        private async void MusicGridButton_Click(object sender, RoutedEventArgs e)
        {
            // Open grid popup showing the current playback queue
            var queue = MusicPlayerService.Current.Queue?.ToList();
            if (queue != null && queue.Count > 0)
            {
                var current = MusicPlayerService.Current.CurrentTrack;
                string? folderPath = current != null ? System.IO.Path.GetDirectoryName(current.Path) : null;
                // Uses the current track's folder when possible, and otherwise the first queue
                // item's folder.
                if (string.IsNullOrEmpty(folderPath) && !string.IsNullOrEmpty(queue[0].Path)) folderPath = System.IO.Path.GetDirectoryName(queue[0].Path);

                await Views.ExternalFolderGridDialog.ShowAsync(
                    queue,
                    folderPath,
                    XamlRoot,
                    (video) => { if (video != null) MusicPlayerService.Current.PlayTrack(video); },
                    current?.Path
                );
            }
        }

        private async void MusicLoadPlaylistButton_Click(object sender, RoutedEventArgs e)
        {
            // 0 selects Load in ShowPlaylistsMenuAsync.
            await ShowPlaylistsMenuAsync(sender as FrameworkElement, 0);
        }

        private async void EmptyStateLoadPlaylistButton_Click(object sender, RoutedEventArgs e)
        {
            await ShowPlaylistsMenuAsync(sender as FrameworkElement, 0);
        }

        private async void AppendToListButton_Click(object sender, RoutedEventArgs e)
        {
            // 1 selects Append in ShowPlaylistsMenuAsync.
            await ShowPlaylistsMenuAsync(sender as FrameworkElement, 1);
        }

        private async void OverwriteListButton_Click(object sender, RoutedEventArgs e)
        {
            // 2 selects Overwrite in ShowPlaylistsMenuAsync.
            await ShowPlaylistsMenuAsync(sender as FrameworkElement, 2);
        }

        // playlistAction: 0 = Load, 1 = Append, 2 = Overwrite.
        private async Task ShowPlaylistsMenuAsync(FrameworkElement? anchor, int playlistAction)
        {
            // Returns when the sender is not a FrameworkElement, since the menu has nothing to
            // anchor to.
            if (anchor == null) return;

            try
            {
                var menu = new MenuFlyout();
                // BuildAsync fills the menu and calls the callback with the chosen playlist name.
                // The callback sends it on by action code, and any other code is treated as Load.
                // Exceptions from building or showing are swallowed.
                await Helpers.PlaylistMenuBuilder.BuildAsync(menu, async name =>
                {
                    if (playlistAction == 2)
                        await OverwritePlaylistConfirmedAsync(name);
                    else if (playlistAction == 1)
                        await AppendPlaylistConfirmedAsync(name);
                    else
                        await LoadPlaylistSelectedAsync(name);
                });
                menu.ShowAt(anchor);
            }
            catch (Exception)
            {
            }
        }

        private async Task OverwritePlaylistConfirmedAsync(string playlist)
        {
            // Returns early on an empty name or an empty queue, so an empty queue can never wipe a
            // playlist.
            if (string.IsNullOrEmpty(playlist)) return;

            // The count is taken before the dialog opens and goes into the warning text; the
            // service overwrites with the queue as it is after confirmation.
            var qCount = MusicPlayerService.Current.Queue.Count;
            if (qCount == 0) return; // Nothing to overwrite with

            var panel = new StackPanel { Spacing = 12 };
            var promptMsg = ResourceExtensions.GetLocalized("OverwritePlaylistPrompt", "Are you sure you want to overwrite playlist '{0}'?");
            panel.Children.Add(new TextBlock
            {
                Text = string.Format(promptMsg, playlist),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                FontSize = 14
            });

            var warningMsg = ResourceExtensions.GetLocalized("OverwritePlaylistWarning", "⚠️ WARNING: This action will completely clear playlist '{0}' (removing any existing images, videos, or content) and replace it exclusively with the {1} tracks currently in the queue.\n\nThis action cannot be undone.");
            var warningText = new TextBlock
            {
                Text = string.Format(warningMsg, playlist, qCount),
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 107, 114)),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13
            };
            panel.Children.Add(warningText);

            var dialog = new ContentDialog
            {
                Title = ResourceExtensions.GetLocalized("OverwritePlaylistTitle", "Overwrite playlist"),
                Content = panel,
                IsPrimaryButtonEnabled = true,
                IsSecondaryButtonEnabled = true,
                PrimaryButtonText = ResourceExtensions.GetLocalized("OverwriteButton", "Overwrite"),
                SecondaryButtonText = ResourceExtensions.GetLocalized("CancelButton", "Cancel"),
                XamlRoot = XamlRoot
            };
            Helpers.DialogHelper.Apply(dialog, defaultCloseToSecondary: true);

            var result = await dialog.ShowAsync();
            // Only the primary button overwrites. On success, the page's and the shell's playlist
            // lists are reloaded; on failure, a toast names the playlist.
            if (result == ContentDialogResult.Primary)
            {
                var success = await MusicPlayerService.Current.OverwritePlaylistWithCurrentQueueAsync(playlist);
                if (success)
                {
                    await ViewModel.LoadAvailablePlaylistsAsync();
                    if (ShellPage.Current?.ViewModel != null)
                    {
                        await ShellPage.Current.ViewModel.LoadPlaylists();
                    }
                }
                else
                {
                    var failMsg = ResourceExtensions.GetLocalized("OverwritePlaylistFail", "Failed to overwrite playlist '{0}'.");
                    Services.ToastService.Show(string.Format(failMsg, playlist));
                }
            }
        }

        private async Task LoadPlaylistSelectedAsync(string playlist)
        {
            if (string.IsNullOrEmpty(playlist)) return;

            // With an empty queue there is nothing to merge, so the playlist plays straight away.
            // Otherwise the user chooses Add (append), Replace (play) or Cancel, and Cancel
            // changes nothing.
            if (MusicPlayerService.Current.Queue.Count > 0)
            {
                var promptMsg = ResourceExtensions.GetLocalized("LoadPlaylistPrompt", "The queue contains {0} tracks.\nHow do you want to load playlist '{1}'?");
                var dialog = new ContentDialog
                {
                    Title = ResourceExtensions.GetLocalized("LoadPlaylistTitle", "Load playlist"),
                    Content = string.Format(promptMsg, MusicPlayerService.Current.Queue.Count, playlist),
                    PrimaryButtonText = ResourceExtensions.GetLocalized("AddToQueueButton", "Add to queue"),
                    SecondaryButtonText = ResourceExtensions.GetLocalized("ReplaceQueueButton", "Replace queue"),
                    CloseButtonText = ResourceExtensions.GetLocalized("CancelButton", "Cancel"),
                    XamlRoot = XamlRoot
                };
                Helpers.DialogHelper.Apply(dialog, defaultCloseToSecondary: false);

                var result = await dialog.ShowAsync();
                if (result == ContentDialogResult.Primary)
                {
                    await ViewModel.AppendPlaylist(playlist);
                }
                else if (result == ContentDialogResult.Secondary)
                {
                    await ViewModel.PlayPlaylist(playlist);
                }
            }
            else
            {
                await ViewModel.PlayPlaylist(playlist);
            }
        }

        // Append the current playback queue as new tracks on an existing named list.
        private async Task AppendPlaylistConfirmedAsync(string playlist)
        {
            // No confirmation is asked for here. An empty name or queue returns early, and a
            // failed append shows no message.
            if (string.IsNullOrEmpty(playlist)) return;
            if (MusicPlayerService.Current.Queue.Count == 0) return;

            var success = await MusicPlayerService.Current.AppendCurrentQueueToPlaylistAsync(playlist);
            // On success, both playlist lists are reloaded so that counts or contents shown
            // elsewhere stay current.
            if (success)
            {
                await ViewModel.LoadAvailablePlaylistsAsync();
                if (ShellPage.Current?.ViewModel != null)
                    await ShellPage.Current.ViewModel.LoadPlaylists();
            }
        }

        private void QueueListView_ItemClick(object sender, ItemClickEventArgs e)
        {
            // The clicked item is the bound queue entry, so it is handed to PlayTrack as it is.
            if (e.ClickedItem is Models.Video track)
            {
                MusicPlayerService.Current.PlayTrack(track);
            }
        }

        private void RemoveTrackButton_Click(object sender, RoutedEventArgs e)
        {
            // Each remove button carries its queue entry in Tag.
            if (sender is Button btn && btn.Tag is Models.Video track)
            {
                MusicPlayerService.Current.RemoveFromQueue(track);
            }
        }

        private void ClearQueueButton_Click(object sender, RoutedEventArgs e)
        {
            MusicPlayerService.Current.ClearQueue();
        }

        private void QueueListView_DragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs args)
        {
            // The list view reordered the queue itself: the playing track keeps its place in it.
            var service = MusicPlayerService.Current;
            // IndexOf returns -1 if the current track is no longer in the queue.
            // NotifyStateChanged then lets all listeners redraw with the new order.
            if (service.CurrentTrack != null) service.CurrentIndex = service.Queue.IndexOf(service.CurrentTrack);
            service.NotifyStateChanged();
        }

        private async void QueueItem_RightTapped(object sender, RightTappedRoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is Models.Video track)
            {
                // Marked handled before the await: once the method has yielded, routing has
                // already finished, and a later assignment would not stop the event reaching
                // ActiveTrack_RightTapped.
                e.Handled = true;
                var flyout = await MediaContextMenu.BuildVideoMenuAsync(track, isMusicQueueContext: true);
                // Opens the flyout at the pointer position inside the tapped element.
                flyout.ShowAt(fe, e.GetPosition(fe));
            }
        }

        private async void ActiveTrack_RightTapped(object sender, RightTappedRoutedEventArgs e)
        {
            var track = MusicPlayerService.Current.CurrentTrack;
            if (track != null && sender is FrameworkElement fe)
            {
                // Same ordering as the queue handler. It builds the non-queue menu for the playing
                // track.
                e.Handled = true;
                var flyout = await MediaContextMenu.BuildVideoMenuAsync(track, isMusicQueueContext: false);
                flyout.ShowAt(fe, e.GetPosition(fe));
            }
        }

        private async void SaveQueueAsNewListButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty queue opens no dialog.
            if (MusicPlayerService.Current.Queue.Count == 0) return;

            var input = new TextBox
            {
                Header = ResourceExtensions.GetLocalized("NewList", "Nombre de la lista"),
            };

            var dialog = new ContentDialog
            {
                Title = ResourceExtensions.GetLocalized("SaveQueueAsPlaylistTitle", "Guardar cola como lista de reproducción"),
                Content = input,
                PrimaryButtonText = ResourceExtensions.GetLocalized("SaveButton", "Guardar"),
                CloseButtonText = ResourceExtensions.GetLocalized("CancelButton", "Cancelar"),
                IsPrimaryButtonEnabled = false,
                XamlRoot = XamlRoot
            };
            Helpers.DialogHelper.Apply(dialog, defaultCloseToSecondary: false);

            // Keeps Save disabled until the name has non-whitespace text. The same check is
            // repeated after the dialog closes, and the name is trimmed before saving.
            input.TextChanged += (s, args) =>
            {
                dialog.IsPrimaryButtonEnabled = !string.IsNullOrWhiteSpace(input.Text);
            };

            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(input.Text))
            {
                string playlistName = input.Text.Trim();
                var success = await MusicPlayerService.Current.SaveCurrentQueueAsNewPlaylistAsync(playlistName);
                // On success, both playlist lists are reloaded so the new list appears in them.
                if (success)
                {
                    await ViewModel.LoadAvailablePlaylistsAsync();
                    if (ShellPage.Current?.ViewModel != null)
                    {
                        await ShellPage.Current.ViewModel.LoadPlaylists();
                    }
                }
            }
        }

        private void MusicRoot_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            var src = e.OriginalSource as DependencyObject;
            if (src != null)
            {
                // Walks up from the tapped element. A double-tap inside a button, slider or list
                // is consumed and does not toggle full screen.
                if (FindParent<ButtonBase>(src) != null || FindParent<Slider>(src) != null || FindParent<ListViewBase>(src) != null) 
                {
                    e.Handled = true;
                    return;
                }
            }
            ToggleFullScreen();
        }

        /// <summary>
        /// Tracks the presenter this page asked for. ShellPage reads it through IsFullScreen.
        /// </summary>
        private bool _isFullScreen = false;
        public bool IsFullScreen => _isFullScreen;

        private void MusicRoot_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
        {
            // Smart wheel: over a list (playlist) the wheel SCROLLS it as
            // usual; Ctrl+wheel switches tracks. Over the player the wheel
            // switches tracks and Ctrl+wheel scrolls. Invert swaps the roles.
            var src = e.OriginalSource as DependencyObject;
            bool overList = src != null && FindParent<ListViewBase>(src) != null;
            if (overList)
            {
                // Over a list, the wheel scrolls natively unless Ctrl is held; InvertWheelActions
                // swaps that. With inversion off, no Ctrl means return and scroll, and Ctrl means
                // fall through and change tracks.
                bool deliberate = Microsoft.UI.Input.InputKeyboardSource
                    .GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
                    .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
                if (Helpers.AppSettings.InvertWheelActions ? deliberate : !deliberate)
                    return; // let the ListView scroll natively
            }

            bool ctrl = Microsoft.UI.Input.InputKeyboardSource
                .GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
            // Reaching this line over a list always means the wheel navigates. Over the player it
            // navigates without Ctrl, or with Ctrl when inverted. In the remaining case nothing
            // happens and the event is not marked handled.
            bool wheelNavigates = overList || (Helpers.AppSettings.InvertWheelActions ? ctrl : !ctrl);

            var point = e.GetCurrentPoint(sender as UIElement);
            int delta = point.Properties.MouseWheelDelta;

            // A zero delta changes nothing and is left unhandled.
            if (delta == 0) return;

            if (wheelNavigates)
            {
                e.Handled = true;
                // Wheel down = next, up = prev.
                if (delta > 0) MusicPlayerService.Current.PrevTrack();
                else MusicPlayerService.Current.NextTrack();
                return;
            }
        }

        public void ToggleFullScreen()
        {
            // Needs the main window's AppWindow; when there is none, neither toggling nor exiting
            // does anything.
            var appWindow = Helpers.WindowHelper.MainWindow?.AppWindow;
            if (appWindow == null) return;
            if (_isFullScreen)
            {
                ExitFullScreen();
            }
            else
            {
                // The flag is set before the presenter and shell change, so
                // ShellPage.UpdateGlobalBottomMusicBar reads the new state.
                _isFullScreen = true;
                appWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen);
                HideShellChrome();
                ShellPage.Current?.UpdateGlobalBottomMusicBar();
            }
        }

        public void ExitFullScreen()
        {
            // Always switches to the Default presenter, even when not in full screen, so callers
            // can use it as a reset.
            var appWindow = Helpers.WindowHelper.MainWindow?.AppWindow;
            if (appWindow == null) return;
            _isFullScreen = false;
            appWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.Default);
            RestoreShellChrome();
            ShellPage.Current?.UpdateGlobalBottomMusicBar();
        }

        private void HideShellChrome()
        {
            // Hides the back button, pane button, app-name row and navigation pane. IsPaneVisible
            // is set inside its own try so a failure there does not stop the rest.
            var shellViewModel = ShellPage.Current?.ViewModel;
            if (shellViewModel == null) return;
            shellViewModel.IsBackVisible = false;
            shellViewModel.IsPaneButtonVisible = false;
            shellViewModel.AppNameHeight = 0;
            if (shellViewModel.NavigationView != null)
            {
                shellViewModel.NavigationView.PaneDisplayMode = Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode.LeftMinimal;
                shellViewModel.NavigationView.IsPaneOpen = false;
                try { shellViewModel.NavigationView.IsPaneVisible = false; } catch { }
            }
        }

        private void RestoreShellChrome()
        {
            // Undoes HideShellChrome: 52 restores the app-name row height. CheckDisplayMode runs
            // after the pane is made visible, so the shell can re-pick the pane mode before the
            // pane is opened.
            var shellViewModel = ShellPage.Current?.ViewModel;
            if (shellViewModel == null) return;
            shellViewModel.IsBackVisible = true;
            shellViewModel.IsPaneButtonVisible = true;
            shellViewModel.AppNameHeight = 52;
            if (shellViewModel.NavigationView != null)
            {
                try { shellViewModel.NavigationView.IsPaneVisible = true; } catch { }
            }
            shellViewModel.CheckDisplayMode();
            if (shellViewModel.NavigationView != null)
            {
                shellViewModel.NavigationView.IsPaneOpen = true;
            }
        }

        // ============================================================
        // Audio Device Selector logic
        // ============================================================
        private List<DeviceInformation> _musicCurrentDevices = new List<DeviceInformation>();
        /// <summary>
        /// Rebuilds the list each time the flyout opens. _musicCurrentDevices stays parallel to the
        /// combo box items, so a combo index is also an index into the list. The system's default
        /// render device is preselected, and that selection also raises SelectionChanged.
        /// </summary>
        private async void MusicAudioDeviceFlyout_Opened(object sender, object e)
        {
            try
            {
                if (MusicAudioDeviceComboBox == null) return;
                MusicAudioDeviceComboBox.Items.Clear();
                _musicCurrentDevices.Clear();

                string aqsFilter = MediaDevice.GetAudioRenderSelector();
                string currentDefaultId = MediaDevice.GetDefaultAudioRenderId(AudioDeviceRole.Default);

                var devices = await DeviceInformation.FindAllAsync(aqsFilter);
                
                DeviceInformation? selectedDevice = null;
                foreach (var dev in devices)
                {
                    var item = new ComboBoxItem { Content = dev.Name, Tag = dev };
                    _musicCurrentDevices.Add(dev);
                    if (dev.Id == currentDefaultId)
                        selectedDevice = dev;
                        
                    MusicAudioDeviceComboBox.Items.Add(item);
                }

                if (selectedDevice != null)
                    MusicAudioDeviceComboBox.SelectedIndex = _musicCurrentDevices.IndexOf(selectedDevice);
            }
            catch
            {
                // Silently catch device error on sandboxed/dev builds
            }
        }

        // The selected output device is not routed to playback; selecting
        // an entry (also on flyout open) changes nothing.
        private void MusicAudioDeviceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns when nothing is selected (-1), which happens while the list is being cleared
            // and rebuilt.
            if (MusicAudioDeviceComboBox == null || MusicAudioDeviceComboBox.SelectedIndex == -1)
                return;

            try
            {
                // The index is checked against the parallel list before it is read.
                if (MusicAudioDeviceComboBox.SelectedIndex < _musicCurrentDevices.Count)
                {
                    _ = _musicCurrentDevices[MusicAudioDeviceComboBox.SelectedIndex];
                }
            }
            catch { }
        }

        // ============================================================
        // FindParent helper
        // ============================================================
        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Recursive search that starts at the parent, so the child itself is never tested. It
            // returns the nearest ancestor of type T, or null once the root is passed.
            var parentObject = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(child);
            if (parentObject == null) return null;

            if (parentObject is T parent)
                return parent;

            return FindParent<T>(parentObject);
        }
    }
}
