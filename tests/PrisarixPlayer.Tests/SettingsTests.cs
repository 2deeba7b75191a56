/*
 * Exercises SettingsViewModel against the shared AppSettings store, the history store, the test
 * database and the settings folder on disk. Each property set on the view model is written
 * straight through to AppSettings. A test then reads the stored value back in one of three ways:
 * directly, after ReloadSettings forces settings.json to be read again, or through a fresh view
 * model whose getters map stored values back to list indexes. Settings are shared by every test,
 * so tests return changed values to their defaults in finally blocks or at their end.
 */
using System.Reflection;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.ViewModels;
using Xunit;

namespace PrisarixPlayer.Tests;

/// <summary>The settings page's logic: SettingsViewModel and the helpers and stores it writes to.</summary>
public class SettingsTests
{
    /// <summary>
    /// Every test gets a prepared test database before it touches DbHelper or the stores.
    /// </summary>
    public SettingsTests() => TestDb.Ensure();

    /// <summary>Drops the loaded settings, so the next read loads settings.json again as a new start does.</summary>
    private static void ReloadSettings() =>
        typeof(AppSettings).GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);

    [Fact]
    public void EachGeneralSettingIsStoredAndReadBackAfterAReload()
    {
        // Each initializer assignment goes through a property setter, which stores the value at
        // once, so no save call is needed.
        var vm = new SettingsViewModel
        {
            UiScaleIndex = 5,
            ExternalOpenLayoutIndex = 2,
            ContentBarPositionIndex = 1,
            InvertWheelActions = true,
            RememberViewStates = false,
            MinimizeToTrayOnClose = false,
            OpenExternalMediaInFullScreen = true,
            CloseOnEscape = true,
            ShowNavigationLoopOsd = false,
            Autoplay = false,
            MediaScopeIndex = 1,
            ImageSlideshowIndex = 4,
            PrioritizeCustomOrder = false,
            ShowTrackingListIndicator = false,
            ShowTrackingListTint = false,
            VrInitialModeIndex = 1,
            VrCurvatureAmount = 0.456,
        };
        try
        {
            // Clearing the loaded flag makes the next read parse settings.json, which shows the
            // values reached the file and not only memory.
            ReloadSettings();
            // UiScaleIndex 5 is stored as a scale of 1.25; index 3 is the 1.0 step used in the
            // reset below.
            Assert.Equal(1.25, AppSettings.UiScale);
            Assert.Equal(ExternalOpenLayout.SideMenuOpen, AppSettings.ExternalOpenLayout);
            Assert.Equal(ContentBarPosition.Bottom, AppSettings.Values.ReadContentBarPosition());
            Assert.False(ViewState.RememberViewStates);
            Assert.Equal(AppSettings.PlaybackScope.SameType, AppSettings.MediaScope);
            // ImageSlideshowIndex 4 is stored as 10 seconds.
            Assert.Equal(10, AppSettings.ImageSlideshowSeconds);
            // VrInitialModeIndex 1 is stored as "SBS_LR"; index 0 is stored as "2D".
            Assert.Equal("SBS_LR", AppSettings.VrInitialMode);
            Assert.Equal(0.46, AppSettings.VrCurvatureAmount); // rounded, and a curve turns curvature on
            Assert.True(AppSettings.VrCurvatureEnabled);

            // A second view model maps every stored value back to the index or value set above,
            // with the amount 0.456 coming back as 0.46.
            var again = new SettingsViewModel();
            Assert.Equal(
                (5, 2, 1, true, false, false, true, true, false, false, 1, 4, false, false, false, 1, 0.46, true),
                (again.UiScaleIndex, again.ExternalOpenLayoutIndex, again.ContentBarPositionIndex, again.InvertWheelActions,
                 again.RememberViewStates, again.MinimizeToTrayOnClose, again.OpenExternalMediaInFullScreen, again.CloseOnEscape,
                 again.ShowNavigationLoopOsd, again.Autoplay, again.MediaScopeIndex, again.ImageSlideshowIndex,
                 again.PrioritizeCustomOrder, again.ShowTrackingListIndicator, again.ShowTrackingListTint,
                 again.VrInitialModeIndex, again.VrCurvatureAmount, again.VrCurvatureEnabled));
            Assert.True(again.IsPrioritizeCustomOrderEnabled); // custom order only matters while views are not remembered
        }
        finally
        {
            // The settings store is shared with other tests, so these are returned to their
            // defaults: views remembered, the 100 % scale at index 3, and autoplay on.
            vm.RememberViewStates = true;
            vm.UiScaleIndex = 3;
            vm.Autoplay = true;
        }
    }

    [Fact]
    public void IndexesMapToTheStoredValuesWithinTheirRanges()
    {
        // Created before the settings change, this view model is used only for its setters. Each
        // read uses a fresh view model so its getters see the new stored value.
        var vm = new SettingsViewModel();

        // A stored scale maps back to an index by the nearest offered step, and a rejected scale
        // is replaced by 1.0 when read.
        AppSettings.UiScale = 1.3;
        Assert.Equal(5, new SettingsViewModel().UiScaleIndex); // the nearest step, 125 %
        AppSettings.UiScale = 3.0;
        Assert.Equal(1.0, AppSettings.UiScale);                 // out of range: 100 %
        Assert.Equal(3, new SettingsViewModel().UiScaleIndex);

        AppSettings.ImageSlideshowSeconds = 7;
        Assert.Equal(3, new SettingsViewModel().ImageSlideshowIndex); // not offered: shown as 5 s
        // Index 0 stores 0 seconds, and an index past the end (9) falls back to 5 seconds.
        vm.ImageSlideshowIndex = 0;
        Assert.Equal(0, AppSettings.ImageSlideshowSeconds);
        vm.ImageSlideshowIndex = 9;
        Assert.Equal(5, AppSettings.ImageSlideshowSeconds);
        // A value set directly on AppSettings is capped at 600 seconds.
        AppSettings.ImageSlideshowSeconds = 5000;
        Assert.Equal(600, AppSettings.ImageSlideshowSeconds);

        // An index past the end gives AudioVideo, and a raw stored "-3" reads as WholeList, so
        // neither out-of-range value comes back as an undefined scope.
        vm.MediaScopeIndex = 7;
        Assert.Equal(AppSettings.PlaybackScope.AudioVideo, AppSettings.MediaScope);
        AppSettings.Values[AppSettings.MediaScopeKey] = "-3";
        Assert.Equal(AppSettings.PlaybackScope.WholeList, AppSettings.MediaScope);
        // Index 9 gives Full and index -1 gives Right, so out-of-range layout and bar indexes each
        // land on a defined value.
        vm.ExternalOpenLayoutIndex = 9;
        Assert.Equal(ExternalOpenLayout.Full, AppSettings.ExternalOpenLayout);
        vm.ContentBarPositionIndex = -1;
        Assert.Equal(ContentBarPosition.Right, AppSettings.Values.ReadContentBarPosition());

        // Curvature: on with no amount takes a default curve; no curve turns it off.
        vm.VrCurvatureAmount = 0;
        Assert.False(AppSettings.VrCurvatureEnabled);
        vm.VrCurvatureEnabled = true;
        Assert.Equal(0.35, AppSettings.VrCurvatureAmount);
        vm.VrCurvatureAmount = 0;
        Assert.False(vm.VrCurvatureEnabled);
        // Index 0 stores "2D", the same value the key's default gives when nothing is stored.
        vm.VrInitialModeIndex = 0;
        Assert.Equal("2D", AppSettings.VrInitialMode);

        // Puts the scope, the 5 s slideshow and the layout back to the defaults other tests
        // expect.
        vm.MediaScopeIndex = 0;
        vm.ImageSlideshowIndex = 3;
        vm.ExternalOpenLayoutIndex = 0;
    }

    [Fact]
    public void AppSettingsDefaultsAndTheVolumeCurve()
    {
        // With the keys removed, each getter returns its default when nothing is stored: no volume
        // (null), 50 history entries, "2D", and minimize to tray on.
        foreach (var key in new[] { "Volume", AppSettings.HistoryMaxEntriesKey, AppSettings.VrInitialModeKey, AppSettings.MinimizeToTrayOnCloseKey })
            AppSettings.Values.Remove(key);
        Assert.Null(AppSettings.ReadVolume());
        Assert.Equal(50, AppSettings.HistoryMaxEntries);
        Assert.Equal("2D", AppSettings.VrInitialMode);
        Assert.True(AppSettings.MinimizeToTrayOnClose);
        // A stored value that is not a number reads as the default 50, and a limit of 500 is
        // capped at 100.
        AppSettings.Values[AppSettings.HistoryMaxEntriesKey] = "many";
        Assert.Equal(50, AppSettings.HistoryMaxEntries);
        AppSettings.HistoryMaxEntries = 500;
        Assert.Equal(100, AppSettings.HistoryMaxEntries);

        // A stored volume reads back as a number after a reload (JSON gives it back as a long).
        AppSettings.SaveVolume(87);
        // The reload makes ReadVolume parse the value from settings.json instead of returning the
        // one just saved in memory.
        ReloadSettings();
        Assert.Equal(87, AppSettings.ReadVolume());

        // Below 100 % the slider follows a cube-root curve; above it, libVLC's own scale; both ways clamped to 0..125.
        Assert.Equal(new[] { 0, 79, 100, 110, 125, 0 }, new[] { 0, 50, 100, 110, 200, -5 }.Select(AppSettings.SliderToLibvlcVolume));
        Assert.Equal(new[] { 0, 49, 100, 110, 125 }, new[] { 0, 79, 100, 110, 300 }.Select(AppSettings.LibvlcToSliderVolume));
    }

    [Fact]
    public void TheHistoryLimitIsClampedAndTrimsTheHistory()
    {
        // History must be on for Add to record anything, and the limit of 10 keeps both entries
        // before the limit is lowered.
        AppSettings.HistoryEnabled = true;
        AppSettings.HistoryMaxEntries = 10;
        HistoryStore.Add("/limit/old.mp4");
        HistoryStore.Add("/limit/new.mp4");
        var vm = new SettingsViewModel();

        // 0 is raised to the minimum of 1, and lowering the limit trims the stored history at
        // once, keeping only the newest path.
        vm.ApplyHistoryMaxEntries(0);
        Assert.Equal(1, AppSettings.HistoryMaxEntries);
        Assert.Equal(new[] { "/limit/new.mp4" }, HistoryStore.GetPaths());
        // 1000 is capped at 100 on both the view model and the store.
        vm.ApplyHistoryMaxEntries(1000);
        Assert.Equal(100, vm.HistoryMaxEntries);
        Assert.Equal(100, AppSettings.HistoryMaxEntries);

        // With history off, Add records nothing; history is turned back on for later tests.
        vm.HistoryEnabled = false;
        HistoryStore.Add("/limit/unrecorded.mp4");
        Assert.DoesNotContain("/limit/unrecorded.mp4", HistoryStore.GetPaths());
        vm.HistoryEnabled = true;
    }

    [Fact]
    public void TheStoredLanguageIsShownAtItsIndex()
    {
        // Index 0 is the system's language; the others follow AvailableLanguages. (Choosing one also
        // re-labels the open pages, which needs WinUI.)
        int en = ResourceExtensions.AvailableLanguages.Select(l => l.Code).ToList().IndexOf("en") + 1;
        try
        {
            // Codes are matched without regard to case, so "EN" finds "en".
            AppSettings.AppLanguage = "EN";
            Assert.Equal(en, SettingsViewModel.GetLanguageIndex());
            AppSettings.AppLanguage = "xx";
            Assert.Equal(0, SettingsViewModel.GetLanguageIndex()); // a language without strings is the system's
            AppSettings.AppLanguage = "default";
            Assert.Equal(0, new SettingsViewModel().LanguageIndex);
        }
        finally
        {
            // Resets to the system language so later tests see the default strings.
            AppSettings.AppLanguage = "default";
        }
    }

    [Fact]
    public async Task LibraryFoldersAreListedOrderedRelocatedAndRemoved()
    {
        // These folders exist on disk, whereas the relocation target "nowhere" used below does
        // not.
        var one = Directory.CreateDirectory(Path.Combine(TestDb.Folder, "settings-lib", "one")).FullName;
        var two = Directory.CreateDirectory(Path.Combine(TestDb.Folder, "settings-lib", "two")).FullName;
        var moved = Directory.CreateDirectory(Path.Combine(TestDb.Folder, "settings-lib", "moved")).FullName;
        await DbHelper.AddLibraryFolder(one, "one", "Video");
        await DbHelper.AddLibraryFolder(two, "two", "Video");
        // The same folder is added twice but must still be listed only once.
        await DbHelper.AddLibraryFolder(two, "two", "Video");

        var vm = new SettingsViewModel();
        await vm.Initialize();
        // Keeps only this test's folders, since the shared database may hold library folders from
        // other tests.
        List<string> Mine() => vm.LibraryFoldersPrivate.OfType<Folder>().Select(f => f.KeyPath)
            .Where(p => p.StartsWith(Path.Combine(TestDb.Folder, "settings-lib"))).ToList();
        Assert.Equal(new[] { two, one }, Mine()); // a new folder goes first, each once

        // Moving the first entry down swaps it with the next one, and the new order is written to
        // the database, read back here by path.
        await vm.MoveFolderDownAsync(vm.LibraryFoldersPrivate.OfType<Folder>().Single(f => f.KeyPath == two));
        Assert.Equal(new[] { one, two }, (await DbHelper.GetLibraryFolders("Video")).Select(f => f.Path).Where(p => p == one || p == two));

        // The trailing separator is accepted, and the stored path is the folder without it.
        Assert.True((await LibraryFolderHelper.RelocateFolderAsync(one, moved + "/", "Video")).Success);
        // A target that does not exist is refused, and "two" keeps its path.
        Assert.False((await LibraryFolderHelper.RelocateFolderAsync(two, Path.Combine(TestDb.Folder, "nowhere"), "Video")).Success);
        // The view model does not see helper changes until RefreshFoldersAsync reloads its list.
        await vm.RefreshFoldersAsync();
        Assert.Equal(new[] { moved, two }, Mine());

        // Each removal looks the folder up in the refreshed list, because relocating gave the
        // first folder a new key path.
        await LibraryFolderHelper.RemoveFolderAsync(vm.LibraryFoldersPrivate.OfType<Folder>().Single(f => f.KeyPath == two), "Video");
        await LibraryFolderHelper.RemoveFolderAsync(vm.LibraryFoldersPrivate.OfType<Folder>().Single(f => f.KeyPath == moved), "Video");
        await vm.RefreshFoldersAsync();
        Assert.Empty(Mine());
    }

    [Fact]
    public async Task AnExcludedFolderIsListedUntilItIsIncludedAgain()
    {
        var folder = Path.Combine(TestDb.Folder, "settings-excluded");
        // The folder is never created; the exclusion is stored by its path alone.
        await DbHelper.AddExcludedPath(folder, true, null);
        var vm = new SettingsViewModel();
        // Subscribing lets the view model hear later exclusion changes; the subscription is
        // removed in finally.
        vm.SubscribeExclusions();
        try
        {
            await vm.Initialize();
            Assert.Contains(vm.ExcludedFolders, f => f.Path == folder);
            Assert.True(vm.HasExcludedFolders);

            // The change reaches the view model asynchronously, so the list is polled up to 50
            // times at 100 ms intervals, about five seconds, before asserting.
            await MediaContextMenu.UnExcludePathAsync(folder, isDirectory: true);
            for (int i = 0; i < 50 && vm.ExcludedFolders.Any(f => f.Path == folder); i++)
                await Task.Delay(100);
            Assert.DoesNotContain(vm.ExcludedFolders, f => f.Path == folder);
            Assert.DoesNotContain(await DbHelper.GetExcludedPaths(), e => e.Path == folder);
        }
        finally
        {
            vm.UnsubscribeExclusions();
        }
    }

    [Fact]
    public void HomeRailsAreShownHiddenAddedAndRemovedWithinTheirLimits()
    {
        var vm = new SettingsViewModel();
        // Each rail is looked up by key, and Single throws if a key is missing or repeated.
        HomeRailItemViewModel Rail(string key) => vm.AllHomeRails.Single(r => r.Key == key);
        try
        {
            Assert.Equal(new[] { "HomeShowLibrary", "HomeShowHistory", "HomeShowFavorites", "HomeShowRated" }, vm.AllHomeRails.Select(r => r.Key));
            Assert.False(vm.CanAddCustomPlaylistToHome); // four rails shown: no room for another

            // Hiding a rail writes to HomeSections at once and frees room for a playlist rail.
            Rail("HomeShowHistory").IsOn = false;
            Assert.False(HomeSections.IsVisible("HomeShowHistory"));
            Assert.True(vm.CanAddCustomPlaylistToHome);
            // With library, history and favourites hidden, the rated rail is the only one shown.
            Rail("HomeShowLibrary").IsOn = false;
            Rail("HomeShowFavorites").IsOn = false;
            Assert.False(Rail("HomeShowRated").IsEnabled); // the last rail shown cannot be hidden

            // Custom playlist rails use the key HomeShowPlaylist_ followed by the name, and they
            // appear only after LoadHomeRails rebuilds the list.
            HomeSections.AddCustomPlaylist("Mix");
            vm.LoadHomeRails();
            Assert.True(Rail("HomeShowPlaylist_Mix").IsOn);
            // With the playlist rail also shown, the rated rail is no longer the last one and can
            // be hidden.
            Assert.True(Rail("HomeShowRated").IsEnabled);
            Rail("HomeShowRated").IsOn = false;

            // Removing the only rail shown brings the library rail back.
            Rail("HomeShowPlaylist_Mix").RemoveCommand.Execute(null);
            Assert.DoesNotContain("Mix", HomeSections.GetCustomPlaylists());
            Assert.DoesNotContain(vm.AllHomeRails, r => r.Key == "HomeShowPlaylist_Mix");
            Assert.True(HomeSections.IsVisible("HomeShowLibrary"));
        }
        finally
        {
            // Makes all four built-in rails visible again for other tests.
            foreach (var key in new[] { "HomeShowLibrary", "HomeShowHistory", "HomeShowFavorites", "HomeShowRated" })
                HomeSections.SetVisible(key, true);
        }
    }

    [Fact]
    public async Task TheLicenceCardFollowsTheLicenceOnASecondVisitOfTheCachedPage()
    {
        var vm = new SettingsViewModel();
        await vm.Initialize();
        vm.Dispose(); // the page is left; it stays cached with this view model
        try
        {
            // No licence is unlocked here: the card is made stale, and the licence state (free) must replace it.
            vm.IsPro = true;
            await vm.Initialize(); // the second visit refreshes the card
            Assert.False(vm.IsPro);

            vm.IsPro = true;
            // The second Initialize left the view model following licence changes, so revoking
            // updates IsPro without another call.
            VallaTix.Services.LicenseService.RevokeLocalLicense(); // a licence change while the page is shown
            Assert.False(vm.IsPro);
        }
        finally
        {
            vm.Dispose();
        }
    }

    [Fact]
    public async Task KeyboardShortcutsListTheBuiltInKeysOnce()
    {
        var vm = new SettingsViewModel();
        await vm.Initialize();
        // Once loading ends and ShortcutLoading is false, the private list and the displayed
        // KeyboardShortCuts hold the same number of built-in entries.
        int count = vm.KeyboardShortCutsPrivate.Count;
        Assert.True(count > 20);
        Assert.Contains(vm.KeyboardShortCutsPrivate, s => s.ShortCut == "L" && s.Kind == VallaTix.Controls.PackIconMaterialDesignKind.ColorLens);
        Assert.Equal(count, vm.KeyboardShortCuts.Count);
        Assert.False(vm.ShortcutLoading);

        // A second Initialize must not append the built-in list again.
        await vm.Initialize(); // shown again, as when the page is opened again
        Assert.Equal(count, vm.KeyboardShortCutsPrivate.Count);
    }

    [Fact]
    public async Task StoredShortcutsAreLoadedOnTheirActionOrAsTheirOwnEntry()
    {
        // The stored shortcuts file lives in the settings folder; it is written before
        // FillShortCuts reads it and deleted in finally.
        var file = Path.Combine(VallaTix.Helpers.AppSettings.Instance.SettingsFolder, VallaTix.Models.KeyboardShortCut.KeyShortCutsFileName);
        // Three stored entries: one rebinds the built-in PlayPause action to Ctrl+K, one names an
        // action with no built-in entry, and one has no key at all.
        File.WriteAllText(file, "[{\"CommandId\":\"PlayPause\",\"KeyCode\":\"K\",\"Ctrl\":true}," +
                                "{\"CommandId\":\"My_Custom_Action\",\"KeyCode\":\"J\",\"Shift\":true,\"Alt\":true},{\"CommandId\":\"NoKey\"}]");
        try
        {
            var vm = new SettingsViewModel();
            vm.FillShortCuts();
            // Built-in entries carry no CommandId, so this counts them separately from stored
            // custom actions.
            var builtInCount = vm.KeyboardShortCutsPrivate.Count(k => k.CommandId == null);

            // The rebinding replaces the built-in entry's keys, which are shown as the modifiers
            // and then the key, joined by " + ".
            Assert.Contains(vm.KeyboardShortCutsPrivate, k => k.Description == VallaTix.Helpers.ResourceExtensions.GetLocalized("PlayPause") && k.ShortCut == "Ctrl + K");
            Assert.Contains(vm.KeyboardShortCutsPrivate, k => k.CommandId == "My_Custom_Action" && k.ShortCut == "Shift + Alt + J");
            // Only the custom action adds an entry: the rebinding updates its built-in entry, and
            // the entry with no key adds nothing.
            Assert.Equal(builtInCount + 1, vm.KeyboardShortCutsPrivate.Count);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task MissingFilesAreListedBySectionFilteredRestoredAndDeleted()
    {
        // NewFile creates a real file, so back.mp4 can later be found at its path.
        var back = TestDb.NewFile("settings-missing", "back.mp4");
        // Entries are grouped by section name: SetA holds three paths and SetB holds one.
        await DbHelper.RecordMissingMediaAsync("SetA", new[] { "/setmiss/a1.mp4", "/setmiss/a2.mkv", back });
        await DbHelper.RecordMissingMediaAsync("SetB", new[] { "/setmiss/b1.mp4" });
        var vm = new SettingsViewModel();

        // Loading with a section name selects that section, and the section list starts with
        // "All".
        await vm.LoadMissingFilesAsync("SetB");
        Assert.Equal("All", vm.MissingFilesSections[0]);
        Assert.Contains("SetA", vm.MissingFilesSections);
        Assert.Equal("SetB", vm.SelectedMissingFilesSection);
        Assert.Equal("SetB", vm.MissingFilesSections[vm.SelectedMissingFilesSectionIndex]);
        Assert.False(vm.HasNoMissingFiles);
        // The shown lists are filled by PrefetchMissingMetadataAsync, so it runs after each change
        // of section or filter, before the lists are read.
        await vm.PrefetchMissingMetadataAsync();
        Assert.Equal(new[] { "/setmiss/b1.mp4" }, vm.MissingFilesLogs.Select(l => l.Path));

        // "All" with a text filter.
        vm.SelectedMissingFilesSectionIndex = 0;
        Assert.Equal("All", vm.SelectedMissingFilesSection);
        // The filter "/setmiss/A" matches "/setmiss/a1.mp4" and "/setmiss/a2.mkv", so matching
        // ignores case.
        vm.ActiveMissingFilesFilter = "/setmiss/A";
        await vm.PrefetchMissingMetadataAsync();
        Assert.Equal(new[] { "/setmiss/a1.mp4", "/setmiss/a2.mkv" }, vm.MissingDetails.Select(d => d.Path).OrderBy(p => p));

        // A file back at its path leaves the list.
        Assert.Equal(1, MissingFilesHelper.RestoreDetectedMissingFiles(Path.GetDirectoryName(back), new[] { new FileInfo(back) }));
        Assert.DoesNotContain(await DbHelper.GetMissingMediaLogsAsync(), l => l.Path == back);

        // Deleting removes the entry from both the shown list and the database.
        await vm.DeleteMissingFileEntryAsync(vm.MissingFilesLogs.Single(l => l.Path == "/setmiss/a2.mkv"));
        Assert.DoesNotContain(vm.MissingFilesLogs, l => l.Path == "/setmiss/a2.mkv");
        Assert.DoesNotContain(await DbHelper.GetMissingMediaLogsAsync(), l => l.Path == "/setmiss/a2.mkv");

        // Clearing the selected section leaves the others.
        await vm.LoadMissingFilesAsync("SetB");
        // With SetB selected, clearing removes only SetB's entries. SetA keeps a1, because a2 was
        // deleted and back was restored.
        await vm.ClearAllMissingFilesAsync();
        Assert.Empty(await DbHelper.GetMissingMediaLogsAsync("SetB"));
        Assert.Single(await DbHelper.GetMissingMediaLogsAsync("SetA"), l => l.Path == "/setmiss/a1.mp4");

        // A section asked for that has no entries is still offered and selected.
        await vm.LoadMissingFilesAsync("Nowhere");
        Assert.Equal("Nowhere", vm.SelectedMissingFilesSection);
    }
}
