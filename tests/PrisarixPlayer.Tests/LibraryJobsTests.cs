/*
 * Exercises the media library against temp folders and the test database, through the same static
 * services the app uses. DbHelper stores folders, items and exclusions, LibraryCache.Current holds
 * the in-memory index, and other helpers watch folders, sort, and cache thumbnails and covers.
 * Only the shared cache is reset before each test, so every test uses its own folder names and
 * filters results by path or root. RescanAsync performs one root's rescan. OnOneThread runs the
 * view-model tests on a single queued thread, so that their debounced passes run one after
 * another.
 */
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.Services;
using VallaTix.ViewModels;
using Xunit;

namespace PrisarixPlayer.Tests;

/// <summary>
/// The media library on temp folders: library folders, scan and cache, exclusions, the followed
/// folder's watcher, sorting and search, thumbnail budget and caches. LibraryCache takes its roots from
/// StorageFolder (WinRT, Windows only), so the tests hand it a root and run the per-root step of its rescan.
/// </summary>
public class LibraryJobsTests
{
    /// <summary>
    /// One shared instance serves every test in the class, which is why the constructor resets it.
    /// </summary>
    private static LibraryCache Cache => LibraryCache.Current;

    /// <summary>
    /// xunit builds a new instance for each test, so this runs before every test.
    /// </summary>
    public LibraryJobsTests()
    {
        TestDb.Ensure();
        Cache.Reset();
    }

