/*
 * Keeps an in-memory list of media files for each library folder, backed by a database index, and
 * keeps it in step with the disk. EnsureLoadedAsync seeds default folders once, loads the stored
 * index into memory and then starts RefreshAsync. That refresh counts files on disk for each
 * folder and rebuilds only folders whose count, rescan flag or exclusion state calls for it. Every
 * mutation of the roots list and the path map happens under one lock, and each change bumps
 * ContentVersion and raises VideosChanged. Folder work runs on dedicated low-priority threads
 * through RunBackground.
 */
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Models;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace VallaTix.Services;

public class LibraryCache
{
    /// <summary>
    /// Single shared instance; all callers see the same roots, path map and load state.
    /// </summary>
    public static LibraryCache Current { get; } = new();

    /// <summary>
    /// Guards every mutable field below, including the per-root Videos lists, so readers never see
    /// a half-applied diff.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Library roots in the database's folder order after a refresh; each root's Videos list is
    /// kept sorted by path, ignoring case, so InsertVideoByPath can binary-search it.
    /// </summary>
    private readonly List<RootLibrary> _roots = new();
    /// <summary>
    /// Path lookup that mirrors every video in _roots; every insert and removal updates both
    /// structures together under _sync.
    /// </summary>
    private readonly Dictionary<string, Video> _videosByPath =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Shared task for the one in-flight initial load, so concurrent EnsureLoadedAsync callers
    /// await the same work; Reset clears it.
    /// </summary>
    private Task? _buildTask;
    private bool _loading;
    private bool _loaded;
    private bool _refreshing;
    private bool _refreshQueued;
    /// <summary>
    /// Rises on every content change, so a listener can tell a real change from an event that
    /// ReindexChangedRootsAsync raises even when nothing changed.
    /// </summary>
    private long _contentVersion;
    private const uint BatchSize = 250;
    private const string LibraryDefaultSeededKey = "LibraryDefaultSeeded";
    private const string PendingRescanKey = "PendingRescanRoots";
    private const string IndexSchemaVersionKey = "IndexSchemaVersion";
    // Bump this to force a full index rebuild when the parsing logic changes.
    private const string IndexSchemaVersion = "4";
    /// <summary>
    /// Settings flag that records that exclusions have been applied to the index at least once;
    /// until it reads "True", refresh forces rebuilds.
    /// </summary>
    public const string ExclusionsIndexSyncedKey = "ExclusionsIndexSynced";
    private static readonly char[] PendingRescanSeparators = { '|' };
    /// <summary>
    /// Used both as the media kind of an item and as the folder kind passed to the library-folder
    /// database calls.
    /// </summary>
    private const string KindVideo = "Video";
    private const string KindImage = "Image";
    private const string KindAudio = "Audio";
    /// <summary>
    /// In-memory rescan requests; each is consumed when ReindexChangedRootsAsync checks that root,
    /// while the persisted copy lives under PendingRescanKey.
    /// </summary>
    private readonly HashSet<string> _forcedRescanRoots =
        new(StringComparer.OrdinalIgnoreCase);

    public event EventHandler? VideosChanged;

    public long ContentVersion
    {
        // Read under the lock because a long cannot be assumed to be read atomically on every
        // platform.
        get { lock (_sync) return _contentVersion; }
    }

    private void BumpContentVersion()
    {
        lock (_sync) _contentVersion++;
    }

    public bool IsLoaded
    {
        get { lock (_sync) return _loaded; }
    }

    public bool IsLoading
    {
        get { lock (_sync) return _loading; }
    }

    public bool IsRefreshing
    {
        get { lock (_sync) return _refreshing; }
    }

    public IReadOnlyList<Video> Videos
    {
        get
        {
            // Builds a new flattened list on each call, so the caller can enumerate it without
            // holding the lock, but it does not see later changes.
            lock (_sync)
                return _roots.SelectMany(r => r.Videos).ToList();
        }
    }

    public Video? GetVideoByPath(string? path)
    {
        // Null or empty paths return null before the lock is taken; matching ignores case through
        // the dictionary's comparer.
        if (string.IsNullOrEmpty(path)) return null;
        lock (_sync)
        {
            return _videosByPath.TryGetValue(path, out var v) ? v : null;
        }
    }

