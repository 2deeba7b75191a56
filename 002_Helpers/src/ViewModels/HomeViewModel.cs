using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.Services;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace VallaTix.ViewModels
{
    public partial class HomeViewModel : HomeHistoryViewModel
    {
        [ObservableProperty]
        private bool libraryLoading;

        [ObservableProperty]
        private bool favoritesLoading;

        [ObservableProperty]
        private bool ratedLoading;

        private static HomeViewModel? _current;

        private bool _historyDirty;

        public bool ShowLibrary => HomeSections.IsVisible("HomeShowLibrary");
        public bool ShowHistory => AppSettings.HistoryEnabled && HomeSections.IsVisible("HomeShowHistory");
        public bool ShowFavorites => HomeSections.IsVisible("HomeShowFavorites");
        public bool ShowRated => HomeSections.IsVisible("HomeShowRated");

        public static HomeViewModel Current => _current ??= new HomeViewModel();

        public ObservableCollection<Video> LibrarySource { get; } = new();
        public ObservableCollection<Video> FavoritesSource { get; } = new();
        public ObservableCollection<Video> RatedSource { get; } = new();
        public ObservableCollection<HomeCustomRail> CustomRails { get; } = new();

        public HomeViewModel()
        {
            _current = this;

            MediaContextMenu.PlaylistItemsChanged += OnPlaylistItemsChanged;
            MediaContextMenu.ExclusionsChanged    += OnExclusionsChanged;
            AppSettings.HistorySettingsChanged    += OnHistorySettingsChanged;
            HistoryStore.Changed                  += OnHistoryChanged;
            Services.LibraryCache.Current.VideosChanged += OnLibraryCacheChanged;
            PrivacyManager.ModeChanged            += OnModeChanged;
            HomeSections.SectionsChanged          += OnSectionsChanged;
            // Starting a trial or activating a key grants Pro immediately;
            // custom rails are not library-scanned, so nothing else would
            // rebuild them (leaving their "Unlock" placeholders showing).
            LicenseService.LicenseStateChanged    += (_, _) =>
                DispatcherHelper.ExecuteOnUIThreadAsync(() => FillCustomRailsAsync());
        }

        private void OnLibraryCacheChanged(object? sender, EventArgs e)
        {
            DispatcherHelper.ExecuteOnUIThreadAsync(() => FillUpLibrary());
        }

        /// <summary>
        /// Re-runs the per-section DB queries after a mode change. Called
        /// from <see cref="PrivacyManager.ModeChanged"/>. The user's
        /// pinned/favourite sets still apply — only the WHERE clauses that
        /// filter by mode (Recently Added, History) hide non-active paths.
        /// </summary>
        public void ReloadHome()
        {
            DispatcherHelper.ExecuteOnUIThreadAsync(async () =>
            {
                OnSectionsChanged();

                await Task.WhenAll(
                FillUpLibrary(),
                FillHistoryAsync(Constants.TrainViewMaxItems),
                FillFavoritesAsync(),
                FillRatedAsync(),
                FillCustomRailsAsync()
                );

                ReloadWebHomeIfVisible();
            });
        }

        // Last mode the web home was built for — so the SPA doesn't flash a
        // rebuild on every initial open (its own data load pulls this anyway
        // and re-greets if a mode toggle beat it).
        private int _webHomeModeEpoch = int.MinValue;

        /// <summary>
        /// If the web home (<c>__prisarix_home__</c>) is the active
        /// gallery, push the freshly-rebuilt rails to it. The SPA caches its
        /// own data object, so without this a mode switch or DND change
        /// would leave the visible rails — and their context menus, which
        /// read this view model's live data — showing the previous state.
        /// </summary>
        internal void ReloadWebHomeIfVisible()
        {
            if (PrivacyManager.ModeEpoch == _webHomeModeEpoch) return;
            _webHomeModeEpoch = PrivacyManager.ModeEpoch;

            if (Views.TestGalleryPage.CurrentPageReference is { } r
                && r.TryGetTarget(out var page)
                && string.Equals(page.CurrentGalleryName, "__prisarix_home__", StringComparison.Ordinal))
            {
                _ = page.ReloadCurrentGalleryDataPublicAsync();
            }
        }

        private void OnModeChanged() => ReloadHome();

        /// <summary>
        /// True when <paramref name="path"/> is currently in any of our four
        /// home rails (Library / History / Favorites / Rated). Used by the
        /// universal context menu to decide whether to rebuild only this
        /// view model (Home) or every page that shows the rail (mine /
        /// active home-playlist tabs).
        /// </summary>
        public bool IsInHomeRails(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;

            if (LibrarySource.Any(v => string.Equals(v?.Path, path, StringComparison.OrdinalIgnoreCase))) return true;
            if (FavoritesSource.Any(v => string.Equals(v?.Path, path, StringComparison.OrdinalIgnoreCase))) return true;
            if (RatedSource.Any(v => string.Equals(v?.Path, path, StringComparison.OrdinalIgnoreCase))) return true;
            if (HistorySourcePrivate?.Any(v => string.Equals(v?.Path, path, StringComparison.OrdinalIgnoreCase)) == true) return true;

            foreach (var rail in CustomRails)
            {
                if (rail.Source.Any(v => string.Equals(v?.Path, path, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }

            return false;
        }

        public void EnsureAllVisibleThumbnails()
        {
            foreach (var v in LibrarySource) v.EnsureThumbnailAsync();
            foreach (var v in FavoritesSource) v.EnsureThumbnailAsync();
            foreach (var v in RatedSource) v.EnsureThumbnailAsync();
            if (HistorySourcePrivate != null)
                foreach (var v in HistorySourcePrivate) v.EnsureThumbnailAsync();
            
            foreach (var rail in CustomRails)
                foreach (var v in rail.Source) v.EnsureThumbnailAsync();
        }

        private void OnSectionsChanged()
        {
            OnPropertyChanged(nameof(ShowLibrary));
            OnPropertyChanged(nameof(ShowHistory));
            OnPropertyChanged(nameof(ShowFavorites));
            OnPropertyChanged(nameof(ShowRated));
            FillCustomRailsAsync();
        }

        private void OnHistorySettingsChanged()
        {
            OnPropertyChanged(nameof(ShowHistory));
        }

        private void OnHistoryChanged()
        {
            var queue = WindowHelper.DispatcherQueue;
            if (queue is null)
            {
                _ = FillHistoryAsync(Constants.TrainViewMaxItems);
                return;
            }

            // Low priority + unconditional, so the UI thread's VLC video
            // surface and Win2D rails always beat the DB query: bursts of
            // history writes coalesce into one refill that keeps deferring
            // until the UI is idle — refreshed rather than dropped. A
            // HistoryEnabled() guard here would starve the refill forever
            // while the rail shows "Nothing here yet" (the system is live,
            // the write predates it, and HistoryStore.Changed — the only
            // path that calls us — just fired expecting rows).
            queue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                _historyDirty = false;
                var perf = Stopwatch.StartNew();
                _ = FillHistoryAsync(Constants.TrainViewMaxItems).ContinueWith(_ =>
                    Services.PerfLog.Mark("Home history rail refilled (deferred)", perf.ElapsedMilliseconds),
                    TaskScheduler.Default);
            });
        }

        /// <summary>Cheap visit path for deferred History/Favourite/Rated rails.</summary>
        internal void RefreshHistoryIfDirty()
        {
            if (!_historyDirty) return;

            _historyDirty = false;
            _ = FillHistoryAsync(Constants.TrainViewMaxItems);
        }

        /// <summary>
        /// Re-reads the Favorites playlist and re-paints Video.IsFavorite on
        /// every item in our rails. Called from MediaContextMenu after an
        /// Add/Remove on Favorites, since those rows are captured references
        /// that don't see the playlist's CollectionChanged.
        /// </summary>
        public async Task RefreshFavoritesFlagsAsync()
        {
            try
            {
                var favPaths = await Database.DbHelper.GetVideosForPlaylist("Favorites");
                var set = new HashSet<string>(favPaths, StringComparer.OrdinalIgnoreCase);
                MarkFavorites(LibrarySource);
                MarkFavorites(RatedSource);
                if (HistorySourcePrivate != null) MarkFavorites(HistorySourcePrivate);
                foreach (var rail in CustomRails) MarkFavorites(rail.Source);

                void MarkFavorites(IEnumerable<Video>? list)
                {
                    if (list == null) return;
                    foreach (var v in list)
                    {
                        if (!string.IsNullOrEmpty(v?.Path))
                            v.IsFavorite = set.Contains(v.Path);
                    }
                }
            }
            catch { }
        }

        private async void OnPlaylistItemsChanged(string playlistName)
        {
            if (PlaylistDefaults.IsFavorites(playlistName))
            {
                await FillFavoritesAsync();
                await RefreshFavoritesFlagsAsync();
            }
            else if (PlaylistDefaults.StarNames.Any(n => string.Equals(n, playlistName, StringComparison.OrdinalIgnoreCase)))
            {
                await FillRatedAsync();
            }
            else
            {
                // Check if it's a custom rail playlist
                var rail = CustomRails.FirstOrDefault(r => string.Equals(r.PlaylistName, playlistName, StringComparison.OrdinalIgnoreCase));
                if (rail != null)
                {
                    await FillSingleCustomRailAsync(rail);
                }
            }
        }

        private async void OnExclusionsChanged()
        {
            await Task.WhenAll(
                FillUpLibrary(),
                FillHistoryAsync(Constants.TrainViewMaxItems),
                FillFavoritesAsync(),
                FillRatedAsync(),
                FillCustomRailsAsync()
                );
        }

        /// <summary>
        /// Provides a minimal list of home rails for external consumers (e.g. the Test Gallery) without full Migration.
        /// Returns media paths grouping by rail.
        /// </summary>
        public async Task<IReadOnlyList<(string Key, string Kind, IReadOnlyList<string> MediaPaths, string? Icon, string? Color)>> GetRailsForWebAsync()
        {
            // Ensure data is loaded (mostly useful if called directly rather than after LoadedAsync)
            await Task.WhenAll(
                FillUpLibrary(),
                FillHistoryAsync(Constants.TrainViewMaxItems),
                FillFavoritesAsync(),
                FillRatedAsync(),
                FillCustomRailsAsync()
            );

            var rails = new List<(string, string, IReadOnlyList<string>, string?, string?)>();

            void AddRail(string title, string kind, System.Collections.IEnumerable? items, string? icon = null, string? color = null)
            {
                var paths = new List<string>();
                if (items != null)
                {
                    foreach (var item in items)
                    {
                        if (item is Video v && !string.IsNullOrEmpty(v.Path))
                        {
                            paths.Add(v.Path);
                        }
                    }
                }
                if (paths.Count > 0)
                {
                    rails.Add((title ?? string.Empty, kind, paths, icon, color));
                }
            }

            if (ShowLibrary) AddRail(string.Empty, "library", LibrarySource);
            if (ShowHistory) AddRail(string.Empty, "history", HistorySourcePrivate);
            if (ShowFavorites) AddRail(string.Empty, "favorites", FavoritesSource);
            if (ShowRated) AddRail(string.Empty, "rated", RatedSource);

            foreach (var rail in CustomRails)
            {
                AddRail(rail.PlaylistName, "playlist", rail.Source, rail.CustomIcon, rail.CustomColor);
            }

            return rails;
        }

        private async Task FillCustomRailsAsync()
        {
            // Custom rails are a Pro feature: free rails use a fixed
            // library-first order, so reordering rails makes no sense without
            // Pro. Show nothing here — the Unlock rows in Home Layout remain
            // the single place to unlock/configure this.
            if (!LicenseService.IsPro)
            {
                CustomRails.Clear();
                return;
            }

            var playlists = HomeSections.GetCustomPlaylists();

            // Limit to max 4 for the home screen so it doesn't overflow
            var activePlaylists = playlists.Where(p => HomeSections.IsVisible("HomeShowPlaylist_" + p)).Take(4).ToList();

            // Reconcile the collection: keep rails for the wanted playlists
            // and remove the rest. The previous "Clear() + rebuild" raced its
            // own awaits — an in-flight fill's post-await continuation could
            // resume after a second Clear() and Add a rail that no fill would
            // ever re-create (its data load no longer awaited), leaving a
            // visible but permanently blank rail.
            foreach (var orphan in CustomRails.Where(r => !activePlaylists.Contains(r.PlaylistName, StringComparer.OrdinalIgnoreCase)).ToList())
            {
                CustomRails.Remove(orphan);
            }

            foreach (var name in activePlaylists)
            {
                // Looked up after each await: another fill may have added this rail meanwhile.
                var rail = CustomRails.FirstOrDefault(r => string.Equals(r.PlaylistName, name, StringComparison.OrdinalIgnoreCase));
                if (rail == null)
                {
                    rail = new HomeCustomRail { PlaylistName = name };
                    CustomRails.Add(rail);
                }

                await FillSingleCustomRailAsync(rail);
            }
        }

        private async Task FillSingleCustomRailAsync(HomeCustomRail rail)
        {
            try
            {
                rail.IsLoading = true;
                var pData = await DbHelper.GetPlaylistData(rail.PlaylistName);
                rail.CustomIcon = pData?.Icon ?? "\uE8FD";
                rail.CustomColor = pData?.Color ?? "#767676";

                await FillFromPlaylistAsync(rail.Source, rail.PlaylistName);
            }
            catch { }
            finally
            {
                rail.IsLoading = false;
            }
        }

        /// <summary>
        /// Rebuilds the home "Library" rail — the same newest-by-modified scan
        /// view the Library pages show, awaited through <see cref="Services.LibraryCache"/>
        /// instead of its private ~60s refresh cadence. Runs at startup, waiting
        /// for the library scan, and after any scan change notification.
        /// </summary>
        private async Task FillUpLibrary()
        {
            try
            {
                LibraryLoading = true;

                var all = Services.LibraryCache.Current.Videos
                    .Take(Constants.TrainViewMaxItems)
                    .ToList();

                var paths = all.Select(v => v.Path).Where(p => !string.IsNullOrEmpty(p)).ToList();

                if (SamePaths(LibrarySource, paths))
                {
                    LibraryLoading = false;
                    return;
                }

                LibrarySource.Clear();
                foreach (var v in all)
                {
                    if (string.IsNullOrEmpty(v.Path)) continue;
                    LibrarySource.Add(v);
                    v.EnsureThumbnailAsync(); // kick thumb gen (async, non-blocking)
                }
            }
            catch { }
            LibraryLoading = false;
        }

        private async Task FillFromPlaylistAsync(ObservableCollection<Video> target, string playlistName)
        {
            var exclusions = await DbHelper.GetExcludedPaths();
            var paths = new List<string>();
            foreach (var p in await DbHelper.GetVideosForPlaylist(playlistName))
            {
                if (paths.Count >= Constants.TrainViewMaxItems) break;
                if (ExclusionFilter.IsPathExcluded(p, exclusions)) continue;
                paths.Add(p);
            }

            if (SamePaths(target, paths)) return;

            target.Clear();
            foreach (var p in paths)
            {
                try
                {
                    target.Add(Services.LibraryCache.Current.GetVideoByPath(p) ?? GetCachedVideo(p));
                }
                catch { }
            }
        }

        private async Task FillFavoritesAsync()
        {
            FavoritesLoading = true;
            try
            {
                await FillFromPlaylistAsync(FavoritesSource, "Favorites");
            }
            catch { }
            FavoritesLoading = false;
        }

        /// <summary>
        /// Builds the "Rated" rail from the user's five star playlists, newest
        /// first. Each star curation inserts at its own rank, so interleaving
        /// them by on-disk creation time reproduces recency overall rather than
        /// starring order. Fed by the database, not the in-memory library
        /// source — a starred file may since have left the active gallery.
        /// </summary>
        private async Task FillRatedAsync()
        {
            RatedLoading = true;

            List<string> paths;
            try
            {
                var exclusions = await DbHelper.GetExcludedPaths();
                paths = (await DbHelper.GetVideosForPlaylistsNewestFirst(PlaylistDefaults.StarNames))
                    .Where(p => !ExclusionFilter.IsPathExcluded(p, exclusions))
                    .Take(Constants.TrainViewMaxItems).ToList();
            }
            catch
            {
                RatedLoading = false;
                return;
            }

            if (SamePaths(RatedSource, paths))
            {
                RatedLoading = false;
                return;
            }

            RatedSource.Clear();
            foreach (var p in paths)
            {
                try
                {
                    RatedSource.Add(Services.LibraryCache.Current.GetVideoByPath(p) ?? GetCachedVideo(p));
                }
                catch { }
            }

            RatedLoading = false;
        }

        [RelayCommand]
        private async Task LoadedAsync()
        {
            try
            {
                await Task.WhenAll(
                FillUpLibrary(),
                FillHistoryAsync(Constants.TrainViewMaxItems),
                FillFavoritesAsync(),
                FillRatedAsync(),
                FillCustomRailsAsync()
                );
            }
            catch (Exception ex)
            {
                VallaTix.Services.StartupDiagnostics.Log("HomeViewModel.LoadedAsync failed", ex);
            }
        }
    }
}
