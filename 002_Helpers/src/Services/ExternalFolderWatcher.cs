/*
 * Watches one folder, without subfolders, and mirrors media file creations, changes, deletions and
 * renames into the media player's current playback list, the player page's source collection and
 * the external folder grid dialog. Watcher events arrive off the UI thread. Created and changed
 * events are debounced per path through a cancellation source kept in _pendingTasks. Each then
 * waits until the file opens with nonzero length before its list edits are queued onto the UI
 * dispatcher. Every dispatched callback rechecks that watching is still on and that the file's
 * directory is the current folder, so work queued before Stop or a switch to another folder is
 * dropped.
 */
using Microsoft.UI.Dispatching;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.Views;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace VallaTix.Services
{
    public static class ExternalFolderWatcher
    {
        /// <summary>
        /// The single active watcher. Null means not watching, and it is only replaced or cleared
        /// while _lock is held.
        /// </summary>
        private static FileSystemWatcher _watcher;
        private static string _currentFolder;
        /// <summary>
        /// Guards _watcher and _currentFolder for Start, Stop and the two properties. Dispatched
        /// callbacks read IsWatching through it but read _currentFolder directly.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Keys compare case-insensitively, so events for "A.mp4" and "a.mp4" share one entry and
        /// the later one cancels the earlier wait. Entries leave when processing ends, on delete or
        /// rename of that path, or all at once in StopInternal.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CancellationTokenSource> _pendingTasks = new ConcurrentDictionary<string, CancellationTokenSource>(StringComparer.OrdinalIgnoreCase);

        public static bool IsWatching
        {
            get { lock (_lock) { return _watcher != null; } }
        }

        public static string CurrentFolder
        {
            get { lock (_lock) { return _currentFolder; } }
        }

        /// <summary>
        /// A blank or nonexistent path turns watching off rather than throwing. A different folder
        /// tears down the old watcher and its pending work before the new one is built.
        /// </summary>
        public static void Start(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                Stop();
                return;
            }

            lock (_lock)
            {
                // Restarting on the same folder is a no-op; for example, Start("C:\Media") while
                // watching "c:\media" keeps the existing watcher.
                if (_watcher != null && string.Equals(_currentFolder, folderPath, StringComparison.OrdinalIgnoreCase))
                    return;

                StopInternal();

                try
                {
                    // If the watcher constructor throws, the catch below calls StopInternal, which
                    // resets this field to null, so a failed start leaves the class not watching.
                    _currentFolder = folderPath;
                    // Only file name, size and last-write changes are reported, and only for
                    // direct children of the folder.
                    _watcher = new FileSystemWatcher(folderPath)
                    {
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                        Filter = "*.*",
                        IncludeSubdirectories = false,
                        EnableRaisingEvents = true
                    };

                    _watcher.Created += OnFileCreatedOrChanged;
                    _watcher.Changed += OnFileCreatedOrChanged;
                    _watcher.Deleted += OnFileDeleted;
                    _watcher.Renamed += OnFileRenamed;
                    _watcher.Error += OnWatcherError;
                }
                catch (Exception)
                {
                    StopInternal();
                }
            }
        }

        public static void Stop()
        {
            lock (_lock)
            {
                StopInternal();
            }
        }

        /// <summary>
        /// Callers must hold _lock. Every pending source is cancelled and disposed first, so
        /// in-flight ProcessNewOrChangedFileAsync calls stop at their next cancellation check.
        /// Failures are swallowed so teardown always reaches the null assignments.
        /// </summary>
        private static void StopInternal()
        {
            foreach (var kvp in _pendingTasks)
            {
                try { kvp.Value.Cancel(); kvp.Value.Dispose(); } catch { }
            }
            _pendingTasks.Clear();

            if (_watcher != null)
            {
                try
                {
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Created -= OnFileCreatedOrChanged;
                    _watcher.Changed -= OnFileCreatedOrChanged;
                    _watcher.Deleted -= OnFileDeleted;
                    _watcher.Renamed -= OnFileRenamed;
                    _watcher.Error -= OnWatcherError;
                    _watcher.Dispose();
                }
                catch { }
                _watcher = null;
            }
            _currentFolder = null;
        }

        private static void OnWatcherError(object sender, ErrorEventArgs e)
        {
        }

        /// <summary>
        /// The lowercased extension, including its leading dot (for example "Clip.MP4" gives
        /// ".mp4"), is looked up in the image, video and audio type collections. Paths without an
        /// extension are rejected.
        /// </summary>
        private static bool IsSupportedMedia(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (string.IsNullOrEmpty(ext)) return false;
            return FileHelper.ImageFileTypes.Contains(ext) || FileHelper.VideoFileTypes.Contains(ext) || FileHelper.AudioFileTypes.Contains(ext);
        }

        /// <summary>
        /// AddOrUpdate cancels and disposes any source already stored for this path before storing
        /// the new one. A burst of Changed events during a copy therefore leaves only the last task
        /// alive.
        /// </summary>
        private static void OnFileCreatedOrChanged(object sender, FileSystemEventArgs e)
        {
            if (!IsSupportedMedia(e.FullPath)) return;
            var path = e.FullPath;
            var cts = new CancellationTokenSource();
            _pendingTasks.AddOrUpdate(path, cts, (k, oldCts) =>
            {
                try { oldCts.Cancel(); oldCts.Dispose(); } catch { }
                return cts;
            });
            // The task is not awaited; it catches its own exceptions.
            _ = ProcessNewOrChangedFileAsync(path, cts.Token);
        }

        private static async Task ProcessNewOrChangedFileAsync(string filePath, CancellationToken ct)
        {
            try
            {
                // The 250 ms delay is the debounce window. A newer event for the same path cancels
                // this token, and the resulting OperationCanceledException is caught below.
                await Task.Delay(250, ct);
                if (!await WaitForFileReadyAsync(filePath, ct)) return;
                if (ct.IsCancellationRequested) return;

                // Without a dispatcher queue there is no UI to update, so the file is ignored.
                var dq = WindowHelper.DispatcherQueue;
                if (dq == null) return;

                dq.TryEnqueue(async () =>
                {
                    try
                    {
                        if (!IsWatching || string.IsNullOrEmpty(_currentFolder))
                            return;
                        if (!string.Equals(_currentFolder, Path.GetDirectoryName(filePath), StringComparison.OrdinalIgnoreCase))
                            return;

                        var playlist = MediaHelper.MyMediaPlayer?.CurrentPlaybackList;
                        if (playlist == null) return;

                        var playerPage = PlayerPage.Current;

                        // The duplicate check runs both before and after awaiting
                        // GetFileFromPathAsync. Another queued callback for the same path can run
                        // during that await and add the item first.
                        if (playlist.Items.Any(x => string.Equals(x.MyVideo?.Path, filePath, StringComparison.OrdinalIgnoreCase))
                            || playerPage?.ViewModel?.Source?.Any(x => string.Equals(x.MyVideo?.Path, filePath, StringComparison.OrdinalIgnoreCase)) == true)
                            return;

                        StorageFile storageFile = null;
                        // If the storage file cannot be obtained, the Video is built from the path
                        // alone.
                        try { storageFile = await StorageFile.GetFileFromPathAsync(filePath); } catch { }

                        if (playlist.Items.Any(x => string.Equals(x.MyVideo?.Path, filePath, StringComparison.OrdinalIgnoreCase))
                            || playerPage?.ViewModel?.Source?.Any(x => string.Equals(x.MyVideo?.Path, filePath, StringComparison.OrdinalIgnoreCase)) == true)
                            return;

                        var video = storageFile != null ? new Video(storageFile) : new Video(filePath, null, null);
                        var newItem = new FluentPlaybackItem(video);

                        // The item goes before the first entry whose file name sorts after its
                        // own, ignoring case. For example, with b.mp4 and d.mp4 present, c.mp4 is
                        // compared with b.mp4 (not greater), then d.mp4 (greater), and is inserted
                        // at index 1. Entries without a path count as empty names, which sort
                        // first.
                        int insertIndex = 0;
                        var fileName = Path.GetFileName(filePath);
                        for (; insertIndex < playlist.Items.Count; insertIndex++)
                        {
                            var existingName = Path.GetFileName(playlist.Items[insertIndex].MyVideo?.Path ?? "");
                            if (string.Compare(existingName, fileName, StringComparison.CurrentCultureIgnoreCase) > 0)
                                break;
                        }

                        playlist.Items.Insert(insertIndex, newItem);

                        var currentPage = PlayerPage.Current;
                        if (currentPage != null)
                        {
                            // The playlist index is reused for the page's collection, which puts
                            // the item in sorted order when that collection mirrors the playlist.
                            if (currentPage.ViewModel?.Source != null && !currentPage.ViewModel.Source.Any(x => string.Equals(x.MyVideo?.Path, filePath, StringComparison.OrdinalIgnoreCase)))
                                currentPage.ViewModel.Source.Insert(insertIndex, newItem);
                            currentPage.UpdatePlaylistIndex();
                        }

                        ExternalFolderGridDialog.Current?.OnExternalFileAdded(video);
                        // Thumbnail generation is started without being awaited.
                        video.EnsureThumbnailAsync();

                        // Images have no duration. For other media the duration is read on the
                        // thread pool, retrying the storage file lookup if the earlier one failed.
                        if (!FileHelper.IsImagePath(filePath))
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    if (storageFile == null) { try { storageFile = await StorageFile.GetFileFromPathAsync(filePath); } catch { } }
                                    if (storageFile != null)
                                        video.Duration = await FileHelper.GetDuration(storageFile);
                                }
                                catch { }
                            });
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on cancellation, early return and failure alike, so the path is always
                // released from _pendingTasks.
                _pendingTasks.TryRemove(filePath, out _);
            }
        }

        /// <summary>
        /// No extension check is done here, so a deletion of any file is processed. Removing
        /// entries that are absent changes nothing. OnFileRenamed also calls this with synthesized
        /// event arguments for the old path.
        /// </summary>
        private static void OnFileDeleted(object sender, FileSystemEventArgs e)
        {
            var path = e.FullPath;
            // Cancels a create or change still waiting on this path, so a file deleted mid-copy is
            // never added.
            if (_pendingTasks.TryRemove(path, out var cts))
            {
                try { cts.Cancel(); cts.Dispose(); } catch { }
            }
            var dq = WindowHelper.DispatcherQueue;
            if (dq == null) return;

            dq.TryEnqueue(() =>
            {
                try
                {
                    if (!IsWatching || string.IsNullOrEmpty(_currentFolder))
                        return;
                    if (!string.Equals(_currentFolder, Path.GetDirectoryName(path), StringComparison.OrdinalIgnoreCase))
                        return;

                    var playlist = MediaHelper.MyMediaPlayer?.CurrentPlaybackList;
                    if (playlist == null) return;

                    var existing = playlist.Items.FirstOrDefault(x => string.Equals(x.MyVideo?.Path, path, StringComparison.OrdinalIgnoreCase));
                    if (existing != null)
                        playlist.Items.Remove(existing);

                    var playerPage = PlayerPage.Current;
                    var inPlayer = playerPage?.ViewModel?.Source?.FirstOrDefault(x => string.Equals(x.MyVideo?.Path, path, StringComparison.OrdinalIgnoreCase));
                    if (inPlayer != null)
                        playerPage.ViewModel.Source.Remove(inPlayer);

                    // The page index is refreshed even when nothing was removed.
                    playerPage?.UpdatePlaylistIndex();
                    ExternalFolderGridDialog.Current?.OnExternalFileDeleted(path);
                }
                catch { }
            });
        }

        /// <summary>
        /// Three cases follow. A rename to an unsupported extension acts as a deletion. A rename of
        /// a file not in the playlist acts as a creation. A rename of a listed file moves that same
        /// item to its new sorted position.
        /// </summary>
        private static void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            var oldPath = e.OldFullPath;
            var newPath = e.FullPath;

            if (_pendingTasks.TryRemove(oldPath, out var cts))
            {
                try { cts.Cancel(); cts.Dispose(); } catch { }
            }

            // The synthesized event carries the old path, so the stale entry is removed.
            if (!IsSupportedMedia(newPath))
            {
                OnFileDeleted(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, Path.GetDirectoryName(oldPath), Path.GetFileName(oldPath)));
                return;
            }

            var dq = WindowHelper.DispatcherQueue;
            if (dq == null) return;

            dq.TryEnqueue(async () =>
            {
                try
                {
                    if (!IsWatching || string.IsNullOrEmpty(_currentFolder))
                        return;
                    if (!string.Equals(_currentFolder, Path.GetDirectoryName(newPath), StringComparison.OrdinalIgnoreCase))
                        return;

                    var playlist = MediaHelper.MyMediaPlayer?.CurrentPlaybackList;
                    if (playlist == null) return;

                    var existing = playlist.Items.FirstOrDefault(x => string.Equals(x.MyVideo?.Path, oldPath, StringComparison.OrdinalIgnoreCase));
                    // With no playlist entry, any stale page entry is dropped. The new path then
                    // goes through OnFileCreatedOrChanged, so it is debounced and waits for
                    // readiness like a new file.
                    if (existing == null)
                    {
                        var playerPage = PlayerPage.Current;
                        var inPlayer = playerPage?.ViewModel?.Source?.FirstOrDefault(x => string.Equals(x.MyVideo?.Path, oldPath, StringComparison.OrdinalIgnoreCase));
                        if (inPlayer != null)
                            playerPage.ViewModel.Source.Remove(inPlayer);
                        playerPage?.UpdatePlaylistIndex();
                        OnFileCreatedOrChanged(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, Path.GetDirectoryName(newPath), Path.GetFileName(newPath)));
                        return;
                    }

                    // The existing item object is kept. It is removed and reinserted so its
                    // position follows the new name, and the page entry is matched by reference
                    // first, then by old path.
                    if (existing.MyVideo != null)
                    {
                        playlist.Items.Remove(existing);
                        var playerPage = PlayerPage.Current;
                        var inPlayer = playerPage?.ViewModel?.Source?.FirstOrDefault(x => x == existing)
                            ?? playerPage?.ViewModel?.Source?.FirstOrDefault(x => string.Equals(x.MyVideo?.Path, oldPath, StringComparison.OrdinalIgnoreCase));
                        if (inPlayer != null)
                            playerPage.ViewModel.Source.Remove(inPlayer);

                        StorageFile storageFile = null;
                        try { storageFile = await StorageFile.GetFileFromPathAsync(newPath); } catch { }

                        // Either a fresh storage file or just the new path is given to the video.
                        // The item title is then copied from the video's updated title.
                        if (storageFile != null)
                            existing.MyVideo.MyVideoFile = storageFile;
                        else
                            existing.MyVideo.UpdatePath(newPath);
                        existing.Title = existing.MyVideo.Title;

                        int insertIndex = 0;
                        var fileName = Path.GetFileName(newPath);
                        for (; insertIndex < playlist.Items.Count; insertIndex++)
                        {
                            var entryName = Path.GetFileName(playlist.Items[insertIndex].MyVideo?.Path ?? "");
                            if (string.Compare(entryName, fileName, StringComparison.CurrentCultureIgnoreCase) > 0)
                                break;
                        }

                        playlist.Items.Insert(insertIndex, existing);

                        if (playerPage?.ViewModel?.Source != null && !playerPage.ViewModel.Source.Contains(existing))
                            playerPage.ViewModel.Source.Insert(insertIndex, existing);

                        playerPage?.UpdatePlaylistIndex();
                        ExternalFolderGridDialog.Current?.OnExternalFileRenamed(oldPath, newPath);
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Polls every 200 ms for up to maxWaitMs, 15 s by default. It returns true once the file
        /// opens for reading with nonzero length. A missing file, a cancellation seen at the loop
        /// top, or an unexpected exception returns false. A cancellation during the delay throws,
        /// and the caller catches it. After the timeout it returns whether the file still exists,
        /// so a file that stays empty or locked is processed anyway.
        /// </summary>
        private static async Task<bool> WaitForFileReadyAsync(string filePath, CancellationToken ct, int maxWaitMs = 15000)
        {
            var startTime = DateTime.UtcNow;
            while ((DateTime.UtcNow - startTime).TotalMilliseconds < maxWaitMs)
            {
                if (ct.IsCancellationRequested) return false;
                if (!File.Exists(filePath)) return false;
                try
                {
                    // FileShare.Read makes the open fail with an IOException while another handle
                    // has write access. A file still being written therefore keeps the loop
                    // waiting.
                    using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    if (fs.Length > 0) return true;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch { return false; }
                await Task.Delay(200, ct);
            }
            return File.Exists(filePath);
        }
    }
}