    private static string NewDir(string name)
    {
        // The lib4- prefix keeps these folders apart from those of other test classes in the same
        // test folder. An existing folder is returned as it is.
        var dir = Path.Combine(TestDb.Folder, "lib4-" + name);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Creates any missing parent folders, so a relative path such as sub/d.mkv works. The optional
    /// time sets the file's last write time, which the date sort reads. Every file holds the single
    /// text "x", which the cover test reads back as image bytes.
    /// </summary>
    private static string Write(string dir, string relative, DateTime? modifiedUtc = null)
    {
        var path = Path.Combine(dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
        if (modifiedUtc is { } t) File.SetLastWriteTimeUtc(path, t);
        return path;
    }

    /// <summary>The per-root step of LibraryCache.ReindexChangedRootsAsync: scan with the stored exclusions, replace the root's index, apply the diff to the cache.</summary>
    private static async Task RescanAsync(RootLibrary root)
    {
        var exclusions = await DbHelper.GetExcludedPaths();
        // Exclusions are split into folder and file sets, compared without case, so a stored path
        // matches whatever its casing.
        var dirs = new HashSet<string>(exclusions.Where(e => e.IsDirectory).Select(e => e.Path), StringComparer.OrdinalIgnoreCase);
        var files = new HashSet<string>(exclusions.Where(e => !e.IsDirectory).Select(e => e.Path), StringComparer.OrdinalIgnoreCase);
        var items = new List<MediaItemData>();
        // ScanFolderFast fills items in place and skips anything in either set.
        LibraryCache.ScanFolderFast(root.Path, root, items, dirs, files);
        await DbHelper.ReplaceMediaItemsForRoot(root.Path, items);
        // The tests below show how this step applies the diff: it raises VideosChanged once when
        // the root's items differ, and not at all when nothing changed. It also keeps the same
        // Video object for a path that stays.
        await Cache.ApplyItemsToRootAsync(root, items);
    }

    /// <summary>
    /// Builds rows in memory without touching disk, all of kind Video, with the file name without
    /// its extension as title. It fills the cache directly.
    /// </summary>
    private static List<MediaItemData> Items(string root, params string[] paths) =>
        paths.Select(p => new MediaItemData { Path = p, Title = Path.GetFileNameWithoutExtension(p), Kind = "Video", RootPath = root }).ToList();

    /// <summary>
    /// Asserts compare this array in order, so they depend on the order the cache keeps.
    /// </summary>
    private static string[] CachedPaths() => Cache.Videos.Select(v => v.Path!).ToArray();

    /// <summary>
    /// Folder entries are dropped, leaving only the titles of media items.
    /// </summary>
    private static string[] Titles(IEnumerable<IVideoFolder> items) => items.OfType<Video>().Select(v => v.Title!).ToArray();

    private static async Task Until(Func<bool> done, string what)
    {
        // Polls at most 100 times, 20 ms apart, so about two seconds. It then checks once more so
        // that a failure reports the message.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(20);
        Assert.True(done(), what);
    }

    /// <summary>
    /// The setting holds the roots waiting for a rescan, separated by "|". A missing or null value
    /// becomes an empty string.
    /// </summary>
    private static string PendingRescans() =>
        AppSettings.Values.TryGetValue("PendingRescanRoots", out var v) ? v?.ToString() ?? "" : "";

    // ── Library folders ──

    [Fact]
    public async Task AMovedFolderIsRelocatedWithItsMediaQueuedForRescanAndThenRemoved()
    {
        // The old root is never created on disk, which imitates a folder that was moved away. Only
        // the new one exists.
        var oldRoot = Path.Combine(TestDb.Folder, "lib4-moved-away");
        var newRoot = NewDir("moved-here");
        var clip = Write(newRoot, "clip.mp4");
        await DbHelper.AddLibraryFolder(oldRoot, "moved-away", "Video");
        await DbHelper.AddMediaItem(new MediaItemData { Path = Path.Combine(oldRoot, "clip.mp4"), Title = "clip", Kind = "Video", RootPath = oldRoot });
        await DbHelper.UpdateLibraryFolderItemCount(oldRoot, "Video", 1);
        Assert.Contains(await LibraryFolderHelper.GetFoldersAsync("Video"), f => f.KeyPath == oldRoot);
        Assert.Equal(1, (await DbHelper.GetLibraryFolders("Video")).Single(f => f.Path == oldRoot).ItemCount);

        // The path typed in the relocate dialog may end in a separator.
        Assert.True((await LibraryFolderHelper.RelocateFolderAsync(oldRoot, newRoot + "/", "Video")).Success);

        // Relocation rewrote the item's path under the new root and queued that root for a rescan.
        Assert.Equal(new[] { clip }, (await DbHelper.GetMediaItemsForRoots(new[] { newRoot })).Select(m => m.Path));
        Assert.Contains(newRoot, PendingRescans().Split('|'));
        Assert.Equal(newRoot, await LibraryFolderHelper.ResolveRootPathAsync(clip));

        // Removal drops the folder row and its media, so the clip no longer resolves to any root.
        await LibraryFolderHelper.RemoveFolderAsync(new Folder { PersistedPath = newRoot }, "Video");
        Assert.DoesNotContain(await DbHelper.GetLibraryFolders("Video"), f => f.Path == newRoot);
        Assert.Empty(await DbHelper.GetMediaItemsForRoots(new[] { newRoot }));
        Assert.Null(await LibraryFolderHelper.ResolveRootPathAsync(clip));
    }

    [Fact]
    public async Task AFileBelongsToTheLongestLibraryRootAboveIt()
    {
        // These folders need not exist on disk; only the stored rows matter.
        await DbHelper.AddLibraryFolder("/lib4r/media", "media", "Video");
        await DbHelper.AddLibraryFolder("/lib4r/media/films", "films", "Video");
        await DbHelper.AddLibraryFolder("/lib4r/photos", "photos", "Image");

        // Both /lib4r/media and /lib4r/media/films lie above the file, and the longer one wins.
        Assert.Equal("/lib4r/media/films", await LibraryFolderHelper.ResolveRootPathAsync("/lib4r/media/films/a.mp4"));
        // Matching ignores case, and the stored casing is returned.
        Assert.Equal("/lib4r/media", await LibraryFolderHelper.ResolveRootPathAsync("/LIB4R/media/b.mp4"));
        // Only the video library's folders own media.
        Assert.Null(await LibraryFolderHelper.ResolveRootPathAsync("/lib4r/photos/c.jpg"));
    }

    // ── Scan and cache ──

    [Fact]
    public async Task AScannedFolderFillsTheCacheAndTheDatabaseAndTellsTheViews()
    {
        var dir = NewDir("scan");
        var clip = Write(dir, "a.mp4");
        var photo = Write(dir, "b.jpg");
        Write(dir, "c.mp3");                  // music is not taken from this folder
        Write(dir, "notes.txt");
        var nested = Write(dir, "sub/d.mkv");
        Write(dir, ".hidden/e.mp4");          // hidden folders are skipped
        await DbHelper.AddLibraryFolder(dir, "scan", "Video");
        var changes = 0;
        EventHandler count = (_, _) => changes++;
        Cache.VideosChanged += count;
        var version = Cache.ContentVersion;
        try
        {
            // IncludeMusic is false, so the .mp3 is left out.
            await RescanAsync(new RootLibrary { Path = dir, IncludeMusic = false });
        }
        finally { Cache.VideosChanged -= count; }

        // The text file, the mp3 and the hidden folder's clip are skipped. The image is indexed
        // together with the videos.
        Assert.Equal(new[] { clip, photo, nested }, CachedPaths());
        // Path lookup in the cache ignores case.
        Assert.Equal("a", Cache.GetVideoByPath(clip.ToUpperInvariant())?.Title);
        // The whole scan raises one notification, not one per file.
        Assert.Equal(1, changes);
        Assert.True(Cache.ContentVersion > version);
        var indexed = (await DbHelper.GetMediaItemsForRoots(new[] { dir })).OrderBy(m => m.Path).ToList();
        Assert.Equal(new[] { clip, photo, nested }, indexed.Select(m => m.Path));
        // Kind comes from the extension: the jpg becomes Image, and the mp4 and mkv become Video.
        Assert.Equal(new[] { "Video", "Image", "Video" }, indexed.Select(m => m.Kind));
    }

    [Fact]
    public async Task FilesAddedRenamedOrDeletedOnDiskReachTheCacheWhenTheRootIsRescanned()
    {
        var dir = NewDir("changes");
        var other = NewDir("changes-other");
        var keep = Write(dir, "keep.mp4");
        var old = Write(dir, "old.mp4");
        var gone = Write(dir, "gone.jpg");
        Write(other, "x.mp4");
        await RescanAsync(new RootLibrary { Path = dir });
        await RescanAsync(new RootLibrary { Path = other });
        // The reference is kept so that Assert.Same can later show that an unchanged item keeps
        // its object.
        var kept = Cache.GetVideoByPath(keep);

        var renamed = Path.Combine(dir, "renamed.mp4");
        File.Move(old, renamed);
        File.Delete(gone);
        var added = Write(dir, "added.png");
        // A rename keeps the file count, so the rescan is asked for and remembered across a restart.
        Cache.MarkRootForRescan(dir);
        // The request is stored in settings, so it outlasts the running app.
        Assert.Contains(dir, PendingRescans().Split('|'));

        var changes = 0;
        EventHandler count = (_, _) => changes++;
        Cache.VideosChanged += count;
        try
        {
            await RescanAsync(new RootLibrary { Path = dir });
            Assert.Equal(1, changes);
            // A second scan with no disk changes must not raise VideosChanged again.
            await RescanAsync(new RootLibrary { Path = dir });   // nothing changed: the views are not disturbed
            Assert.Equal(1, changes);
        }
        finally { Cache.VideosChanged -= count; }

        // The trailing separator keeps out the root whose name begins "lib4-changes-other", since
        // its path starts with the same text as dir.
        Assert.Equal(new[] { added, keep, renamed }, CachedPaths().Where(p => p.StartsWith(dir + "/")));
        Assert.Null(Cache.GetVideoByPath(old));
        Assert.Null(Cache.GetVideoByPath(gone));
        Assert.Same(kept, Cache.GetVideoByPath(keep));

        // No root given: every root of the library is rescanned.
        Cache.MarkRootForRescan(null);
        Assert.Contains(other, PendingRescans().Split('|'));
    }

    [Fact]
    public async Task AFileGoneFromDiskAtTheRescanIsLoggedAsMissingWithTheListsItWasIn()
    {
        var dir = NewDir("vanished");
        var gone = Write(dir, "gone.mp4");
        var kept = Write(dir, "kept.mp4");
        await RescanAsync(new RootLibrary { Path = dir });
        // The file is put in Favorites and in a new playlist, so the missing log can list both.
        await DbHelper.AddToPlaylist("Favorites", gone);
        await DbHelper.AddPlaylist("Vanished trip", gone);

        File.Delete(gone);
        await RescanAsync(new RootLibrary { Path = dir });

        var entry = (await DbHelper.GetMissingMediaLogsAsync("Library")).Single(l => l.Path == gone);
        // Sections come back with the library first, then each list that held the file.
        Assert.Equal(new[] { "Library", "Favorites", "Vanished trip" }, DbHelper.GetMissingSections(entry));
        Assert.DoesNotContain(await DbHelper.GetMissingMediaLogsAsync(), l => l.Path == kept);
    }

    [Fact]
    public async Task RemovingAFileOrAFolderDropsJustThoseItemsFromTheCache()
    {
        // Windows paths, as the program receives them there.
        const string root = @"C:\Lib4";
        // The cache is filled directly with Windows-style paths, without any files on disk.
        await Cache.ApplyItemsToRootAsync(new RootLibrary { Path = root },
            Items(root, @"C:\Lib4\a.mp4", @"C:\Lib4\Sub\b.mp4", @"C:\Lib4\Sub\Deep\c.jpg", @"C:\Lib4\Sub2\d.mp4"));
        var changes = 0;
        EventHandler count = (_, _) => changes++;
        Cache.VideosChanged += count;
        try
        {
            // Matching ignores case, and false marks the path as a file.
            Cache.RemoveFromCacheAndNotify(@"c:\lib4\A.MP4", false);
            // Removing a folder takes everything under it, nested Deep included. It does not take
            // Sub2, whose name only starts with Sub.
            Cache.RemoveFromCacheAndNotify(@"C:\Lib4\Sub", true);
            Cache.RemoveFromCacheAndNotify(@"C:\Lib4\Sub2", false);   // a folder named as a file removes nothing
        }
        finally { Cache.VideosChanged -= count; }

        Assert.Equal(new[] { @"C:\Lib4\Sub2\d.mp4" }, CachedPaths());
        Assert.Null(Cache.GetVideoByPath(@"C:\Lib4\Sub\b.mp4"));
        // Each of the three calls raised VideosChanged, even the one that removed nothing.
        Assert.Equal(3, changes);
    }

    [Fact]
    public async Task AnExcludedFileOrFolderLeavesTheLibraryAndStaysOutOfRescans()
    {
        var dir = NewDir("excluded");
        var clip = Write(dir, "a.mp4");
        var skip = Write(dir, "skip.mp4");
        var sub = Path.GetDirectoryName(Write(dir, "sub/b.mp4"))!;
        await DbHelper.AddLibraryFolder(dir, "excluded", "Video");
        await RescanAsync(new RootLibrary { Path = dir });
        var notified = 0;
        Action onExcluded = () => notified++;
        MediaContextMenu.ExclusionsChanged += onExcluded;
        try
        {
            // Excluding a path stores the exclusion, drops the item from cache and database, and
            // raises ExclusionsChanged.
            await MediaContextMenu.ExcludePathAsync(skip, isDirectory: false);
        }
        finally { MediaContextMenu.ExclusionsChanged -= onExcluded; }

        Assert.Equal(1, notified);
        Assert.Null(Cache.GetVideoByPath(skip));
        Assert.DoesNotContain(await DbHelper.GetMediaItemsForRoots(new[] { dir }), m => m.Path == skip);
        // The exclusion is kept with the library root that holds the file.
        Assert.Contains(await DbHelper.GetExcludedPaths(), e => e.Path == skip && !e.IsDirectory && e.RootPath == dir);

        // Stored directly, without the cache update, so it takes effect only at the next rescan
        // through the folder set in RescanAsync.
        await DbHelper.AddExcludedPath(sub, true, dir);
        await RescanAsync(new RootLibrary { Path = dir });
        // skip.mp4 is excluded as a file and sub/b.mp4 lies under the excluded folder, so only
        // a.mp4 is left.
        Assert.Equal(new[] { clip }, CachedPaths());
        Assert.Equal(new[] { clip }, (await DbHelper.GetMediaItemsForRoots(new[] { dir })).Select(m => m.Path));
    }

    [Fact]
    public void ExclusionsCoverTheFileItselfOrAnythingUnderTheFolder()
    {
        // The entries cover a file, a folder with a trailing separator, one without, and an empty
        // folder path.
        var exclusions = new[]
        {
            new ExcludedPathData { Path = @"C:\M\skip.mp4", IsDirectory = false },
            new ExcludedPathData { Path = @"C:\M\Old\", IsDirectory = true },
            new ExcludedPathData { Path = @"C:\M\Sub", IsDirectory = true },
            new ExcludedPathData { Path = "", IsDirectory = true },
        };

        // File exclusions match without case.
        Assert.True(ExclusionFilter.IsPathExcluded(@"c:\m\SKIP.mp4", exclusions));
        Assert.True(ExclusionFilter.IsPathExcluded(@"C:\M\Old\x.mp4", exclusions));
        Assert.True(ExclusionFilter.IsPathExcluded(@"C:\M\Sub\deep\y.mp4", exclusions));
        // A folder exclusion covers the folder itself as well as its contents.
        Assert.True(ExclusionFilter.IsPathExcluded(@"C:\M\Sub", exclusions));
        Assert.False(ExclusionFilter.IsPathExcluded(@"C:\M\Sub2\z.mp4", exclusions));
        // A file exclusion is not treated as a folder, so a path below it is not covered.
        Assert.False(ExclusionFilter.IsPathExcluded(@"C:\M\skip.mp4\inner.mp4", exclusions));
        // The empty folder entry does not exclude everything.
        Assert.False(ExclusionFilter.IsPathExcluded(@"C:\M\a.mp4", exclusions));
        // A null list excludes nothing.
        Assert.False(ExclusionFilter.IsPathExcluded(@"C:\M\a.mp4", null!));
    }

    [Fact]
    public async Task AFollowedFolderSignalsMediaCreatedRenamedOrDeletedAndIsScannedAgain()
    {
        var dir = NewDir("followed");
        Write(dir, "b.jpg");
        var signals = new SemaphoreSlim(0);
        var kinds = new List<TrackingFolderWatcher.ChangeKind>();

        // Starting on a folder that does not exist leaves the watcher idle.
        TrackingFolderWatcher.Start(Path.Combine(dir, "missing"), _ => { });
        Assert.False(TrackingFolderWatcher.IsWatching);

        // The list is locked on both sides, because the callback is not assumed to run on the
        // test's thread. Each signal releases the semaphore once.
        TrackingFolderWatcher.Start(dir, k => { lock (kinds) kinds.Add(k); signals.Release(); });
        try
        {
            Assert.Equal(dir, TrackingFolderWatcher.CurrentFolder);
            Write(dir, "notes.txt");
            // Waits 900 ms to show that a non-media file raises no signal.
            Assert.False(await signals.WaitAsync(900), "a file that is not media is ignored");

            var clip = Write(dir, "c.mp4");
            Assert.True(await signals.WaitAsync(3000), "created");
            // ScanAsync returns a found flag and the media paths ordered by name, so b.jpg comes
            // before c.mp4.
            Assert.Equal(new[] { Path.Combine(dir, "b.jpg"), clip }, (await TrackingFolderHelper.ScanAsync(dir)).paths);

            var renamed = Path.Combine(dir, "a.mp4");
            File.Move(clip, renamed);
            Assert.True(await signals.WaitAsync(3000), "renamed");
            // After the rename, a.mp4 sorts ahead of b.jpg.
            Assert.Equal(new[] { renamed, Path.Combine(dir, "b.jpg") }, (await TrackingFolderHelper.ScanAsync(dir)).paths);

            File.Delete(renamed);
            Assert.True(await signals.WaitAsync(3000), "deleted");
            Assert.Equal(new[] { Path.Combine(dir, "b.jpg") }, (await TrackingFolderHelper.ScanAsync(dir)).paths);
            // Creation, rename and deletion all arrive as ContentsChanged.
            lock (kinds) Assert.All(kinds, k => Assert.Equal(TrackingFolderWatcher.ChangeKind.ContentsChanged, k));
        }
        finally { TrackingFolderWatcher.Stop(); }

        Assert.False(TrackingFolderWatcher.IsWatching);
        // Scanning a missing folder reports found as false.
        Assert.False((await TrackingFolderHelper.ScanAsync(Path.Combine(dir, "missing"))).found);
    }

    // ── Browse ──

    /// <summary>
    /// Runs <paramref name="body"/> and every continuation it posts on one thread, as the app's UI thread
    /// runs the view model (xunit's own context would run the view model's debounced passes in parallel).
    /// </summary>
    private static void OnOneThread(Func<Task> body)
    {
        using var queue = new System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback Run, object? State)>();
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            // With this context installed, every await in the body resumes by posting to the
            // queue, and so on this thread.
            SynchronizationContext.SetSynchronizationContext(new QueueContext(queue));
            var task = body();
            // Runs on the default scheduler so that ending the queue never waits on the queue
            // itself. After this, the loop below ends once the queue is empty.
            task.ContinueWith(_ => queue.CompleteAdding(), TaskScheduler.Default);
            // Pumps the posted continuations one at a time, until adding has stopped and the queue
            // is drained.
            foreach (var (run, state) in queue.GetConsumingEnumerable()) run(state);
            failure = task.Exception?.InnerException;
        });
        thread.Start();
        thread.Join();
        // Rethrows on the test thread and keeps the original stack trace.
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
    }

