/*
 * Backs the music player page by exposing the shared MusicPlayerService and forwarding the page's
 * commands to it. The player's four events are handled by queuing UpdateAllProperties onto the UI
 * dispatcher, which re-raises change notifications for every derived property and recomputes the
 * progress bar and time text. The constructor must run on a thread with a dispatcher, because the
 * handlers use the queue it captures there. The playlist commands read paths from DbHelper, drop
 * excluded paths, may reorder by the playlist's custom order, and then either start or extend the
 * player queue. While IsDraggingProgress is set, the progress percent is left for the user's drag
 * value.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using VallaTix.Controls;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.Services;
using Windows.Storage.Pickers;

namespace VallaTix.ViewModels
{
    public partial class MusicViewModel : ObservableObject
    {
        /// <summary>
        /// Captured once in the constructor; it is null off Windows or when the constructing thread
        /// has no dispatcher, and then the event handlers silently do nothing.
        /// </summary>
        private readonly DispatcherQueue _dispatcherQueue;

        // 绑定属性
        public MusicPlayerService Player => MusicPlayerService.Current;
        /// <summary>
        /// These pass-through properties hold no state and read the player on every get, so
        /// bindings only refresh when UpdateAllProperties raises their names.
        /// </summary>
        public ObservableCollection<Video> Queue => Player.Queue;
        public Video? CurrentTrack => Player.CurrentTrack;
        public bool IsPlaying => Player.IsPlaying;
        public bool ShuffleEnabled => Player.ShuffleEnabled;
        public RepeatMode RepeatMode => Player.RepeatMode;
        public double Volume
        {
            get => Player.Volume;
            set => Player.Volume = value;
        }

        /// <summary>
        /// Empty only when both conditions hold: a cleared queue with a track still loaded keeps
        /// the player view visible and the empty state hidden.
        /// </summary>
        public bool IsQueueEmpty => Queue.Count == 0 && CurrentTrack == null;
        public Visibility EmptyStateVisibility => IsQueueEmpty ? Visibility.Visible : Visibility.Collapsed;
        public Visibility PlayerStateVisibility => IsQueueEmpty ? Visibility.Collapsed : Visibility.Visible;
        public Visibility CoverVisibility => CurrentTrack?.Thumbnail != null ? Visibility.Visible : Visibility.Collapsed;
        public Visibility PlaceholderVisibility => CurrentTrack?.Thumbnail == null ? Visibility.Visible : Visibility.Collapsed;
        public Controls.PackIconMaterialDesignKind PlayPauseIconKind => IsPlaying ? Controls.PackIconMaterialDesignKind.Pause : Controls.PackIconMaterialDesignKind.PlayArrow;
        public Controls.PackIconMaterialDesignKind RepeatIconKind => RepeatMode == RepeatMode.One ? Controls.PackIconMaterialDesignKind.RepeatOne : Controls.PackIconMaterialDesignKind.Repeat;
        /// <summary>
        /// A new brush is created on each read: white when repeat is off, and the 255,45,136 colour
        /// for any other repeat mode; ShuffleBrush uses the same pair keyed on shuffle.
        /// </summary>
        public Brush RepeatBrush => RepeatMode == RepeatMode.None ? new SolidColorBrush(Microsoft.UI.Colors.White) : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 45, 136));
        public Brush ShuffleBrush => ShuffleEnabled ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 45, 136)) : new SolidColorBrush(Microsoft.UI.Colors.White);

        // 可用歌单列表（用于添加到歌单）
        [ObservableProperty]
        private ObservableCollection<string> availablePlaylists = new ObservableCollection<string>();

        // 播放列表选择器状态
        [ObservableProperty]
        private bool isPlaylistSelectorOpen = false;

        // 进度条拖拽状态
        [ObservableProperty]
        private bool isDraggingProgress = false;

        // 进度与时间
        [ObservableProperty]
        private double progressPercent = 0;

        /// <summary>
        /// Shown as "position / duration" in FormatTime's format, with "0:00" as the duration while
        /// the player reports no positive duration.
        /// </summary>
        [ObservableProperty]
        private string timeString = "0:00 / 0:00";

        // 页面所需只读集合
        [ObservableProperty]
        private ObservableCollection<PlaylistDisplayItem> displayPlaylists = new ObservableCollection<PlaylistDisplayItem>();

        /// <summary>
        /// Subscribes to the player's events and then pushes an initial round of notifications so
        /// that a page bound before any player event still shows the current state; the playlist
        /// load runs without being awaited, and its own catch swallows failures.
        /// </summary>
        public MusicViewModel()
        {
            _dispatcherQueue = OperatingSystem.IsWindows() ? DispatcherQueue.GetForCurrentThread() : null;
            Player.StateChanged += OnPlayerStateChanged;
            Player.TrackChanged += OnPlayerTrackChanged;
            Player.PositionChanged += OnPlayerPositionChanged;
            Player.QueueChanged += OnPlayerQueueChanged;
            
            // 加载可用歌单
            _ = LoadAvailablePlaylistsAsync();
            
            UpdateAllProperties();
        }

        private void OnPlayerStateChanged()
        {
            // Player events may arrive on another thread, so the refresh is marshalled onto the
            // captured UI dispatcher before any notification is raised.
            _dispatcherQueue?.TryEnqueue(() => UpdateAllProperties());
        }

        private void OnPlayerTrackChanged()
        {
            _dispatcherQueue?.TryEnqueue(() => UpdateAllProperties());
        }

        private void OnPlayerQueueChanged()
        {
            _dispatcherQueue?.TryEnqueue(() => UpdateAllProperties());
        }

        /// <summary>
        /// Unlike UpdateAllProperties, this skips both the percent and the time text while
        /// dragging, and the check is made before enqueueing rather than inside the queued work.
        /// </summary>
        private void OnPlayerPositionChanged()
        {
            // 拖拽时不更新，让用户看到的是拖拽值而不是实时进度
            if (IsDraggingProgress)
                return;

            _dispatcherQueue?.TryEnqueue(() =>
            {
                var position = Player.Position;
                var duration = Player.Duration;
                if (duration.TotalSeconds > 0)
                {
                    // Worked example: position 30 s and duration 120 s give 30 / 120 * 100 = 25
                    // percent and the text "0:30 / 2:00".
                    ProgressPercent = position.TotalSeconds / duration.TotalSeconds * 100;
                    TimeString = $"{FormatTime(position)} / {FormatTime(duration)}";
                }
                else
                {
                    ProgressPercent = 0;
                    TimeString = $"{FormatTime(position)} / 0:00";
                }
            });
        }

        /// <summary>
        /// Raises every derived property name, because none of them store values and the bindings
        /// cannot otherwise tell which ones changed.
        /// </summary>
        private void UpdateAllProperties()
        {
            OnPropertyChanged(nameof(CurrentTrack));
            OnPropertyChanged(nameof(IsPlaying));
            OnPropertyChanged(nameof(ShuffleEnabled));
            OnPropertyChanged(nameof(RepeatMode));
            OnPropertyChanged(nameof(Volume));
            OnPropertyChanged(nameof(IsQueueEmpty));
            OnPropertyChanged(nameof(EmptyStateVisibility));
            OnPropertyChanged(nameof(PlayerStateVisibility));
            OnPropertyChanged(nameof(CoverVisibility));
            OnPropertyChanged(nameof(PlaceholderVisibility));
            OnPropertyChanged(nameof(PlayPauseIconKind));
            OnPropertyChanged(nameof(RepeatIconKind));
            OnPropertyChanged(nameof(RepeatBrush));
            OnPropertyChanged(nameof(ShuffleBrush));
            // Raising Queue lets bindings re-read the collection reference held by the player.
            OnPropertyChanged(nameof(Queue));

            // 进度更新（拖拽时不更新，TimeString 始终更新）
            var position = Player.Position;
            var duration = Player.Duration;
            // The time text is refreshed even while dragging; only the percent is held back, so
            // the slider keeps the user's value.
            if (duration.TotalSeconds > 0)
            {
                if (!IsDraggingProgress)
                    ProgressPercent = position.TotalSeconds / duration.TotalSeconds * 100;
                TimeString = $"{FormatTime(position)} / {FormatTime(duration)}";
            }
            else
            {
                if (!IsDraggingProgress)
                    ProgressPercent = 0;
                TimeString = $"{FormatTime(position)} / 0:00";
            }
        }

        /// <summary>
        /// Hours appear only from one hour up: 1 h 5 m 3 s becomes "1:05:03", while 75 s becomes
        /// "1:15" with the minutes unpadded.
        /// </summary>
        private static string FormatTime(TimeSpan time)
        {
            if (time.TotalHours >= 1)
                return $"{(int)time.TotalHours}:{time.Minutes:D2}:{time.Seconds:D2}";
            return $"{time.Minutes}:{time.Seconds:D2}";
        }

        /// <summary>
        /// Clears both lists first and then refills them in the order the database returns; on an
        /// exception the lists are left partly filled or empty and nothing is reported.
        /// </summary>
        public async Task LoadAvailablePlaylistsAsync()
        {
            try
            {
                AvailablePlaylists.Clear();
                DisplayPlaylists.Clear();

                var playlistsWithDetails = await DbHelper.GetPlaylistsWithDetails();
                if (playlistsWithDetails != null)
                {
                    foreach (var playlist in playlistsWithDetails)
                    {
                        // 过滤掉系统默认播放列表
                        if (PlaylistDefaults.IsDefault(playlist.Playlist))
                            continue;
                            
                        AvailablePlaylists.Add(playlist.Playlist);
                        // AvailablePlaylists holds the bare names, while DisplayPlaylists carries
                        // the same playlists with their group, icon and colour for display.
                        DisplayPlaylists.Add(new PlaylistDisplayItem
                        {
                            Name = playlist.Playlist,
                            GroupName = playlist.GroupName,
                            Icon = playlist.Icon,
                            Color = playlist.Color
                        });
                    }
                }
            }
            catch
            {
                // 忽略加载失败的情况
            }
        }

        /// <summary>
        /// Each [RelayCommand] method is exposed as a generated command, and these transport
        /// commands forward straight to the player without checks.
        /// </summary>
        [RelayCommand]
        public void TogglePlayPause()
        {
            Player.TogglePlayPause();
        }

        [RelayCommand]
        public void NextTrack()
        {
            Player.NextTrack();
        }

        [RelayCommand]
        public void PreviousTrack()
        {
            Player.PrevTrack();
        }

        [RelayCommand]
        public void ToggleShuffle()
        {
            Player.ToggleShuffle();
        }

        [RelayCommand]
        public void CycleRepeat()
        {
            Player.CycleRepeatMode();
        }

        [RelayCommand]
        public void ToggleMute()
        {
            Player.ToggleMute();
        }

        [RelayCommand]
        public void PlayTrackItem(Video track)
        {
            // A null item from the view is ignored instead of being passed to the player.
            if (track != null)
                Player.PlayTrack(track);
        }

        [RelayCommand]
        public void RemoveTrackItem(Video track)
        {
            if (track != null)
                Player.RemoveFromQueue(track);
        }

        [RelayCommand]
        public void ClearQueue()
        {
            Player.ClearQueue();
        }

        [RelayCommand]
        public async Task AddAudioFilesAsync()
        {
            try
            {
                var picker = new FileOpenPicker()
                {
                    SuggestedStartLocation = PickerLocationId.MusicLibrary,
                    FileTypeFilter = { ".mp3", ".wav", ".flac", ".m4a", ".aac", ".ogg", ".wma", ".mp4", ".mkv" }
                };
                // A desktop WinUI picker must be tied to a window handle before it is shown, here
                // the main window's.
                WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(WindowHelper.MainWindow));
                var files = await picker.PickMultipleFilesAsync();
                if (files != null && files.Count > 0)
                {
                    // Each picked file is wrapped as a Video and added to the end of the queue;
                    // playback is not started, and picker or wrapping errors are swallowed.
                    var videos = files.Select(f => new Models.Video(f)).ToList();
                    Player.AppendToQueue(videos);
                }
            }
            catch (Exception) { }
        }

        [RelayCommand]
        public async Task PlayPlaylist(string? playlist)
        {
            if (string.IsNullOrEmpty(playlist)) return;

            try
            {
                var exclusions = await DbHelper.GetExcludedPaths();

                var paths = await DbHelper.GetVideosForPlaylist(playlist);
                // A null path list leaves filteredPaths null, so the count check below skips
                // playback.
                var filteredPaths = paths?
                    .Where(p => !ExclusionFilter.IsPathExcluded(p, exclusions))
                    .ToList();

                if (filteredPaths != null && filteredPaths.Count > 0)
                {
                    // 如果启用自定义顺序优先模式，使用自定义顺序过滤出的路径
                    var customOrder = await DbHelper.GetPlaylistCustomOrder(playlist);
                    List<string> finalPaths;
                    // In custom-order mode, playlist paths missing from the custom order come
                    // first in playlist order, then the custom entries in custom order, with names
                    // matched case-insensitively; for example, filtered [A,B,C] and custom [C,X,A]
                    // give notCustom [B] and hasCustom [C,A] (X is not in the filtered list), so
                    // the result is [B,C,A].
                    if (AppSettings.PrioritizeCustomOrder && customOrder != null && customOrder.Count > 0)
                    {
                        var customSet = new HashSet<string>(customOrder, StringComparer.OrdinalIgnoreCase);
                        var hasCustom = customOrder.Where(p => filteredPaths.Contains(p, StringComparer.OrdinalIgnoreCase)).ToList();
                        var notCustom = filteredPaths.Where(p => !customSet.Contains(p)).ToList();

                        // 先放未被自定义覆盖的，再放自定义的
                        finalPaths = notCustom.Concat(hasCustom).ToList();
                    }
                    else
                    {
                        finalPaths = filteredPaths;
                    }

                    var queue = MusicQueueLauncher.BuildFromPaths(finalPaths);
                    // Playback starts from the first built item with looping enabled.
                    Player.PlayQueue(queue, 0, loop: true);
                }
            }
            catch (Exception) { }
        }

        [RelayCommand]
        public async Task AppendPlaylist(string? playlist)
        {
            if (string.IsNullOrEmpty(playlist)) return;

            try
            {
                var exclusions = await DbHelper.GetExcludedPaths();

                var paths = await DbHelper.GetVideosForPlaylist(playlist);
                var filteredPaths = paths?
                    .Where(p => !ExclusionFilter.IsPathExcluded(p, exclusions))
                    .ToList();

                if (filteredPaths != null && filteredPaths.Count > 0)
                {
                    // 如果启用自定义顺序优先模式，使用自定义顺序过滤出的路径
                    var customOrder = await DbHelper.GetPlaylistCustomOrder(playlist);
                    List<string> finalPaths;
                    if (AppSettings.PrioritizeCustomOrder && customOrder != null && customOrder.Count > 0)
                    {
                        var customSet = new HashSet<string>(customOrder, StringComparer.OrdinalIgnoreCase);
                        var hasCustom = customOrder.Where(p => filteredPaths.Contains(p, StringComparer.OrdinalIgnoreCase)).ToList();
                        var notCustom = filteredPaths.Where(p => !customSet.Contains(p)).ToList();

                        finalPaths = notCustom.Concat(hasCustom).ToList();
                    }
                    else
                    {
                        finalPaths = filteredPaths;
                    }

                    var queue = MusicQueueLauncher.BuildFromPaths(finalPaths);
                    // Unlike PlayPlaylist, the current track and queue position are left as they
                    // are.
                    Player.AppendToQueue(queue);
                }
            }
            catch (Exception) { }
        }

        [RelayCommand]
        public async Task PlayAllLibraryMusic()
        {
            try
            {
                var exclusions = await DbHelper.GetExcludedPaths();

                // 从资料库缓存获取所有媒体
                var videos = LibraryCache.Current.Videos;
                if (videos != null)
                {
                    // 过滤出音频和视频文件（视频文件可作为音源）
                    var filtered = videos
                        .Where(m => m != null && !string.IsNullOrEmpty(m.Path) &&
                                   (FileHelper.IsAudioPath(m.Path) || FileHelper.IsVideoPath(m.Path)) &&
                                   !ExclusionFilter.IsPathExcluded(m.Path, exclusions))
                        .ToList();

                    if (filtered.Count > 0)
                    {
                        // Plays the matches in cache order from index 0 with looping; when nothing
                        // matches, the player is left unchanged.
                        Player.PlayQueue(filtered, startIndex: 0, loop: true);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Uses the same 0–100 scale as ProgressPercent: 50 on a 200 s track seeks to 100 s, and
        /// the call does nothing while the duration is zero.
        /// </summary>
        public void SeekToPercent(double percent)
        {
            var duration = Player.Duration;
            if (duration.TotalSeconds > 0)
            {
                double seconds = percent / 100 * duration.TotalSeconds;
                Player.SeekTo(TimeSpan.FromSeconds(seconds));
            }
        }

    }
}
