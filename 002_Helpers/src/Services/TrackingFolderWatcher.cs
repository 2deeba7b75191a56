/*
 * Keeps at most one non-recursive watcher on a folder, filters its events down to supported media,
 * and collapses bursts into one delayed callback. All shared state is guarded by _lock: Start
 * reuses or replaces the watcher, Stop clears watcher, folder, callback and any pending delay, and
 * Debounce invokes the current callback on the thread pool 450 ms after the latest event unless a
 * newer event or a stop replaced it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using global::VallaTix.Helpers;

namespace VallaTix.Services
{
    // Watches ONLY the tracked anchor folder (no recursion). Debounced; any
    // watcher failure (drive gone, network share, permissions) degrades to a
    // signal, never a crash. Replacing the watch target disposes the previous
    // watcher so the OS handle is always bounded.
    public static class TrackingFolderWatcher
    {
        /// <summary>
        /// ContentsChanged comes from create, change, delete or rename events that pass the media
        /// filter; FolderUnavailable comes from the watcher's Error event.
        /// </summary>
        public enum ChangeKind { ContentsChanged, FolderUnavailable }

        private static readonly object _lock = new();
        private static FileSystemWatcher? _watcher;
        private static string? _folder;
        private static Action<ChangeKind>? _onChanged;
        /// <summary>
        /// Token source of the pending delayed callback; its identity tells a waiting task whether
        /// it is still the latest.
        /// </summary>
        private static CancellationTokenSource? _debounce;

        public static bool IsWatching
        {
            get { lock (_lock) return _watcher != null; }
        }

        public static string? CurrentFolder
        {
            get { lock (_lock) return _folder; }
        }

        public static void Start(string folderPath, Action<ChangeKind> onChanged)
        {
            // A blank path or null callback behaves like Stop.
            if (string.IsNullOrWhiteSpace(folderPath) || onChanged == null)
            {
                Stop();
                return;
            }

            lock (_lock)
            {
                // Same folder (case-insensitive) with a live watcher: only the callback is swapped
                // and any pending delay keeps running.
                if (_watcher != null
                    && string.Equals(_folder, folderPath, StringComparison.OrdinalIgnoreCase)
                    && _onChanged != null)
                {
                    _onChanged = onChanged;
                    return;
                }

                StopInternal();
                try
                {
                    _folder = folderPath;
                    _onChanged = onChanged;
                    _watcher = new FileSystemWatcher(folderPath)
                    {
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                        Filter = "*.*",
                        IncludeSubdirectories = false,
                        EnableRaisingEvents = true,
                    };
                    _watcher.Created += OnAnyChange;
                    _watcher.Changed += OnAnyChange;
                    _watcher.Deleted += OnAnyChange;
                    _watcher.Renamed += OnAnyChange;
                    _watcher.Error += OnWatcherError;
                }
                catch
                {
                    // If the watcher cannot be created, for example because the folder does not
                    // exist, state is cleared, IsWatching becomes false and the caller gets no
                    // error.
                    StopInternal();
                }
            }
        }

        public static void Stop()
        {
            lock (_lock) StopInternal();
        }

        private static void StopInternal()
        {
            // Cancelling here ensures a pending delayed callback never fires after the watcher is
            // stopped or replaced.
            try { _debounce?.Cancel(); _debounce?.Dispose(); } catch { }
            _debounce = null;
            if (_watcher != null)
            {
                try
                {
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Created -= OnAnyChange;
                    _watcher.Changed -= OnAnyChange;
                    _watcher.Deleted -= OnAnyChange;
                    _watcher.Renamed -= OnAnyChange;
                    _watcher.Error -= OnWatcherError;
                    _watcher.Dispose();
                }
                catch { }
                _watcher = null;
            }
            _folder = null;
            _onChanged = null;
        }

        private static void OnAnyChange(object sender, FileSystemEventArgs e)
        {
            // only supported media (or a path ending in a separator = conservative rescan trigger)
            if (!e.FullPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                && !FileHelper.IsSupportedMediaPath(e.FullPath))
            {
                return;
            }

            Debounce(ChangeKind.ContentsChanged);
        }

        private static void OnWatcherError(object sender, ErrorEventArgs e)
        {
            Debounce(ChangeKind.FolderUnavailable);
        }

        private static void Debounce(ChangeKind kind)
        {
            CancellationTokenSource cts;
            lock (_lock)
            {
                // Each event cancels the previous delay; events at 0, 200 and 400 ms produce a
                // single callback near 850 ms.
                try { _debounce?.Cancel(); _debounce?.Dispose(); } catch { }
                var newCts = new CancellationTokenSource();
                cts = newCts;
                _debounce = newCts;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(450, cts.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                Action<ChangeKind>? callback;
                
                lock (_lock)
                {
                    // The delay can finish just as a newer event or a stop replaces _debounce; the
                    // reference check drops such stale runs.
                    if (!ReferenceEquals(_debounce, cts))
                    {
                        // superseded by a newer change or a stop while waiting
                        return;
                    }

                    // The callback is read under the lock but invoked outside it, so the lock is
                    // not held while it runs; its exceptions are swallowed.
                    callback = _onChanged;
                }

                try { callback?.Invoke(kind); } catch { }
            });
        }
    }
}