    /// <summary>
    /// Only Post is overridden. Send keeps the base behaviour and runs on the caller's thread.
    /// </summary>
    private sealed class QueueContext(System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object?)> queue) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state)
        {
            try { queue.Add((d, state)); }
            catch (InvalidOperationException) { }   // the test is over: later passes are dropped
        }
    }

    /// <summary>alpha.jpg (2023), Beta.mp4 (2021), Gamma.mp3 (2022) and sub/delta.mkv (2020) in the cache.</summary>
    private static async Task<string> FillBrowseLibraryAsync(string name)
    {
        var dir = NewDir(name);
        Write(dir, "alpha.jpg", new DateTime(2023, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        Write(dir, "Beta.mp4", new DateTime(2021, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        Write(dir, "Gamma.mp3", new DateTime(2022, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        Write(dir, "sub/delta.mkv", new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        await RescanAsync(new RootLibrary { Path = dir });
        // The Library context, with folder grouping switched off, gives each view model a known
        // ungrouped start.
        ViewState.CurrentContext = "Library";
        ViewState.SaveGroupByPath(false);
        return dir;
    }

    [Fact]
    public void TheLibrarySortsSearchesAndFiltersTheCachedMedia() => OnOneThread(async () =>
    {
        await FillBrowseLibraryAsync("browse");
        var vm = new LibraryViewModel();
        try
        {
            vm.RefreshFromCache();
            // This is the order before any sort is chosen.
            Assert.Equal(new[] { "alpha", "Beta", "Gamma", "delta" }, Titles(vm.SourcePrivate));

            async Task SortedAs(SortMode mode, SortDirection direction, params string[] expected)
            {
                // The sort may be applied on a later pass, so the result is polled rather than
                // read at once.
                vm.ApplySort(mode, direction);
                await Until(() => Titles(vm.SourcePrivate).SequenceEqual(expected), $"{mode} {direction}: {string.Join(",", Titles(vm.SourcePrivate))}");
            }
            // Name order ignores case, which puts delta before Gamma.
            await SortedAs(SortMode.Name, SortDirection.Ascending, "alpha", "Beta", "delta", "Gamma");
            // Newest first by the file times set above: 2023, 2022, 2021, 2020.
            await SortedAs(SortMode.Date, SortDirection.Descending, "alpha", "Gamma", "Beta", "delta");
            await SortedAs(SortMode.Added, SortDirection.Descending, "delta", "Gamma", "Beta", "alpha");
            await SortedAs(SortMode.Name, SortDirection.Descending, "Gamma", "delta", "Beta", "alpha");

            // Search ignores case and applies at once. Only delta and alpha contain "l", and they
            // keep the name-descending order.
            vm.ApplySearch("L");
            Assert.Equal(new[] { "delta", "alpha" }, Titles(vm.SourcePrivate));
            // The type filter narrows the search results further: delta is the only video
            // containing "l".
            vm.TypeFilter = LibraryTypeFilter.Videos;
            Assert.Equal(new[] { "delta" }, Titles(vm.SourcePrivate));
            // A search of only spaces clears the search, leaving both videos.
            vm.ApplySearch("  ");
            Assert.Equal(new[] { "delta", "Beta" }, Titles(vm.SourcePrivate));
            vm.TypeFilter = LibraryTypeFilter.Music;
            Assert.Equal(new[] { "Gamma" }, Titles(vm.SourcePrivate));
            vm.TypeFilter = LibraryTypeFilter.Images;
            Assert.Equal(new[] { "alpha" }, Titles(vm.SourcePrivate));
        }
        finally { vm.Dispose(); }
    });

    [Fact]
    public void TheSearchStaysAppliedWhenTheLibraryChanges() => OnOneThread(async () =>
    {
        var dir = await FillBrowseLibraryAsync("search-kept");
        var vm = new LibraryViewModel();
        try
        {
            vm.RefreshFromCache();
            vm.ApplySearch("L");
            Write(dir, "lambda.mp4");
            await RescanAsync(new RootLibrary { Path = dir });
            vm.RefreshFromCache();
            // Ordered ordinally here, because only the membership is checked.
            Assert.Equal(new[] { "alpha", "delta", "lambda" }, Titles(vm.SourcePrivate).Order(StringComparer.Ordinal));
        }
        finally { vm.Dispose(); }
    });

    [Fact]
    public void TypeSortGroupsByKindAndFolderGroupingIsRememberedForTheScreen() => OnOneThread(async () =>
    {
        var dir = await FillBrowseLibraryAsync("groups");
        var vm = new LibraryViewModel();
        try
        {
            vm.RefreshFromCache();
            // The saved choice was false, so a new view model starts ungrouped.
            Assert.False(vm.IsGrouped);

            // Sorting by type turns grouping on by itself.
            vm.ApplySort(SortMode.Type, SortDirection.Ascending);
            Assert.True(vm.IsGrouped);
            // Group headers are localized and come in the order images, videos, audio.
            var byKind = new[] { "MediaTypeImages".GetLocalized(), "MediaTypeVideos".GetLocalized(), "MediaTypeAudio".GetLocalized() };
            await Until(() => vm.Groups.Select(g => g.Header).SequenceEqual(byKind), "type groups");
            Assert.Equal(new[] { "Beta", "delta" }, Titles(vm.Groups[1].EnumerateAll()));
            Assert.False(ViewState.ReadGroupByPath());   // forced by the sort, not the user's choice

            vm.ApplySort(SortMode.Name, SortDirection.Ascending);
            // Leaving the type sort drops the grouping it forced.
            Assert.False(vm.IsGrouped);
            // Grouping chosen by the user groups by folder, with the root first and then sub.
            vm.IsGrouped = true;
            var byFolder = new[] { dir, Path.Combine(dir, "sub") };
            await Until(() => vm.Groups.Select(g => g.Header).SequenceEqual(byFolder), "folder groups");
            Assert.Equal(new[] { "alpha", "Beta", "Gamma" }, Titles(vm.Groups[0].EnumerateAll()));

            // "ta" matches Beta and delta. Both folder headers stay, and the root's group now
            // holds only Beta.
            vm.ApplySearch("ta");
            Assert.Equal(new[] { dir, Path.Combine(dir, "sub") }, vm.Groups.Select(g => g.Header));
            Assert.Equal(new[] { "Beta" }, Titles(vm.Groups[0].EnumerateAll()));

            var again = new LibraryViewModel();
            // A fresh view model reads the grouping the user chose, showing it was saved for the
            // Library screen.
            Assert.True(again.IsGrouped);
            again.Dispose();
        }
        finally
        {
            vm.Dispose();
            // ViewState is shared across tests, so grouping is switched back off.
            ViewState.CurrentContext = "Library";
            ViewState.SaveGroupByPath(false);
        }
    });

    [Fact]
    public void SortingByTypePutsImagesVideosAudioThenOthersAndBreaksTiesByTitleThenPath()
    {
        var other = new Video("/s4/readme.txt");
        var song = new Video("/s4/song.mp3");
        var clipB = new Video("/s4/b.mp4");
        var clipA = new Video("/s4/A.mkv");
        var twinOne = new Video("/s4/1/same.mp4");
        var twinTwo = new Video("/s4/2/same.mp4");
        var photo = new Video("/s4/photo.png");
        var all = new[] { other, song, clipB, twinTwo, clipA, twinOne, photo };

        var ascending = VideoSortHelper.Order(all, SortMode.Type, SortDirection.Ascending);
        // Order: images, videos, audio, then others. Titles compare without case (A before b), and
        // the twins titled same are ordered by path (/1/ before /2/).
        Assert.Equal(new[] { photo, clipA, clipB, twinOne, twinTwo, song, other }, ascending);
        // Descending is the exact reverse of ascending.
        Assert.Equal(ascending.AsEnumerable().Reverse(), VideoSortHelper.Order(all, SortMode.Type, SortDirection.Descending));
        // Modes without a rule keep the incoming order (reversed when descending).
        Assert.Equal(all.AsEnumerable().Reverse(), VideoSortHelper.Order(all, SortMode.Custom, SortDirection.Descending));

        // A new item goes after the folders and before the first item that sorts after it.
        var shown = new List<IVideoFolder> { new Folder { PersistedPath = "/s4/dir" }, clipA, song };
        // b sorts after A and before song, so it goes in at index 2.
        Assert.Equal(2, VideoSortHelper.FindInsertIndex(shown, clipB, SortMode.Name, SortDirection.Ascending));
        // 0intro sorts before A but stays after the folder, so it goes in at index 1, not 0.
        Assert.Equal(1, VideoSortHelper.FindInsertIndex(shown, new Video("/s4/0intro.mp4"), SortMode.Name, SortDirection.Ascending));
        // zed sorts after everything, so it is appended at index 3.
        Assert.Equal(3, VideoSortHelper.FindInsertIndex(shown, new Video("/s4/zed.mp4"), SortMode.Name, SortDirection.Ascending));
    }

    [Fact]
    public void AVideoAddedInsideTheLoadedPartOfAGroupIsLoadedOnceInItsPlace()
    {
        var group = new VideoGroup("/s4");
        // InitialChunk + 2 items, so the source reaches past the first chunk.
        group.SetSource(Enumerable.Range(0, VideoGroup.InitialChunk + 2).Select(i => (IVideoFolder)new Video($"/s4/{i:D2}.mp4")).ToList());
        // The index callback puts the new video at position 1, inside the loaded part.
        group.AddVideo(new Video("/s4/00b.mp4"), () => 1);
        group.EnsureAllLoaded();
        Assert.Equal(group.EnumerateAll(), group.Videos);
        // InitialChunk + 2 source items plus the added one, with no duplicates, makes InitialChunk
        // + 3 distinct items.
        Assert.Equal(VideoGroup.InitialChunk + 3, group.Videos.Distinct().Count());
    }

    // ── Media details and thumbnails ──

    [Fact]
    public async Task TheThumbnailByteBudgetReleasesTheOldestBytesAndAdmitsThemAgainLater()
    {
        var paths = Enumerable.Range(1, 9).Select(i => $"/mem4/clip{i}.mp4").ToArray();
        await Cache.ApplyItemsToRootAsync(new RootLibrary { Path = "/mem4" }, Items("/mem4", paths));
        var videos = paths.Select(p => Cache.GetVideoByPath(p)!).ToArray();
        var cover = new byte[8 * 1024 * 1024];   // the largest cover an item keeps; the budget holds eight

        foreach (var v in videos) v.StoreThumbnailBytes(cover);
        // Nine covers against a budget of eight: the first one stored is released.
        Assert.Equal(new[] { false, true, true, true, true, true, true, true, true }, videos.Select(v => v.HasThumbnailBytes));

        videos[0].StoreThumbnailBytes(cover);
        // Storing video 0 again admits it, and evicts video 1, now the oldest.
        Assert.Equal(new[] { true, false, true, true, true, true, true, true, true }, videos.Select(v => v.HasThumbnailBytes));
    }

    [Fact]
    public void ADiskThumbnailIsServedOnlyWhileItsSourceIsUnchanged()
    {
        var dir = NewDir("thumbs");
        var source = Write(dir, "photo.jpg");
        var jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9 };

        // Stamping binds the bytes to the current state of the source file. Unstamped bytes never
        // count as current.
        var stamped = ThumbnailCache.Stamp(jpeg, source);
        Assert.True(ThumbnailCache.IsCurrent(stamped, source));
        Assert.False(ThumbnailCache.IsCurrent(jpeg, source));
        // When the source file does not exist, the same array is returned unchanged.
        Assert.Same(jpeg, ThumbnailCache.Stamp(jpeg, Path.Combine(dir, "none.jpg")));

        var file = ThumbnailCache.FileFor("lib4thumb", ".jpg");
        File.WriteAllBytes(file, stamped);
        // Checked by key: the stamp is read from the cached file on disk.
        Assert.True(ThumbnailCache.IsCurrent("lib4thumb", source));

        File.AppendAllText(source, "edited");
        // Editing the source makes both the stored file and the stamped bytes out of date.
        Assert.False(ThumbnailCache.IsCurrent("lib4thumb", source));
        Assert.False(ThumbnailCache.IsCurrent(stamped, source));
        ThumbnailCache.Invalidate("lib4thumb");
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task ACoverIsTheCustomOneElseAFolderImageAndAChangeIsAnnounced()
    {
        var dir = NewDir("covers");
        var song = Write(dir, "song.mp3");
        // The folder holds no image yet, so there is no cover and no bytes.
        Assert.Null(CoverArtResolver.GetBestCoverPath(song));
        Assert.Null(await CoverArtResolver.GetCoverBytesAsync(song));

        var folderImage = Write(dir, "folder.png");
        // Adding a file moves the folder's write time on; set here so a coarse file-system clock cannot hide it.
        Directory.SetLastWriteTimeUtc(dir, DateTime.UtcNow.AddSeconds(5));
        Assert.Equal(folderImage, CoverArtResolver.GetBestCoverPath(song));

        var announced = new List<string>();
        Action<string> onChanged = p => announced.Add(p);
        CoverArtResolver.CoverChanged += onChanged;
        try
        {
            var front = Write(dir, "cover.jpg");
            // The version is counted per path and read without case. Each notice raises it by one
            // and announces the path.
            var version = CoverArtResolver.GetVersion(song);
            CoverArtResolver.NotifyCoverChanged(song);
            Assert.Equal(version + 1, CoverArtResolver.GetVersion(song.ToUpperInvariant()));
            Assert.Equal(new[] { song }, announced);
            // With cover.jpg present, it takes priority over folder.png.
            Assert.Equal(front, CoverArtResolver.GetBestCoverPath(song));   // cover before folder

            var custom = Write(NewDir("covers-custom"), "mine.jpg");
            // The content is overwritten so that its bytes differ from the "x" that every other
            // file holds.
            File.WriteAllText(custom, "custom cover");
            await DbHelper.SetCustomCoverArt(song, custom);
            // A custom cover stored in the database outranks any image in the folder.
            Assert.Equal(custom, CoverArtResolver.GetBestCoverPath(song));
            Assert.Equal("custom cover", System.Text.Encoding.ASCII.GetString((await CoverArtResolver.GetCoverBytesAsync(song))!));

            await DbHelper.RemoveCustomCoverArt(song);
            // With the custom cover removed, the bytes come from cover.jpg again.
            Assert.Equal("x", System.Text.Encoding.ASCII.GetString((await CoverArtResolver.GetCoverBytesAsync(song))!));
        }
        finally { CoverArtResolver.CoverChanged -= onChanged; }

        // A web address gets neither a cover path nor bytes.
        Assert.Null(CoverArtResolver.GetBestCoverPath("https://example.com/cover.jpg"));
        Assert.Null(await CoverArtResolver.GetCoverBytesAsync("https://example.com/song.mp3"));
    }
}