    /// <summary>
    /// Drops all in-memory state, including the shared build task, so the next EnsureLoadedAsync
    /// starts a fresh load; the database and settings are left as they are.
    /// </summary>
    public void Reset()
    {
        lock (_sync)
        {
            _roots.Clear();
            _videosByPath.Clear();
            _forcedRescanRoots.Clear();
            _loaded = false;
            _loading = false;
            _refreshing = false;
            _refreshQueued = false;
            _buildTask = null;
        }

        // Signals outside the lock so handlers can read the cache again without deadlocking.
        BumpContentVersion();
        VideosChanged?.Invoke(this, EventArgs.Empty);
    }

    public Task EnsureLoadedAsync()
    {
        lock (_sync)
        {
            // A load that has completed, even one that failed, returns at once; a load in progress
            // hands back the same task.
            if (_loaded) return Task.CompletedTask;
            if (_buildTask is not null) return _buildTask;

            _loading = true;
            // RunContinuationsAsynchronously keeps awaiting callers from resuming inline on the
            // background thread while it sets the result.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _buildTask = tcs.Task;

            _ = RunBackground(async () =>
            {
                try
                {
                    // Waits for the app's database readiness task when one exists, because seeding
                    // and loading both query the database.
                    if (App.DatabaseReadyTask is { } ready)
                        await ready;

                    await SeedDefaultFoldersAsync();
                    await LoadIndexIntoMemoryAsync();

                    lock (_sync)
                    {
                        _loaded = true;
                        _loading = false;
                    }
                    // The result is set before the refresh starts, so callers can use the stored
                    // index while the disk check runs.
                    tcs.TrySetResult(true);

                    // Not awaited: the disk comparison happens after load and reports through
                    // VideosChanged.
                    _ = RefreshAsync();
                }
                catch (Exception ex)
                {
                    StartupDiagnostics.Log("Library index load failed", ex);
                    lock (_sync)
                    {
                        _loading = false;
                        // A failed load still marks the cache loaded, so later EnsureLoadedAsync
                        // calls return a completed task rather than retrying; only this call's
                        // task carries the exception.
                        _loaded = true;
                    }
                    tcs.TrySetException(ex);
                }
            });

            return _buildTask;
        }
    }

    // All folder/index work uses a dedicated thread pinned at BelowNormal
    // priority, so it is preempted by Normal/High-priority threads and
    // playback does not wait on long-running folder operations.
    private static Task RunBackground(Func<Task> work)
    {
        // The returned task, not the thread, reports completion; exceptions from work are caught
        // inside the thread body and passed to this task instead of escaping the thread.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new System.Threading.Thread(async () =>
        {
            try
            {
                await work();
                tcs.TrySetResult(true);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        })
        {
            // A background thread does not keep the process alive at shutdown.
            IsBackground = true,
            Priority = System.Threading.ThreadPriority.BelowNormal
        };
        thread.Start();
        return tcs.Task;
    }

