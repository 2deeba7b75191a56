/*
 * Checks the database side of the library through DbHelper alone: library folder rows and their
 * order, media rows per root, exclusions, relocating a moved root, and moving references from one
 * file path to another. The shared test database is prepared for each test. Each test uses its own
 * paths, and filters by them where other rows may be present.
 */
using VallaTix.Database;
using Xunit;

namespace PrisarixPlayer.Tests;

public class LibraryTests
{
    public LibraryTests() => TestDb.Ensure();

    /// <summary>
    /// A Video row titled after its file name, with no extension, under the given root.
    /// </summary>
    private static MediaItemData Item(string path, string root) =>
        new() { Path = path, Title = Path.GetFileNameWithoutExtension(path), Kind = MediaItemData.KindVideo, RootPath = root };

    [Fact]
    public async Task LibraryFoldersAreAddedOrderedAndRemovedWithTheirMedia()
    {
        Assert.True(await DbHelper.AddLibraryFolder("/lib/one", "one", "Video"));
        Assert.True(await DbHelper.AddLibraryFolder("/lib/two", "two", "Video"));
        // The same path cannot be added twice for one kind.
        Assert.False(await DbHelper.AddLibraryFolder("/lib/one", "one again", "Video"));
        // A different kind may hold the same path.
        Assert.True(await DbHelper.AddLibraryFolder("/lib/one", "one", "Image"));

        // A new folder goes first; the saved order replaces that.
        async Task<IEnumerable<string>> VideoFolders() => (await DbHelper.GetLibraryFolders("Video")).Select(f => f.Path).Where(p => p.StartsWith("/lib/"));
        // A new folder is listed before the older ones until an order is saved.
        Assert.Equal(new[] { "/lib/two", "/lib/one" }, await VideoFolders());
        await DbHelper.SaveLibraryFoldersOrder(new[] { "/lib/one", "/lib/two" }, "Video");
        Assert.Equal(new[] { "/lib/one", "/lib/two" }, await VideoFolders());
        await DbHelper.UpdateLibraryFolderItemCount("/lib/one", "Video", 2);
        Assert.Equal(2, (await DbHelper.GetLibraryFolders("Video")).Single(f => f.Path == "/lib/one").ItemCount);
        Assert.Contains(await DbHelper.GetAllLibraryFoldersAsync(), f => f.Kind == "Image" && f.Path == "/lib/one");

        await DbHelper.ReplaceMediaItemsForRoot("/lib/one", new() { Item("/lib/one/a.mp4", "/lib/one"), Item("/lib/one/b.mp4", "/lib/one") });
        // Scanning again replaces the rows of that root, also for the same paths.
        await DbHelper.ReplaceMediaItemsForRoot("/lib/one", new() { Item("/lib/one/a.mp4", "/lib/one") });
        await DbHelper.AddMediaItem(Item("/lib/two/c.mp4", "/lib/two"));
        // The second replace left one row for /lib/one, and the row added under /lib/two is not
        // returned for it.
        Assert.Equal(new[] { "/lib/one/a.mp4" }, (await DbHelper.GetMediaItemsForRoots(new[] { "/lib/one" })).Select(m => m.Path));

        // The Image folder still tracks /lib/one, so its media stay.
        await DbHelper.RemoveLibraryFolder("/lib/one", "Video");
        // Media rows stay while any kind still holds the root.
        Assert.Single(await DbHelper.GetMediaItemsForRoots(new[] { "/lib/one" }));
        await DbHelper.RemoveLibraryFolder("/lib/one", "Image");
        Assert.Empty(await DbHelper.GetMediaItemsForRoots(new[] { "/lib/one" }));

        // Every root not in the given list loses its media. Other tests' rows may be removed too,
        // hence "at least one".
        var (removed, _, _) = await DbHelper.RemoveMediaItemsForMissingRootsAsync(new[] { "/lib/elsewhere" });
        Assert.True(removed >= 1);
        Assert.Empty(await DbHelper.GetMediaItemsForRoots(new[] { "/lib/two" }));
    }

