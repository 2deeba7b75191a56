/*
 * Checks playlist storage through DbHelper against the database TestDb.Ensure prepares before each
 * test: creating, filling, renaming and deleting playlists, nesting and ordering groups,
 * folder-tracking playlists, saved custom orders and the default lists. Several checks show paths
 * and folder names matching without regard to case, and duplicate names or paths being stored
 * once. The legacy name Favoritos is read as Favorites, and raw SQL inserts set up rows that
 * DbHelper itself would not write.
 */
using VallaTix.Database;
using Xunit;

namespace PrisarixPlayer.Tests;

public class PlaylistTests
{
    public PlaylistTests() => TestDb.Ensure();

    [Fact]
    public async Task CreateRenameFillAndDeleteAPlaylist()
    {
        await DbHelper.CreateNewPlaylist("Trips", "/m/a.mp4", "#FF0000");
        Assert.False(await DbHelper.IsPlaylistNameNew("Trips"));
        // Of the four paths, /m/A.MP4 matches the stored /m/a.mp4 without regard to case and the
        // empty string is skipped, so 2 are added: b and c.
        Assert.Equal(2, await DbHelper.AddManyToPlaylist("Trips", new[] { "/m/b.mp4", "/m/A.MP4", "/m/c.mp4", "" }));
        // Removal also matches the path without regard to case.
        await DbHelper.RemoveFromPlaylist("Trips", "/M/C.mp4");

        await DbHelper.RenamePlaylist("Trips", "Journeys");
        // After the rename the items and the color belong to the new name; the expected order
        // lists b before a.
        Assert.Equal(new[] { "/m/b.mp4", "/m/a.mp4" }, await DbHelper.GetVideosForPlaylist("Journeys"));
        Assert.Equal("#FF0000", await DbHelper.GetPlaylistColor("Journeys"));
        // Lookups by video path ignore case.
        Assert.Contains("Journeys", await DbHelper.GetPlaylistsForVideo("/M/B.MP4"));

        await DbHelper.ClearPlaylist("Journeys");
        Assert.Empty(await DbHelper.GetVideosForPlaylist("Journeys"));
        await DbHelper.RemovePlaylist("Journeys");
        // Once removed, the name counts as new again.
        Assert.True(await DbHelper.IsPlaylistNameNew("Journeys"));
    }

    [Fact]
    public async Task DuplicateNamesAndPathsAreNotStoredTwice()
    {
        await DbHelper.CreatePlaylistOnly("Dup");
        // A repeated playlist name, a path differing only in case and a group name with
        // surrounding spaces each still leave a single row.
        await DbHelper.CreatePlaylistOnly("Dup");
        await DbHelper.AddToPlaylist("Dup", "/m/x.mp4");
        await DbHelper.AddToPlaylist("Dup", "/M/X.MP4");
        await DbHelper.CreatePlaylistGroup("DupGroup");
        await DbHelper.CreatePlaylistGroup(" DupGroup ");

        Assert.Single((await DbHelper.GetPlaylists()).Where(p => p == "Dup"));
        Assert.Single(await DbHelper.GetVideosForPlaylist("Dup"));
        Assert.Single((await DbHelper.GetPlaylistGroups()).Where(g => g.Name == "DupGroup"));
    }

    [Fact]
    public async Task GroupsHoldPlaylistsAndKeepTheirOrder()
    {
        await DbHelper.CreatePlaylistGroup("Films");
        await DbHelper.CreatePlaylistGroup("Old", parentGroupName: "Films");
        await DbHelper.CreatePlaylistOnly("P1", groupName: "Films");
        await DbHelper.CreatePlaylistOnly("P2", groupName: "Films");
        await DbHelper.CreatePlaylistOnly("P3");
        await DbHelper.SetPlaylistGroup("P3", "Films");

        // Drop P3 before P1 inside Films: the group's children are numbered again in the new order.
        await DbHelper.ReorderUnifiedItem("PLAYLIST", "P3", "PLAYLIST", "P1", false, "Films");
        var inFilms = (await DbHelper.GetPlaylistsWithDetails()).Where(p => p.GroupName == "Films").Select(p => p.Playlist).ToList();
        Assert.Equal(new[] { "P3", "P1", "P2" }, inFilms);

        // Moves P2 one place up within its group: P3, P1, P2 becomes P3, P2, P1.
        await DbHelper.MovePlaylistOrder("P2", moveUp: true);
        inFilms = (await DbHelper.GetPlaylistsWithDetails()).Where(p => p.GroupName == "Films").Select(p => p.Playlist).ToList();
        Assert.Equal(new[] { "P3", "P2", "P1" }, inFilms);

        // A group cannot be moved into its own descendant.
        await DbHelper.ReorderUnifiedItem("GROUP", "Films", null, null, true, "Old");
        // Old is a child of Films, so both the drag and SetPlaylistGroupParent leave Films at the
        // top level.
        Assert.Null((await DbHelper.GetPlaylistGroup("Films")).ParentGroupName);
        await DbHelper.SetPlaylistGroupParent("Films", "Old");
        Assert.Null((await DbHelper.GetPlaylistGroup("Films")).ParentGroupName);

        // A subgroup moves up past its sibling, not past a group of another parent.
        await DbHelper.CreatePlaylistGroup("Series");
        await DbHelper.CreatePlaylistGroup("New", parentGroupName: "Films");
        // Series is top-level, and New under Films moves up past Old, its only sibling, giving
        // New, Old.
        await DbHelper.MoveGroupOrder("New", moveUp: true);
        var subgroups = (await DbHelper.GetPlaylistGroups()).Where(g => g.ParentGroupName == "Films").Select(g => g.Name);
        Assert.Equal(new[] { "New", "Old" }, subgroups);

        await DbHelper.RenamePlaylistGroup("Films", "Movies");
        // Renaming a group updates the group name its playlists carry.
        Assert.Equal("Movies", (await DbHelper.GetPlaylistData("P1")).GroupName);
        // Deleting the group keeps its playlists, which become ungrouped.
        await DbHelper.DeletePlaylistGroup("Movies");
        Assert.Null((await DbHelper.GetPlaylistData("P1")).GroupName);
        Assert.Null(await DbHelper.GetPlaylistGroup("Movies"));
    }