    private static HashSet<string> LoadPendingRescanRoots()
    {
        // Stored as one '|'-joined string; for example "C:\A||D:\B" loads as {C:\A, D:\B}, because
        // empty entries are dropped and matching ignores case.
        if (AppSettings.Values.TryGetValue(PendingRescanKey, out var value) &&
            !string.IsNullOrEmpty(value?.ToString()))
        {
            return new HashSet<string>(
                value.ToString()!.Split(PendingRescanSeparators, StringSplitOptions.RemoveEmptyEntries),
                StringComparer.OrdinalIgnoreCase);
        }
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    private static void SavePendingRescanRoots(HashSet<string> pending)
    {
        // An empty set saves an empty string, which LoadPendingRescanRoots reads back as an empty
        // set.
        AppSettings.Values.SaveString(PendingRescanKey, string.Join("|", pending));
    }

    private static bool IsIndexSchemaCurrent()
    {
        // A missing key counts as outdated, so a first run also triggers the one-time full
        // rebuild.
        return AppSettings.Values.TryGetValue(IndexSchemaVersionKey, out var v) &&
            v?.ToString() == IndexSchemaVersion;
    }

    public Task RefreshAsync()
    {
        Task? buildTask;
        lock (_sync)
        {
            // The build task is captured inside the lock so the refresh can wait for the load that
            // was running when it was requested.
            buildTask = _buildTask;
            if (_refreshing)
            {
                // Requests made during a refresh coalesce: any number of them cause exactly one
                // more run after the current one, and the caller gets a completed task instead of
                // the running refresh.
                _refreshQueued = true;
                return Task.CompletedTask;
            }
            _refreshing = true;
        }

        return RunBackground(async () =>
        {
            try
            {
                if (buildTask is not null)
                    await Task.WhenAny(buildTask);
                if (!IsLoaded)
                    await EnsureLoadedAsync();

                // Seeding is repeated here because RefreshAsync can be called before any load has
                // run; it returns at once once the seeded flag is set.
                await SeedDefaultFoldersAsync();
                await ReindexChangedRootsAsync();
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("Library refresh failed", ex);
            }
            finally
            {
                bool runAgain;
                lock (_sync)
                {
                    _refreshing = false;
                    runAgain = _refreshQueued;
                    _refreshQueued = false;
                }
                // The follow-up run starts after _refreshing is cleared, so it does not just queue
                // itself again.
                if (runAgain) _ = RefreshAsync();
            }
        });
    }

    public void MarkRootForRescan(string? rootPath)
    {
        lock (_sync)
        {
            // Only roots currently in memory are marked when no path is given, so folders not yet
            // loaded are not included.
            if (string.IsNullOrEmpty(rootPath))
            {
                // Null means "rescan everything".
                foreach (var r in _roots)
                    _forcedRescanRoots.Add(r.Path);
            }
            else
            {
                _forcedRescanRoots.Add(rootPath);
            }
        }

        // Persist so the rescan survives an app restart before the next
        // refresh completes.
        PersistPendingRescanRoots();
    }

    private void PersistPendingRescanRoots()
    {
        HashSet<string> pending;
        lock (_sync)
        {
            // Merges with the stored set instead of overwriting it, so requests persisted in an
            // earlier session and not yet served are kept.
            pending = LoadPendingRescanRoots();
            pending.UnionWith(_forcedRescanRoots);
        }
        SavePendingRescanRoots(pending);
    }

    public void RemoveFromCacheAndNotify(string path, bool isDirectory)
    {
        lock (_sync)
        {
            foreach (var root in _roots)
            {
                // Matches the exact path, or, for a directory, anything under path plus a
                // backslash; for example "D:\Media" removes "D:\Media\a.mp4" but not
                // "D:\MediaOld\b.mp4".
                root.Videos.RemoveAll(v =>
                {
                    var p = v.Path;
                    if (p is null) return false;
                    if (string.Equals(p, path, StringComparison.OrdinalIgnoreCase))
                    {
                        _videosByPath.Remove(p);
                        return true;
                    }
                    if (isDirectory && p.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase))
                    {
                        _videosByPath.Remove(p);
                        return true;
                    }
                    return false;
                });
            }
        }

        // The version bump and event happen even when nothing matched.
        BumpContentVersion();
        VideosChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task AddFileToCacheAsync(string path)
    {
        if (string.IsNullOrEmpty(path)) return;

        // Files outside every library folder are ignored, since each video must belong to a root.
        var rootPath = await LibraryFolderHelper.ResolveRootPathAsync(path);
        if (string.IsNullOrEmpty(rootPath)) return;

        // Skip files that live under a user-excluded folder — otherwise a
        // single file drop re-introduces a video that a previous rebuild
        // had purged.
        var exclusions = await DbHelper.GetExcludedPaths();
        foreach (var ex in exclusions)
        {
            if (ex.IsDirectory)
            {
                // A directory exclusion matches only strictly inside that folder, using the same
                // backslash prefix rule as RemoveFromCacheAndNotify; file exclusions need an
                // exact, case-insensitive match.
                if (path.StartsWith(ex.Path + "\\", StringComparison.OrdinalIgnoreCase))
                    return;
            }
            else if (string.Equals(ex.Path, path, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        StorageFile file;
        try
        {
            // Any failure to open the file, such as a missing file or denied access, ends the add
            // silently.
            file = await StorageFile.GetFileFromPathAsync(path);
        }
        catch
        {
            return;
        }

        var indexed = new MediaItemData
        {
            Path = path,
            Title = file.DisplayName,
            Kind = FileHelper.IsImagePath(path) ? KindImage
                : FileHelper.IsAudioPath(path) ? KindAudio
                : KindVideo,
            RootPath = rootPath
        };

        // The database row is written before the memory update and even when the root is not
        // loaded in memory.
        await DbHelper.AddMediaItem(indexed);

        var video = BuildVideoAsync(indexed);
        if (video is null) return;

        lock (_sync)
        {
            var root = _roots.FirstOrDefault(r =>
                string.Equals(r.Path, rootPath, StringComparison.OrdinalIgnoreCase));
            // Insertion is skipped when the root is not in memory or the path is already listed,
            // so a repeated drop does not create a duplicate.
            if (root is not null && !root.Videos.Any(v =>
                    string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                InsertVideoByPath(root, video);
            }
        }

        BumpContentVersion();
        VideosChanged?.Invoke(this, EventArgs.Empty);
    }

    private void InsertVideoByPath(RootLibrary root, Video video)
    {
        // Upper-bound binary search: lo ends at the first entry that sorts after the new path, so
        // equal paths go after existing ones. For example, inserting "b" into ["a","c"]: mid=1
        // gives "c", so hi=1; mid=0 gives "a", so lo=1; the insert lands at index 1.
        int lo = 0, hi = root.Videos.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            var midPath = root.Videos[mid].Path;
            // An entry with a null path is treated as sorting after every path, which moves the
            // search left.
            if (midPath is null || string.Compare(video.Path, midPath, StringComparison.OrdinalIgnoreCase) < 0) hi = mid;
            else lo = mid + 1;
        }
        root.Videos.Insert(lo, video);
        // Keeps the path map in step with the sorted list.
        if (video.Path is { } p) _videosByPath[p] = video;
    }

    internal async Task ApplyItemsToRootAsync(
        RootLibrary root,
        List<MediaItemData> items)
    {
        // Removals and additions are staged separately: removals happen under
        // the first lock, new videos are built outside the lock and inserted
        // under a second one.
        List<Video> added;
        List<MediaItemData> toAdd;
        List<Video> removed;
        lock (_sync)
        {
            // An unknown root is adopted as the passed object itself, so later lookups by path
            // find it.
            var r = _roots.FirstOrDefault(x => string.Equals(x.Path, root.Path, StringComparison.OrdinalIgnoreCase));
            if (r is null)
            {
                r = root;
                _roots.Add(r);
            }

            // Stage the diff: only clear paths that are gone from the scan,
            // and only append paths that weren't already in memory.
            var newPaths = new HashSet<string>(items.Select(i => i.Path), StringComparer.OrdinalIgnoreCase);
            // Videos whose paths appear in the new scan are kept as the same objects, so their
            // existing state survives; only the set of paths is compared.
            var removedSnapshot = r.Videos.Where(v => v.Path is not null && !newPaths.Contains(v.Path)).ToList();
            var existing = new HashSet<string>(
                r.Videos.Select(v => v.Path).Where(p => p is not null)!,
                StringComparer.OrdinalIgnoreCase);
            var addedSnapshot = items.Where(i => !existing.Contains(i.Path)).ToList();

            foreach (var v in removedSnapshot)
            {
                r.Videos.Remove(v);
                if (v.Path is { } p) _videosByPath.Remove(p);
            }

            removed = removedSnapshot;
            toAdd = addedSnapshot;
        }

        // Files gone from disk go to the missing-files log ("Library"), with the playlists they were in.
        var vanished = removed.Select(v => v.Path!).Where(p => !File.Exists(p)).ToList();
        if (vanished.Count > 0)
            await DbHelper.RecordMissingMediaAsync("Library", vanished, pathExtraSections: await LibraryFolderHelper.ResolveMissingCategoriesAsync(vanished));

        // Returns only after the missing-file log, so vanished files are recorded even on a
        // no-change pass.
        if (removed.Count == 0 && toAdd.Count == 0) return;

        // Build the new videos up-front, sorted by path before they are
        // inserted into the sorted list.
        toAdd.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));
        added = new List<Video>();
        foreach (var indexed in toAdd)
        {
            var video = BuildVideoAsync(indexed);
            if (video is not null) added.Add(video);
        }

        lock (_sync)
        {
            // The root is looked up again because _roots may change between the two locks; if the
            // root has gone, the built videos are discarded.
            var cur = _roots.FirstOrDefault(r =>
                string.Equals(r.Path, root.Path, StringComparison.OrdinalIgnoreCase));
            if (cur is not null)
            {
                foreach (var v in added) InsertVideoByPath(cur, v);
            }
        }

        BumpContentVersion();
        VideosChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task<bool> ReindexChangedRootsAsync()
    {
        // Roots are reloaded from the database each time, so folders added or removed since the
        // last pass are picked up here.
        var roots = await LoadRootsAsync();
        bool reindexed = false;
        var exclusions = await DbHelper.GetExcludedPaths();
        var excludedDirs = new HashSet<string>(
            exclusions.Where(e => e.IsDirectory).Select(e => e.Path),
            StringComparer.OrdinalIgnoreCase);
        var excludedFiles = new HashSet<string>(
            exclusions.Where(e => !e.IsDirectory).Select(e => e.Path),
            StringComparer.OrdinalIgnoreCase);

        // Until the exclusions have been synced into the index once,
        // previously-excluded files may still be indexed.
        bool synced = AppSettings.Values.ContainsKey(ExclusionsIndexSyncedKey) &&
            AppSettings.Values[ExclusionsIndexSyncedKey]?.ToString() == "True";

        // Roots that hold exclusions, and roots with a pending rescan request.
        // The count check below can't see a rename because the total stays the
        // same, so these flags force the rebuild it needs.
        var excludedRoots = new HashSet<string>(
            exclusions.Select(e => e.RootPath).Where(r => !string.IsNullOrEmpty(r)),
            StringComparer.OrdinalIgnoreCase);

        var pendingRescans = LoadPendingRescanRoots();

        // One-shot after an index format change: rebuilds every folder once.
        bool needsFullRebuild = !IsIndexSchemaCurrent();

        // forceAll rebuilds every root when the schema is outdated, or when exclusions were never
        // synced and nothing more specific (pending rescans, roots with exclusions) narrows the
        // work.
        bool forceAll = needsFullRebuild || (!synced && pendingRescans.Count == 0 && excludedRoots.Count == 0);
        foreach (var root in roots)
        {
            // Count walk, only used to decide "did anything change?". The
            // rebuild path does the full walk.
            int diskCount;
            // The count runs the full filtered scan and discards the items; -1 means the folder is
            // missing or the scan threw.
            try { diskCount = await CountVideosAsync(root, excludedDirs, excludedFiles); }
            catch { diskCount = -1; }
            root.FileCount = diskCount;
            // An unreadable root keeps its previous index untouched.
            if (diskCount < 0) continue;

            bool forced;
            // Remove both checks and consumes the in-memory request; the persisted copy in
            // pendingRescans is dropped only after a successful apply.
            lock (_sync) forced = _forcedRescanRoots.Remove(root.Path);
            forced |= pendingRescans.Contains(root.Path);
            forced |= (!synced && excludedRoots.Contains(root.Path));
            forced |= forceAll;

            // Backstop: the database had items for this root but the live
            // cache is empty, so rebuild it.
            int liveCount;
            lock (_sync)
                liveCount = _roots.FirstOrDefault(r => string.Equals(r.Path, root.Path, StringComparison.OrdinalIgnoreCase))?.Videos.Count ?? 0;
            bool librariesEmpty = root.PersistedItemCount > 0 && liveCount == 0;

            // With no stored count (negative), reindex only when memory is empty; otherwise
            // compare counts. For example, stored 120 and disk 118 triggers a rebuild, while
            // stored 120 and disk 120 with 0 in memory triggers one through librariesEmpty.
            var needsReindex =
                (root.PersistedItemCount < 0
                    ? liveCount == 0
                    : root.FileCount != root.PersistedItemCount)
                || librariesEmpty
                || forced;

            if (!needsReindex)
            {
                // Backfill: a root whose item count was never written gets the
                // live count persisted so later sessions can use the count check.
                if (root.PersistedItemCount < 0 && liveCount > 0)
                {
                    await DbHelper.UpdateLibraryFolderItemCount(root.Path, KindVideo, liveCount);
                    root.PersistedItemCount = liveCount;
                }
                continue;
            }

            reindexed = true;

            try
            {
                var items = new List<MediaItemData>();
                // The scan runs on the thread pool so this background thread is not blocked by the
                // synchronous directory walk.
                await Task.Run(() => ScanFolderFast(root.Path, root, items, excludedDirs, excludedFiles));

                if (PrivacyManager.IsPrivate)
                {
                    StartupDiagnostics.Log("LibraryCache: index save skipped (private mode)");
                }
                else
                {
                    // Replace this root's index in one operation.
                    await DbHelper.ReplaceMediaItemsForRoot(root.Path, items);
                }
                // In private mode the folder's item count and memory are still updated, though the
                // item rows are not saved.
                await DbHelper.UpdateLibraryFolderItemCount(root.Path, KindVideo, items.Count);
                root.PersistedItemCount = items.Count;
                root.FileCount = items.Count;

                await ApplyItemsToRootAsync(root, items);
                // The persisted request is cleared only when the rebuild has been applied; a
                // failed scan below keeps it for the next launch.
                pendingRescans.Remove(root.Path);
            }
            catch
            {
                // Leave this root's previous index untouched on scan failure.
            }
        }

        if (!synced)
        {
            AppSettings.Values.SaveString(ExclusionsIndexSyncedKey, "True");
            // Marking reindexed here makes this first synced pass bump the version and start the
            // catch-up even if no root was rebuilt.
            reindexed = true;
        }

        if (needsFullRebuild)
        {
            // Saved after the loop, even if some roots failed to rebuild.
            AppSettings.Values.SaveString(IndexSchemaVersionKey, IndexSchemaVersion);
        }

        bool rootsRemoved, orderChanged;
        lock (_sync)
        {
            var paths = new HashSet<string>(roots.Select(r => r.Path), StringComparer.OrdinalIgnoreCase);
            // Drop rescan requests for roots that no longer exist (folder
            // removed while its rescan was pending) so they don't resurface on
            // every future launch.
            pendingRescans.RemoveWhere(r => !paths.Contains(r));
            // Requests added during this pass, or not consumed because their root was unreadable,
            // are carried into the saved set.
            pendingRescans.UnionWith(_forcedRescanRoots);
            rootsRemoved = _roots.RemoveAll(r => !paths.Contains(r.Path)) > 0;
            var order = roots.Select(r => r.Path).ToList();
            var previous = _roots.Select(r => r.Path).ToList();
            // Reorders memory to match the database's folder order; roots not in the list were
            // already removed, so every IndexOf is valid.
            _roots.Sort((a, b) => order.IndexOf(a.Path).CompareTo(order.IndexOf(b.Path)));
            orderChanged = !previous.SequenceEqual(_roots.Select(r => r.Path), StringComparer.OrdinalIgnoreCase);
        }

        SavePendingRescanRoots(pendingRescans);

        try
        {
            // Clears index rows for roots no longer listed as folders; this list comes straight
            // from the database, so folders that only failed to open this session keep their rows.
            var (removedRows, walBefore, didVacuum) = await DbHelper.RemoveMediaItemsForMissingRootsAsync(
                (await DbHelper.GetLibraryFolders(KindVideo))
                .Select(d => d.Path)
                .Where(p => !string.IsNullOrEmpty(p))
                .ToList());

            if ((removedRows > 0 || walBefore > 0) || didVacuum)
            {
                PerfLog.Mark(
                    $"LibraryCache: orphan index cleanup removed={removedRows} walBefore={walBefore / 1024}KB vacuumed={didVacuum}");
            }
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("Orphan index cleanup failed", ex);
        }

        if (rootsRemoved || orderChanged || reindexed)
        {
            BumpContentVersion();
        }

        // Always raised, even when nothing changed; ContentVersion shows whether anything did.
        VideosChanged?.Invoke(this, EventArgs.Empty);

        // Only run the background catch-up when something was actually
        // reindexed; otherwise the library is already up to date.
        if (reindexed) StereoScanService.RunBackgroundCatchUpAsync();

        return reindexed;
    }

    private async Task LoadIndexIntoMemoryAsync()
    {
        // Only folders whose storage folder can be opened become roots, so the rows of any other
        // folder are not loaded.
        var freshRoots = await LoadRootsAsync();
        var indexed = await DbHelper.GetMediaItemsForRoots(freshRoots.Select(r => r.Path).ToList());

        lock (_sync)
        {
            _roots.Clear();
            _videosByPath.Clear();
            _roots.AddRange(freshRoots);

            // Group once instead of filtering the items per root.
            var groups = indexed
                .GroupBy(i => i.RootPath)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            foreach (var root in freshRoots)
            {
                if (!groups.TryGetValue(root.Path, out var items)) continue;

                // Sorting before appending establishes the sorted-by-path order that
                // InsertVideoByPath relies on later.
                items.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));
                foreach (var item in items)
                {
                    // Items are filtered by the root's current include flags, so turning a kind
                    // off hides stored items without touching the database; items with any other
                    // Kind value pass through.
                    if (item.Kind == KindVideo && !root.IncludeVideo) continue;
                    if (item.Kind == KindImage && !root.IncludeImage) continue;
                    if (item.Kind == KindAudio && !root.IncludeMusic) continue;

                    var video = BuildVideoAsync(item);
                    if (video is null) continue;

                    root.Videos.Add(video);
                    if (!string.IsNullOrEmpty(item.Path))
                        _videosByPath[item.Path] = video;
                }
            }
        }

        BumpContentVersion();
        VideosChanged?.Invoke(this, EventArgs.Empty);

        // Runs after the event, so the list is already visible while thumbnails start.
        WarmUpFirstSet();
    }

    private void WarmUpFirstSet()
    {
        // After the cache is built, start thumbnails for the first 40 items.
        List<Video> first;
        lock (_sync)
        {
            // Takes the first 40 across roots in root order, copied under the lock so the
            // thumbnail calls run outside it.
            first = _roots
                .SelectMany(r => r.Videos)
                .Take(40)
                .ToList();
        }

        foreach (var v in first)
            v.EnsureThumbnailAsync();
    }

    private static Video? BuildVideoAsync(MediaItemData item)
    {
        try
        {
            // A constructor failure yields null, so one bad item is skipped instead of stopping
            // the whole batch.
            return new Video(item.Path!, item.Title, item.Duration);
        }
        catch
        {
            return null;
        }
    }

    public static async Task SeedDefaultFoldersAsync()
    {
        // Runs once per settings store: after the flag is set, later calls return at once.
        if (AppSettings.Values.ContainsKey(LibraryDefaultSeededKey) &&
            AppSettings.Values[LibraryDefaultSeededKey]?.ToString() == "True")
        {
            return;
        }

        var defaults = new[]
        {
            (Environment.SpecialFolder.MyVideos, "Videos"),
            (Environment.SpecialFolder.MyPictures, "Pictures"),
            (Environment.SpecialFolder.MyMusic, "Music")
        };

        var existingVideo = await DbHelper.GetLibraryFolders(KindVideo);
        var existing = existingVideo;

        foreach (var (special, title) in defaults)
        {
            string? folderPath = null;
            try { folderPath = Environment.GetFolderPath(special); } catch { folderPath = null; }
            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath)) continue;
            // Already-registered folders are skipped by a case-insensitive path match, so seeding
            // never duplicates a folder the user added.
            if (existing.Any(d => string.Equals(d.Path, folderPath, StringComparison.OrdinalIgnoreCase))) continue;

            try
            {
                var storageFolder = await StorageFolder.GetFolderFromPathAsync(folderPath);
                var path = storageFolder.Path;
                // All three defaults, including Pictures and Music, are registered with the video
                // folder kind.
                var name = storageFolder.DisplayName ?? title;
                await DbHelper.AddLibraryFolder(path, name, KindVideo);
            }
            catch
            {
                // Seeding is best-effort — don't let one failure block the rest.
            }
        }

