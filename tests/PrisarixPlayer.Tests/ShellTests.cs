/*
 * Tests the logic under the shell against a test database that the constructor prepares. The tests
 * cover pane navigation and parameter normalisation, the Rated gallery, opening gallery items into
 * the music queue, and the rules for creating, renaming, moving and deleting playlists and groups,
 * including the free-version limits. They also cover Home's web rails, the history rail, and the
 * private zone's separate database and history. Many tests change process-wide state such as the
 * database path, AppSettings, HomeSections, HistoryStore and the privacy mode, so each puts back
 * what it changed in a finally block.
 */
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.Services;
using VallaTix.ViewModels;
using VallaTix.Views;
using Xunit;

namespace PrisarixPlayer.Tests;

/// <summary>The logic under the shell: the pane's pages, its playlists and groups, Home's rails and the private zone.</summary>
public class ShellTests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so this runs before each one and the database
    /// exists before any DbHelper call.
    /// </summary>
    public ShellTests() => TestDb.Ensure();

    /// <summary>The pane lists the user's playlists only, so each test starts from none.</summary>
    private static async Task RemoveUserPlaylists()
    {
        // Default playlists are kept, because Home's rails and other tests read them; blank names
        // are skipped.
        foreach (var name in await DbHelper.GetPlaylists())
            if (!string.IsNullOrWhiteSpace(name) && !PlaylistDefaults.IsDefault(name))
                await DbHelper.RemovePlaylist(name);
        // Groups are deleted by Id with a direct SQL statement; the Id is a number, so it goes
        // into the text unquoted.
        foreach (var group in await DbHelper.GetPlaylistGroups())
            TestDb.Sql($"DELETE FROM PlaylistGroupDatas WHERE Id = {group.Id};");
    }

    /// <summary>
    /// Single throws when the name is missing or appears twice, and the comparison is
    /// case-sensitive, so a failure here means the list was not stored under exactly that name.
    /// </summary>
    private static async Task<PlaylistData> Playlist(string name) =>
        (await DbHelper.GetPlaylistsWithDetails()).Single(p => p.Playlist == name);

    [Fact]
    public void EachPaneItemOpensItsPageAndListNamesAreNormalised()
    {
        // NavigationTarget maps a pane tag to a page type and a navigation parameter. Home,
        // Library, Player and Settings take none, while History, the gallery and Favorites all
        // open TestGalleryPage with a different parameter.
        Assert.Equal((typeof(HomePage), (object)null), ShellViewModel.NavigationTarget("NavHome"));
        Assert.Equal((typeof(TestGalleryPage), (object)ShellViewModel.HistoryGallery), ShellViewModel.NavigationTarget("NavHistory"));
        Assert.Equal((typeof(LibraryPage), (object)null), ShellViewModel.NavigationTarget("NavLibrary"));
        Assert.Equal((typeof(TestGalleryPage), (object)ShellViewModel.LibraryGallery), ShellViewModel.NavigationTarget("NavTestGallery"));
        Assert.Equal((typeof(TestGalleryPage), (object)"Favorites"), ShellViewModel.NavigationTarget("NavFavorites"));
        Assert.Equal((typeof(PlayerPage), (object)null), ShellViewModel.NavigationTarget("NavPlayer"));
        Assert.Equal((typeof(SettingsPage), (object)null), ShellViewModel.NavigationTarget("NavSettings"));
        // A header item opens no page, which shows up as a pair of nulls.
        Assert.Equal((null, null), ShellViewModel.NavigationTarget("PlaylistsHeaderItem"));

        // The gallery page's parameter is matched to the pane item that shows it.
        Assert.Equal(ShellViewModel.LibraryGallery, ShellViewModel.NormalizeParameter(typeof(TestGalleryPage), null));
        // A null parameter falls back to the library gallery, and a localised favourites name maps
        // to the canonical Favorites.
        Assert.Equal("Favorites", ShellViewModel.NormalizeParameter(typeof(TestGalleryPage), "Favoritos"));
        // A lower-case rated alias maps to the Rated title, while star list names and user
        // playlists pass through unchanged.
        Assert.Equal(PlaylistViewModel.RatedTitle, ShellViewModel.NormalizeParameter(typeof(TestGalleryPage), "rated"));
        Assert.Equal("★★", ShellViewModel.NormalizeParameter(typeof(TestGalleryPage), "★★"));
        Assert.Equal("Trips", ShellViewModel.NormalizeParameter(typeof(TestGalleryPage), "Trips"));
    }

    [Fact]
    public async Task TheRatedGalleryShowsTheItemsOfTheStarLists()
    {
        // The paths sit under a folder name no other test uses, and the finally block removes them
        // again.
        await DbHelper.AddToPlaylist("★★", "/rated19/two.mp4");
        await DbHelper.AddToPlaylist("★★★★★", "/rated19/five.mp4");
        try
        {
            // The Rated title gathers the items of every star list, so both the two-star and
            // five-star items appear; a single star list shows only its own items.
            var rated = await TestGalleryPage.PlaylistPathsAsync(PlaylistViewModel.RatedTitle);
            Assert.Contains("/rated19/two.mp4", rated);
            Assert.Contains("/rated19/five.mp4", rated);
            Assert.DoesNotContain("/rated19/five.mp4", await TestGalleryPage.PlaylistPathsAsync("★★"));
        }
        finally
        {
            await DbHelper.RemoveFromPlaylist("★★", "/rated19/two.mp4");
            await DbHelper.RemoveFromPlaylist("★★★★★", "/rated19/five.mp4");
        }
    }

    [Fact]
    public async Task AGalleryOpensAudioAndWebItemsInTheMusicQueueAsTheLibraryDoes()
    {
        // TestMedia writes a real WAV file so the song counts as an audio item. The mp4 and photo
        // paths are only names.
        var dir = TestMedia.NewFolder("gallery19");
        string web = "https://youtu.be/dQw4w9WgXcQ", song = TestMedia.Wav(dir, "song.wav");
        var gallery = new List<string> { web, Path.Combine(dir, "clip.mp4"), song, "/gallery19/photo.jpg" };
        var music = MusicPlayerService.Current;
        music.ClearQueue();
        try
        {
            // The queue is the gallery's audio and web items from the clicked one on.
            await TestGalleryPage.OpenAsync(song, gallery, "Trips");
            // Opening the song queues audio and web items from the clicked one onward. The only
            // item after the song is the photo, which doesn't qualify, so the queue holds the song
            // alone.
            Assert.Equal(new[] { song }, music.Queue.Select(v => v.Path));
            // The queue is emptied between opens, so the second check sees only what that open
            // added.
            music.ClearQueue();
            await TestGalleryPage.OpenAsync(web, gallery, "Trips");
            // From the web item the list runs web, mp4 (skipped), song, photo (skipped), which
            // gives the web item then the song.
            Assert.Equal(new[] { web, song }, music.Queue.Select(v => v.Path));
        }
        finally
        {
            music.ClearQueue();
        }
    }

    [Fact]
    public async Task APlaylistIsCreatedRenamedAndDeletedAsThePaneDoesIt()
    {
        // Starting from no user playlists, the pane tree holds only what this test creates.
        await RemoveUserPlaylists();
        var shell = new ShellViewModel();

        // Surrounding spaces are trimmed, so the list is stored as Road, and its colour is stored
        // with it.
        Assert.True(await shell.CreatePlaylistAsync(" Road ", "#112233", null, null));
        Assert.Equal("#112233", (await Playlist("Road")).Color);
        // Names are checked before anything is stored.
        Assert.False(await shell.CreatePlaylistAsync("ROAD", null, null, null));
        Assert.False(await shell.CreatePlaylistAsync("  ", null, null, null));
        Assert.False(await shell.CreatePlaylistAsync("Favorites", null, null, null));
        Assert.False(await shell.CreatePlaylistAsync("★★★", null, null, null));
        Assert.False(await shell.CreatePlaylistAsync("__prisarix_home__", null, null, null));
        // Only the one valid creation reached the pane.
        Assert.Equal(new[] { "Road" }, (await ShellViewModel.GetPaneTreeAsync()).Select(n => n.Name));

        // A playlist on Home keeps its rail, and the rail's hidden state, under the new name.
        HomeSections.AddCustomPlaylist("Road");
        HomeSections.SetVisible("HomeShowPlaylist_Road", false);
        // HomeSections keys visibility by HomeShowPlaylist_ plus the name, so the rename has to
        // carry both the custom-playlist entry and that hidden flag over to Trip.
        Assert.True(await shell.RenamePlaylistAsync("Road", "Trip"));
        Assert.Contains("Trip", HomeSections.GetCustomPlaylists());
        Assert.DoesNotContain("Road", HomeSections.GetCustomPlaylists());
        Assert.False(HomeSections.IsVisible("HomeShowPlaylist_Trip"));
        // A null result means there is no validation message.
        Assert.Null(await ShellViewModel.ValidatePlaylistNameAsync("TRIP", "Trip")); // its own name, in another case
        // A default list cannot be renamed.
        Assert.False(await shell.RenamePlaylistAsync("Favorites", "Mine"));

        await DbHelper.CreatePlaylistOnly("Other");
        // Other clashes with the new name when case is ignored, so the rename is refused.
        Assert.False(await shell.RenamePlaylistAsync("Trip", "other"));

        // Deleting a playlist also takes it off Home's custom playlists.
        await shell.DeletePlaylistAsync("Trip");
        Assert.DoesNotContain("Trip", await DbHelper.GetPlaylists());
        Assert.DoesNotContain("Trip", HomeSections.GetCustomPlaylists());
        await shell.DeletePlaylistAsync("Favorites"); // the factory lists stay
        Assert.Contains("Favorites", await DbHelper.GetPlaylists());
    }

    [Fact]
    public async Task TheFreeVersionListsFivePlaylistsAndNoGroups()
    {
        await RemoveUserPlaylists();
        var shell = new ShellViewModel();
        // No Pro licence is active here, so creation stops at FreePlaylistLimit and groups cannot
        // be made at all.
        for (int i = 1; i <= ShellViewModel.FreePlaylistLimit; i++)
            Assert.True(await shell.CreatePlaylistAsync("Free" + i, "#FF0000", null, null));
        Assert.False(await shell.CreatePlaylistAsync("Free6", null, null, null));
        Assert.False(await shell.CreateGroupAsync("Shelf", null, null, null));
        Assert.Empty(await DbHelper.GetPlaylistGroups());

        // Moving up swaps a playlist with the one above it.
        await shell.MoveAsync("Free3", isGroup: false, up: true);
        // Moving Free3 up swaps it with Free2, so the order 1,2,3,4,5 becomes 1,3,2,4,5.
        Assert.Equal(new[] { "Free1", "Free3", "Free2", "Free4", "Free5" }, (await ShellViewModel.GetPaneTreeAsync()).Select(n => n.Name));

        // A group and a sixth list made elsewhere (by a Pro licence that ended) are not listed.
        await DbHelper.CreatePlaylistGroup("Shelf");
        // DbHelper writes the group and the sixth list straight to the database, without the
        // shell's checks.
        await DbHelper.CreatePlaylistOnly("Free6", groupName: "Shelf");
        var tree = await ShellViewModel.GetPaneTreeAsync();
        // The free pane still lists only five plain playlists. It shows no group, nothing inside a
        // group and no colours, even though each list was created with a colour.
        Assert.Equal(5, tree.Count);
        Assert.All(tree, n => Assert.False(n.IsGroup));
        Assert.All(tree, n => Assert.Null(n.Color));
    }

    [Fact]
    public async Task RenamingOrDeletingAGroupKeepsWhatItHeld()
    {
        await RemoveUserPlaylists();
        var shell = new ShellViewModel();
        // Films holds Kept and the group Old; Old holds A, the group Silent and B, created in that
        // order.
        await DbHelper.CreatePlaylistGroup("Films");
        await DbHelper.CreatePlaylistOnly("Kept", groupName: "Films");
        await DbHelper.CreatePlaylistGroup("Old", parentGroupName: "Films");
        await DbHelper.CreatePlaylistOnly("A", groupName: "Old");
        await DbHelper.CreatePlaylistGroup("Silent", parentGroupName: "Old");
        await DbHelper.CreatePlaylistOnly("B", groupName: "Old");

        // A non-null result is an error message: group names clash regardless of case.
        Assert.NotNull(await ShellViewModel.ValidateGroupNameAsync("films"));
        Assert.False(await shell.RenameGroupAsync("Old", "FILMS"));
        Assert.True(await shell.RenameGroupAsync("Old", "Classics"));
        var groups = await DbHelper.GetPlaylistGroups();
        // Renaming the group moves its children along: both the nested group and the playlist now
        // name Classics as their parent.
        Assert.Equal("Classics", groups.Single(g => g.Name == "Silent").ParentGroupName);
        Assert.Equal("Classics", (await Playlist("A")).GroupName);

        // Deleting it moves its playlists and groups, in the pane's order (a group before a playlist
        // of the same rank), to the end of its parent.
        await shell.DeleteGroupAsync("Classics");
        // The group row is gone, and its child group has moved up into Films.
        Assert.DoesNotContain(await DbHelper.GetPlaylistGroups(), g => g.Name == "Classics");
        Assert.Equal("Films", (await DbHelper.GetPlaylistGroups()).Single(g => g.Name == "Silent").ParentGroupName);
        // Sort orders are collected from playlists and groups together, because they share one
        // ordering inside their parent.
        var order = new (string Name, int Order)[]
        {
            ("Kept", (await Playlist("Kept")).SortOrder),
            ("A", (await Playlist("A")).SortOrder),
            ("Silent", (await DbHelper.GetPlaylistGroups()).Single(g => g.Name == "Silent").SortOrder),
            ("B", (await Playlist("B")).SortOrder),
        };
        // Kept was already in Films and stays first. Old's children follow, with the group Silent
        // placed before the playlists A and B, which gives Kept, Silent, A, B.
        Assert.Equal(new[] { "Kept", "Silent", "A", "B" }, order.OrderBy(o => o.Order).Select(o => o.Name));
        Assert.Equal("Films", (await Playlist("A")).GroupName);
        Assert.Equal("Films", (await Playlist("B")).GroupName);
    }

    [Fact]
    public async Task HomeRailsShowTheirItemsAndFollowTheSectionSettings()
    {
        // The defaults are ensured first so that Favorites and the star lists exist before items
        // are added to them.
        await PlaylistDefaults.EnsureDefaultsAsync();
        AppSettings.HistoryEnabled = true;
        HistoryStore.Add("/home/seen.mp4");
        await DbHelper.AddToPlaylist("Favorites", "/home/fav.mp4");
        await DbHelper.AddToPlaylist("★★★", "/home/star.mp4");
        await DbHelper.AddToPlaylist("★★★", "/home/hidden.mp4");
        // The second star item is excluded, so the rated rail must leave it out.
        await DbHelper.AddExcludedPath("/home/hidden.mp4", false, null);
        // Favorites is added as a custom playlist to show that, without Pro, no playlist rail
        // appears.
        HomeSections.AddCustomPlaylist("Favorites");
        try
        {
            // Making a new view model still replaces the shared Current instance and subscribes to
            // the static events, as its constructor does.
            var home = new HomeViewModel();
            // GetRailsForWebAsync fills every rail before reading them, so no Loaded call is
            // needed first.
            var rails = await home.GetRailsForWebAsync();
            // Built-in rails carry empty titles, so they are found by Kind.
            Assert.Equal("/home/seen.mp4", rails.Single(r => r.Kind == "history").MediaPaths[0]);
            Assert.Contains("/home/fav.mp4", rails.Single(r => r.Kind == "favorites").MediaPaths);
            Assert.Contains("/home/star.mp4", rails.Single(r => r.Kind == "rated").MediaPaths);
            Assert.DoesNotContain("/home/hidden.mp4", rails.Single(r => r.Kind == "rated").MediaPaths);
            Assert.DoesNotContain(rails, r => r.Kind == "playlist"); // playlist rails are a Pro feature

            HomeSections.SetVisible("HomeShowFavorites", false);
            AppSettings.HistoryEnabled = false;
            // The Show properties read the settings on every access, so they change at once.
            Assert.False(home.ShowFavorites);
            Assert.False(home.ShowHistory);
            // A hidden rail is not emitted at all, even if its collection still holds items.
            rails = await home.GetRailsForWebAsync();
            Assert.DoesNotContain(rails, r => r.Kind is "favorites" or "history");
            Assert.Empty(home.HistorySourcePrivate);

            // A database error leaves the favourite and rated rails as they were, with their loading flags down.
            var database = DatabaseContext.DatabasePath;
            DatabaseContext.DatabasePath = TestDb.Folder;   // a folder, which SQLite can't open
            // No exception is expected to escape, because the favourites and rated fills catch the
            // database error. The finally block puts back the real path either way.
            try { await home.GetRailsForWebAsync(); }
            finally { DatabaseContext.DatabasePath = database; }
            // The rated fill returns before clearing RatedSource when its query fails, so the
            // earlier items remain.
            Assert.False(home.FavoritesLoading || home.RatedLoading);
            Assert.Contains(home.RatedSource, v => v.Path == "/home/star.mp4");
        }
        finally
        {
            // Visibility, custom playlists, the history setting and the exclusion are restored for
            // later tests.
            HomeSections.SetVisible("HomeShowFavorites", true);
            HomeSections.RemoveCustomPlaylist("Favorites");
            AppSettings.HistoryEnabled = true;
            await DbHelper.RemoveExcludedPath("/home/hidden.mp4");
        }
    }

    [Fact]
    public async Task TheHistoryRailKeepsOneItemPerPathAndSkipsExcludedOnes()
    {
        AppSettings.HistoryEnabled = true;
        // A cap of ten leaves room for all three entries.
        AppSettings.HistoryMaxEntries = 10;
        HistoryStore.Add("/rail/one.mp4");
        HistoryStore.Add("/rail/two.mp4");
        HistoryStore.Add("/rail/three.mp4");
        await DbHelper.AddExcludedPath("/rail/two.mp4", false, null);
        try
        {
            var first = new HomeHistoryViewModel();
            // Newest first, the list is three, two, one. Two is excluded before the limit of two
            // is counted, so the result is three and one.
            await first.FillHistoryAsync(2);
            Assert.Equal(new[] { "/rail/three.mp4", "/rail/one.mp4" }, first.HistorySourcePrivate.Select(v => v.Path));

            // A path outside the library is one item, shared by every list that shows it.
            var second = new HomeHistoryViewModel();
            await second.FillHistoryAsync(1);
            // Same checks for the identical Video instance, not for equal paths.
            Assert.Same(first.HistorySourcePrivate[0], second.HistorySourcePrivate[0]);
        }
        finally
        {
            await DbHelper.RemoveExcludedPath("/rail/two.mp4");
        }
    }

    [Fact]
    public async Task ThePrivateZoneHasItsOwnDatabaseHistoryAndHomeAndIsResetWhole()
    {
        var normalDb = DatabaseContext.DatabasePath;
        // The private database and history file names are fixed and sit beside the normal data in
        // LocalDataFolder.
        var privateDb = Path.Combine(AppSettings.LocalDataFolder, "FVPDatabase5.private.db");
        var privateHistory = Path.Combine(AppSettings.LocalDataFolder, "history.private.json");
        AppSettings.HistoryEnabled = true;
        // The reset runs first so that no zone from an earlier run exists and the first attempt to
        // enter fails.
        PrivacyManager.ResetPrivateZone();
        try
        {
            HistoryStore.Add("/normal/seen.mp4");
            Assert.False(await ShellViewModel.TryEnterPrivateAsync("secret")); // no zone yet
            // Creating the zone also enters it and switches DatabasePath to the private file.
            Assert.True(await ShellViewModel.CreatePrivateZoneAsync("secret"));
            Assert.True(PrivacyManager.IsPrivate);
            Assert.Equal(privateDb, DatabaseContext.DatabasePath);
            Assert.True(File.Exists(privateDb));

            // The zone's history starts empty and is written to its own file.
            Assert.Empty(HistoryStore.GetPaths());
            HistoryStore.Add("/private/seen.mp4");
            Assert.True(File.Exists(privateHistory));
            // Section visibility is kept per zone, so hiding Rated here must not hide it in normal
            // mode.
            HomeSections.SetVisible("HomeShowRated", false);

            await PrivacyManager.ExitPrivateAsync();
            Assert.Contains("/normal/seen.mp4", HistoryStore.GetPaths());
            Assert.DoesNotContain("/private/seen.mp4", HistoryStore.GetPaths());
            Assert.True(HomeSections.IsVisible("HomeShowRated"));

            // Only one zone may exist, so a second create fails. Changing the password requires
            // the current one, and after the change only the new password opens the zone.
            Assert.False(await ShellViewModel.CreatePrivateZoneAsync("again"));
            Assert.False(ShellViewModel.ChangePrivatePassword("wrong", "better"));
            Assert.True(ShellViewModel.ChangePrivatePassword("secret", "better"));
            Assert.False(await ShellViewModel.TryEnterPrivateAsync("secret"));
            Assert.False(PrivacyManager.IsPrivate);

            Assert.True(await ShellViewModel.TryEnterPrivateAsync("better"));
            // Re-entering brings back the zone's own history and its hidden Rated section.
            Assert.Equal(new[] { "/private/seen.mp4" }, HistoryStore.GetPaths());
            Assert.False(HomeSections.IsVisible("HomeShowRated"));

            // Reset leaves private mode and deletes the zone's database, history and password.
            PrivacyManager.ResetPrivateZone();
            Assert.False(PrivacyManager.IsPrivate);
            Assert.False(File.Exists(privateDb));
            Assert.False(File.Exists(privateHistory));
            Assert.False(PrivacyManager.IsPasswordConfigured);
            Assert.Contains("/normal/seen.mp4", HistoryStore.GetPaths());
        }
        finally
        {
            // Leaves private mode if an assertion failed midway, then points back at the normal
            // database.
            if (PrivacyManager.IsPrivate) await PrivacyManager.ExitPrivateAsync();
            DatabaseContext.DatabasePath = normalDb;
        }
    }

    [Fact]
    public async Task AfterAResetNoHandleStaysOnTheOldZoneAndANewZoneStartsEmpty()
    {
        var normalDb = DatabaseContext.DatabasePath;
        var privateDb = Path.Combine(AppSettings.LocalDataFolder, "FVPDatabase5.private.db");
        AppSettings.HistoryEnabled = true;
        PrivacyManager.ResetPrivateZone();
        try
        {
            // The zone is given a playlist, a favourite and a history entry, so the next zone can
            // be checked for leftovers.
            Assert.True(await ShellViewModel.CreatePrivateZoneAsync("old"));
            await DbHelper.AddPlaylist("Old list", "/old/clip.mp4");
            await DbHelper.AddToPlaylist("Favorites", "/old/fav.mp4");
            HistoryStore.Add("/old/seen.mp4");

            // As Settings' "Reset private zone" does: leave private mode, then reset.
            await PrivacyManager.ExitPrivateAsync();
            PrivacyManager.ResetPrivateZone();
            // Lists the process's open file descriptors under /proc/self/fd and resolves each to
            // its target file. None may still point at any file whose path starts with the old
            // private database's path.
            Assert.DoesNotContain(Directory.GetFileSystemEntries("/proc/self/fd").Select(fd => new FileInfo(fd).LinkTarget),
                target => target?.StartsWith(privateDb) == true);

            // The new zone must not see the old zone's playlist, favourite or history.
            Assert.True(await ShellViewModel.CreatePrivateZoneAsync("new"));
            Assert.DoesNotContain("Old list", await DbHelper.GetPlaylists());
            Assert.Empty(await DbHelper.GetVideosForPlaylist("Favorites"));
            Assert.Empty(HistoryStore.GetPaths());
        }
        finally
        {
            if (PrivacyManager.IsPrivate) await PrivacyManager.ExitPrivateAsync();
            // The zone is reset during cleanup too, so later tests start with none.
            PrivacyManager.ResetPrivateZone();
            DatabaseContext.DatabasePath = normalDb;
        }
    }
}