    [Fact]
    public async Task TrackingPlaylistsFollowAFolderAndTakeNoManualItems()
    {
        Assert.True(await DbHelper.CreateTrackingPlaylistAsync("Cam", "/photos/cam"));
        // A second tracking playlist with the same name is refused.
        Assert.False(await DbHelper.CreateTrackingPlaylistAsync("Cam", "/photos/other"));
        Assert.True(await DbHelper.IsTrackingPlaylistAsync("Cam"));
        // The folder lookup ignores case.
        Assert.Equal("Cam", await DbHelper.FindTrackingPlaylistForFolderAsync("/PHOTOS/cam"));
        Assert.True(await DbHelper.SetPlaylistSourcePathAsync("Cam", "/photos/cam2"));
        // The map of tracking playlists, read with the key cam, yields the new folder.
        Assert.Equal("/photos/cam2", (await DbHelper.GetTrackingPlaylistsAsync())["cam"]);

        // Manual additions to a tracking playlist are not stored.
        await DbHelper.AddToPlaylist("Cam", "/photos/cam2/a.jpg");
        Assert.Empty(await DbHelper.GetVideosForPlaylist("Cam"));
        // Setting a source on a playlist that is not a tracking one returns false.
        Assert.False(await DbHelper.SetPlaylistSourcePathAsync("P-normal-none", "/x"));
    }

    [Fact]
    public async Task LegacyFavoritosRowsAreMigratedAndReadAsFavorites()
    {
        // Inserts a row under the legacy name directly, as an older database would hold it.
        TestDb.Sql("INSERT INTO PlaylistFileDatas (Path, Playlist) VALUES ('/m/legacy.mp4', 'Favoritos');");
        // Even before migration, reads under Favorites include the row and report it as Favorites.
        Assert.Contains("/m/legacy.mp4", await DbHelper.GetVideosForPlaylist("Favorites"));
        Assert.Equal(new[] { "Favorites" }, await DbHelper.GetPlaylistsForVideo("/m/legacy.mp4"));

        // Migration rewrites the stored row's playlist name itself.
        using (var db = new DatabaseContext()) DbHelper.MigrateLegacyPlaylistNames(db);
        Assert.Equal("Favorites", (await DbHelper.GetPlaylistFileDatasAsync("Favorites")).Single(r => r.Path == "/m/legacy.mp4").Playlist);
    }

    [Fact]
    public async Task OrphanMembershipsAreRemovedButFavoritosStays()
    {
        // Rows for a playlist that does not exist and for no playlist are orphans; the Favoritos
        // row is not.
        TestDb.Sql("INSERT INTO PlaylistFileDatas (Path, Playlist) VALUES ('/m/o1.mp4', 'Ghost'), ('/m/o2.mp4', 'Favoritos'), ('/m/o3.mp4', NULL);");
        await DbHelper.CreatePlaylistOnly("Kept");
        await DbHelper.AddToPlaylist("Kept", "/m/o4.mp4");

        // At least the two orphans inserted here are removed; the count can be higher if the
        // database holds other orphaned rows.
        Assert.True(await DbHelper.RemoveOrphanPlaylistMembershipsAsync() >= 2);
        Assert.Empty(await DbHelper.GetPlaylistsForVideo("/m/o1.mp4"));
        Assert.NotEmpty(await DbHelper.GetPlaylistsForVideo("/m/o2.mp4"));
        Assert.Equal(new[] { "Kept" }, await DbHelper.GetPlaylistsForVideo("/m/o4.mp4"));
    }

    [Fact]
    public async Task CustomOrderFollowsARenamedPlaylist()
    {
        await DbHelper.CreatePlaylistOnly("Ordered");
        await DbHelper.SavePlaylistCustomOrder("Ordered", new[] { "/m/2.mp4", "/m/1.mp4" });
        await DbHelper.RenamePlaylist("Ordered", "Ordered2");
        // The saved order moves to the new name and none is left under the old one.
        Assert.False(await DbHelper.HasPlaylistCustomOrder("Ordered"));
        Assert.Equal(new[] { "/m/2.mp4", "/m/1.mp4" }, await DbHelper.GetPlaylistCustomOrder("Ordered2"));
        await DbHelper.RemovePlaylistCustomOrder("Ordered2");
        Assert.Empty(await DbHelper.GetPlaylistCustomOrder("Ordered2"));
    }

    [Fact]
    public async Task StartUpSeedsTheDefaultListsOnce()
    {
        await VallaTix.Helpers.PlaylistDefaults.EnsureDefaultsAsync();
        // Seeding twice must still leave each default name exactly once.
        await VallaTix.Helpers.PlaylistDefaults.EnsureDefaultsAsync();

        var names = await DbHelper.GetPlaylists();
        foreach (var name in VallaTix.Helpers.PlaylistDefaults.Names)
            Assert.Single(names.Where(n => n == name));
        // The legacy name still counts as Favorites, and the three-star string rates as 3.
        Assert.True(VallaTix.Helpers.PlaylistDefaults.IsFavorites("Favoritos"));
        Assert.Equal(3, VallaTix.Helpers.PlaylistDefaults.StarRatingOf("★★★"));
    }
}
