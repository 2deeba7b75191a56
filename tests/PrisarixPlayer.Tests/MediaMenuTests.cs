/*
 * Exercises the jobs behind the media context menus, plus the helpers they rely on, against the
 * test database that TestDb.Ensure prepares. Covered are favourite and star-rating lists,
 * excluding files and folders from the library index and including them again, failed deletes,
 * stereo-mode overrides, custom cover art, cover scaling, the rules for default list names, and
 * the playlist bar mode. Many of these jobs raise static events: PlaylistItemsChanged,
 * ExclusionsChanged, MediaDeleted and PlaylistBarLayout.Changed. A test attaches a handler,
 * records what it receives and detaches it in finally, so no handler outlives its test. Rows the
 * tests add to shared lists are removed in finally blocks.
 */
using VallaTix.Database;
using VallaTix.DataTemplates.ViewModels;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.Services;
using VallaTix.ViewModels;
using Xunit;

namespace PrisarixPlayer.Tests;

/// <summary>The jobs that the media context menus carry out (MediaContextMenu's actions, not its flyouts).</summary>
public class MediaMenuTests
{
    /// <summary>
    /// Makes sure the database exists before any test calls DbHelper.
    /// </summary>
    public MediaMenuTests() => TestDb.Ensure();

    /// <summary>
    /// A video index entry for the given path under the given library root. Its title is the file
    /// name without extension.
    /// </summary>
    private static MediaItemData Item(string path, string root) =>
        new() { Path = path, Title = Path.GetFileNameWithoutExtension(path), Kind = MediaItemData.KindVideo, RootPath = root };

    [Fact]
    public async Task FavouriteTogglesTheFavoritesListByWhatTheListHolds()
    {
        var changed = new List<string>();
        Action<string> onChanged = changed.Add;
        MediaContextMenu.PlaylistItemsChanged += onChanged;
        try
        {
            var video = new Video("/menu/fav.mp4");
            // ToggleFavoriteAsync returns the new state (true means the path was added to
            // Favorites) and sets IsFavorite on the Video it was given.
            Assert.True(await MediaContextMenu.ToggleFavoriteAsync(video));
            Assert.True(video.IsFavorite);
            Assert.Equal(new[] { "Favorites" }, await DbHelper.GetPlaylistsForVideo("/menu/fav.mp4"));

            // The gallery hands its menu a new Video (IsFavorite false) for a path the list already
            // holds, under its legacy name too: "Remove from favorites" removes it.
            TestDb.Sql("INSERT INTO PlaylistFileDatas (Path, Playlist) VALUES ('/menu/old-fav.mp4', 'Favoritos');");
            // False here means the path was found in Favorites and removed, even though this
            // Video's IsFavorite was false.
            Assert.False(await MediaContextMenu.ToggleFavoriteAsync(new Video("/menu/fav.mp4")));
            Assert.False(await MediaContextMenu.ToggleFavoriteAsync(new Video("/menu/old-fav.mp4")));
            Assert.Empty(await DbHelper.GetPlaylistsForVideo("/menu/fav.mp4"));
            Assert.Empty(await DbHelper.GetPlaylistsForVideo("/menu/old-fav.mp4"));
            // One event per toggle, three in all. Each event names the list "Favorites", including
            // the one for the row stored under "Favoritos".
            Assert.Equal(new[] { "Favorites", "Favorites", "Favorites" }, changed);
        }
        finally
        {
            MediaContextMenu.PlaylistItemsChanged -= onChanged;
        }
    }

    [Fact]
    public async Task TheSelectionMenuOffersRemoveFromFavoritesOnlyWhenTheListHoldsEveryItem()
    {
        // Grid items come with IsFavorite unset; the selection menu reads the Favorites list.
        var one = new Video("/menu/sel-one.mp4");
        var two = new Video("/menu/sel-two.mp4");
        await DbHelper.AddToPlaylist("Favorites", one.Path);
        try
        {
            // Only one of the two paths is in Favorites, so the result is false because not every
            // item is held. The item that is in the list is still marked IsFavorite.
            Assert.False(await MediaContextMenu.LoadFavoritesAsync(new[] { one, two }));
            Assert.True(one.IsFavorite);
            await DbHelper.AddToPlaylist("Favorites", two.Path);
            // Fresh Video objects again, so the answer comes from the list alone. With both paths
            // now in it, the result is true.
            Assert.True(await MediaContextMenu.LoadFavoritesAsync(new[] { new Video(one.Path), new Video(two.Path) }));
        }
        finally
        {
            // Both rows are removed so that the paths are not left in Favorites.
            await DbHelper.RemoveFromPlaylist("Favorites", one.Path);
            await DbHelper.RemoveFromPlaylist("Favorites", two.Path);
        }
    }

