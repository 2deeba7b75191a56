/*
 * Builds the context menus shown for a single media item, a folder group and a multi-item
 * selection, and performs the actions those menus offer: favorites, star ratings, playlist
 * membership, library exclusion, deletion to the Recycle Bin, stereo mode, VR viewing, music
 * queue, per-file volume and cover art. Each builder queries the database and library cache once,
 * while the menu is being built, and its click handlers act on that captured snapshot rather than
 * re-reading state. The handlers call the static action methods, which write through DbHelper and
 * then update LibraryCache.Current. After that the action methods raise the static events
 * PlaylistItemsChanged, ExclusionsChanged, HistoryChanged or MediaDeleted, so open pages can
 * refresh. Dialogs are hosted on the main window's XamlRoot unless the caller passes one, and
 * several handlers first hide the external folder dialog so their own dialog can appear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using VallaTix.Database;
using VallaTix.Extensions;
using VallaTix.Models;
using VallaTix.Services;
using VallaTix.Views;
using VallaTix.ViewModels;
using VallaTix.Helpers;
using Windows.Storage;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Holds no instance state: the only shared data are two lazily built brushes and the static
    /// events. Subscribers to those events stay attached for the life of the process until they
    /// unsubscribe themselves.
    /// </summary>
    public static class MediaContextMenu
    {
        /// <summary>
        /// Backing field for FavBrush; it stays null until the first menu needs a favorites icon.
        /// </summary>
        private static SolidColorBrush _favBrush;
        /// <summary>
        /// The first read creates the brush from fixed opaque ARGB values, and every later read
        /// returns that same instance. As a result, all favorites icons across menus share one
        /// brush object.
        /// </summary>
        private static SolidColorBrush FavBrush =>
            _favBrush ?? (_favBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 232, 17, 35)));

        /// <summary>
        /// Backing field for StarBrush, filled on first use in the same way as the favorites brush.
        /// </summary>
        private static SolidColorBrush _starBrush;
        /// <summary>
        /// One shared brush for every rating glyph and star-text item in both the single-item and
        /// batch menus.
        /// </summary>
        private static SolidColorBrush StarBrush =>
            _starBrush ?? (_starBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 185, 0)));

        /// <summary>
        /// Carries the name of the playlist whose membership changed. It is raised by the favorite,
        /// rating, delete, new-list and cover-art paths after their database writes.
        /// </summary>
        public static event Action<string> PlaylistItemsChanged;


        /// <summary>
        /// Broadcasts a playlist-items-changed event to everyone subscribed to
        /// <see cref="PlaylistItemsChanged"/>. Passing null asks listeners to reload
        /// their current playlist data.
        /// </summary>
        public static void NotifyPlaylistItemsChanged(string playlistName)
        {
            // With no subscribers this is a no-op. Handlers run synchronously on the caller's
            // thread, so an exception thrown by one handler propagates back into the action that
            // raised the event.
            PlaylistItemsChanged?.Invoke(playlistName);
        }

        /// <summary>
        /// Raised when the user excludes/unexcludes paths from the library.
        /// </summary>
        public static event Action ExclusionsChanged;

        /// <summary>
        /// Raised when the browsing history should be rebuilt, e.g. after a deletion
        /// removed a path from it.
        /// </summary>
        public static event Action HistoryChanged;
        /// <summary>
        /// Lets code outside this class request the same history rebuild that DeleteVideoAsync
        /// triggers after removing a path.
        /// </summary>
        public static void NotifyHistoryChanged() => HistoryChanged?.Invoke();

        /// <summary>
        /// Raised after <see cref="DeleteVideoAsync"/> removes a file from disk.
        /// The path is the original (pre-delete) media path.
        /// </summary>
        public static event Action<string> MediaDeleted;
        /// <summary>
        /// Raises the same event that DeleteVideoAsync fires, for callers that delete media through
        /// another route.
        /// </summary>
        public static void NotifyMediaDeleted(string path) => MediaDeleted?.Invoke(path);

        /// <summary>
        /// Excludes the given file (or the whole folder) from the media library.
        /// Excluding a library root instead offers to remove that root from the library.
        /// </summary>
        public static async Task ExcludePathAsync(string path, bool isDirectory)
        {
            // Null or empty input does nothing. This includes folder exclusion of an item at a
            // drive root, because Path.GetDirectoryName returns null there.
            if (string.IsNullOrEmpty(path)) return;

            // The resolved root serves two purposes. It decides whether the user is trying to
            // exclude a root itself, and it is stored alongside the exclusion row.
            string rootPath = await LibraryFolderHelper.ResolveRootPathAsync(path);

            // The comparison ignores case, as Windows paths do. For example, path "d:\videos"
            // against root "D:\Videos" takes the root branch, which removes the folder from the
            // library instead of excluding it.
            if (string.Equals(path, rootPath, StringComparison.OrdinalIgnoreCase))
            {
                // The confirmation offers only two outcomes: remove the root from the library, or
                // the secondary button, which leaves everything unchanged.
                var dlg = new ContentDialog
                {
                    Title = "Exclude".GetLocalized(),
                    Content = "ExcludeRootPrompt".GetLocalized(),
                    IsPrimaryButtonEnabled = true,
                    IsSecondaryButtonEnabled = true,
                    PrimaryButtonText = "ExcludeRemoveFromLibrary".GetLocalized(),
                    SecondaryButtonText = "ContentDialogSecondaryText".GetLocalized()
                };
                // A WinUI ContentDialog must be given a XamlRoot before ShowAsync, so it is
                // attached to the main window's content.
                dlg.XamlRoot = WindowHelper.MainWindow?.Content?.XamlRoot;
                DialogHelper.Apply(dlg, true);
                var result = await dlg.ShowAsync();
                // Only the primary button acts. Closing the dialog any other way falls through to
                // the return below, with nothing written.
                if (result == ContentDialogResult.Primary)
                {
                    // The root is removed under the "Video" category. The cache refresh that
                    // follows is started but not awaited, so this method returns once the database
                    // removal has finished.
                    await DbHelper.RemoveLibraryFolder(path, "Video");
                    _ = LibraryCache.Current.RefreshAsync();
                }
                // In the root branch no exclusion row is written and ExclusionsChanged is not
                // raised; only the library folder list changes.
                return;
            }

            // The three stores are updated in a fixed order. First the exclusion row is written
            // with its root, then the media rows under the path are deleted, and finally the
            // in-memory cache is trimmed.
            await DbHelper.AddExcludedPath(path, isDirectory, rootPath);
            // With isDirectory false only the one file's rows are targeted; with true everything
            // under the folder is removed.
            await DbHelper.RemoveMediaItemsUnderPath(path, isDirectory);
            // Targeted update: drop just this path (folder scope covers the
            // whole prefix) instead of re-reading every excluded row.
            LibraryCache.Current.RemoveFromCacheAndNotify(path, isDirectory);
            // Raised last, after the cache has already been trimmed, so listeners that read the
            // cache see the excluded items gone.
            ExclusionsChanged?.Invoke();
        }

        /// <summary>Restores a previously excluded file or restores every file under an excluded folder.</summary>
        public static async Task UnExcludePathAsync(string path, bool isDirectory)
        {
            // Null or empty paths are ignored, the same guard ExcludePathAsync uses.
            if (string.IsNullOrEmpty(path)) return;

            // The root must be resolved here because a folder restore marks that root for a
            // rescan.
            string rootPath = await LibraryFolderHelper.ResolveRootPathAsync(path);

            // The exclusion row is removed before any re-adding happens, so the cache and the
            // rescan no longer see the path as excluded.
            await DbHelper.RemoveExcludedPath(path);

            // The two kinds of restore differ. A restored folder may hold any number of files
            // whose rows were deleted at exclusion time, so its root is rescanned. A single file
            // is added back directly.
            if (isDirectory)
            {
                // Resets the stored ExclusionsIndexSynced setting to the string "False". The value
                // is stored as text, not as a boolean.
                SettingsStorageExtensions.SaveString(AppSettings.Values, "ExclusionsIndexSynced", "False");
                // The root is marked before the refresh starts, so the refresh picks it up. The
                // refresh itself is not awaited.
                LibraryCache.Current.MarkRootForRescan(rootPath);
                _ = LibraryCache.Current.RefreshAsync();
            }
            else
            {
                // A single restored file is awaited into the cache before ExclusionsChanged fires,
                // so listeners find it already present.
                await LibraryCache.Current.AddFileToCacheAsync(path);
            }
            ExclusionsChanged?.Invoke();
        }

        /// <summary>
        /// Returns the new favorite state. Membership is read from the database rather than from
        /// video.IsFavorite, so a stale flag on a grid item cannot send the toggle the wrong way.
        /// </summary>
        public static async Task<bool> ToggleFavoriteAsync(Video video)
        {
            // Without a path nothing is written. The result is the item's current flag, or false
            // when the video itself is null.
            if (string.IsNullOrEmpty(video?.Path)) return video?.IsFavorite ?? false;

            // Any playlist name accepted by PlaylistDefaults.IsFavorites counts as membership. The
            // writes below, however, always use the literal name "Favorites".
            bool wasFavorite = (await DbHelper.GetPlaylistsForVideo(video.Path)).Any(PlaylistDefaults.IsFavorites);

            if (wasFavorite)
            {
                // An existing favorite is removed from the "Favorites" list.
                await DbHelper.RemoveFromPlaylist("Favorites", video.Path);
            }
            else
            {
                // A non-favorite is added to the "Favorites" list.
                await DbHelper.AddToPlaylist("Favorites", video.Path);
            }

            // The in-memory flag is changed only after the database write has completed. If the
            // write throws, the flag keeps its old value.
            video.IsFavorite = !wasFavorite;

            // The cached library object may be a different instance from the one the menu was
            // built for. Its flag is updated too, so other views backed by the cache agree.
            var cachedVideo = LibraryCache.Current.GetVideoByPath(video.Path);
            if (cachedVideo != null)
            {
                cachedVideo.IsFavorite = video.IsFavorite;
            }

            // Listeners are told only about "Favorites", and only after both in-memory copies have
            // been updated.
            PlaylistItemsChanged?.Invoke("Favorites");
            return video.IsFavorite;
        }

        /// <summary>
        /// A rating is stored as membership in exactly one of the five lists in
        /// PlaylistDefaults.StarNames, where the list at index stars-1 means that many stars. A
        /// rating of zero means the item is in none of these lists.
        /// </summary>
        public static async Task SetRatingAsync(Video video, int stars)
        {
            if (string.IsNullOrEmpty(video?.Path)) return;

            // Clamp to 0..5 — anything else is noise from the UI.
            stars = Math.Max(0, Math.Min(5, stars));

            // Always scrub every rating list first so a clean state lands
            // regardless of what was there before.
            foreach (var name in PlaylistDefaults.StarNames)
                await DbHelper.RemoveFromPlaylist(name, video.Path);

            // Add to the matching list only when stars > 0; clearing leaves
            // the path in zero rating lists.
            if (stars > 0)
                await DbHelper.AddToPlaylist(PlaylistDefaults.StarNames[stars - 1], video.Path);

            // Only the list the item now belongs to is notified. For stars = 3 that is
            // StarNames[2]. For a cleared rating, Math.Max(0, -1) gives 0, so StarNames[0] is
            // notified, while the list the item actually left is not named.
            PlaylistItemsChanged?.Invoke(PlaylistDefaults.StarNames[Math.Max(0, stars - 1)]);

            // The aggregate rated view is notified as well, because every rating change can add a
            // row to it or drop one from it.
            PlaylistItemsChanged?.Invoke(VallaTix.ViewModels.PlaylistViewModel.RatedTitle);
        }

        /// <summary>
        /// Moves a file to the Recycle Bin and drops every DB trace (library row,
        /// playlist membership, history).
        /// </summary>
        /// <returns>True when the file was deleted.</returns>
        public static async Task<bool> DeleteVideoAsync(Video video, bool skipConfirmation = false)
        {
            // Without a path nothing is deleted and false is returned.
            if (string.IsNullOrEmpty(video?.Path)) return false;

            // No confirmation is shown when the caller already confirmed, as the batch path does,
            // or when the external folder dialog is open. In both cases the deletion proceeds
            // straight away.
            if (!skipConfirmation && ExternalFolderGridDialog.Current == null)
            {
                // Declining or dismissing this dialog returns false before anything on disk or in
                // the database is touched.
                var dlg = new ContentDialog
                {
                    Title = "ConfirmationTitle".GetLocalized(),
                    Content = "DeleteToRecycleBinPrompt".GetLocalized(),
                    IsPrimaryButtonEnabled = true,
                    IsSecondaryButtonEnabled = true,
                    PrimaryButtonText = "ContentDialogPrimaryText".GetLocalized(),
                    SecondaryButtonText = "ContentDialogSecondaryText".GetLocalized()
                };
                dlg.XamlRoot = WindowHelper.MainWindow?.Content?.XamlRoot;
                DialogHelper.Apply(dlg, true);
                // ShowAsync can throw, for example when another ContentDialog is already open. Any
                // such exception is treated as a cancel.
                try
                {
                    var result = await dlg.ShowAsync();
                    if (result != ContentDialogResult.Primary)
                        return false;
                }
                catch { return false; }
            }

            // Every step of the deletion runs inside this try. Any failure, including the file
            // move below, returns false, and the cleanup steps after the failing one are skipped.
            try
            {
                // The path is captured once, so the player check, the file move and every cleanup
                // call all use the same string.
                string path = video.Path;

                // If the file being deleted is currently playing, stop the player
                // first; otherwise the player holds a handle on the file.
                if (string.Equals(MediaHelper.MyMediaPlayer?.CurrentPlaybackList?.CurrentItem?.MyVideo?.Path, path, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(MediaHelper.MyMediaPlayer?.CurrentPlaybackList?.CurrentMediaPath, path, StringComparison.OrdinalIgnoreCase))
                {
                    // A failure to stop playback is ignored, and the deletion still goes ahead.
                    try { MediaHelper.MyMediaPlayer?.VlcPlayer?.Stop(); } catch { }
                }

                // Snapshot playlist membership BEFORE wiping the rows so the UI can
                // refresh exactly the playlists that contained the deleted file.
                var affectedPlaylists = await DbHelper.GetPlaylistsForVideo(path);
                // The VisualBasic FileSystem API sends the file to the Recycle Bin rather than
                // erasing it, and only error dialogs are shown. It throws on failure, which lands
                // in the outer catch before any database row is removed.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                    path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                // Cleanup runs in this order: library row, every playlist membership, browsing
                // history, then the in-memory cache. Each step runs only if the one before it
                // succeeded.
                await DbHelper.RemoveMediaItem(path);
                await DbHelper.RemoveFromAllPlaylists(path);
                HistoryStore.Remove(path);
                // Targeted removal: drop just this path instead of reloading the whole library.
                LibraryCache.Current.RemoveFromCacheAndNotify(path, false);

                // Each playlist captured before the wipe gets its own notification. A file that
                // sat in three lists therefore raises PlaylistItemsChanged three times.
                foreach (var playlist in affectedPlaylists)
                    PlaylistItemsChanged?.Invoke(playlist);

                // The history rebuild is requested after HistoryStore.Remove, so the rebuilt list
                // no longer contains the path.
                HistoryChanged?.Invoke();
                // MediaDeleted fires last and carries the path the file had before it was moved.
                MediaDeleted?.Invoke(path);
                // True is returned only when the move and all database and cache cleanup completed
                // without an exception.
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The menu is built in sections. First come the player controls, which appear only in
        /// player context; then favorites, rating and lists; then queue, volume and cover; then
        /// image, VR, explorer, stereo, exclude and delete. Database queries are awaited during
        /// construction, so the menu reflects the state at the moment it opened, and its handlers
        /// reuse that state.
        /// </summary>
        public static async Task<MenuFlyout> BuildVideoMenuAsync(Video video, bool isPlayerContext = false, bool isMusicQueueContext = false, string currentPlaylist = null)
        {
            var menu = new MenuFlyout();

            // 1. PLAYER MENUS (audio tracks, subtitles, speed, aspect ratio)
            var vlc = MediaHelper.MyMediaPlayer?.VlcPlayer;
            // The player section appears only when the caller asks for it and a VLC player
            // instance exists.
            if (isPlayerContext && vlc != null)
            {
                // The tracks offered belong to whatever the player has loaded; the item's path is
                // used only to decide whether this is a video.
                var playbackMediaPath = video?.Path;
                // The player section is built only for video paths. In player context with an
                // audio or image file, the menu starts at favorites.
                bool isVideo = !string.IsNullOrEmpty(playbackMediaPath) && FileHelper.IsVideoPath(playbackMediaPath);
                if (isVideo)
                {
                    // The submenu is created before the query so that, even on failure, a submenu
                    // holding a disabled placeholder can still be added.
                    var audioTracksSub = NewSubItem("AudioTracks", "\uE8D6");
                    try
                    {
                        // Reading the track list and the current track can throw. The catch below
                        // then adds the same disabled placeholder that an empty list produces.
                        var audioTracks = vlc.AudioTrackDescription;
                        int currentAudioTrack = vlc.AudioTrack;
                        if (audioTracks != null && audioTracks.Length > 0)
                        {
                            foreach (var track in audioTracks)
                            {
                                // The id is copied into a local so each click lambda sets its own
                                // track.
                                int tId = track.Id;
                                // Tracks without a usable name are labelled by id; for example, id
                                // 2 becomes "Track 2".
                                string name = string.IsNullOrWhiteSpace(track.Name) ? $"Track {tId}" : track.Name;
                                var item = new MenuFlyoutItem
                                {
                                    Text = name,
                                    Icon = (tId == currentAudioTrack) ? MakeIcon("\uE73E") : null
                                };
                                // The handler calls the captured player, so it acts on whichever
                                // media that player holds when it is clicked.
                                item.Click += (s, e) => vlc.SetAudioTrack(tId);
                                audioTracksSub.Items.Add(item);
                            }
                        }
                        else
                        {
                            // An empty or null track list yields a single disabled entry instead
                            // of an empty submenu.
                            audioTracksSub.Items.Add(new MenuFlyoutItem { Text = "NoTracksAvailable".GetLocalized(), IsEnabled = false });
                        }
                    }
                    catch
                    {
                        // Any exception while reading the tracks ends up with the same disabled
                        // entry as the empty case.
                        audioTracksSub.Items.Add(new MenuFlyoutItem { Text = "NoTracksAvailable".GetLocalized(), IsEnabled = false });
                    }
                    menu.Items.Add(audioTracksSub);

                    // Built with the same pattern as the audio submenu, plus a "disabled" entry
                    // first and a loader for external files at the end.
                    var subtitleTracksSub = NewSubItem("SubtitleTracks", "\uE7C3");
                    try
                    {
                        // In LibVLC the subtitle (SPU) track id -1 means subtitles are off, which
                        // is what the disable entry below selects.
                        var spuTracks = vlc.SpuDescription;
                        // Compared against each entry's id to decide which entry carries the
                        // marker.
                        int currentSpu = vlc.Spu;

                        // The disable entry is always first, and it is marked when the current id
                        // is -1.
                        var disableSub = new MenuFlyoutItem
                        {
                            Text = "SubtitlesDisabled".GetLocalized(),
                            Icon = (currentSpu == -1) ? MakeIcon("\uE73E") : null
                        };
                        // Selecting id -1 turns subtitles off in LibVLC.
                        disableSub.Click += (s, e) => vlc.SetSpu(-1);
                        // It is added before the track loop, so it stays at the top even when no
                        // tracks exist.
                        subtitleTracksSub.Items.Add(disableSub);

                        // A null or empty track list leaves only the disable entry and the
                        // external-file loader.
                        if (spuTracks != null && spuTracks.Length > 0)
                        {
                            foreach (var track in spuTracks)
                            {
                                // The player's own -1 entry is skipped, because the disable item
                                // above already represents it.
                                if (track.Id == -1) continue;
                                // The id is copied per iteration so each lambda selects its own
                                // track.
                                int sId = track.Id;
                                // Unnamed tracks fall back to "Track" plus their id.
                                string name = string.IsNullOrWhiteSpace(track.Name) ? $"Track {sId}" : track.Name;
                                var item = new MenuFlyoutItem
                                {
                                    Text = name,
                                    Icon = (sId == currentSpu) ? MakeIcon("\uE73E") : null
                                };
                                // Clicking selects that subtitle id on the captured player.
                                item.Click += (s, e) => vlc.SetSpu(sId);
                                subtitleTracksSub.Items.Add(item);
                            }
                        }

                        // The separator visually splits the existing tracks from the external-file
                        // loader.
                        subtitleTracksSub.Items.Add(new MenuFlyoutSeparator());
                        var loadExternal = NewItem("LoadExternalSubtitle", "\uE8E5");
                        // The handler is async and void. Any picker or player error is swallowed
                        // inside, so a failure leaves the menu and the player unchanged.
                        loadExternal.Click += async (s, e) =>
                        {
                            try
                            {
                                // The picker starts in the Videos library and lists only the five
                                // subtitle extensions added below.
                                var picker = new Windows.Storage.Pickers.FileOpenPicker();
                                picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.VideosLibrary;
                                picker.FileTypeFilter.Add(".srt");
                                picker.FileTypeFilter.Add(".vtt");
                                picker.FileTypeFilter.Add(".ass");
                                picker.FileTypeFilter.Add(".sub");
                                picker.FileTypeFilter.Add(".ssa");
                                // A desktop WinUI 3 app must attach a picker to a window handle
                                // before showing it, or the call fails.
                                WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(WindowHelper.MainWindow));
                                var file = await picker.PickSingleFileAsync();
                                // A cancelled pick returns null, and nothing is added.
                                if (file != null && vlc != null)
                                {
                                    vlc.AddSlave(LibVLCSharp.Shared.MediaSlaveType.Subtitle, new Uri(file.Path).AbsoluteUri, true);
                                }
                            }
                            catch { }
                        };
                        // The loader is the last entry in the subtitle submenu.
                        subtitleTracksSub.Items.Add(loadExternal);
                    }
                    catch { }
                    // The submenu is added even if reading the tracks threw part-way through. In
                    // that case it holds whatever entries were created before the exception.
                    menu.Items.Add(subtitleTracksSub);

                    // These speeds apply to whatever is playing; none of the entries is marked as
                    // current.
                    var speedSub = NewSubItem("VideoSpeed", "\uE916");
                    // Eight fixed rates, from quarter speed to double speed.
                    var speeds = new[] { 0.25, 0.5, 0.75, 1.0, 1.25, 1.5, 1.75, 2.0 };
                    foreach (var spd in speeds)
                    {
                        // The rate is copied per iteration for the click closure.
                        double s = spd;
                        // The invariant culture keeps a dot as the decimal separator in every
                        // locale; for example, 0.25 shows as "0.25" and 1.0 shows as "1.00".
                        var item = new MenuFlyoutItem { Text = s.ToString("0.00", CultureInfo.InvariantCulture) };
                        // The rate goes through the media player wrapper rather than straight to
                        // VLC.
                        item.Click += (sender, e) => MediaHelper.MyMediaPlayer?.SetPlaybackRate(s);
                        speedSub.Items.Add(item);
                    }
                    menu.Items.Add(speedSub);

                    // Crop and aspect ratio are treated as mutually exclusive: every entry sets
                    // one of them and clears the other.
                    var aspectSub = NewSubItem("AspectRatioCrop", "\uE799");
                    // Both values are read once, when the menu opens, and are used only to decide
                    // which entry is marked.
                    string currentCrop = vlc.CropGeometry;
                    string currentAspect = vlc.AspectRatio;

                    // Default is marked only when both crop and aspect are empty, and choosing it
                    // clears both.
                    var defaultAspect = new MenuFlyoutItem
                    {
                        Text = "AspectDefault".GetLocalized(),
                        Icon = (string.IsNullOrEmpty(currentCrop) && string.IsNullOrEmpty(currentAspect)) ? MakeIcon("\uE73E") : null
                    };
                    // Setting both properties to null returns the player to the media's own
                    // geometry.
                    defaultAspect.Click += (s, e) => { vlc.CropGeometry = null; vlc.AspectRatio = null; };
                    aspectSub.Items.Add(defaultAspect);

                    // This entry is a crop, not an aspect ratio, so its marker checks
                    // CropGeometry.
                    var a21 = new MenuFlyoutItem
                    {
                        Text = "AspectCrop219".GetLocalized(),
                        Icon = (currentCrop == "21:9") ? MakeIcon("\uE73E") : null
                    };
                    // The aspect ratio is cleared first, so only the 21:9 crop applies.
                    a21.Click += (s, e) => { vlc.AspectRatio = null; vlc.CropGeometry = "21:9"; };
                    aspectSub.Items.Add(a21);

                    // Marked when the forced aspect ratio is exactly "16:9".
                    var a169 = new MenuFlyoutItem
                    {
                        Text = "Aspect169".GetLocalized(),
                        Icon = (currentAspect == "16:9") ? MakeIcon("\uE73E") : null
                    };
                    // The crop is cleared so the forced ratio is not combined with an older crop.
                    a169.Click += (s, e) => { vlc.CropGeometry = null; vlc.AspectRatio = "16:9"; };
                    aspectSub.Items.Add(a169);

                    // Marked when the forced aspect ratio is exactly "4:3".
                    var a43 = new MenuFlyoutItem
                    {
                        Text = "Aspect43".GetLocalized(),
                        Icon = (currentAspect == "4:3") ? MakeIcon("\uE73E") : null
                    };
                    // Clears the crop and forces 4:3, mirroring the 16:9 entry.
                    a43.Click += (s, e) => { vlc.CropGeometry = null; vlc.AspectRatio = "4:3"; };
                    aspectSub.Items.Add(a43);

                    menu.Items.Add(aspectSub);
                    // A separator ends the player block, but only when that block was actually
                    // built.
                    menu.Items.Add(new MenuFlyoutSeparator());
                }
            }

            // 2-4. DATA CONTEXT (favorites, rating, playlist membership).
            await DbHelper.GetPlaylists();
            // Without a path the membership list is empty, so every membership check below is
            // false and the rating is 0.
            var inVideoPlaylists = string.IsNullOrEmpty(video?.Path) ? new List<string>() : await DbHelper.GetPlaylistsForVideo(video.Path);
            // Lookups ignore case, so a list stored as "favorites" still matches "Favorites".
            var inVideoSet = new HashSet<string>(inVideoPlaylists, StringComparer.OrdinalIgnoreCase);

            // An explicit currentPlaylist argument wins. Otherwise the name comes from ViewState;
            // for example, "Playlist:Road trip" yields "Road trip".
            string activePlaylist = currentPlaylist;
            if (string.IsNullOrEmpty(activePlaylist))
            {
                if (ViewState.CurrentContext?.StartsWith("Playlist:") == true)
                {
                    activePlaylist = ViewState.CurrentContext.Substring("Playlist:".Length);
                }
            }

            string favoritesName = "Favorites";
            // The literal name and any name accepted by PlaylistDefaults.IsFavorites both count as
            // favorite membership.
            bool isFavoriteMember = inVideoSet.Contains(favoritesName)
                || inVideoSet.Any(PlaylistDefaults.IsFavorites);
            // The key follows the current state, so the entry always offers the opposite action.
            string favKey = isFavoriteMember ? "RemoveFromFavorites" : "AddToFavorites";
            // Looked up once and then checked below.
            string favText = favKey.GetLocalized();
            // A null lookup, or one that returns the key unchanged, is replaced by the English
            // text.
            var favItem0 = new MenuFlyoutItem
            {
                Text = favText != null && favText != favKey ? favText : (isFavoriteMember ? "Remove from favorites" : "Add to favorites"),
                Icon = MakeIcon(isFavoriteMember ? "\uEB51" : "\uEB52", FavBrush)
            };
            // The toggle runs in the background and the open menu is not rebuilt; the next time
            // the menu opens, it reads the new state.
            favItem0.Click += (s, e) => { _ = ToggleFavoriteAsync(video); };
            // The favorites entry always appears, even for items without a path; toggling such an
            // item writes nothing.
            menu.Items.Add(favItem0);

            // If the item is in several star lists, the highest one wins; membership in the 2-star
            // and 4-star lists gives a rating of 4.
            int currentRating = 0;
            for (int i = 1; i <= 5; i++)
                if (inVideoSet.Contains(PlaylistDefaults.StarNames[i - 1])) currentRating = i;

            // The submenu glyph differs for rated and unrated items and is drawn with the star
            // brush.
            var ratingSub = NewSubItem("Rate", currentRating > 0 ? "\uE734" : "\uE735", StarBrush);
            // Entries are added from five stars down to one.
            for (int i = 5; i >= 1; i--)
            {
                // The star count is copied per iteration for the click closure.
                int stars = i;
                var item = new MenuFlyoutItem
                {
                    Text = new string('★', stars),
                    Foreground = StarBrush,
                    Icon = (stars == currentRating) ? MakeIcon("\uE73E") : null
                };
                // Clicking the current rating clears it. With a current rating of 3, clicking
                // three stars sends 0, while clicking five stars sends 5.
                item.Click += (s, e)
                    => _ = SetRatingAsync(video, (stars == currentRating) ? 0 : stars);
                ratingSub.Items.Add(item);
            }
            // The separator sets the clear entry apart from the star entries.
            ratingSub.Items.Add(new MenuFlyoutSeparator());
            // The same lookup-or-English fallback as the favorites text, reused by both clear
            // entries.
            string clearRatingText = "ClearRating".GetLocalized();
            // The clear entry is disabled when the item has no rating.
            var clearRating = new MenuFlyoutItem
            {
                Text = clearRatingText != "ClearRating" ? clearRatingText : "Clear rating",
                Icon = MakeIcon("\uE734", StarBrush),
                IsEnabled = currentRating > 0
            };
            // Clearing passes 0, which removes the item from all five star lists.
            clearRating.Click += (s, e) => _ = SetRatingAsync(video, 0);
            // Added after the separator, so it is the last entry in the rating submenu.
            ratingSub.Items.Add(clearRating);
            // The rating submenu appears for every item, including web items.
            menu.Items.Add(ratingSub);

            // Inside the Rated page, offer clearing the rating directly.
            if (!string.IsNullOrEmpty(activePlaylist) && PlaylistViewModel.IsRated(activePlaylist))
            {
                // A top-level copy of the clear entry, so on the rated page the user can clear a
                // rating without opening the submenu.
                var clearRatingCur = new MenuFlyoutItem
                {
                    Text = clearRatingText != "ClearRating" ? clearRatingText : "Clear rating",
                    Icon = MakeIcon("\uE734", StarBrush),
                    IsEnabled = currentRating > 0,
                };
                // This handler awaits SetRatingAsync, whereas the submenu entries start it and
                // continue without waiting.
                clearRatingCur.Click += async (s, e) => await SetRatingAsync(video, 0);
                // Added directly to the menu, right after the rating submenu.
                menu.Items.Add(clearRatingCur);
            }

            // The separator divides the rating entries from the list-membership entries.
            menu.Items.Add(new MenuFlyoutSeparator());

            // The first entry of this submenu creates a new list; the lists filled in by
            // PlaylistMenuBuilder follow after a separator.
            var addList = NewSubItem("AddToList", "\uE8FD");

            // This quick variant asks only for a name; no color, icon or group is chosen.
            var newList = NewItem("NewList", "\uE710");
            // Creates the list, adds the item when it has a path, notifies listeners, then reloads
            // the shell's playlist navigation.
            newList.Click += async (s, e) =>
            {
                // Close the external folder dialog first so this new dialog can be shown.
                ExternalFolderGridDialog.Current?.Hide();
                // A plain text box is the dialog's only content.
                var tb = new TextBox { Header = "NewList".GetLocalized() };
                var dlg = new ContentDialog
                {
                    Title = "NewList".GetLocalized(),
                    Content = tb,
                    PrimaryButtonText = "DialogAcceptText".GetLocalized(),
                    CloseButtonText = "ContentDialogCancelText".GetLocalized(),
                };
                // Hosted on the main window, after the external folder dialog has been hidden.
                dlg.XamlRoot = WindowHelper.MainWindow?.Content?.XamlRoot;
                DialogHelper.Apply(dlg, true);

                // A cancel or close returns before anything is written.
                var r = await dlg.ShowAsync();
                // Names that are empty or only whitespace are rejected; otherwise the name is
                // trimmed, so "  Mix " becomes "Mix".
                if (r != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(tb.Text)) return;

                var name = tb.Text.Trim();
                // The list is created without color, icon or group, which all pass as null.
                await DbHelper.CreatePlaylistOnly(name, null, null, null);
                // Items without a path still get the empty list created, but nothing is added to
                // it.
                if (!string.IsNullOrEmpty(video?.Path))
                    await DbHelper.AddToPlaylist(name, video.Path);
                // Listeners are told about the new list name before the navigation reload
                // finishes.
                PlaylistItemsChanged?.Invoke(name);
                // The navigation is reloaded only if a shell page and its view model exist.
                if (VallaTix.Views.ShellPage.Current?.ViewModel != null)
                    await VallaTix.Views.ShellPage.Current.ViewModel.LoadPlaylists();
            };

            addList.Items.Add(newList);
            addList.Items.Add(new MenuFlyoutSeparator());

            // PlaylistMenuBuilder fills the submenu with the existing lists. Each entry calls back
            // with its list name, and the membership set is passed along.
            await PlaylistMenuBuilder.BuildItemsAsync(
                addList.Items,
                async name =>
                {
                    // Errors in the callback are swallowed, so a failed write does not surface
                    // from the click.
                    try
                    {
                        // Items without a path cannot join a list, so the callback returns.
                        if (string.IsNullOrEmpty(video?.Path)) return;
                        // Each entry toggles membership according to the snapshot taken when the
                        // menu opened: a list the item was in is left, and any other list is
                        // joined.
                        if (inVideoSet.Contains(name))
                            _ = DbHelper.RemoveFromPlaylist(name, video.Path);
                        else
                            _ = DbHelper.AddToPlaylist(name, video.Path);
                        // The event is raised right after the write is started.
                        PlaylistItemsChanged?.Invoke(name);
                    }
                    catch { }
                },
                inVideoSet
            );
            // The list submenu is always added, even for items without a path.
            menu.Items.Add(addList);

            // Saved (user-named) lists → offer Remove from <current playlist>
            // when the user is browsing inside one.
            if (!string.IsNullOrEmpty(activePlaylist)
                && !PlaylistViewModel.IsRated(activePlaylist)
                && !PlaylistDefaults.IsFavorites(activePlaylist)
                && inVideoSet.Contains(activePlaylist))
            {
                // Shown only inside a user-named list that actually contains the item. The format
                // fills in the list name, giving for example "Remove from 'Road trip'".
                var removeCurrentItem = new MenuFlyoutItem
                {
                    Text = string.Format("RemoveFromCurrentPlaylistFormat".GetLocalized("Remove from '{0}'"), activePlaylist),
                    Icon = MakeIcon("\uE711"),
                };
                // This entry removes the item from the current list directly; the batch menu asks
                // for confirmation first.
                removeCurrentItem.Click += async (s, e) =>
                {
                    // The removal is awaited, so listeners reload only after the row is gone.
                    await DbHelper.RemoveFromPlaylist(activePlaylist, video.Path);
                    PlaylistItemsChanged?.Invoke(activePlaylist);
                };
                menu.Items.Add(removeCurrentItem);
            }

            // 5. MUSIC QUEUE
            bool isWebItem = !string.IsNullOrEmpty(video?.Path) && WebMediaResolver.IsWebUrl(video.Path);
            // A web item counts as YouTube only when its cached record's source is "YouTube",
            // compared ignoring case; with no cached record it does not.
            bool isYouTubeItem = isWebItem && string.Equals(WebMediaCache.GetLocal(video.Path)?.Source, "YouTube", StringComparison.OrdinalIgnoreCase);
            // Local audio files, and web items other than YouTube, are treated as audio.
            bool isAudioItem = (!string.IsNullOrEmpty(video?.Path) && FileHelper.IsAudioPath(video.Path))
                || (isWebItem && !isYouTubeItem);
            // Local video files, and YouTube web items, are treated as video. A local image is
            // neither, so it is not playable in the queue.
            bool mediaIsVideo = (!string.IsNullOrEmpty(video?.Path) && FileHelper.IsVideoPath(video.Path)) || isYouTubeItem;
            bool isPlayableInQueue = isAudioItem || mediaIsVideo;
            // In queue context the queue entries appear even when the item itself is not classed
            // as playable.
            bool isQueueAction = isMusicQueueContext || isPlayableInQueue;

            // Volume entries need a real path and a playable item.
            bool showPlayOrder = !string.IsNullOrEmpty(video?.Path) && isPlayableInQueue;
            // Cover art assignment only applies to audio items.
            bool showAssignCover = isAudioItem;

            // The whole section, including its separator, is skipped when none of the three kinds
            // of entry applies.
            if (isQueueAction || showPlayOrder || showAssignCover)
            {
                menu.Items.Add(new MenuFlyoutSeparator());

                // Inside the queue the item is already queued, so it can be moved or removed
                // instead of added.
                if (isMusicQueueContext)
                {
                    var mv = new MenuFlyoutItem
                    {
                        Text = "MoveToEndOfQueue".GetLocalized("Move to end of queue"),
                        Icon = MakeIcon("\uE8D6")
                    };
                    // Moves this item to the end of the music queue.
                    mv.Click += (s, e) => MusicPlayerService.Current.MoveToQueueEnd(video);
                    menu.Items.Add(mv);

                    var rm = new MenuFlyoutItem
                    {
                        Text = "RemoveFromMusicQueue".GetLocalized("Remove from music queue"),
                        Icon = MakeIcon("\uE711")
                    };
                    // Removes this item from the music queue.
                    rm.Click += (s, e) => MusicPlayerService.Current.RemoveFromQueue(video);
                    menu.Items.Add(rm);
                }
                else if (isPlayableInQueue)
                {
                    // Offered outside the queue context for any playable item.
                    var aq = new MenuFlyoutItem
                    {
                        Text = "AddToMusicQueue".GetLocalized("Add to music queue"),
                        Icon = MakeIcon("\uE8D6")
                    };
                    aq.Click += (s, e) =>
                    {
                        // The item is appended first, then the app navigates to the music page. A
                        // navigation failure is ignored, and the item stays queued.
                        MusicPlayerService.Current.AppendToQueue(new[] { video });
                        try { NavigationService.Navigate(typeof(MusicPage), null); } catch { }
                    };
                    menu.Items.Add(aq);
                }

                if (isPlayableInQueue)
                {
                    // The four shuffle weights below are offered for any playable item.
                    var priSub = new MenuFlyoutSubItem
                    {
                        Text = "PlayOrderPriority".GetLocalized("Shuffle priority"),
                        Icon = MakeIcon("\uE8D7"),
                    };
                    // Read once, when the menu is built, to decide which weight is marked.
                    var currentWeight = video.ShuffleWeight;
                    // Each tuple pairs a localized label, with its English fallback, and a weight.
                    foreach (var w in new[] { ("ShufflePriorityNormal".GetLocalized("Normal (1.0x)"), 1.0), ("ShufflePriorityFrequent".GetLocalized("Frequent (1.25x)"), 1.25), ("ShufflePriorityHigh".GetLocalized("High (1.5x)"), 1.5), ("ShufflePriorityVeryFrequent".GetLocalized("Very frequent (2.0x)"), 2.0) })
                    {
                        var item = new MenuFlyoutItem { Text = w.Item1 };
                        // A tolerance of 0.01 marks the closest weight; for example, a stored
                        // 1.249 marks the 1.25 entry.
                        if (Math.Abs(currentWeight - w.Item2) < 0.01)
                            item.Icon = MakeIcon("\uE73E");
                        // The foreach variable is a fresh copy in each iteration, so each closure
                        // keeps its own weight.
                        item.Click += (s, e) =>
                        {
                            // Only the property is set here; this method does nothing else with
                            // it.
                            video.ShuffleWeight = w.Item2;
                        };
                        priSub.Items.Add(item);
                    }
                    menu.Items.Add(priSub);
                }

                if (showPlayOrder)
                {
                    // A saved volume for this path decides which of the two entries appears:
                    // forget or remember.
                    int? savedVolume = await DbHelper.GetCustomVolume(video.Path);
                    if (savedVolume.HasValue)
                    {
                        // Created with the localized key first; its text is then replaced with a
                        // formatted one.
                        var forgetVolume = NewItem("ForgetCustomVolume", "\uE711");
                        try
                        {
                            // The saved percentage is placed into the localized template. A
                            // malformed template throws FormatException, and the English text
                            // below is used instead; for example, 70 becomes "Forget saved volume
                            // (70%)".
                            forgetVolume.Text = string.Format("ForgetCustomVolume".GetLocalized(), savedVolume.Value);
                        }
                        catch
                        {
                            forgetVolume.Text = $"Forget saved volume ({savedVolume.Value}%)";
                        }
                        // After the row is deleted, the video player re-applies the volume for
                        // this path. The music player does the same only when this path is its
                        // current track.
                        forgetVolume.Click += async (s, e) =>
                        {
                            await DbHelper.RemoveCustomVolume(video.Path);
                            MediaHelper.MyMediaPlayer.ReapplyVolumeForPath(video.Path);
                            var musicPlayer = MusicPlayerService.Current;
                            // The music player's track path is compared ignoring case.
                            if (string.Equals(musicPlayer.CurrentTrack?.Path, video.Path, StringComparison.OrdinalIgnoreCase))
                                musicPlayer.ReapplyCurrentVolume();
                        };
                        menu.Items.Add(forgetVolume);
                    }
                    else
                    {
                        // Shown only when no volume is saved for this path.
                        var rememberVolume = NewItem("RememberVolumeForVideo", "\uE995");
                        rememberVolume.Click += async (s, e) =>
                        {
                            // The current slider value of the video player is stored for this
                            // path, even if the item is an audio file playing in the music player.
                            int volume = MediaHelper.MyMediaPlayer.SliderVolume;
                            await DbHelper.SetCustomVolume(video.Path, volume);
                        };
                        menu.Items.Add(rememberVolume);
                    }
                }

                // Cover entries are shown only for audio items, which also includes web items that
                // are not YouTube.
                if (showAssignCover)
                {
                    var assignCover = NewItem("AssignCoverArt", "\uE8B9");
                    // The picker and crop flow runs in PromptAssignCoverArtAsync; the click only
                    // awaits it.
                    assignCover.Click += async (s, e) => await PromptAssignCoverArtAsync(video);
                    menu.Items.Add(assignCover);

                    // Only advertise the removal when this file actually has an override.
                    if (!string.IsNullOrEmpty(DbHelper.GetCustomCoverArt(video.Path)))
                    {
                        // Shown only when a custom cover path is stored for this file.
                        var removeCover = NewItem("RemoveCustomCoverArt", "\uE74D");
                        removeCover.Click += async (s, e) =>
                        {
                            // The override is deleted first, then the cover resolver is told, then
                            // every playlist view is asked to reload by passing null.
                            await DbHelper.RemoveCustomCoverArt(video.Path);
                            CoverArtResolver.NotifyCoverChanged(video.Path);
                            NotifyPlaylistItemsChanged(null);
                        };
                        menu.Items.Add(removeCover);
                    }
                }
            }

            // 7. IMAGE SPECIFIC
            // Stereo detection (media DB, then filename tokens) gates the VR
            // viewer entry below for images.
            bool isImage = !string.IsNullOrEmpty(video?.Path) && FileHelper.IsImagePath(video.Path);

            // The stereo mode is taken from the cached database value first, and the filename is
            // consulted only when no mode is stored there.
            string detectedMode = !string.IsNullOrEmpty(video?.Path)
                ? DbHelper.GetMediaStereoModeCached(video.Path)
                : null;
            // Filename detection runs only when the database value is empty and a path exists.
            if (string.IsNullOrEmpty(detectedMode) && !string.IsNullOrEmpty(video?.Path))
                detectedMode = StereoDetectionHelper.DetectStereoModeFromFileName(video.Path);
            // A detected mode counts as stereo unless it is empty, "2D" or "MONO_2D", all compared
            // ignoring case. This flag decides whether an image gets the VR entry.
            bool hasValidStereoFormat = !string.IsNullOrEmpty(detectedMode)
                && !string.Equals(detectedMode, "2D", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(detectedMode, "MONO_2D", StringComparison.OrdinalIgnoreCase);

            // The separator appears for images, for local items, and for videos. It is skipped
            // only for web items that are not video, such as audio streams.
            if (isImage || !isWebItem || mediaIsVideo)
                menu.Items.Add(new MenuFlyoutSeparator());

            // Image-only entries follow: clipboard copy, color picker and music background.
            if (!string.IsNullOrEmpty(video?.Path) && FileHelper.IsImagePath(video.Path))
            {
                var copyImageToClipboard = NewItem("ImageCopyClipboard", "\uE8C8");
                // CopyImageToClipboardAsync checks that the file exists and logs any failure.
                copyImageToClipboard.Click += async (s, e) => await CopyImageToClipboardAsync(video.Path);
                menu.Items.Add(copyImageToClipboard);

                // The color picker is offered only in player context, where the player page holds
                // the last pointer position.
                if (isPlayerContext)
                {
                    var colorSampler = new MenuFlyoutItem
                    {
                        Text = "ColorPickerTitle".GetLocalized("Color Picker"),
                        Icon = MakeIcon("\uEF3C")
                    };
                    colorSampler.Click += async (s, e) =>
                    {
                        // If a color could be sampled at the last pointer position, the picker
                        // dialog opens with it. Otherwise the player's picker mode is toggled with
                        // no color.
                        if (PlayerPage.Current != null)
                        {
                            var sampled = await PlayerPage.Current.SampleColorAtLastPointerAsync();
                            if (sampled.HasValue)
                                await PlayerPage.Current.ShowColorPickerDialogAsync(sampled.Value);
                            else
                                PlayerPage.Current.ToggleColorPickerMode(null);
                        }
                    };
                    menu.Items.Add(colorSampler);
                }

                var setMusicBackground = NewItem("SetAsMusicPlayerBackground", "\uE790");
                // The image path is written straight into the setting; nothing checks here that
                // the file still exists.
                setMusicBackground.Click += (s, e) => AppSettings.MusicPlayerBackgroundPath = video.Path;
                menu.Items.Add(setMusicBackground);
            }

            // This separator appears only for local images, because the explorer entry that
            // follows exists only for local items.
            if (isImage && !isWebItem)
                menu.Items.Add(new MenuFlyoutSeparator());

            // Folder-level ops only make sense for local media.
            if (!isWebItem)
            {
                // Opens Explorer at the item's path, and does nothing when the item has no path.
                var openItem = NewItem("OpenInExplorer", "\uE8A7");
                openItem.Click += (s, e) =>
                {
                    if (!string.IsNullOrEmpty(video?.Path))
                        FileHelper.OpenInExplorer(video.Path);
                };
                menu.Items.Add(openItem);
            }

            // Stereo format choices: lets the user correct a wrong auto-detection per item.
            if (isImage || mediaIsVideo)
            {
                // The stereo submenu needs a path, because the chosen mode is stored per item.
                if (!string.IsNullOrEmpty(video?.Path))
                {
                    var stereo3D = new MenuFlyoutSubItem
                    {
                        Text = "ContextMenu_3DFormat".GetLocalized("3D format"),
                        Icon = MakeIcon("\uE7FC"),
                    };

                    // The detected value is normalized so it can be compared with the four mode
                    // strings passed below.
                    var selectedMode = Database.StereoModes.Normalize(detectedMode);
                    // Each call adds one mode entry; the entry whose mode equals selectedMode,
                    // ignoring case, shows the marker.
                    AddStereoModeItem(stereo3D, "StereoMode2D", "2D", "2D", selectedMode, video);
                    AddStereoModeItem(stereo3D, "StereoModeSbsLr", "3D SBS (Left / Right)", "SBS_LR", selectedMode, video);
                    AddStereoModeItem(stereo3D, "StereoModeSbsRl", "3D SBS Inverted (Right / Left)", "SBS_RL", selectedMode, video);
                    AddStereoModeItem(stereo3D, "StereoModeTbOu", "3D Over-Under (Top / Bottom)", "TB_OU", selectedMode, video);

                    // The submenu is offered for images and videos whether or not a stereo mode
                    // was detected, so a wrong guess can be corrected.
                    menu.Items.Add(stereo3D);
                }
            }

            // VR viewer: available for videos, and for images only when a
            // stereo format was detected.
            if (mediaIsVideo || (isImage && hasValidStereoFormat))
            {
                // The fallback text is used when the localization key has no value.
                var viewInVr = new MenuFlyoutItem
                {
                    Text = "ContextMenu_ViewInVr".GetLocalized("Ver en Visor Espacial VR"),
                    Icon = new VallaTix.Controls.VrGogglesIcon
                    {
                        Width = 16,
                        Height = 16,
                    },
                };
                // Builds a gallery around the item. It first tries the library's non-audio items,
                // then the item's own folder, and finally falls back to the item alone.
                viewInVr.Click += async (s, e) =>
                {
                    // Resolve a gallery list for this item so the viewer can
                    // browse neighbors right away.
                    List<string> paths = null;
                    int initialIndex = 0;
                    // The library is read when the entry is clicked, not when the menu was built.
                    var library = LibraryCache.Current.Videos;
                    // Every library item that has a path and is not audio is kept, so images,
                    // videos and web items are mixed together in library order.
                    var photos = library?
                        .Where(v => !string.IsNullOrEmpty(v.Path)
                                    && !FileHelper.IsAudioPath(v.Path))
                        .Select(v => v.Path)
                        .ToList();
                    if (photos != null && photos.Count > 0)
                    {
                        // If the item is found, for example at position 42, the viewer opens at
                        // index 42 of the full library list.
                        int idx = photos.FindIndex(p => string.Equals(p, video.Path, StringComparison.OrdinalIgnoreCase));
                        if (idx >= 0)
                        {
                            paths = photos;
                            initialIndex = idx;
                        }
                    }
                    // Reached when the library is null, empty, or does not contain the item.
                    if (paths == null)
                    {
                        // Not in the library: scan the item's folder for images and videos.
                        try
                        {
                            // Only the item's own folder is scanned; subfolders are not.
                            var folder = Path.GetDirectoryName(video.Path);
                            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                            {
                                // Only image and video files are kept, sorted by full path with
                                // the default string comparer.
                                var visible = Directory.GetFiles(folder)
                                    .Where(f => FileHelper.IsImagePath(f) || FileHelper.IsVideoPath(f))
                                    .OrderBy(f => f)
                                    .ToList();
                                // If the item is not an image or video file itself, it is not
                                // found in this list, and the single-item fallback applies.
                                int idx = visible.FindIndex(f => string.Equals(f, video.Path, StringComparison.OrdinalIgnoreCase));
                                if (idx >= 0)
                                {
                                    paths = visible;
                                    initialIndex = idx;
                                }
                            }
                        }
                        catch { }
                    }
                    // The last resort is a one-item gallery at index 0.
                    if (paths == null || paths.Count == 0)
                    {
                        paths = new List<string> { video.Path };
                        initialIndex = 0;
                    }
                    // Close the external folder dialog first so the VR dialog can be shown.
                    ExternalFolderGridDialog.Current?.Hide();
                    // The gallery list and start index are passed to the dialog, hosted on the
                    // main window.
                    await VrConnectDialog.ShowAsync(
                        WindowHelper.MainWindow?.Content?.XamlRoot,
                        paths,
                        initialIndex,
                        false);
                };
                menu.Items.Add(viewInVr);
            }

            // Exclude and delete entries are offered only for local items.
            if (!isWebItem)
            {
                menu.Items.Add(new MenuFlyoutSeparator());
                var excludeSub = NewSubItem("Exclude", "\uE7B3");
                var excludeFile = NewItem("ExcludeFile", "\uE8A5");
                // Excludes only this file. A null path is caught by the guard in ExcludePathAsync.
                excludeFile.Click += (s, e) => _ = ExcludePathAsync(video?.Path, false);
                excludeSub.Items.Add(excludeFile);

                var excludeFolder = NewItem("ExcludeFolder", "\uE8B7");
                // Excludes the folder that holds the file. If that folder is a library root,
                // ExcludePathAsync asks whether to remove the root from the library instead.
                excludeFolder.Click += (s, e) => _ = ExcludePathAsync(Path.GetDirectoryName(video?.Path), true);
                excludeSub.Items.Add(excludeFolder);
                menu.Items.Add(excludeSub);

                var deleteItem = NewItem("DeleteToRecycleBin", "\uE74D");
                // Deletes with the usual confirmation. The result is not checked, and the menu is
                // not updated.
                deleteItem.Click += (s, e) => _ = DeleteVideoAsync(video);
                menu.Items.Add(deleteItem);
            }

            return menu;
        }

        /// <summary>
        /// Builds the menu for a folder group without awaiting anything. The selection and VR
        /// entries appear only when a group with items is passed.
        /// </summary>
        public static MenuFlyout BuildFolderMenu(string folderPath, Models.VideoGroup videoGroup = null, XamlRoot xamlRoot = null)
        {
            var menu = new MenuFlyout();

            // This entry uses OpenFolder rather than OpenInExplorer, because the target is the
            // folder itself.
            var openItem = NewItem("OpenInExplorer", "\uE838");
            openItem.Click += (s, e) =>
            {
                // A null or empty folder path leaves the click as a no-op.
                if (!string.IsNullOrEmpty(folderPath))
                    FileHelper.OpenFolder(folderPath);
            };
            menu.Items.Add(openItem);

            var excludeSub = NewSubItem("Exclude", "\uE7B3");
            var excludeFolder = NewItem("ExcludeFolder", "\uE8B7");
            // Goes through the same root check as the item menu, so excluding a root folder asks
            // to remove it from the library.
            excludeFolder.Click += (s, e) => _ = ExcludePathAsync(folderPath, true);
            excludeSub.Items.Add(excludeFolder);
            menu.Items.Add(excludeSub);

            // Selection shortcuts: mark (or clear) every item of this group in one click.
            if (videoGroup?.Videos != null && videoGroup.TotalCount > 0)
            {
                // All of the group's items are loaded first, so the selection actions below cover
                // the whole group rather than only the part already loaded.
                videoGroup.EnsureAllLoaded();
                // The group's items are captured once; later changes to the group are not seen by
                // these handlers.
                var groupVideos = videoGroup.Videos.OfType<Video>().ToList();
                if (groupVideos.Count > 0)
                {
                    menu.Items.Add(new MenuFlyoutSeparator());

                    // Both flags are computed when the menu opens. A partly selected group shows
                    // both the select and the deselect entries.
                    bool allSelected = groupVideos.All(v => v.IsSelected);
                    bool anySelected = groupVideos.Any(v => v.IsSelected);

                    // The select entry is hidden when every item is already selected.
                    if (!allSelected)
                    {
                        // The format shows the item count; for example, 12 items gives "Select
                        // items in group (12)".
                        var selectGroup = new MenuFlyoutItem
                        {
                            Text = string.Format(
                                "SelectGroupItemsFormat".GetLocalized("Select items in group ({0})"), groupVideos.Count),
                            Icon = MakeIcon("\uE762")
                        };
                        // Selects every captured item.
                        selectGroup.Click += (s, e) =>
                        {
                            foreach (var video in groupVideos)
                                video.IsSelected = true;
                        };
                        menu.Items.Add(selectGroup);
                    }

                    // The deselect entry is hidden when no item is selected.
                    if (anySelected)
                    {
                        var deselectGroup = new MenuFlyoutItem
                        {
                            Text = "DeselectGroupItems".GetLocalized("Deselect items in group"),
                            Icon = MakeIcon("\uE711")
                        };
                        // Clears selection on every captured item.
                        deselectGroup.Click += (s, e) =>
                        {
                            foreach (var video in groupVideos)
                                video.IsSelected = false;
                        };
                        menu.Items.Add(deselectGroup);
                    }

                    // View this folder group in the VR viewer: every non-audio
                    // item of the group becomes the gallery.
                    var groupMedia = groupVideos
                        .Where(v => !FileHelper.IsAudioPath(v.Path))
                        .Select(v => v.Path)
                        .ToList();
                    // The VR entry is skipped when the group holds only audio files.
                    if (groupMedia.Count > 0)
                    {
                        var viewGroupInVr = new MenuFlyoutItem
                        {
                            Text = "ContextMenu_ViewGroupInVr".GetLocalized("Ver grupo en Visor Espacial VR"),
                            Icon = new VallaTix.Controls.VrGogglesIcon { Width = 16, Height = 16 },
                        };
                        // The external folder dialog is hidden first; the viewer then opens at the
                        // group's first item using the XamlRoot passed to this method.
                        viewGroupInVr.Click += async (s, e) =>
                        {
                            ExternalFolderGridDialog.Current?.Hide();
                            await VrConnectDialog.ShowAsync(xamlRoot, groupMedia, 0, false);
                        };
                        menu.Items.Add(viewGroupInVr);
                    }
                }
            }

            return menu;
        }

        /// <summary>
        /// Shows a naming dialog and creates a new playlist containing the given video.
        /// </summary>
        private static async void CreateNewListAsync(Video video)
        {
            // The method is async void, so callers cannot await it. Every exception is swallowed
            // here, including failures from the group query and the database writes.
            try
            {
                var tb = new TextBox { Header = "NewList".GetLocalized() };

                // The appearance picker reports its choices through this callback. The captured
                // locals are read only after the dialog closes with the primary button.
                string pickedColor = "#767676";
                string pickedIcon = "\uE8FD";
                var picker = PlaylistColors.BuildAppearancePicker(
                    (c, i) => { pickedColor = c; pickedIcon = i; },
                    pickedColor, pickedIcon);

                // The combo box picks a group for the new list.
                var combo = new ComboBox { Header = "MoveToGroup".GetLocalized(), HorizontalAlignment = HorizontalAlignment.Stretch };
                // Entry 0 places the list at the root. The group at position i in groupMap appears
                // at combo index i+1.
                combo.Items.Add("MoveToRoot".GetLocalized());
                // Group names are loaded into the combo box in the order the query returns them.
                var groupMap = await DbHelper.GetPlaylistGroups();
                foreach (var g in groupMap)
                    combo.Items.Add(g.Name);
                // The root entry is preselected, so the default is no group.
                combo.SelectedIndex = 0;

                // The name, group and appearance controls are stacked in that order inside the
                // dialog.
                var panel = new StackPanel { Spacing = 10 };
                panel.Children.Add(tb);
                panel.Children.Add(combo);
                panel.Children.Add(picker);

                var dlg = new ContentDialog
                {
                    Title = "NewList".GetLocalized(),
                    Content = panel,
                    IsPrimaryButtonEnabled = true,
                    PrimaryButtonText = "DialogAcceptText".GetLocalized(),
                    SecondaryButtonText = "ContentDialogCancelText".GetLocalized(),
                };
                dlg.XamlRoot = WindowHelper.MainWindow?.Content?.XamlRoot;
                DialogHelper.Apply(dlg, true);

                // Only the primary button, a non-blank name and an item with a path together lead
                // to creation.
                var r = await dlg.ShowAsync();
                if (r == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(tb.Text) && !string.IsNullOrEmpty(video?.Path))
                {
                    var name = tb.Text.Trim();
                    string groupName = null;
                    // The index is shifted back by one. SelectedIndex 2 maps to groupMap[1], and 0
                    // leaves the group null.
                    if (combo.SelectedIndex > 0 && combo.SelectedIndex - 1 < groupMap.Count)
                    {
                        groupName = groupMap[combo.SelectedIndex - 1].Name;
                    }
                    // The list is created already containing this item, with the chosen color,
                    // icon and group.
                    await DbHelper.CreateNewPlaylist(name, video.Path, pickedColor, pickedIcon, groupName);

                    // Update the left navigation immediately with the new list.
                    VallaTix.Views.ShellPage.Current?.ViewModel.AddNewPlaylistNavigationItem(name, pickedColor, pickedIcon, groupName);

                    // Listeners are told about the new list after its navigation item has been
                    // added.
                    PlaylistItemsChanged?.Invoke(name);
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows a naming dialog and creates a new playlist containing the given videos.
        /// </summary>
        public static async Task CreateNewListForMultipleVideosAsync(IList<Video> videos, XamlRoot xamlRoot = null)
        {
            // A null or empty selection returns before any dialog is shown.
            if (videos == null || videos.Count == 0) return;

            // Close the external folder dialog first so this new dialog can be shown.
            ExternalFolderGridDialog.Current?.Hide();

            try
            {
                // The dialog has the same content as the single-item variant: name, group and
                // appearance.
                var tb = new TextBox { Header = "NewList".GetLocalized() };

                // These defaults apply when the picker is never touched.
                string pickedColor = "#767676";
                string pickedIcon = "\uE8FD";
                // The callback overwrites the captured locals each time the user makes a change.
                var picker = PlaylistColors.BuildAppearancePicker(
                    (c, i) => { pickedColor = c; pickedIcon = i; },
                    pickedColor, pickedIcon);

                // Entry 0 again stands for the root, with the groups following in query order.
                var combo = new ComboBox { Header = "MoveToGroup".GetLocalized(), HorizontalAlignment = HorizontalAlignment.Stretch };
                combo.Items.Add("MoveToRoot".GetLocalized());
                // Awaited inside the try, so a failure here ends silently.
                var groupMap = await DbHelper.GetPlaylistGroups();
                foreach (var g in groupMap)
                    combo.Items.Add(g.Name);
                combo.SelectedIndex = 0;

                var panel = new StackPanel { Spacing = 10 };
                panel.Children.Add(tb);
                panel.Children.Add(combo);
                panel.Children.Add(picker);

                var dlg = new ContentDialog
                {
                    Title = "NewList".GetLocalized(),
                    Content = panel,
                    IsPrimaryButtonEnabled = true,
                    PrimaryButtonText = "DialogAcceptText".GetLocalized(),
                    SecondaryButtonText = "ContentDialogCancelText".GetLocalized(),
                };
                // An explicit XamlRoot from the caller is preferred over the main window's.
                dlg.XamlRoot = xamlRoot ?? WindowHelper.MainWindow?.Content?.XamlRoot;
                DialogHelper.Apply(dlg, true);

                var r = await dlg.ShowAsync();
                // Unlike the single-item variant, this checks only the name here; item paths are
                // checked below.
                if (r == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(tb.Text))
                {
                    var name = tb.Text.Trim();
                    string groupName = null;
                    // The same shift by one maps the combo index to a group.
                    if (combo.SelectedIndex > 0 && combo.SelectedIndex - 1 < groupMap.Count)
                    {
                        groupName = groupMap[combo.SelectedIndex - 1].Name;
                    }

                    // Add the first video to create the playlist
                    var firstVideo = videos.FirstOrDefault(v => !string.IsNullOrEmpty(v.Path));
                    // If no selected item has a path, no list is created at all.
                    if (firstVideo != null)
                    {
                        // The list is created together with its first path.
                        await DbHelper.CreateNewPlaylist(name, firstVideo.Path, pickedColor, pickedIcon, groupName);

                        // The rest of the selection is added one item at a time, each write
                        // awaited, and entries without a path are passed over.
                        foreach (var video in videos.Skip(1))
                        {
                            if (!string.IsNullOrEmpty(video.Path))
                            {
                                await DbHelper.AddToPlaylist(name, video.Path);
                            }
                        }

                        // The shell's navigation gains the new entry directly instead of reloading
                        // every playlist.
                        VallaTix.Views.ShellPage.Current?.ViewModel.AddNewPlaylistNavigationItem(name, pickedColor, pickedIcon, groupName);

                        // A single notification covers the whole batch.
                        PlaylistItemsChanged?.Invoke(name);
                    }
                }
            }
            catch { }
        }

        /// <summary>Builds MenuFlyoutItem with text and optional glyph.</summary>
        private static MenuFlyoutItem NewItem(string textKey, string glyph, Brush glyphBrush = null)
        {
            // The text comes from the localization key; a null glyph produces an item without an
            // icon.
            return new MenuFlyoutItem
            {
                Text = textKey.GetLocalized(),
                Icon = glyph != null ? MakeIcon(glyph, glyphBrush) : null
            };
        }

        /// <summary>
        /// Adds one stereo mode entry for a single item. The marker is set by comparing mode and
        /// current, ignoring case.
        /// </summary>
        private static void AddStereoModeItem(
            MenuFlyoutSubItem parent,
            string textKey,
            string fallback,
            string mode,
            string current,
            Video video)
        {
            // Every entry gets the marker icon so the entries keep the same alignment; only its
            // visibility changes.
            var item = new MenuFlyoutItem
            {
                Text = textKey.GetLocalized(fallback),
                Icon = MakeIcon("\uE73E")
            };
            // Visible only for the current mode; for example, current "SBS_LR" shows the marker on
            // the SBS_LR entry alone.
            if (item.Icon != null)
                item.Icon.Visibility = string.Equals(current, mode, StringComparison.OrdinalIgnoreCase)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            // Clicking stores the mode on the item; the menu's markers are not updated.
            item.Click += async (s, e) => await video.SetStereoModeAsync(mode);
            parent.Items.Add(item);
        }

        /// <summary>Builds a MenuFlyoutSubItem with text and optional glyph.</summary>
        private static MenuFlyoutSubItem NewSubItem(string textKey, string glyph, Brush glyphBrush = null)
        {
            // The same construction as NewItem, but for a submenu.
            return new MenuFlyoutSubItem
            {
                Text = textKey.GetLocalized(),
                Icon = glyph != null ? MakeIcon(glyph, glyphBrush) : null
            };
        }

        public static async Task CopyImageToClipboardAsync(string path)
        {
            try
            {
                // A missing or empty path returns quietly without a toast or a log entry.
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return;

                // StorageFile access failures are caught below and logged.
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
                if (file == null) return;

                // The copy offers both a file reference and bitmap data, so a target can take
                // whichever form it accepts.
                var dataPackage = new Windows.ApplicationModel.DataTransfer.DataPackage();
                dataPackage.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
                // The file is offered as a storage item, for targets that accept files.
                dataPackage.SetStorageItems(new[] { file });
                // The bitmap stream is read from the same file, for targets that accept images.
                dataPackage.SetBitmap(Windows.Storage.Streams.RandomAccessStreamReference.CreateFromFile(file));

                // Puts the package on the clipboard.
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);
                // Flush keeps the data on the clipboard even after the app exits.
                Windows.ApplicationModel.DataTransfer.Clipboard.Flush();

                // The toast appears only when a player page exists.
                PlayerPage.Current?.ShowMediaLoopToast("ImageCopiedToast".GetLocalized("Image copied"), "\uE8C8");
            }
            catch (Exception ex)
            {
                // Every failure is logged and nothing is rethrown to the click handler.
                StartupDiagnostics.Log("CopyImageToClipboardAsync failed", ex);
            }
        }

        /// <summary>
        /// Prompt for an image, let the user crop it, and persist the result as the
        /// custom cover art for an audio file. The original image on disk is never modified.
        /// </summary>
        private static async Task PromptAssignCoverArtAsync(Video video)
        {
            // Close the external folder dialog first so the crop dialog can be shown.
            ExternalFolderGridDialog.Current?.Hide();
            // Any failure in picking, cropping or saving is logged, and no cover is stored.
            try
            {
                // Only the four listed image extensions can be picked.
                var picker = new FileOpenPicker { FileTypeFilter = { ".jpg", ".jpeg", ".png", ".webp" } };
                // The picker must be tied to the main window handle before it can be shown in a
                // desktop app.
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(WindowHelper.MainWindow));
                var file = await picker.PickSingleFileAsync();
                // A cancelled pick returns null, and nothing is written.
                if (file == null) return;

                // The crop dialog returns the path of the image to store, or null when cancelled.
                var avatarPath = await CoverCropDialog.ShowAsync(file);
                if (avatarPath == null) return;

                // Only the path returned by the crop dialog is stored; the picked file itself is
                // left unchanged.
                await DbHelper.SetCustomCoverArt(video.Path, avatarPath);
                // The cover resolver is notified first, then every playlist view is asked to
                // reload by passing null.
                CoverArtResolver.NotifyCoverChanged(video.Path);
                NotifyPlaylistItemsChanged(null);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("AssignCoverArt failed", ex);
            }
        }

        /// <summary>
        /// Sets each item's IsFavorite from the lists, as <see cref="ToggleFavoriteAsync"/> reads them (grid items
        /// do not load it); true when every item is a favourite.
        /// </summary>
        internal static async Task<bool> LoadFavoritesAsync(IList<Video> selected)
        {
            // Runs one membership query per item, in sequence; 20 selected items means 20 awaited
            // queries.
            foreach (var v in selected)
                v.IsFavorite = (await DbHelper.GetPlaylistsForVideo(v.Path)).Any(PlaylistDefaults.IsFavorites);
            // An empty list gives true, because All over no items is true. BuildBatchMenuAsync
            // returns earlier, before it would call this with an empty list.
            return selected.All(v => v.IsFavorite);
        }

        /// <summary>Builds a single menu flyout with actions targeting multiple selected items.</summary>
        public static async Task<MenuFlyout> BuildBatchMenuAsync(IList<Video> selected, string currentPlaylist = null, XamlRoot xamlRoot = null)
        {
            // An empty selection produces no menu at all, and callers receive null.
            if (selected == null || selected.Count == 0)
                return null;

            var menu = new MenuFlyout();

            // 1. Selection Summary
            string summaryTmpl = "ActionsForNSelectedFormat".GetLocalized();
            // A disabled header that shows the selection count; the English template is used when
            // the key comes back unchanged.
            var info = new MenuFlyoutItem { Text = string.Format(summaryTmpl != "ActionsForNSelectedFormat" ? summaryTmpl : "Actions for {0} selected item(s)", selected.Count), IsEnabled = false };
            menu.Items.Add(info);

            // Deselect everything without leaving the menu.
            string deselectTmpl = "DeselectSelectedFormat".GetLocalized();
            // The count in this entry's text is the selection size when the menu opened.
            var deselectAll = new MenuFlyoutItem
            {
                Text = string.Format(deselectTmpl != "DeselectSelectedFormat" ? deselectTmpl : "Deselect selected ({0})", selected.Count),
                Icon = MakeIcon("\uE711")
            };
            deselectAll.Click += (s, e) =>
            {
                // The loop walks a copy of the list, so it is not enumerating a collection that
                // selection changes might modify.
                foreach (var video in selected.ToList())
                    video.IsSelected = false;
                // The external folder dialog, if open, refreshes its selection summary after the
                // clear.
                ExternalFolderGridDialog.Current?.UpdateSelectionSummary();
            };
            menu.Items.Add(deselectAll);

            menu.Items.Add(new MenuFlyoutSeparator());

            // 2. Favorites Toggle
            bool allFavs = await LoadFavoritesAsync(selected);
            // Every item's flag has been loaded by this point, so the key reflects the whole
            // selection.
            string favKey = allFavs ? "RemoveFromFavorites" : "AddToFavorites";
            string favText = favKey.GetLocalized();
            // The same lookup-or-English fallback as the single-item favorites entry.
            var favItem = new MenuFlyoutItem
            {
                Text = favText != null && favText != favKey ? favText : (allFavs ? "Remove from favorites" : "Add to favorites"),
                Icon = MakeIcon(allFavs ? "\uEB51" : "\uEB52", FavBrush)
            };
            // The direction was fixed when the menu opened. If all items are favorites, each one
            // is removed. Otherwise only the items not yet favorites are added; with 3 items of
            // which 1 is a favorite, the other 2 are added.
            favItem.Click += async (s, e) =>
            {
                foreach (var v in selected)
                {
                    // The per-item flags loaded earlier mean each item is written only if its
                    // state actually changes.
                    if (allFavs)
                    {
                        if (v.IsFavorite)
                        {
                            await DbHelper.RemoveFromPlaylist("Favorites", v.Path);
                            v.IsFavorite = false;
                        }
                    }
                    else
                    {
                        if (!v.IsFavorite)
                        {
                            await DbHelper.AddToPlaylist("Favorites", v.Path);
                            v.IsFavorite = true;
                        }
                    }
                }
                // One notification follows all the writes.
                NotifyPlaylistItemsChanged("Favorites");
                ExternalFolderGridDialog.Current?.UpdateSelectionSummary();
            };
            menu.Items.Add(favItem);

            // 3. Ratings
            if (string.IsNullOrEmpty(currentPlaylist))
            {
                // Falls back to the "Playlist:" context prefix, just as the single-item menu does.
                if (ViewState.CurrentContext?.StartsWith("Playlist:") == true)
                {
                    currentPlaylist = ViewState.CurrentContext.Substring("Playlist:".Length);
                }
            }

            // Changes only the rating submenu's glyph.
            bool isRatedPage = !string.IsNullOrEmpty(currentPlaylist) && PlaylistViewModel.IsRated(currentPlaylist);

            // Any non-empty localized text is used, and "Rate" is used otherwise.
            var ratingSub = new MenuFlyoutSubItem
            {
                Text = "Rate".GetLocalized() is { Length: > 0 } r ? r : "Rate",
                Icon = MakeIcon(isRatedPage ? "\uE734" : "\uE735", StarBrush)
            };

            // Unlike the single-item menu, no entry is marked and clicking never clears; every
            // click sets that rating on all items.
            for (int i = 5; i >= 1; i--)
            {
                int stars = i;
                var item = new MenuFlyoutItem
                {
                    Text = new string('★', stars),
                    Foreground = StarBrush
                };
                // Items are rated one after another, and each call raises its own playlist events.
                item.Click += async (s, e) =>
                {
                    foreach (var v in selected)
                    {
                        await SetRatingAsync(v, stars);
                    }
                };
                ratingSub.Items.Add(item);
            }

            ratingSub.Items.Add(new MenuFlyoutSeparator());
            string clearRatingText = "ClearRating".GetLocalized();
            // The clear entry is always enabled here, since the selection's ratings are not read.
            var clearRatingBatch = new MenuFlyoutItem
            {
                Text = clearRatingText != "ClearRating" ? clearRatingText : "Clear rating",
                Icon = MakeIcon("\uE734", StarBrush)
            };
            // Clears each item in sequence.
            clearRatingBatch.Click += async (s, e) =>
            {
                foreach (var v in selected)
                {
                    await SetRatingAsync(v, 0);
                }
            };
            ratingSub.Items.Add(clearRatingBatch);
            menu.Items.Add(ratingSub);

            // The same top-level clear entry shortcut as the single-item menu, offered inside a
            // rated list.
            if (!string.IsNullOrEmpty(currentPlaylist) && PlaylistViewModel.IsRated(currentPlaylist))
            {
                string clearCurText = "ClearRating".GetLocalized();
                var clearCurRating = new MenuFlyoutItem
                {
                    Text = clearCurText != "ClearRating" ? clearCurText : "Clear rating",
                    Icon = MakeIcon("\uE734", StarBrush)
                };
                clearCurRating.Click += async (s, e) =>
                {
                    // Works on a copy, so clearing can change what the rated page shows while the
                    // loop still runs.
                    foreach (var v in selected.ToList())
                    {
                        await SetRatingAsync(v, 0);
                    }
                };
                // Added directly to the menu, after the rating submenu.
                menu.Items.Add(clearCurRating);
            }

            menu.Items.Add(new MenuFlyoutSeparator());

            // 4. Add to Playlist
            var addToListSub = new MenuFlyoutSubItem
            {
                Text = "AddToList".GetLocalized() is { Length: > 0 } al ? al : "Añadir a lista",
                Icon = MakeIcon("\uE8FD")
            };

            // Opens the full dialog with name, group and appearance for the whole selection.
            var newListItem = new MenuFlyoutItem
            {
                Text = "NewList".GetLocalized() is { Length: > 0 } nl ? nl : "Nueva lista...",
                Icon = MakeIcon("\uE710")
            };
            newListItem.Click += async (s, e) =>
            {
                // The XamlRoot passed to this method is forwarded so the dialog opens on the same
                // window.
                await CreateNewListForMultipleVideosAsync(selected, xamlRoot);
            };
            addToListSub.Items.Add(newListItem);
            addToListSub.Items.Add(new MenuFlyoutSeparator());

            // Adds every selected item without checking membership first, then notifies once for
            // that list.
            async Task AddVideosToPlaylist(string pName)
            {
                foreach (var v in selected)
                    await DbHelper.AddToPlaylist(pName, v.Path);
                NotifyPlaylistItemsChanged(pName);
            }

            // No membership set is passed, since the selection can be spread across different
            // lists.
            await PlaylistMenuBuilder.BuildItemsAsync(addToListSub.Items, AddVideosToPlaylist, null);
            menu.Items.Add(addToListSub);

            // Remove from the current list (custom saved lists only).
            if (!string.IsNullOrEmpty(currentPlaylist)
                && !PlaylistViewModel.IsRated(currentPlaylist)
                && !PlaylistDefaults.IsDefault(currentPlaylist))
            {
                // Offered in any user list, whether or not the selected items belong to it.
                string removeTmpl = "RemoveFromCurrentPlaylistFormat".GetLocalized();
                var removeCurrentItem = new MenuFlyoutItem
                {
                    Text = string.Format(removeTmpl != "RemoveFromCurrentPlaylistFormat" ? removeTmpl : "Remove from '{0}'", currentPlaylist),
                    Icon = MakeIcon("\uE711")
                };
                // Removal goes ahead only after the user confirms with the primary button.
                removeCurrentItem.Click += async (s, e) =>
                {
                    var dialog = new ContentDialog
                    {
                        Title = "ConfirmationTitle".GetLocalized("Confirmation"),
                        Content = string.Format(
                            "ConfirmRemoveFromListContent".GetLocalized("Are you sure you want to remove {0} item(s) from '{1}'?"),
                            selected.Count, currentPlaylist),
                        IsPrimaryButtonEnabled = true,
                        IsSecondaryButtonEnabled = true,
                        PrimaryButtonText = "RemoveButton".GetLocalized("Remove"),
                        SecondaryButtonText = "CancelButton".GetLocalized("Cancel")
                    };
                    // An explicit XamlRoot is preferred for the confirmation dialog.
                    dialog.XamlRoot = xamlRoot ?? WindowHelper.MainWindow?.Content?.XamlRoot;
                    DialogHelper.Apply(dialog, true);
                    var result = await dialog.ShowAsync();
                    if (result != ContentDialogResult.Primary) return;

                    // Each removal is awaited in turn, and a single notification follows.
                    foreach (var v in selected.ToList())
                        await DbHelper.RemoveFromPlaylist(currentPlaylist, v.Path);
                    NotifyPlaylistItemsChanged(currentPlaylist);
                };
                menu.Items.Add(removeCurrentItem);
            }

            // 5. Queue the playable items of the selection for music playback.
            var playableTracks = selected.Where(MusicPlayerService.IsQueueable).ToList();
            // The queue entries and the priority submenu appear only when at least one item can be
            // queued.
            if (playableTracks.Count > 0)
            {
                menu.Items.Add(new MenuFlyoutSeparator());

                string queueTmpl = "PlayInMusicQueueFormat".GetLocalized();
                // The count shows the queueable items only, not the whole selection.
                var queueBatchItem = new MenuFlyoutItem
                {
                    Text = string.Format(
                        queueTmpl != "PlayInMusicQueueFormat" ? queueTmpl : "Add to music queue ({0})",
                        playableTracks.Count),
                    Icon = MakeIcon("\uE8D6")
                };
                queueBatchItem.Click += (s, e) =>
                {
                    // The queueable items are appended in selection order; unlike the single-item
                    // entry, this does not navigate.
                    MusicPlayerService.Current.AppendToQueue(playableTracks);
                };
                menu.Items.Add(queueBatchItem);

                var prioritySub = new MenuFlyoutSubItem
                {
                    Text = "PlayOrderPriority".GetLocalized("Shuffle priority"),
                    Icon = MakeIcon("\uE8D7")
                };
                // Each tuple holds a key, an English fallback and a weight; none of the entries is
                // marked.
                foreach (var w in new[] { ("ShufflePriorityNormal", "Normal (1.0x)", 1.0), ("ShufflePriorityFrequent", "Frequent (1.25x)", 1.25), ("ShufflePriorityHigh", "High (1.5x)", 1.5), ("ShufflePriorityVeryFrequent", "Very frequent (2.0x)", 2.0) })
                {
                    var item = new MenuFlyoutItem { Text = w.Item1.GetLocalized(w.Item2) };
                    item.Click += (s, e) =>
                    {
                        // The weight is set on every queueable item, and only there.
                        foreach (var v in playableTracks)
                            v.ShuffleWeight = w.Item3;
                    };
                    prioritySub.Items.Add(item);
                }
                menu.Items.Add(prioritySub);
            }

            // 6. Stereo format for every selected image/video.
            var stereoTargets = selected
                .Where(v => !string.IsNullOrEmpty(v.Path)
                            && (FileHelper.IsImagePath(v.Path) || FileHelper.IsVideoPath(v.Path)))
                .ToList();
            // The stereo submenu appears only when the selection includes images or videos.
            if (stereoTargets.Count > 0)
            {
                menu.Items.Add(new MenuFlyoutSeparator());
                var stereo3D = new MenuFlyoutSubItem
                {
                    Text = "ContextMenu_3DFormat".GetLocalized("3D format"),
                    Icon = MakeIcon("\uE7FC")
                };
                // Cached modes are read without awaiting and normalized for comparison. For
                // example, [SBS_LR, SBS_LR] marks SBS_LR, while [2D, SBS_LR] marks nothing.
                var selectedModes = stereoTargets
                    .Select(t => Database.StereoModes.Normalize(DbHelper.GetMediaStereoModeCached(t.Path)))
                    .ToList();

                // A mode is marked only when every selected item already uses it.
                bool AllSelectedIn(string mode) =>
                    selectedModes.Count > 0
                    && selectedModes.All(m => string.Equals(m, mode, StringComparison.OrdinalIgnoreCase));

                // Each batch entry applies its mode to every target, and shows the marker only
                // when every target already uses it.
                AddBatchStereoModeItem(stereo3D, "StereoMode2D", "2D", "2D", stereoTargets, AllSelectedIn("2D"));
                AddBatchStereoModeItem(stereo3D, "StereoModeSbsLr", "3D SBS (Left / Right)", "SBS_LR", stereoTargets, AllSelectedIn("SBS_LR"));
                AddBatchStereoModeItem(stereo3D, "StereoModeSbsRl", "3D SBS Inverted (Right / Left)", "SBS_RL", stereoTargets, AllSelectedIn("SBS_RL"));
                AddBatchStereoModeItem(stereo3D, "StereoModeTbOu", "3D Over-Under (Top / Bottom)", "TB_OU", stereoTargets, AllSelectedIn("TB_OU"));
                menu.Items.Add(stereo3D);
            }

            // 7. View the video (and non-Spotify web) items of the selection in the VR viewer.
            var vrBatchPaths = selected
                .Where(v => !string.IsNullOrEmpty(v.Path)
                            && (FileHelper.IsVideoPath(v.Path)
                                || (!FileHelper.IsAudioPath(v.Path)
                                    && WebMediaResolver.IsWebUrl(v.Path)
                                    && !string.Equals(WebMediaCache.GetLocal(v.Path)?.Source, "Spotify", StringComparison.OrdinalIgnoreCase))))
                .Select(v => v.Path)
                .ToList();
            // Local videos, and non-audio web items whose source is not "Spotify", go to the VR
            // viewer; images are not included.
            if (vrBatchPaths.Count > 0)
            {
                menu.Items.Add(new MenuFlyoutSeparator());
                var viewSelectionInVr = new MenuFlyoutItem
                {
                    Text = "ContextMenu_ViewSelectionInVr".GetLocalized("Ver seleccionados en Visor Espacial VR"),
                    Icon = new VallaTix.Controls.VrGogglesIcon { Width = 16, Height = 16 },
                };
                viewSelectionInVr.Click += async (s, e) =>
                {
                    // The viewer opens at the first of these paths, hosted on the passed XamlRoot.
                    await VrConnectDialog.ShowAsync(xamlRoot, vrBatchPaths, 0, false);
                };
                menu.Items.Add(viewSelectionInVr);
            }

            menu.Items.Add(new MenuFlyoutSeparator());

            // 8. Exclude
            var excludeSub = new MenuFlyoutSubItem
            {
                Text = "Exclude".GetLocalized("Exclude/Hide"),
                Icon = MakeIcon("\uE7B3")
            };
            // The count shown is the whole selection.
            var excludeBatch = new MenuFlyoutItem
            {
                Text = string.Format(
                    "ExcludeFilesFormat".GetLocalized("Exclude {0} file(s)"),
                    selected.Count),
                Icon = MakeIcon("\uE8A5")
            };
            // Paths are captured before excluding. Each exclusion is awaited in turn, and a
            // selected library root brings up its own remove-from-library dialog.
            excludeBatch.Click += async (s, e) =>
            {
                var paths = selected.Select(v => v.Path).ToList();
                foreach (var v in selected)
                    await ExcludePathAsync(v.Path, false);
                // The external folder dialog receives every captured path once all exclusions have
                // run.
                ExternalFolderGridDialog.Current?.OnExternalFilesDeleted(paths);
            };
            excludeSub.Items.Add(excludeBatch);
            menu.Items.Add(excludeSub);

            // 9. Delete (Destructive)
            string deleteTmpl = "MoveNToRecycleBinFormat".GetLocalized();
            var deleteBatchItem = new MenuFlyoutItem
            {
                Text = string.Format(
                    deleteTmpl != "MoveNToRecycleBinFormat" ? deleteTmpl : "Move {0} file(s) to recycle bin",
                    selected.Count),
                Icon = MakeIcon("\uE74D")
            };
            deleteBatchItem.Click += async (s, e) =>
            {
                // Starts as confirmed, so that while the external folder dialog is open no second
                // dialog is shown.
                bool confirmed = true;
                // The external folder dialog already owns the screen; skip the confirmation there.
                if (ExternalFolderGridDialog.Current == null)
                {
                    try
                    {
                        var dlg = new ContentDialog
                        {
                            Title = "ConfirmationTitle".GetLocalized("Confirmation"),
                            Content = string.Format(
                                "ConfirmMoveNToRecycleBinContent".GetLocalized("Are you sure you want to move {0} file(s) to the Windows Recycle Bin?\n\nThey will no longer be available in the application."),
                                selected.Count),
                            IsPrimaryButtonEnabled = true,
                            IsSecondaryButtonEnabled = true,
                            PrimaryButtonText = "ContentDialogPrimaryText".GetLocalized("Yes"),
                            SecondaryButtonText = "ContentDialogSecondaryText".GetLocalized("No")
                        };
                        dlg.XamlRoot = xamlRoot ?? WindowHelper.MainWindow?.Content?.XamlRoot;
                        DialogHelper.Apply(dlg, true);
                        // Only the primary button confirms; a throw from ShowAsync counts as
                        // declined.
                        confirmed = await dlg.ShowAsync() == ContentDialogResult.Primary;
                    }
                    catch
                    {
                        confirmed = false;
                    }
                }

                // A declined confirmation means nothing is deleted.
                if (!confirmed) return;

                // The paths are captured before deletion, because deleting clears data tied to
                // each item.
                var paths = selected.Select(v => v.Path).ToList();
                foreach (var v in selected.ToList())
                {
                    // Each item skips its own confirmation. Results are ignored, so a failed item
                    // does not stop the rest.
                    await DeleteVideoAsync(v, skipConfirmation: true);
                }
                // The external folder dialog receives the full list captured before deletion.
                ExternalFolderGridDialog.Current?.OnExternalFilesDeleted(paths);
            };
            menu.Items.Add(deleteBatchItem);

            return menu;
        }

        /// <summary>
        /// Works like AddStereoModeItem, but isCurrent has already been computed over all targets.
        /// </summary>
        private static void AddBatchStereoModeItem(
            MenuFlyoutSubItem parent,
            string textKey,
            string fallback,
            string mode,
            IList<Video> targets,
            bool isCurrent)
        {
            var item = new MenuFlyoutItem
            {
                Text = textKey.GetLocalized(fallback),
                Icon = MakeIcon("\uE73E")
            };
            if (item.Icon != null)
                item.Icon.Visibility = isCurrent ? Visibility.Visible : Visibility.Collapsed;
            // Each target is set in turn, and an exception on one item is swallowed so the rest
            // are still set.
            item.Click += async (s, e) =>
            {
                foreach (var v in targets)
                    try { await v.SetStereoModeAsync(mode); } catch { }
            };
            parent.Items.Add(item);
        }

        /// <summary>
        /// Creates a FontIcon for the given glyph, using the theme's symbol font when available.
        /// </summary>
        private static FontIcon MakeIcon(string glyph, Brush foreground = null)
        {
            // Used when the app's resources have no SymbolThemeFontFamily entry, or when that
            // entry is not a FontFamily.
            var fontFamily = new FontFamily("Segoe Fluent Icons");
            // When Application.Current is null the comparison with true fails, and the default
            // font is kept.
            if (Microsoft.UI.Xaml.Application.Current?.Resources.TryGetValue("SymbolThemeFontFamily", out var resource) == true)
            {
                if (resource is FontFamily family)
                    fontFamily = family;
            }

            // Every icon uses a fixed size of 16 and the resolved symbol font.
            var icon = new FontIcon
            {
                Glyph = glyph,
                FontFamily = fontFamily,
                FontSize = 16,
            };
            // Without a brush the icon keeps its default foreground from the theme.
            if (foreground != null)
                icon.Foreground = foreground;
            return icon;
        }
    }
}
