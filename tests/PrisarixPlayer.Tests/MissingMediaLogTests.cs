/*
 * Covers the missing-media log DbHelper keeps: one row per path, holding the sections where the
 * path went missing, the playlist to return it to and its original id. The tests record entries,
 * fold duplicate rows together, and count, list and clear entries by section. They also restore an
 * entry when its file exists again or is found at a new path, which puts the path back into its
 * playlist.
 */
using VallaTix.Database;
using Xunit;

namespace PrisarixPlayer.Tests;

public class MissingMediaLogTests
{
    public MissingMediaLogTests() => TestDb.Ensure();

    /// <summary>
    /// Finds the single row for an exact path. Single throws if there is none, or more than one.
    /// </summary>
    private static async Task<MissingMediaLogData> Entry(string path) =>
        (await DbHelper.GetMissingMediaLogsAsync()).Single(l => l.Path == path);

    [Fact]
    public async Task RecordingMergesSectionsPerPathAndCountsBySection()
    {
        // The same path is passed in two cases, along with a blank entry. The path is then
        // expected to have exactly one row.
        await DbHelper.RecordMissingMediaAsync("Library", new[] { "/gone/r1.mp4", "/GONE/R1.mp4", " " });
        // Recorded under the old name "Favoritos" with "Favorites" as target. Below, the sections
        // read "Library" and "Favorites", and 7 is kept as OriginalId.
        await DbHelper.RecordMissingMediaAsync("Favoritos", new[] { "/gone/r1.mp4" }, "Favorites", new Dictionary<string, int> { ["/gone/r1.mp4"] = 7 });

        var entry = await Entry("/gone/r1.mp4");
        Assert.Equal(new[] { "Library", "Favorites" }, DbHelper.GetMissingSections(entry));
        Assert.Equal("Favorites", DbHelper.ResolveTargetPlaylist(entry));
        Assert.Equal(7, entry.OriginalId);
        // At least one rather than exactly one, because other tests record entries under Favorites
        // in the same database.
        Assert.True(await DbHelper.GetMissingMediaCountAsync("Favorites") >= 1);
        Assert.Contains(await DbHelper.GetMissingMediaLogsAsync("Library"), l => l.Path == "/gone/r1.mp4");
        Assert.True((await DbHelper.GetMissingMediaCountsAsync())["Favorites"] >= 1);
        Assert.Contains("Favorites", await DbHelper.GetMissingMediaSectionsAsync());
    }

    [Fact]
    public async Task DuplicateRowsOfOnePathAreFoldedIntoTheFirst()
    {
        // Three rows are inserted directly: the same path in two cases (the second carrying a
        // playlist and an id) and a row with no path.
        TestDb.Sql("INSERT INTO MissingMediaLogDatas (Section, Path, DetectedDate, OriginalPlaylist, OriginalId) VALUES " +
                   "('Library', '/gone/d.mp4', '2024-01-01', NULL, 0), ('History', '/GONE/D.MP4', '2024-01-02', 'Road', 3), ('Library', NULL, '2024-01-03', NULL, 0);");

        // The returned count must cover at least the two extra rows.
        Assert.True(await DbHelper.DedupeMissingMediaLogByPathAsync() >= 2);

        var entry = await Entry("/gone/d.mp4");
        // The first row is kept but takes OriginalPlaylist and OriginalId from the folded row, and
        // lists both sections in order.
        Assert.Equal("Road", entry.OriginalPlaylist);
        Assert.Equal(3, entry.OriginalId);
        Assert.Equal(new[] { "Library", "History" }, DbHelper.GetMissingSections(entry));
    }