    [Fact]
    public async Task ARatingKeepsTheItemInOneStarListAndLeavesItsOtherLists()
    {
        var video = new Video("/menu/rated.mp4");
        await DbHelper.AddToPlaylist("Favorites", video.Path);
        var changed = new List<string>();
        Action<string> onChanged = changed.Add;
        MediaContextMenu.PlaylistItemsChanged += onChanged;
        try
        {
            // A rating is held as membership in a list named by that many stars. Each call raises
            // PlaylistItemsChanged first for the new star list, then for the RatedTitle list.
            await MediaContextMenu.SetRatingAsync(video, 4);
            await MediaContextMenu.SetRatingAsync(video, 2);
            // Favorites is kept and the four-star row is gone. Ordinal order puts the ASCII name
            // "Favorites" before the star characters, which is why it leads the expected array.
            Assert.Equal(new[] { "Favorites", "★★" }, (await DbHelper.GetPlaylistsForVideo(video.Path)).Order(StringComparer.Ordinal));
            // The move from four stars to two raises no event for the four-star list it leaves.
            // Only the new star list and RatedTitle are announced for each call.
            Assert.Equal(new[] { "★★★★", PlaylistViewModel.RatedTitle, "★★", PlaylistViewModel.RatedTitle }, changed);

            // A rating of 9 ends up in the five-star list.
            await MediaContextMenu.SetRatingAsync(video, 9);
            Assert.Contains("★★★★★", await DbHelper.GetPlaylistsForVideo(video.Path));
            // A rating of 0 leaves every star list. Only Favorites remains, which this test added
            // itself.
            await MediaContextMenu.SetRatingAsync(video, 0);
            Assert.Equal(new[] { "Favorites" }, await DbHelper.GetPlaylistsForVideo(video.Path));
        }
        finally
        {
            MediaContextMenu.PlaylistItemsChanged -= onChanged;
        }
    }

    [Fact]
    public async Task AnExcludedFileLeavesTheLibraryIndexAndIsListedUntilIncludedAgain()
    {
        var root = Path.Combine(TestDb.Folder, "menu-lib");
        // NewFile creates a real file under the library folder, and it is indexed under root, so
        // the exclusion below has an index entry to remove.
        var file = TestDb.NewFile("menu-lib", "clip.mp4");
        await DbHelper.AddLibraryFolder(root, "menu-lib", "Video");
        await DbHelper.AddMediaItem(Item(file, root));
        int changes = 0;
        Action onChange = () => changes++;
        MediaContextMenu.ExclusionsChanged += onChange;
        try
        {
            // Excluding removes the entry from the index at once and records the exclusion as a
            // file, with the library root found for it.
            await MediaContextMenu.ExcludePathAsync(file, isDirectory: false);
            Assert.Empty(await DbHelper.GetMediaItemsForRoots(new[] { root }));
            Assert.Contains(await DbHelper.GetExcludedPaths(), e => e.Path == file && !e.IsDirectory && e.RootPath == root);

            // Settings' excluded-file tile (ExcludedFileTemplate) includes it again.
            await MediaContextMenu.UnExcludePathAsync(file, isDirectory: false);
            Assert.DoesNotContain(await DbHelper.GetExcludedPaths(), e => e.Path == file);
            // Excluding and including each raise ExclusionsChanged once.
            Assert.Equal(2, changes);
        }
        finally
        {
            MediaContextMenu.ExclusionsChanged -= onChange;
            await DbHelper.RemoveLibraryFolder(root, "Video");
        }
    }

