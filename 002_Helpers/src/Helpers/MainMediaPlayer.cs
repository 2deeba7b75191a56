using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VallaTix.Database;
using VallaTix.Models;
using VallaTix.Services;
using Windows.Storage;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace VallaTix.Helpers
{
    /// <summary>
    /// The video and image player (<see cref="MediaHelper.MyMediaPlayer"/>): drives the libVLC
    /// playlist <see cref="CurrentPlaybackList"/>, opens external files with their folder, and
    /// applies the volume (the item's own volume, else the app's) and the playback speed.
    /// </summary>
    public class MainMediaPlayer
    {
        private const int MaxSliderVolume = 125;
        private const int FirstFrameDelayMs = 150;
        private static readonly TimeSpan PauseOnOpenWindow = TimeSpan.FromSeconds(15);

        private bool _startPending;
        private string? _pauseOnOpenPath;
        private DateTime _pauseOnOpenUntilUtc;
        private bool _playerHooked;
        private float _rate = 1f;

        public MainMediaPlayer()
        {
            CurrentPlaybackList = new VlcPlaybackList();
            CurrentPlaybackList.CurrentItemChanged += (_, _) =>
            {
                // Moving on before the opened video played cancels its stop on the first frame.
                if (!string.Equals(_pauseOnOpenPath, CurrentPlaybackList.CurrentItemPath, StringComparison.OrdinalIgnoreCase))
                    _pauseOnOpenPath = null;
                ApplyVolume(updateSession: true);
            };
        }

        /// <summary>The playlist that plays through libVLC.</summary>
        public VlcPlaybackList CurrentPlaybackList { get; }

        /// <summary>libVLC's player; null until the video surface has initialised it.</summary>
        public MediaPlayer? VlcPlayer => CurrentPlaybackList.VlcPlayer;

        public bool IsPlaying
        {
            get
            {
                try { return VlcPlayer?.IsPlaying == true; }
                catch { return false; }
            }
        }

        /// <summary>
        /// The volume the current item plays at, in slider percent (0–125): its own volume
        /// when it has one, otherwise the app's volume shared with the music player.
        /// </summary>
        public int SliderVolume
        {
            get
            {
                var custom = CustomVolumeOf(CurrentPlaybackList.CurrentItemPath);
                return Math.Clamp(custom ?? AppVolume, 0, MaxSliderVolume);
            }
        }

        /// <summary>The app's volume (slider percent) as the music player keeps it.</summary>
        private static int AppVolume => AppSettings.ReadVolume() ?? AppSettings.ReadMusicVolume() ?? MaxSliderVolume;

        private static int? CustomVolumeOf(string? path)
        {
            if (string.IsNullOrEmpty(path) || FileHelper.IsImagePath(path)) return null;
            return DbHelper.GetCustomVolumeCached(path);
        }

        /// <summary>
        /// Creates libVLC with the video surface's swap chain options (from the VideoView's
        /// Initialized event) and applies the volume and speed to the new player.
        /// </summary>
        public void InitializeVlc(string[] swapChainOptions)
        {
            CurrentPlaybackList.Initialize(swapChainOptions);
            var player = VlcPlayer;
            if (player is null) return;
            if (!_playerHooked)
            {
                _playerHooked = true;
                player.Playing += VlcPlayer_Playing;
            }
            ApplyVolume(updateSession: true);
            ApplyRate();
        }

        /// <summary>
        /// Puts the items prepared by <see cref="SetNewSource"/> (or the playlist's PrepareItems)
        /// into the playlist and starts the current one; without a video surface yet, the start
        /// waits for <see cref="StartPendingVlcPlayback"/>.
        /// </summary>
        public async Task ApplyPendingVlcPlayback()
        {
            if (!await CurrentPlaybackList.ApplyPendingItems()) return;
            if (!CurrentPlaybackList.IsInitialized)
            {
                _startPending = true;
                return;
            }
            _startPending = false;
            await StartCurrentAsync();
        }

        /// <summary>
        /// Starts the playlist's current item when it was applied before libVLC existed
        /// (called once the video surface is initialised).
        /// </summary>
        public async Task StartPendingVlcPlayback()
        {
            if (!CurrentPlaybackList.IsInitialized) return;
            if (!_startPending && !CurrentItemAwaitsStart()) return;
            _startPending = false;
            await StartCurrentAsync();
        }

        // An item the playlist holds but has not opened yet (images and web items never open in VLC).
        private bool CurrentItemAwaitsStart()
        {
            var list = CurrentPlaybackList;
            var path = list.CurrentItemPath;
            return list.CurrentItem is not null && list.CurrentMediaPath is null && !string.IsNullOrEmpty(path)
                   && !FileHelper.IsImagePath(path) && !WebMediaResolver.IsWebUrl(path);
        }

        private async Task StartCurrentAsync()
        {
            var path = CurrentPlaybackList.CurrentItemPath;
            // Autoplay off: a newly opened video stops on its first frame; space (or play) starts it.
            bool pause = !AppSettings.Autoplay && !string.IsNullOrEmpty(path) && FileHelper.IsVideoPath(path);
            _pauseOnOpenPath = pause ? path : null;
            _pauseOnOpenUntilUtc = DateTime.UtcNow + PauseOnOpenWindow;
            await CurrentPlaybackList.StartPendingPlayback();
        }

        /// <summary>Pauses the playing item, keeping its position for the paused frame.</summary>
        public void Pause()
        {
            var player = VlcPlayer;
            if (player is null) return;
            try
            {
                if (!player.IsPlaying) return;
                CurrentPlaybackList.CapturePausedPosition();
                player.SetPause(true);
            }
            catch
            {
            }
        }

        /// <summary>Sets the playback speed (1 = normal); it stays for the next items.</summary>
        public void SetPlaybackRate(double rate)
        {
            if (double.IsNaN(rate) || rate <= 0) return;
            _rate = (float)Math.Clamp(rate, 0.25, 4.0);
            ApplyRate();
        }

        private void ApplyRate()
        {
            try
            {
                var player = VlcPlayer;
                if (player is not null && Math.Abs(player.Rate - _rate) > 0.001f)
                    player.SetRate(_rate);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies the volume again when <paramref name="path"/> is the playing item, e.g. after
        /// its own volume was set or forgotten.
        /// </summary>
        public void ReapplyVolumeForPath(string? path)
        {
            var current = CurrentPlaybackList.CurrentItemPath;
            if (string.IsNullOrEmpty(path) || string.Equals(path, current, StringComparison.OrdinalIgnoreCase))
                ApplyVolume(updateSession: true);
        }

        /// <param name="updateSession">
        /// Also sets the app's audio session to the app volume, as the music player does when its
        /// volume changes (not for an item with its own volume). Mute stays with each player's own
        /// libVLC mute, so the video player never mutes the session the music player shares.
        /// </param>
        private void ApplyVolume(bool updateSession)
        {
            var player = VlcPlayer;
            if (player is null) return;
            try
            {
                var path = CurrentPlaybackList.CurrentItemPath;
                bool hasCustom = CustomVolumeOf(path) is not null;
                int volume = SliderVolume;
                player.Volume = AppSettings.SliderToLibvlcVolume(volume);
                if (updateSession && !hasCustom)
                    AudioSessionInterop.RequestOwnProcessVolume(volume, false);
            }
            catch
            {
            }
        }

        // libVLC's event thread: the work goes to the thread pool. The audio output may be new,
        // so the volume and speed are set again.
        private void VlcPlayer_Playing(object? sender, EventArgs e)
        {
            var pausePath = _pauseOnOpenPath;
            bool expired = DateTime.UtcNow > _pauseOnOpenUntilUtc;
            bool pause = pausePath is not null && !expired
                         && string.Equals(pausePath, CurrentPlaybackList.CurrentMediaPath, StringComparison.OrdinalIgnoreCase);
            if (pause || expired) _pauseOnOpenPath = null;
            _ = Task.Run(async () =>
            {
                ApplyVolume(updateSession: false);
                ApplyRate();
                if (!pause) return;
                await Task.Delay(FirstFrameDelayMs);
                Pause();
            });
        }

        /// <summary>
        /// Prepares <paramref name="file"/> as the only item of the playlist (an external open);
        /// <see cref="ApplyPendingVlcPlayback"/> then puts it in and plays it.
        /// </summary>
        public async Task SetNewSource(StorageFile file)
        {
            if (file is null) return;
            // The folder watch belongs to the list being replaced; SetNewSourceWithDirectoryAsync restarts it.
            ExternalFolderWatcher.Stop();
            var item = new FluentPlaybackItem(new Video(file));
            await CurrentPlaybackList.PrepareItems(new List<FluentPlaybackItem> { item }, 0);
        }

        /// <summary>
        /// Prepares the local items of <paramref name="videos"/> (the list an item was opened from: the
        /// Library, a Home rail, a gallery) as the playlist, <paramref name="current"/> the current one;
        /// <see cref="ApplyPendingVlcPlayback"/> then puts them in and plays it.
        /// </summary>
        public async Task SetNewSource(IEnumerable<Video> videos, Video current)
        {
            ExternalFolderWatcher.Stop();
            var items = videos.Where(v => !v.IsWebItem).Select(v => new FluentPlaybackItem(v)).ToList();
            await CurrentPlaybackList.PrepareItems(items, items.FindIndex(i => ReferenceEquals(i.MyVideo, current)));
        }

        /// <summary>
        /// Adds the other media of <paramref name="file"/>'s folder (sorted by name, excluded
        /// paths and hidden files left out) around the playing item, so next and previous walk the
        /// folder, and watches the folder for changes. Runs off the UI thread; does nothing when
        /// the playlist has moved on to another item meanwhile.
        /// </summary>
        public async Task SetNewSourceWithDirectoryAsync(StorageFile file)
        {
            var opened = file?.Path;
            var folder = string.IsNullOrEmpty(opened) ? null : Path.GetDirectoryName(opened);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;

            List<ExcludedPathData>? exclusions = null;
            try { exclusions = await DbHelper.GetExcludedPaths(); } catch { }

            var paths = await Task.Run(() => ListFolderMedia(folder, opened!, exclusions));

            bool merged = false;
            await RunOnUiThreadAsync(() => merged = MergeFolderItems(opened!, paths));
            if (merged)
                ExternalFolderWatcher.Start(folder);
        }

        internal static List<string> ListFolderMedia(string folder, string opened, List<ExcludedPathData>? exclusions)
        {
            var result = new List<string>();
            try
            {
                foreach (var path in Directory.EnumerateFiles(folder))
                {
                    bool isOpened = string.Equals(path, opened, StringComparison.OrdinalIgnoreCase);
                    if (!isOpened)
                    {
                        if (!FileHelper.IsSupportedMediaPath(path)) continue;
                        if (ExclusionFilter.IsPathExcluded(path, exclusions)) continue;
                        try
                        {
                            if ((File.GetAttributes(path) & (System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System)) != 0) continue;
                        }
                        catch
                        {
                            continue;
                        }
                    }
                    result.Add(path);
                }
            }
            catch
            {
            }
            // Same order as ExternalFolderWatcher uses when it inserts a new file.
            result.Sort((a, b) => string.Compare(Path.GetFileName(a), Path.GetFileName(b), StringComparison.CurrentCultureIgnoreCase));
            return result;
        }

        internal bool MergeFolderItems(string opened, List<string> folderPaths)
        {
            var list = CurrentPlaybackList;
            var current = list.CurrentItem;
            if (current is null || !string.Equals(current.FilePath, opened, StringComparison.OrdinalIgnoreCase))
                return false;

            int openedIndex = folderPaths.FindIndex(p => string.Equals(p, opened, StringComparison.OrdinalIgnoreCase));
            if (openedIndex < 0) return false;

            var present = new HashSet<string>(
                list.Items.Select(i => i?.FilePath).Where(p => !string.IsNullOrEmpty(p))!,
                StringComparer.OrdinalIgnoreCase);

            // Before the opened file: each goes right before the current item, which keeps their order.
            for (int i = 0; i < openedIndex; i++)
            {
                if (!present.Add(folderPaths[i])) continue;
                list.Items.Insert(list.Items.IndexOf(current), new FluentPlaybackItem(new Video(folderPaths[i])));
            }
            int at = list.Items.IndexOf(current) + 1;
            for (int i = openedIndex + 1; i < folderPaths.Count; i++)
            {
                if (!present.Add(folderPaths[i])) continue;
                list.Items.Insert(Math.Min(at++, list.Items.Count), new FluentPlaybackItem(new Video(folderPaths[i])));
            }

            // Shuffle remembers positions in the list; start its round again from the current item.
            if (list.ShuffleEnabled)
            {
                list.ShuffleEnabled = false;
                list.ShuffleEnabled = true;
            }
            return true;
        }

        private static async Task RunOnUiThreadAsync(Action action)
        {
            var dispatcher = WindowHelper.DispatcherQueue;
            if (dispatcher is null || dispatcher.HasThreadAccess)
            {
                action();
                return;
            }

            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            bool queued = dispatcher.TryEnqueue(() =>
            {
                try
                {
                    action();
                    done.SetResult(true);
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            if (!queued) return;
            await done.Task;
        }
    }
}