    [Fact]
    public async Task AnEntryWhoseFileIsBackIsRestoredToItsPlaylist()
    {
        var back = TestDb.NewFile("back", "b.mp4");
        await DbHelper.CreatePlaylistOnly("Road trip");
        // back exists on disk and "/gone/still.mp4" does not.
        await DbHelper.RecordMissingMediaAsync("Road trip", new[] { back, "/gone/still.mp4" }, "Road trip");

        // Only the entry whose file exists again counts as recoverable.
        Assert.Equal(1, await DbHelper.CountRecoverableMissingEntriesAsync("Road trip"));
        // Finalizing restores that entry into "Road trip" and returns 1. The other entry stays in
        // the log.
        Assert.Equal(1, await DbHelper.FinalizeManualMissingRefresh("Road trip"));

        Assert.Equal(new[] { back }, await DbHelper.GetVideosForPlaylist("Road trip"));
        Assert.Equal(new[] { "/gone/still.mp4" }, (await DbHelper.GetMissingMediaLogsAsync("Road trip")).Select(l => l.Path));
    }

    [Fact]
    public async Task AnEntryIsRestoredFromANewPathOrDeleted()
    {
        var moved = TestDb.NewFile("moved-to", "m.mp4");
        await DbHelper.CreatePlaylistOnly("Kept list");
        await DbHelper.AddToPlaylist("Kept list", "/gone/m.mp4");
        await DbHelper.RecordMissingMediaAsync("Kept list", new[] { "/gone/m.mp4", "/gone/n.mp4" }, "Kept list");

        // Restoring with no new path returns false while the file is still missing.
        Assert.False(await DbHelper.RestoreMissingMediaLogAsync((await Entry("/gone/n.mp4")).Id));
        // With moved as the new path the restore succeeds, and moved takes the old path's place in
        // the list.
        Assert.True(await DbHelper.RestoreMissingMediaLogAsync((await Entry("/gone/m.mp4")).Id, moved));
        Assert.Equal(new[] { moved }, await DbHelper.GetVideosForPlaylist("Kept list"));

        Assert.True(await DbHelper.DeleteMissingMediaLogAsync((await Entry("/gone/n.mp4")).Id));
        // An id matching no row returns false.
        Assert.False(await DbHelper.DeleteMissingMediaLogAsync(-1));
        Assert.Empty(await DbHelper.GetMissingMediaLogsAsync("Kept list"));
    }

    [Fact]
    public async Task ClearingASectionLeavesTheOthers()
    {
        await DbHelper.RecordMissingMediaAsync("ClearMe", new[] { "/gone/c1.mp4" });
        await DbHelper.RecordMissingMediaAsync("KeepMe", new[] { "/gone/c2.mp4" });
        Assert.True(await DbHelper.ClearMissingMediaLogsAsync("ClearMe"));
        Assert.Equal(0, await DbHelper.GetMissingMediaCountAsync("ClearMe"));
        Assert.Equal(1, await DbHelper.GetMissingMediaCountAsync("KeepMe"));
        // Matches "/gone/c2.mp4" despite the different case and returns the number of rows
        // removed.
        Assert.Equal(1, await DbHelper.RemoveMissingMediaLogAsync("/GONE/C2.mp4"));
    }

    [Fact]
    public async Task AMissingFileIsRelinkedFromItsMovedFolder()
    {
        var newFile = TestDb.NewFile("relink-new", "r.mp4");
        var newFolder = Path.GetDirectoryName(newFile);
        var oldFile = Path.Combine(TestDb.Folder, "relink-old", "r.mp4");
        await DbHelper.CreatePlaylistOnly("Relink");
        await DbHelper.RecordMissingMediaAsync("Relink", new[] { oldFile }, "Relink");
        var id = (await Entry(oldFile)).Id;

        // Given the old file's path, the lookup finds the logged path among the media of that
        // folder.
        Assert.Contains(oldFile, await DbHelper.GetMediaPathsByFolderAsync(oldFile));
        // Moves the entry to newFolder. The playlist then holds the file under the new folder.
        Assert.True(await DbHelper.UpdateMediaFolderPathAsync(id, oldFile, newFolder));
        Assert.Equal(new[] { newFile }, await DbHelper.GetVideosForPlaylist("Relink"));
        // Repeating the same call returns false.
        Assert.False(await DbHelper.UpdateMediaFolderPathAsync(id, oldFile, newFolder));
    }
}