    [Fact]
    public async Task AnExcludedFolderTakesWhatIsUnderItButNotANamesakeAndIsIncludedAgain()
    {
        // Library paths as Windows writes them: a folder holds what starts with its path and a backslash.
        const string root = @"C:\MenuLib", trips = @"C:\MenuLib\Trips";
        await DbHelper.AddLibraryFolder(root, "MenuLib", "Video");
        // Four cases: a.mp4 directly in Trips, b.mp4 in a subfolder of Trips, c.mp4 in Trips2
        // (whose path merely starts with Trips), and d.mp4 in the root itself.
        await DbHelper.ReplaceMediaItemsForRoot(root, new()
        {
            Item(@"C:\MenuLib\Trips\a.mp4", root), Item(@"C:\MenuLib\Trips\2019\b.mp4", root),
            Item(@"C:\MenuLib\Trips2\c.mp4", root), Item(@"C:\MenuLib\d.mp4", root),
        });
        try
        {
            await MediaContextMenu.ExcludePathAsync(trips, isDirectory: true);
            // Trips\a.mp4 and Trips\2019\b.mp4 are gone. Trips2\c.mp4 stays because the character
            // after "Trips" in its path is not a backslash, and d.mp4 lies outside the folder.
            Assert.Equal(new[] { @"C:\MenuLib\Trips2\c.mp4", @"C:\MenuLib\d.mp4" },
                (await DbHelper.GetMediaItemsForRoots(new[] { root })).Select(m => m.Path).Order(StringComparer.Ordinal));
            Assert.Contains(await DbHelper.GetExcludedPaths(), e => e.Path == trips && e.IsDirectory && e.RootPath == root);

            // Settings' "include this folder again": the exclusion goes and a library refresh starts.
            await MediaContextMenu.UnExcludePathAsync(trips, isDirectory: true);
            Assert.DoesNotContain(await DbHelper.GetExcludedPaths(), e => e.Path == trips);
        }
        finally
        {
            // Including the folder again started a refresh that runs in the background. It is
            // waited out before the folder is removed, so it is not still running when the cleanup
            // and later tests go on.
            await WaitForLibraryRefreshAsync();
            await DbHelper.RemoveLibraryFolder(root, "Video");
        }
    }

    /// <summary>Waits (bounded) until the library's background refresh, and a refresh it queued, has ended.</summary>
    private static async Task WaitForLibraryRefreshAsync()
    {
        // The 20-second deadline bounds the loop, so a refresh that never ends fails the assert
        // below instead of hanging the run.
        var until = DateTime.UtcNow.AddSeconds(20);
        int idle = 0;
        while (idle < 3 && DateTime.UtcNow < until)
        {
            // idle counts consecutive polls, 30 ms apart, that found the cache neither refreshing
            // nor loading, and any busy poll resets it to 0. Example: busy, idle, idle, busy,
            // idle, idle, idle ends after the last three. Three idle polls in a row are required
            // so that a refresh queued just as another ends is not missed.
            idle = LibraryCache.Current.IsRefreshing || LibraryCache.Current.IsLoading ? 0 : idle + 1;
            await Task.Delay(30);
        }
        // Fails with this message if the deadline passed before three idle polls in a row.
        Assert.True(idle >= 3, "the library refresh did not end");
    }

    [Fact]
    public async Task ADeleteThatFailsKeepsTheListsAndRaisesNothing()
    {
        // No file is created at this path, so the delete below cannot succeed.
        var path = Path.Combine(TestDb.Folder, "menu-gone", "gone.mp4"); // no such file
        await DbHelper.AddToPlaylist("Favorites", path);
        string? deleted = null;
        Action<string> onDeleted = p => deleted = p;
        MediaContextMenu.MediaDeleted += onDeleted;
        try
        {
            // skipConfirmation skips the confirmation step. The false result reports that the
            // delete failed.
            Assert.False(await MediaContextMenu.DeleteVideoAsync(new Video(path), skipConfirmation: true));
            // The failed delete leaves the path's row in Favorites, and MediaDeleted is not
            // raised.
            Assert.Equal(new[] { "Favorites" }, await DbHelper.GetPlaylistsForVideo(path));
            Assert.Null(deleted);
        }
        finally
        {
            MediaContextMenu.MediaDeleted -= onDeleted;
        }
    }

    [Fact]
    public async Task AChosenStereoModeOverridesTheFileNameAndRedrawsOnlyWhenItChanges()
    {
        // The name carries "_sbs", so the file name alone would select side-by-side. The stored
        // choice must win over it.
        var video = new Video("/menu/stereo/trip_sbs.mp4");
        // The cover version for the path is read before and after each step, to see whether a
        // redraw was asked for.
        int before = CoverArtResolver.GetVersion(video.Path);

        // "2D" is stored as StereoModes.TwoD, both on the Video and in the cached lookup, and
        // raises the cover version by one.
        await video.SetStereoModeAsync("2D");
        Assert.Equal(StereoModes.TwoD, video.StereoMode);
        Assert.Equal(StereoModes.TwoD, DbHelper.GetMediaStereoModeCached(video.Path));
        Assert.Equal(before + 1, CoverArtResolver.GetVersion(video.Path));

        // "mono" on a fresh Video of the same path leaves the version as it was, because it is the
        // same mode as the one already stored.
        await new Video(video.Path).SetStereoModeAsync("mono");
        Assert.Equal(before + 1, CoverArtResolver.GetVersion(video.Path));
    }