    [Fact]
    public async Task ExcludedPathsAreKeptOnce()
    {
        Assert.True(await DbHelper.AddExcludedPath("/lib/x/skip.mp4", false, "/lib/x"));
        Assert.False(await DbHelper.AddExcludedPath("/lib/x/skip.mp4", false, "/lib/x"));
        Assert.Contains(await DbHelper.GetExcludedPaths(), e => e.Path == "/lib/x/skip.mp4" && e.RootPath == "/lib/x");
        await DbHelper.RemoveExcludedPath("/lib/x/skip.mp4");
        Assert.DoesNotContain(await DbHelper.GetExcludedPaths(), e => e.Path == "/lib/x/skip.mp4");
    }

    [Fact]
    public async Task RelocatingAMovedFolderMovesItsMediaPlaylistsAndExclusions()
    {
        var oldRoot = Path.Combine(TestDb.Folder, "moved-old");
        var newFile = TestDb.NewFile("moved-new/sub", "clip.mp4");
        var newRoot = Path.Combine(TestDb.Folder, "moved-new");
        var oldFile = Path.Combine(oldRoot, "sub", "clip.mp4");

        await DbHelper.AddLibraryFolder(oldRoot, "moved-old", "Video");
        await DbHelper.AddMediaItem(Item(oldFile, oldRoot));
        await DbHelper.AddExcludedPath(Path.Combine(oldRoot, "sub"), true, oldRoot);
        await DbHelper.CreateNewPlaylist("Moved list", oldFile);
        await DbHelper.SetCustomVolume(oldFile, 40);
        await DbHelper.RecordMissingMediaAsync("Moved list", new[] { oldFile }, "Moved list");

        var (ok, moved) = await DbHelper.RelocateLibraryFolderAsync(oldRoot, newRoot, null, "Video");

        Assert.True(ok);
        Assert.Equal(1, moved);
        var folder = (await DbHelper.GetLibraryFolders("Video")).Single(f => f.Path == newRoot);
        // A relocated folder's count is reset to -1.
        Assert.Equal(-1, folder.ItemCount);
        // The sub folder part of the path is kept under the new root.
        Assert.Equal(new[] { newFile }, (await DbHelper.GetMediaItemsForRoots(new[] { newRoot })).Select(m => m.Path));
        Assert.Contains(await DbHelper.GetExcludedPaths(), e => e.Path == Path.Combine(newRoot, "sub") && e.RootPath == newRoot);
        Assert.Equal(new[] { newFile }, await DbHelper.GetVideosForPlaylist("Moved list"));
        // Per-file settings such as the volume follow the file.
        Assert.Equal(40, await DbHelper.GetCustomVolume(newFile));
        // The relocated file no longer appears in the missing log.
        Assert.DoesNotContain(await DbHelper.GetMissingMediaLogsAsync(), l => l.Path == oldFile);
    }

    [Fact]
    public async Task RelocationRefusesAMissingDestinationOrAnUnknownFolder()
    {
        // A destination that does not exist is refused.
        Assert.Equal((false, 0), await DbHelper.RelocateLibraryFolderAsync("/lib/none", Path.Combine(TestDb.Folder, "not-there"), null, "Video"));
        // The destination exists, but no such folder is stored, so this is refused too.
        Assert.Equal((false, 0), await DbHelper.RelocateLibraryFolderAsync("/lib/none", TestDb.Folder, null, "Video"));
    }

    [Fact]
    public async Task MovedFileReferencesFollowOrMergeIntoTheNewPath()
    {
        await DbHelper.CreatePlaylistOnly("Merge");
        await DbHelper.AddManyToPlaylist("Merge", new[] { "/mv/old.mp4", "/mv/new.mp4" });
        await DbHelper.SetMediaPriority("/mv/old.mp4", 2.0);

        // The old path matches without case. Its playlist entry merges into the existing one for
        // the new path, and its priority moves over, so at least two references change.
        Assert.True(await DbHelper.MoveMediaReferencesAsync("/MV/OLD.mp4", "/mv/new.mp4") >= 2);
        Assert.Equal(new[] { "/mv/new.mp4" }, await DbHelper.GetVideosForPlaylist("Merge"));
        Assert.Equal(2.0, await DbHelper.GetMediaPriority("/mv/new.mp4"));
    }
}