        // The flag is saved even if every folder was skipped or failed, so seeding is not retried.
        AppSettings.Values.SaveString(LibraryDefaultSeededKey, "True");
    }

    private static async Task<List<RootLibrary>> LoadRootsAsync()
    {
        var result = new List<RootLibrary>();
        foreach (var data in await DbHelper.GetLibraryFolders(KindVideo))
        {
            var rootFolder = await LibraryFolderHelper.BuildFolderAsync(data);
            // Folders that cannot be opened are left out for this pass only; their database rows
            // stay.
            if (rootFolder?.MyStorageFolder is null) continue;

            result.Add(new RootLibrary
            {
                Path = rootFolder.MyStorageFolder.Path,
                Folder = rootFolder.MyStorageFolder,
                PersistedItemCount = data.ItemCount,
                IncludeVideo = data.IncludeVideo,
                IncludeImage = data.IncludeImage,
                IncludeMusic = data.IncludeMusic
            });
        }
        return result;
    }

    // Fast recursive scan - no metadata, just files
    internal static void ScanFolderFast(
        string folderPath,
        RootLibrary root,
        List<MediaItemData> items,
        HashSet<string> excludedDirs,
        HashSet<string> excludedFiles)
    {
        // Appends to the caller's list; a missing folder or a root with every kind turned off adds
        // nothing.
        if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath)) return;
        if (!root.IncludeVideo && !root.IncludeImage && !root.IncludeMusic) return;

        // Build the extension set from the root's include flags.
        var types = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only kinds the root includes contribute extensions, so the extension check also enforces
        // the include flags.
        if (root.IncludeVideo) foreach (var ext in FileHelper.VideoFileTypes) types.Add(ext);
        if (root.IncludeImage) foreach (var ext in FileHelper.ImageFileTypes) types.Add(ext);
        if (root.IncludeMusic) foreach (var ext in FileHelper.AudioFileTypes) types.Add(ext);

        try
        {
            ScanDirectoryRecursive(new DirectoryInfo(folderPath), root, items, types, excludedDirs, excludedFiles);
        }
        catch
        {
            // Ignore access errors
        }
    }

    private static void ScanDirectoryRecursive(
        DirectoryInfo dir,
        RootLibrary root,
        List<MediaItemData> items,
        HashSet<string> types,
        HashSet<string> excludedDirs,
        HashSet<string> excludedFiles)
    {
        // Checked on entry so an excluded root folder is skipped as well; matching uses the exact
        // full path, ignoring case.
        if (excludedDirs.Contains(dir.FullName)) return;

        try
        {
            // Add files in this directory
            foreach (var file in dir.EnumerateFiles())
            {
                var fullPath = file.FullName;
                // File exclusions also need an exact, case-insensitive full-path match.
                if (excludedFiles.Contains(fullPath)) continue;

                var ext = file.Extension; // includes leading dot
                if (types.Contains(ext))
                {
                    // The helper checks choose the kind: image first, then video, then audio; a
                    // matching extension that no helper recognises is skipped.
                    var kind = FileHelper.IsImagePath(fullPath) ? KindImage
                        : FileHelper.IsVideoPath(fullPath) ? KindVideo
                        : FileHelper.IsAudioPath(fullPath) ? KindAudio
                        : null;
                    if (kind is null) continue;

                    items.Add(new MediaItemData
                    {
                        Path = fullPath,
                        Title = Path.GetFileNameWithoutExtension(file.Name),
                        Kind = kind,
                        RootPath = root.Path
                    });
                }
            }
        }
        catch
        {
            // Skip files we can't access
        }

        // Kept in a separate try so a folder whose files cannot be listed is still descended into.
        try
        {
            // Recurse into subdirectories (skip hidden/system folders)
            foreach (var subDir in dir.EnumerateDirectories())
            {
                // Hidden and system folders are pruned along with everything beneath them.
                if (subDir.Attributes.HasFlag(System.IO.FileAttributes.Hidden) ||
                    subDir.Attributes.HasFlag(System.IO.FileAttributes.System))
                    continue;
                if (excludedDirs.Contains(subDir.FullName)) continue;

                // Recursion depth follows folder depth, and items are appended in walk order,
                // unsorted.
                ScanDirectoryRecursive(subDir, root, items, types, excludedDirs, excludedFiles);
            }
        }
        catch
        {
            // Skip directories we can't access
        }
    }

    // Recursive file count for the change-detection check. Uses the same
    // extension filter and exclusion logic as the rebuild scan.
    private static Task<int> CountVideosAsync(
        RootLibrary rootLibrary,
        HashSet<string> excludedDirs,
        HashSet<string> excludedFiles)
    {
        // Counts by running the same scan as the rebuild, so the number can be compared directly
        // with the stored item count.
        return Task.Run(() =>
        {
            try
            {
                var folderPath = rootLibrary?.Path;
                // -1 signals a missing or unreadable folder, which the caller uses to leave that
                // root's index alone.
                if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath)) return -1;

                var items = new List<MediaItemData>();
                ScanFolderFast(folderPath, rootLibrary!, items, excludedDirs, excludedFiles);
                return items.Count;
            }
            catch
            {
                return -1;
            }
        });
    }
}
