/*
 * Runs one shared music player that keeps an observable queue of Video items and plays each one
 * through LibVLC when it is a local file, or through a WebPlaybackSession when its path is a web
 * URL. Every command that changes the track ends in PlayIndex and LoadTrack, which set
 * CurrentTrack and pick the engine. Engine events arrive off the UI thread and are posted through
 * the DispatcherQueue captured at construction to update Position, Duration and IsPlaying, or to
 * call OnTrackEnded, which applies the repeat and shuffle rules. Volume is a shared 0–125 slider
 * value stored in AppSettings, which a per-track custom volume cached by DbHelper can override.
 * CurrentIndex must stay in step with Queue whenever items are added, moved or removed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LibVLCSharp.Shared;
using Microsoft.UI.Dispatching;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace VallaTix.Services
{
    /// <summary>
    /// Derives from ObservableObject, so every SetProperty call below raises PropertyChanged only
    /// when the new value differs from the stored one.
    /// </summary>
    public class MusicPlayerService : ObservableObject
    {
        private static MusicPlayerService _instance;
        /// <summary>
        /// The first read of Current builds the instance, so the thread that first reads it decides
        /// which DispatcherQueue receives all marshalled updates.
        /// </summary>
        public static MusicPlayerService Current => _instance ?? (_instance = new MusicPlayerService());

        public event Action StateChanged;
        public event Action TrackChanged;
        public event Action PositionChanged;
        public event Action QueueChanged;
        /// <summary>
        /// Raised with a localized message when sequential next or previous navigation wraps around
        /// the queue.
        /// </summary>
        public event Action<string> NavigationLoopReached;

        private readonly LibVLC _libVlc;
        internal readonly MediaPlayer _player;
        private readonly DispatcherQueue _dispatcher;
        private readonly Random _random = new Random();

        private Video _currentTrack;
        private bool _isPlaying;
        private bool _isPausedByViewer;
        private bool _shuffleEnabled;
        /// <summary>
        /// Starts from the persisted repeat setting, stored as an int and cast back to the enum.
        /// </summary>
        private RepeatMode _repeatMode = (RepeatMode)AppSettings.MusicRepeatMode;
        /// <summary>
        /// Slider scale is 0–125; the constructor replaces this value with the saved volume.
        /// </summary>
        private double _volume = 100;
        private bool _isMuted;
        private bool _isMiniPlayerDismissed = false;
        /// <summary>
        /// Created on the first web track and reused afterwards, so its event handlers are attached
        /// once.
        /// </summary>
        private WebPlaybackSession _webSession;
        private bool _currentTrackIsWeb;
        private TimeSpan _position = TimeSpan.Zero;
        private TimeSpan _duration = TimeSpan.Zero;
        /// <summary>
        /// -1 means no queue entry is selected; ClearQueue resets it to this value.
        /// </summary>
        private int _currentIndex = -1;
        /// <summary>
        /// When true, OnTrackEnded keeps advancing past the last item even with RepeatMode.None.
        /// PlayQueue sets it and ClearQueue resets it.
        /// </summary>
        private bool _loopQueue;
        /// <summary>
        /// Stack of queue indexes visited in shuffle mode; PrevTrack pops from it to walk back
        /// through the random order.
        /// </summary>
        private readonly List<int> _shuffleHistory = new List<int>();

        public ObservableCollection<Video> Queue { get; } = new ObservableCollection<Video>();

        public Video CurrentTrack
        {
            get => _currentTrack;
            private set
            {
                // The derived title, artist and session flags are re-announced only when the track
                // reference actually changes.
                if (SetProperty(ref _currentTrack, value))
                {
                    OnPropertyChanged(nameof(CurrentTrackTitle));
                    OnPropertyChanged(nameof(CurrentTrackArtist));
                    OnPropertyChanged(nameof(HasActiveSession));
                }
            }
        }

        /// <summary>
        /// Falls back from Title to the file name without extension, for example
        /// "C:\Music\Band\Song.mp3" gives "Song", and to an empty string when there is no path.
        /// </summary>
        public string CurrentTrackTitle
        {
            get
            {
                if (_currentTrack == null) return string.Empty;
                if (!string.IsNullOrEmpty(_currentTrack.Title)) return _currentTrack.Title;
                if (string.IsNullOrEmpty(_currentTrack.Path)) return string.Empty;

                return Path.GetFileNameWithoutExtension(_currentTrack.Path);
            }
        }

        /// <summary>
        /// Uses the name of the folder that holds the file, so "C:\Music\Band\Song.mp3" gives
        /// "Band".
        /// </summary>
        public string CurrentTrackArtist
        {
            get
            {
                if (_currentTrack == null || string.IsNullOrEmpty(_currentTrack.Path)) return string.Empty;

                var dir = Path.GetDirectoryName(_currentTrack.Path);
                if (string.IsNullOrEmpty(dir)) return string.Empty;

                return Path.GetFileName(dir);
            }
        }

        public int CurrentIndex
        {
            get => _currentIndex;
            internal set => SetProperty(ref _currentIndex, value);
        }

        public bool IsPlaying
        {
            get => _isPlaying;
            private set => SetProperty(ref _isPlaying, value);
        }

        public bool IsPausedByViewer
        {
            get => _isPausedByViewer;
            private set => SetProperty(ref _isPausedByViewer, value);
        }

        public bool IsMiniPlayerDismissed
        {
            get => _isMiniPlayerDismissed;
            // Only this setter raises StateChanged for the flag. Methods that write
            // _isMiniPlayerDismissed directly rely on their own later NotifyStateChanged call.
            set { if (SetProperty(ref _isMiniPlayerDismissed, value)) NotifyStateChanged(); }
        }

        public bool ShuffleEnabled
        {
            get => _shuffleEnabled;
            set
            {
                if (SetProperty(ref _shuffleEnabled, value))
                {
                    // Recorded indexes belong to the previous shuffle run, so toggling shuffle
                    // discards them.
                    _shuffleHistory.Clear();
                    NotifyStateChanged();
                }
            }
        }

        public RepeatMode RepeatMode
        {
            get => _repeatMode;
            set
            {
                if (SetProperty(ref _repeatMode, value))
                {
                    // Persists and broadcasts the mode. The constructor's RepeatModeChanged
                    // handler then sees an equal value and does nothing, so there is no feedback
                    // loop.
                    AppSettings.MusicRepeatMode = (int)value;
                    AppSettings.NotifyRepeatModeChanged();
                    NotifyStateChanged();
                }
            }
        }

        public double Volume
        {
            get => _volume;
            set => SetVolumeInternal(value, fromOtherSurface: false);
        }

        /// <summary>
        /// A change coming from another surface always updates the shared volume, even when the
        /// current track has its own custom volume.
        /// </summary>
        public void ApplySharedVolumeFromOtherSurface(int slider)
            => SetVolumeInternal(slider, fromOtherSurface: true);

        /// <summary>
        /// Clamps the value to 0–125. If the current track has a cached custom volume and the
        /// change comes from this surface, only that track's stored volume changes and _volume is
        /// left alone. Otherwise _volume changes and is saved under both settings keys. The level
        /// actually applied is then the track's cached custom value, or _volume if there is none.
        /// Example with no custom volume: 140 is clamped to 125 and saved, LibVLC receives
        /// SliderToLibvlcVolume(125), and the web session receives Math.Min(125, 100) = 100.
        /// </summary>
        private void SetVolumeInternal(double value, bool fromOtherSurface)
        {
            var clamped = Math.Clamp(value, 0, 125);
            var track = CurrentTrack?.Path;
            var hasCustom = !string.IsNullOrEmpty(track)
                            && DbHelper.HasCustomVolumeCached(track);

            if (fromOtherSurface || !hasCustom)
            {
                if (_volume != clamped)
                {
                    _volume = clamped;
                    OnPropertyChanged(nameof(Volume));
                }
                AppSettings.SaveMusicVolume((int)clamped);
                AppSettings.SaveVolume((int)clamped);
            }
            else
            {
                DbHelper.SetCustomVolume(track, (int)clamped);
            }

            int appVolume = hasCustom
                ? Math.Clamp(DbHelper.GetCustomVolumeCached(track) ?? (int)_volume, 0, 125)
                : (int)_volume;

            // Raising the level above zero unmutes both engines and announces IsMuted, because the
            // setter that would do so is bypassed here.
            if (_isMuted && appVolume > 0)
            {
                _isMuted = false;
                if (_player != null) _player.Mute = false;
                _webSession?.SetMuted(false);
                OnPropertyChanged(nameof(IsMuted));
            }

            if (_player != null)
                _player.Volume = AppSettings.SliderToLibvlcVolume(appVolume);
            _webSession?.SetVolume(Math.Min(appVolume, 100));

            // The process audio-session level follows only the shared volume, so per-track
            // overrides leave it unchanged.
            if (!hasCustom)
                AudioSessionInterop.RequestOwnProcessVolume(appVolume, _isMuted);

            NotifyStateChanged();
            // Listeners receive EffectiveVolume, which for a track with a custom volume is that
            // track's value and not _volume.
            VolumeChanged?.Invoke(EffectiveVolume);
        }

        public event Action<int> VolumeChanged;

        /// <summary>
        /// Returns the track's cached custom volume clamped to 0–125 when one exists and has a
        /// value, and otherwise the shared volume truncated to an int.
        /// </summary>
        public int EffectiveVolume
        {
            get
            {
                var trackPath = CurrentTrack?.Path;
                if (!string.IsNullOrEmpty(trackPath) && DbHelper.HasCustomVolumeCached(trackPath))
                {
                    var customVol = DbHelper.GetCustomVolumeCached(trackPath);
                    if (customVol.HasValue)
                        return Math.Clamp(customVol.Value, 0, 125);
                }
                return (int)_volume;
            }
        }

        /// <summary>
        /// Reads the general volume key first and the music key second, and returns without raising
        /// events when the truncated current value already matches. LibVLC receives
        /// EffectiveVolume, so a track with a custom volume keeps its own level. Nothing is written
        /// back to settings.
        /// </summary>
        public void SyncFromSharedVolume()
        {
            var stored = AppSettings.ReadVolume() ?? AppSettings.ReadMusicVolume();
            if (stored == null) return;
            int clamped = Math.Clamp(stored.Value, 0, 125);
            if ((int)_volume == clamped) return;

            _volume = clamped;
            if (_player != null) _player.Volume = AppSettings.SliderToLibvlcVolume(EffectiveVolume);
            OnPropertyChanged(nameof(Volume));
            NotifyStateChanged();
            VolumeChanged?.Invoke(clamped);
        }

        public bool IsMuted
        {
            get => _isMuted;
            set
            {
                // Both engines are muted or unmuted only when the flag actually changes.
                if (SetProperty(ref _isMuted, value))
                {
                    if (_player != null) _player.Mute = value;
                    _webSession?.SetMuted(value);
                    NotifyStateChanged();
                }
            }
        }

        /// <summary>
        /// Recomputes the applied level the same way SetVolumeInternal does, without changing any
        /// stored value. LibVLC is skipped while a web track is current, and the web session is
        /// capped at 100.
        /// </summary>
        public void ReapplyCurrentVolume()
        {
            var trackPath = CurrentTrack?.Path;
            int appVolume;
            if (!string.IsNullOrEmpty(trackPath) && DbHelper.HasCustomVolumeCached(trackPath))
            {
                var customVol = DbHelper.GetCustomVolumeCached(trackPath);
                appVolume = Math.Clamp(customVol ?? (int)_volume, 0, 125);
            }
            else
            {
                appVolume = (int)_volume;
            }
            if (_player != null && !_currentTrackIsWeb)
                _player.Volume = AppSettings.SliderToLibvlcVolume(appVolume);
            _webSession?.SetVolume(Math.Min(appVolume, 100));
            VolumeChanged?.Invoke(EffectiveVolume);
        }

        public TimeSpan Position
        {
            get => _position;
            private set => SetProperty(ref _position, value);
        }

        public TimeSpan Duration
        {
            get => _duration;
            private set => SetProperty(ref _duration, value);
        }

        /// <summary>
        /// True while anything is queued or loaded, unless the mini player was dismissed. Only
        /// CurrentTrack's setter announces a change to this property.
        /// </summary>
        public bool HasActiveSession => (Queue.Count > 0 || CurrentTrack != null) && !IsMiniPlayerDismissed;

        private MusicPlayerService()
        {
            // Captures the queue of the constructing thread. When there is none, or when not on
            // Windows, _dispatcher is null and every TryEnqueue below, including
            // NotifyStateChanged, does nothing.
            _dispatcher = OperatingSystem.IsWindows() ? DispatcherQueue.GetForCurrentThread() : null;
            AppSettings.RepeatModeChanged += () =>
            {
                var s = (RepeatMode)AppSettings.MusicRepeatMode;
                if (_repeatMode != s) { _repeatMode = s; OnPropertyChanged(nameof(RepeatMode)); NotifyStateChanged(); }
            };

            // Uses a native LibVLC folder bundled beside the executable when it exists, and
            // otherwise lets LibVLCSharp search its default locations.
            var exeLibDir = Path.Combine(AppContext.BaseDirectory, "libvlc", "win-x64");
            if (Directory.Exists(exeLibDir))
                Core.Initialize(exeLibDir);
            else
                Core.Initialize(null);

            // Audio-only instance; the caching options are in milliseconds.
            _libVlc = new LibVLC(new[] { "--no-video", "--file-caching=300", "--network-caching=500", "--disc-caching=300" });
            _libVlc.SetUserAgent("Prisarix Media Player", "Prisarix Media Player");
            _player = new MediaPlayer(_libVlc);
            var savedVol = AppSettings.ReadVolume() ?? AppSettings.ReadMusicVolume();
            // A missing or negative saved volume falls back to the top of the 0–125 scale.
            _volume = (savedVol != null && savedVol.Value >= 0) ? savedVol.Value : 125;
            _player.Volume = AppSettings.SliderToLibvlcVolume((int)_volume);

            // Throttles position updates. An event whose time is within 200 ms of the last
            // accepted one is dropped. Starting at -1000 lets the first event at 0 pass. Example:
            // events at 0, 150 and 250 ms deliver only 0 and 250. A jump backwards also passes
            // because the absolute difference is used.
            long lastTimeMs = -1000L;
            _player.TimeChanged += (s, e) =>
            {
                if (Math.Abs(e.Time - lastTimeMs) < 200)
                    return;

                lastTimeMs = e.Time;
                _dispatcher?.TryEnqueue(() =>
                {
                    Position = TimeSpan.FromMilliseconds(e.Time);
                    PositionChanged?.Invoke();
                });
            };

            _player.LengthChanged += (s, e) =>
            {
                _dispatcher?.TryEnqueue(() =>
                {
                    Duration = TimeSpan.FromMilliseconds(e.Length);
                    PositionChanged?.Invoke();
                });
            };

            // Track completion is posted to the dispatcher, so OnTrackEnded, which may load new
            // media, runs there and not inside the player's event callback.
            _player.EndReached += (s, e) =>
            {
                _dispatcher?.TryEnqueue(() => OnTrackEnded());
            };

            _player.Playing += (s, e) =>
            {
                _dispatcher?.TryEnqueue(() =>
                {
                    IsPlaying = true;
                    NotifyStateChanged();
                });
            };

            _player.Paused += (s, e) =>
            {
                _dispatcher?.TryEnqueue(() =>
                {
                    IsPlaying = false;
                    NotifyStateChanged();
                });
            };

            _player.Stopped += (s, e) =>
            {
                _dispatcher?.TryEnqueue(() =>
                {
                    IsPlaying = false;
                    NotifyStateChanged();
                });
            };

            // The service is a process-wide singleton, so this static subscription is never
            // removed.
            MediaContextMenu.ExclusionsChanged += OnExclusionsChanged;
        }

        /// <summary>
        /// Removes every queued item whose path now matches an exclusion. Each RemoveFromQueue call
        /// shifts CurrentIndex or moves playback to a neighbour. Errors are swallowed, so a failed
        /// lookup leaves the queue as it was.
        /// </summary>
        private async void OnExclusionsChanged()
        {
            try
            {
                var exclusions = await DbHelper.GetExcludedPaths();
                var toRemove = Queue.Where(v =>
                {
                    var p = v?.Path;
                    return p != null && ExclusionFilter.IsPathExcluded(p, exclusions);
                }).ToList();
                foreach (var v in toRemove) RemoveFromQueue(v);
            }
            catch { }
        }

        /// <summary>
        /// Web URLs are accepted as they are. Local paths need an audio or video extension and at
        /// least one audio track.
        /// </summary>
        internal static bool IsQueueable(Video item)
        {
            if (item == null || string.IsNullOrEmpty(item.Path)) return false;
            if (WebMediaResolver.IsWebUrl(item.Path)) return true;
            return (FileHelper.IsAudioPath(item.Path) || FileHelper.IsVideoPath(item.Path))
                   && FileHelper.HasAudioTrack(item.Path);
        }

        /// <summary>
        /// Replaces the whole queue with the queueable items. If none pass the filter, the existing
        /// queue and playback are left untouched. startIndex refers to the filtered list, so for [x
        /// (rejected), b, c] with startIndex 1 the result is c. An out-of-range startIndex falls
        /// back to 0.
        /// </summary>
        public void PlayQueue(IEnumerable<Video> items, int startIndex = 0, bool autoPlay = true, bool loop = false)
        {
            if (items == null) return;
            var list = items.Where(IsQueueable).ToList();
            if (list.Count == 0) return;
            _isMiniPlayerDismissed = false;
            _loopQueue = loop;

            Queue.Clear();
            foreach (var i in list)
            {
                Queue.Add(i);
                // Thumbnail loading is started without being awaited.
                i.EnsureThumbnailAsync();
            }
            _shuffleHistory.Clear();

            if (startIndex >= 0 && startIndex < Queue.Count)
                PlayIndex(startIndex, autoPlay);
            else
                PlayIndex(0, autoPlay);

            QueueChanged?.Invoke();
            NotifyStateChanged();
        }

        /// <summary>
        /// Adds items to the end, comparing paths without regard to case. An item already in the
        /// queue is moved to the end instead of being added again. If the queue was empty, playback
        /// starts at the first item.
        /// </summary>
        public void AppendToQueue(IEnumerable<Video> items)
        {
            if (items == null) return;
            var list = items.Where(IsQueueable).ToList();
            if (list.Count == 0) return;
            bool wasEmpty = Queue.Count == 0;
            _isMiniPlayerDismissed = false;

            foreach (var item in list)
            {
                // FindIndex needs a List, so each iteration searches a fresh snapshot that
                // includes moves and additions from earlier iterations.
                var existing = Queue.ToList().FindIndex(v => string.Equals(v.Path, item.Path, StringComparison.OrdinalIgnoreCase));
                if (existing >= 0)
                {
                    if (existing != Queue.Count - 1)
                        MoveQueueItem(existing, Queue.Count - 1);
                    continue;
                }
                Queue.Add(item);
                item.EnsureThumbnailAsync();
            }

            QueueChanged?.Invoke();
            if (wasEmpty && Queue.Count > 0)
            {
                CurrentIndex = 0;
                CurrentTrack = Queue[0];
                LoadTrack(CurrentTrack, autoPlay: true);
            }
            NotifyStateChanged();
        }

        /// <summary>
        /// Does nothing when the queue has at most one item, the track is absent, or the track is
        /// already last.
        /// </summary>
        public void MoveToQueueEnd(Video track)
        {
            if (track == null || string.IsNullOrEmpty(track.Path) || Queue.Count <= 1) return;
            var idx = Queue.ToList().FindIndex(v => string.Equals(v.Path, track.Path, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0 && idx < Queue.Count - 1) MoveQueueItem(idx, Queue.Count - 1);
        }

        /// <summary>
        /// Looks the track up with IndexOf. Removing the current item plays whatever slides into
        /// its slot, or the new last item, and keeps the current play/pause state. Example: for
        /// [A,B,C] with B current, removing B plays C at index 1; removing C while it is current
        /// plays B. Removing an item before the current one shifts CurrentIndex down by one.
        /// </summary>
        public void RemoveFromQueue(Video track)
        {
            if (track == null) return;
            int idx = Queue.IndexOf(track);
            if (idx < 0) return;

            bool removingCurrent = idx == CurrentIndex;
            Queue.RemoveAt(idx);
            QueueChanged?.Invoke();

            // Removing the final item resets everything through ClearQueue, including stopping
            // playback.
            if (Queue.Count == 0) { ClearQueue(); return; }
            if (removingCurrent)
            {
                if (idx < Queue.Count) PlayIndex(idx, IsPlaying);
                else PlayIndex(Queue.Count - 1, IsPlaying);
            }
            else if (idx < CurrentIndex) CurrentIndex--;

            NotifyStateChanged();
        }

        /// <summary>
        /// Keeps CurrentIndex pointing at the same track. Example: with current 2, moving 0 to 3
        /// shifts the current track down to index 1; moving 4 to 1 shifts it up to index 3.
        /// </summary>
        public void MoveQueueItem(int oldIndex, int newIndex)
        {
            if (oldIndex < 0 || oldIndex >= Queue.Count ||
                newIndex < 0 || newIndex >= Queue.Count || oldIndex == newIndex) return;

            var item = Queue[oldIndex];
            Queue.Move(oldIndex, newIndex);

            if (CurrentIndex == oldIndex) CurrentIndex = newIndex;
            else if (oldIndex < CurrentIndex && newIndex >= CurrentIndex) CurrentIndex--;
            else if (oldIndex > CurrentIndex && newIndex <= CurrentIndex) CurrentIndex++;

            QueueChanged?.Invoke();
        }

        /// <summary>
        /// Jumps to the track if IndexOf finds it in the queue. Otherwise appends it and plays it
        /// as the last entry.
        /// </summary>
        public void PlayTrack(Video track)
        {
            if (track == null || string.IsNullOrEmpty(track.Path)) return;
            if (!IsQueueable(track)) return;
            _isMiniPlayerDismissed = false;
            var existing = Queue.IndexOf(track);
            if (existing >= 0)
            {
                PlayIndex(existing, autoPlay: true);
                return;
            }

            Queue.Add(track);
            track.EnsureThumbnailAsync();
            QueueChanged?.Invoke();
            PlayIndex(Queue.Count - 1, autoPlay: true);
        }

        public void PlayIndex(int index, bool autoPlay = true)
        {
            // Out-of-range indexes are ignored and leave CurrentIndex unchanged.
            if (index < 0 || index >= Queue.Count) return;
            CurrentIndex = index;
            var track = Queue[index];
            LoadTrack(track, autoPlay);
        }

        /// <summary>
        /// Sets CurrentTrack before any check, so a track that fails to load still becomes the
        /// current one. All exceptions are swallowed.
        /// </summary>
        private void LoadTrack(Video track, bool autoPlay)
        {
            try
            {
                CurrentTrack = track;
                if (track == null || string.IsNullOrEmpty(track.Path)) return;

                if (WebMediaResolver.IsWebUrl(track.Path))
                {
                    LoadWebTrack(track, autoPlay);
                    return;
                }

                // A missing local file stops playback and clears the media but keeps CurrentTrack.
                // A later Play then sees no media and retries LoadTrack.
                if (!File.Exists(track.Path))
                {
                    Stop();
                    _currentTrackIsWeb = false;
                    _player.Media = null;
                    TrackChanged?.Invoke();
                    return;
                }

                _webSession?.StopIfActive();
                _currentTrackIsWeb = false;
                _isPausedByViewer = false;

                // Each load creates a new Media and reapplies EffectiveVolume, so a track's custom
                // volume takes effect as soon as it is loaded.
                var media = new Media(_libVlc, track.Path);
                _player.Media = media;
                _player.Volume = AppSettings.SliderToLibvlcVolume(EffectiveVolume);
                if (_isMuted) _player.Mute = true;

                if (autoPlay)
                {
                    _player.Play();
                    IsPlaying = true;
                }
                else
                {
                    // With autoPlay off, the media stays attached but stopped, so Play or
                    // TogglePlayPause can start it without reloading.
                    _player.Stop();
                    IsPlaying = false;
                }

                TrackChanged?.Invoke();
                NotifyStateChanged();

                track.EnsureThumbnailAsync();
            }
            catch (Exception) { }
        }

        public bool CurrentTrackIsWeb => _currentTrackIsWeb;

        internal WebPlaybackSession WebSession => _webSession;

        /// <summary>
        /// Stops LibVLC and any active web playback and pauses the other players before starting.
        /// The session's handlers read its current state at the time they run on the dispatcher,
        /// not the event arguments.
        /// </summary>
        private void LoadWebTrack(Video track, bool autoPlay)
        {
            try
            {
                _player?.Stop();
            }
            catch { }

            try
            {
                _webSession?.StopIfActive();
            }
            catch { }

            PauseViewerIfPlaying();

            if (_webSession == null)
            {
                _webSession = new WebPlaybackSession("music", "MusicEngineHostLayer");
                _webSession.TimeChanged += (s, e) => _dispatcher?.TryEnqueue(() =>
                {
                    Position = TimeSpan.FromMilliseconds(_webSession.PositionMilliseconds);
                    // Duration starts from the cached metadata and is replaced only once the
                    // session reports a positive length.
                    if (_webSession.LengthMilliseconds > 0)
                        Duration = TimeSpan.FromMilliseconds(_webSession.LengthMilliseconds);
                    PositionChanged?.Invoke();
                });
                _webSession.StateChanged += (s, e) => _dispatcher?.TryEnqueue(() =>
                {
                    IsPlaying = _webSession.IsPlaying;
                    NotifyStateChanged();
                });
                _webSession.Ended += (s, e) => _dispatcher?.TryEnqueue(() => OnTrackEnded());
            }

            _currentTrackIsWeb = true;
            _isPausedByViewer = false;
            Position = TimeSpan.Zero;
            var meta = WebMediaCache.GetLocal(track.Path);
            Duration = TimeSpan.FromSeconds(meta?.DurationSec ?? 0);
            // The session receives the shared slider value and the mute flag.
            _webSession.AdoptAppVolume((int)_volume, _isMuted);

            // LoadTrackAsync is not awaited. IsPlaying is set to match autoPlay right away and is
            // corrected later by the session's StateChanged event.
            if (autoPlay)
                _webSession.LoadTrackAsync(track.Path);
            else
                _webSession.Prepare(track.Path);

            IsPlaying = autoPlay;
            TrackChanged?.Invoke();
            NotifyStateChanged();
            track.EnsureThumbnailAsync();
        }

        /// <summary>
        /// Pauses the separate media player and the web playback engine so music does not play over
        /// them. Any failure is ignored.
        /// </summary>
        private void PauseViewerIfPlaying()
        {
            try
            {
                if (MediaHelper.MyMediaPlayer != null && MediaHelper.MyMediaPlayer.IsPlaying)
                    MediaHelper.MyMediaPlayer.Pause();
                if (WebPlaybackEngine.HasActiveTrack)
                    WebPlaybackEngine.Pause();
            }
            catch { }
        }

        /// <summary>
        /// Resumes the web session when a web track is current. For local playback, it starts the
        /// first queue item when nothing is loaded, reloads the current track when its media was
        /// cleared, and otherwise resumes with EffectiveVolume applied.
        /// </summary>
        public void Play()
        {
            _isMiniPlayerDismissed = false;
            if (_currentTrackIsWeb && _webSession != null)
            {
                PauseViewerIfPlaying();
                _webSession.Play();
                IsPlaying = true;
                NotifyStateChanged();
                return;
            }

            PauseViewerIfPlaying();
            if (CurrentTrack == null && Queue.Count > 0)
            {
                PlayIndex(0, autoPlay: true);
            }
            else if (_player != null)
            {
                if (_player.Media == null && CurrentTrack != null)
                {
                    LoadTrack(CurrentTrack, autoPlay: true);
                }
                else
                {
                    _player.Volume = AppSettings.SliderToLibvlcVolume(EffectiveVolume);
                    _player.Play();
                    IsPlaying = true;
                }
                NotifyStateChanged();
            }
        }

        /// <summary>
        /// The web session is always told to pause. LibVLC is paused only when it reports that it
        /// is playing.
        /// </summary>
        public void Pause()
        {
            if (_currentTrackIsWeb)
            {
                _webSession?.Pause();
                IsPlaying = false;
                NotifyStateChanged();
                return;
            }
            if (_player != null && _player.IsPlaying)
            {
                _player.Pause();
                IsPlaying = false;
                NotifyStateChanged();
            }
        }

        public void TogglePlayPause()
        {
            _isMiniPlayerDismissed = false;
            if (_currentTrackIsWeb && _webSession != null)
            {
                _webSession.TogglePlayPause();
                // The flag is flipped locally without waiting for the session, and the session's
                // StateChanged event later brings it back in line.
                IsPlaying = !IsPlaying;
                NotifyStateChanged();
                return;
            }

            if (CurrentTrack == null && Queue.Count > 0)
            {
                PauseViewerIfPlaying();
                PlayIndex(0, autoPlay: true);
            }
            else if (_player != null)
            {
                if (_player.IsPlaying)
                {
                    _player.Pause();
                    IsPlaying = false;
                }
                else
                {
                    PauseViewerIfPlaying();
                    if (_player.Media == null && CurrentTrack != null)
                    {
                        LoadTrack(CurrentTrack, autoPlay: true);
                    }
                    else
                    {
                        _player.Play();
                        IsPlaying = true;
                    }
                }
                NotifyStateChanged();
            }
        }

        public void SeekTo(TimeSpan time)
        {
            SeekToMilliseconds((long)time.TotalMilliseconds);
        }

        /// <summary>
        /// Negative times are ignored. Position is updated immediately so listeners do not wait for
        /// the throttled TimeChanged event.
        /// </summary>
        public void SeekToMilliseconds(long ms)
        {
            if (_currentTrackIsWeb)
            {
                if (ms >= 0 && _webSession != null)
                {
                    _webSession.SeekToMilliseconds(ms);
                    Position = TimeSpan.FromMilliseconds(ms);
                    PositionChanged?.Invoke();
                }
                return;
            }
            if (_player != null && ms >= 0)
            {
                _player.Time = ms;
                Position = TimeSpan.FromMilliseconds(ms);
                PositionChanged?.Invoke();
            }
        }

        public void NextTrack()
        {
            if (Queue.Count == 0) return;
            _isMiniPlayerDismissed = false;
            if (ShuffleEnabled && Queue.Count > 1)
            {
                // Weighted random choice over every index except the current one, with each weight
                // at least 0.1. Example: weights 1.0, 0 (becomes 0.1) and 2.0 sum to 3.1; a draw
                // of 1.05 passes cumulative 1.0 and lands at 1.1, so the second candidate wins.
                var weightedIndexes = new List<(int Index, double Weight)>();
                for (int i = 0; i < Queue.Count; i++)
                {
                    if (i == CurrentIndex) continue;
                    double w = Math.Max(0.1, Queue[i].ShuffleWeight);
                    weightedIndexes.Add((i, w));
                }

                double totalWeight = weightedIndexes.Sum(x => x.Weight);
                double randomVal = _random.NextDouble() * totalWeight;

                double cumulative = 0;
                // Starting with the last candidate covers a draw that floating-point rounding
                // leaves just above the final cumulative sum.
                int nextIndex = weightedIndexes.Last().Index;
                foreach (var item in weightedIndexes)
                {
                    cumulative += item.Weight;
                    if (randomVal <= cumulative)
                    {
                        nextIndex = item.Index;
                        break;
                    }
                }

                _shuffleHistory.Add(CurrentIndex);
                PlayIndex(nextIndex, autoPlay: true);
            }
            else
            {
                // Sequential mode wraps from the last item to the first whatever the repeat mode,
                // and raises the first-item notice. OnTrackEnded decides separately whether to
                // stop at the end.
                int next = CurrentIndex + 1;
                if (next >= Queue.Count)
                {
                    next = 0;
                    NavigationLoopReached?.Invoke("FirstItemToast".GetLocalized("First item"));
                }
                PlayIndex(next, autoPlay: true);
            }
        }

        public void PrevTrack()
        {
            if (Queue.Count == 0) return;
            _isMiniPlayerDismissed = false;
            // In shuffle mode, goes back along the recorded history while it lasts, then falls
            // back to plain index order.
            if (ShuffleEnabled && _shuffleHistory.Count > 0)
            {
                int prev = _shuffleHistory[^1];
                _shuffleHistory.RemoveAt(_shuffleHistory.Count - 1);
                PlayIndex(prev, autoPlay: true);
            }
            else
            {
                int prev = CurrentIndex - 1;
                if (prev < 0)
                {
                    // Wraps from the first item to the last and raises the last-item notice.
                    prev = Math.Max(0, Queue.Count - 1);
                    NavigationLoopReached?.Invoke("LastItemToast".GetLocalized("Last item"));
                }
                PlayIndex(prev, autoPlay: true);
            }
        }

        public void ToggleShuffle()
        {
            ShuffleEnabled = !ShuffleEnabled;
        }

        public void CycleRepeatMode()
        {
            // Cycles None, then All, then One, then back to None.
            RepeatMode = RepeatMode switch
            {
                RepeatMode.None => RepeatMode.All,
                RepeatMode.All => RepeatMode.One,
                _ => RepeatMode.None
            };
        }

        public void ToggleMute()
        {
            IsMuted = !IsMuted;
        }

        /// <summary>
        /// Position is reset and announced only through the LibVLC branch.
        /// </summary>
        public void Stop()
        {
            _webSession?.StopIfActive();
            if (_player != null)
            {
                _player.Stop();
                IsPlaying = false;
                Position = TimeSpan.Zero;
                PositionChanged?.Invoke();
                NotifyStateChanged();
            }
        }

        /// <summary>
        /// Stops first, then drops the queue, selection and shuffle history, and raises
        /// QueueChanged and TrackChanged.
        /// </summary>
        public void ClearQueue()
        {
            Stop();
            _currentTrackIsWeb = false;
            _loopQueue = false;
            Queue.Clear();
            CurrentTrack = null;
            CurrentIndex = -1;
            _shuffleHistory.Clear();
            QueueChanged?.Invoke();
            TrackChanged?.Invoke();
            NotifyStateChanged();
        }

        /// <summary>
        /// Clears the queue and then marks the mini player dismissed, so HasActiveSession stays
        /// false until a later play command clears the flag.
        /// </summary>
        public void ClearForModeSwitch()
        {
            try { ClearQueue(); } catch { }
            try
            {
                _isMiniPlayerDismissed = true;
            }
            catch { }
            NotifyStateChanged();
        }

        /// <summary>
        /// The web session is always paused. The flag that lets ResumeAfterViewer restart playback
        /// is set only when music was playing at the time.
        /// </summary>
        public void PauseForViewer()
        {
            _webSession?.Pause();
            if (IsPlaying)
            {
                _isPausedByViewer = true;
                _player.Pause();
                IsPlaying = false;
                NotifyStateChanged();
            }
        }

        /// <summary>
        /// Does nothing unless PauseForViewer set the flag. LoadTrack and LoadWebTrack clear the
        /// flag, so choosing another track cancels the automatic resume.
        /// </summary>
        public void ResumeAfterViewer()
        {
            if (_isPausedByViewer)
            {
                _isPausedByViewer = false;
                if (_currentTrackIsWeb)
                {
                    _webSession?.Play();
                    IsPlaying = true;
                    NotifyStateChanged();
                    return;
                }
                if (_player != null && !_player.IsPlaying && CurrentTrack != null)
                {
                    _player.Volume = AppSettings.SliderToLibvlcVolume(EffectiveVolume);
                    _player.Play();
                    IsPlaying = true;
                    NotifyStateChanged();
                }
            }
        }

        /// <summary>
        /// RepeatMode.One reloads the same track from the start. Playback stops only with
        /// RepeatMode.None, shuffle off, no queue looping, and the last index reached: for a
        /// three-item queue that means index 2, while index 1 moves on to 2. In every other case
        /// NextTrack runs, which wraps or picks at random.
        /// </summary>
        internal void OnTrackEnded()
        {
            if (RepeatMode == RepeatMode.One)
            {
                if (CurrentTrack != null)
                    LoadTrack(CurrentTrack, autoPlay: true);
            }
            else if (RepeatMode == RepeatMode.None && !ShuffleEnabled && !_loopQueue && CurrentIndex >= Queue.Count - 1)
            {
                Stop();
            }
            else
            {
                NextTrack();
            }
        }

        /// <summary>
        /// Creates the playlist when no existing name matches without regard to case, and adds the
        /// paths in reverse queue order. The custom order saved next records the queue's forward
        /// order. Any exception makes the method return false.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> SaveCurrentQueueAsNewPlaylistAsync(string playlistName)
        {
            if (string.IsNullOrWhiteSpace(playlistName) || Queue.Count == 0) return false;
            try
            {
                var existingList = await DbHelper.GetPlaylists();
                if (!existingList.Contains(playlistName, System.StringComparer.OrdinalIgnoreCase))
                    await DbHelper.CreatePlaylistOnly(playlistName);

                for (int i = Queue.Count - 1; i >= 0; i--)
                {
                    var item = Queue[i];
                    if (!string.IsNullOrEmpty(item.Path))
                        await DbHelper.AddToPlaylist(playlistName, item.Path);
                }

                var order = Queue.Select(t => t.Path).Where(p => !string.IsNullOrEmpty(p)).ToList();
                await DbHelper.SavePlaylistCustomOrder(playlistName, order);
                MediaContextMenu.NotifyPlaylistItemsChanged(playlistName);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Same additions as saving a new playlist, but no custom order is saved.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> AppendCurrentQueueToPlaylistAsync(string playlistName)
        {
            if (string.IsNullOrWhiteSpace(playlistName) || Queue.Count == 0) return false;
            try
            {
                var existingList = await DbHelper.GetPlaylists();
                if (!existingList.Contains(playlistName, System.StringComparer.OrdinalIgnoreCase))
                    await DbHelper.CreatePlaylistOnly(playlistName);

                for (int i = Queue.Count - 1; i >= 0; i--)
                {
                    var item = Queue[i];
                    if (!string.IsNullOrEmpty(item.Path))
                        await DbHelper.AddToPlaylist(playlistName, item.Path);
                }
                MediaContextMenu.NotifyPlaylistItemsChanged(playlistName);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Empties the named playlist, refills it from the queue and saves the queue order. There
        /// is no existence check before ClearPlaylist.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> OverwritePlaylistWithCurrentQueueAsync(string playlistName)
        {
            if (string.IsNullOrWhiteSpace(playlistName) || Queue.Count == 0) return false;
            try
            {
                await DbHelper.ClearPlaylist(playlistName);
                for (int i = Queue.Count - 1; i >= 0; i--)
                {
                    var item = Queue[i];
                    if (!string.IsNullOrEmpty(item.Path))
                        await DbHelper.AddToPlaylist(playlistName, item.Path);
                }

                var order = Queue.Select(t => t.Path).Where(p => !string.IsNullOrEmpty(p)).ToList();
                await DbHelper.SavePlaylistCustomOrder(playlistName, order);
                MediaContextMenu.NotifyPlaylistItemsChanged(playlistName);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Posts the StateChanged event and the bottom music bar refresh to the dispatcher, so they
        /// run later and not inside the caller. Each call queues its own update.
        /// </summary>
        public void NotifyStateChanged()
        {
            _dispatcher?.TryEnqueue(() =>
            {
                StateChanged?.Invoke();
                ShellPage.Current?.UpdateGlobalBottomMusicBar();
            });
        }
    }
}