    [Fact]
    public async Task ACustomCoverIsFoundAgainAfterAStartAndItsRemovalFallsBackToTheFolderImage()
    {
        var song = TestDb.NewFile("menu-album", "song.mp3");
        var folderImage = TestDb.NewFile("menu-album", "cover.jpg");
        Directory.CreateDirectory(CoverArtResolver.CoversFolder);
        var custom = Path.Combine(CoverArtResolver.CoversFolder, "menu-custom.jpg");
        // The file's content is the text "custom", so the cover bytes read later can be traced
        // back to this file.
        File.WriteAllText(custom, "custom");
        int version = CoverArtResolver.GetVersion(song);

        // What "Assign cover art" does with the cropped image, then App's start-up load.
        await DbHelper.SetCustomCoverArt(song, custom);
        CoverArtResolver.NotifyCoverChanged(song);
        // The start-up reload from the database must still find the same custom cover.
        await DbHelper.LoadAllCustomCoverArtsAsync();
        Assert.Equal(custom, CoverArtResolver.GetBestCoverPath(song));
        Assert.Equal("custom"u8.ToArray(), await CoverArtResolver.GetCoverBytesAsync(song));
        // After the set, notify and reload steps, the cover version is exactly one above the value
        // read before them.
        Assert.Equal(version + 1, CoverArtResolver.GetVersion(song));

        // "Remove custom cover art".
        await DbHelper.RemoveCustomCoverArt(song);
        CoverArtResolver.NotifyCoverChanged(song);
        // Removing the custom cover also deletes its image file from CoversFolder.
        Assert.False(File.Exists(custom));
        // With no custom cover left, the best cover is cover.jpg in the song's own folder.
        Assert.Equal(folderImage, CoverArtResolver.GetBestCoverPath(song));
    }

    [Fact]
    public void TheCroppedCoverIsScaledWithItsEdgesKeptAndBlendedBetween()
    {
        // Two BGRA pixels, black then white, to four.
        byte[] src = { 0, 0, 0, 255, 255, 255, 255, 255 };
        // Reading the first byte of each pixel: the first output pixel keeps black (0), the second
        // is blended to 128, and the last two keep white (255). Alpha, every fourth byte from
        // index 3, stays 255 in all four pixels.
        var dst = CoverCropDialog.ResizeBilinear(src, 2, 1, 4, 1);
        Assert.Equal(new byte[] { 0, 128, 255, 255 }, dst.Where((_, i) => i % 4 == 0));
        Assert.All(dst.Where((_, i) => i % 4 == 3), a => Assert.Equal(255, a));
    }

    [Fact]
    public void DefaultListsAreKnownUnderTheirOldAndShownNamesAndOnlyAllStarNamesAreRatings()
    {
        // Every listed spelling counts both as Favorites and as a default list. Case, the old name
        // "Favoritos" and the "Shell_" form all match.
        foreach (var name in new[] { "favorites", "Favoritos", "Shell_Favorites", PlaylistDefaults.FavoritesName })
            Assert.True(PlaylistDefaults.IsFavorites(name) && PlaylistDefaults.IsDefault(name), name);
        // A name that merely contains the word is not a default list.
        Assert.False(PlaylistDefaults.IsDefault("My favorites"));

        // StarRatingOf counts stars only for a name made of one to five star characters and
        // nothing else. Six stars, or stars followed by text, give 0.
        Assert.Equal(5, PlaylistDefaults.StarRatingOf("★★★★★"));
        Assert.Equal(0, PlaylistDefaults.StarRatingOf("★★★★★★"));
        Assert.Equal(0, PlaylistDefaults.StarRatingOf("★ road"));
        // Six stars is not a rating name, so it is not a default list either.
        Assert.False(PlaylistDefaults.IsDefault("★★★★★★"));

        // IsRated accepts a star name with surrounding spaces, as well as the word "rated".
        Assert.True(PlaylistViewModel.IsRated(" ★★ "));
        Assert.True(PlaylistViewModel.IsRated("rated"));
        Assert.False(PlaylistViewModel.IsRated("Favorites"));
    }

    [Fact]
    public void ThePlaylistBarModeIsAnnouncedOnChangeAndPicksTheRowLayout()
    {
        int changes = 0;
        Action onChange = () => changes++;
        PlaylistBarLayout.Changed += onChange;
        try
        {
            PlaylistBarLayout.Publish(true);
            // Publishing the same mode a second time raises Changed only once in total.
            PlaylistBarLayout.Publish(true);
            var row = new PlaylistTemplateViewModel();
            // A row initialised after the publish takes the grid layout from the current mode.
            row.Initialize();
            Assert.Equal(1, changes);
            Assert.True(row.GridViewwVisibility);
            Assert.False(row.ListViewwVisibility);
        }
        finally
        {
            // Publishes false again so the grid mode set here does not carry over into later
            // tests.
            PlaylistBarLayout.Publish(false);
            PlaylistBarLayout.Changed -= onChange;
        }
    }
}
