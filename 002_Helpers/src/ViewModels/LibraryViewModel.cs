using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.Services;
using System.IO;

namespace VallaTix.ViewModels
{
    /// <summary>
    /// Drives the Library page. Holds no separate IO state: it subscribes to
    /// the shared <see cref="LibraryCache"/> and only keeps a live group
    /// collection when the library is grouped.
    /// </summary>
    public partial class LibraryViewModel : ObservableObject
    {
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowNoItems))]
        private bool libraryLoading;

        [ObservableProperty]
        private bool isGrouped;

        [ObservableProperty]
        private LibraryTypeFilter typeFilter;

        private bool MatchesFilter(Video video) => TypeFilter switch
        {
            LibraryTypeFilter.Videos => FileHelper.IsVideoPath(video.Path),
            LibraryTypeFilter.Images => FileHelper.IsImagePath(video.Path),
            LibraryTypeFilter.Music => FileHelper.IsAudioPath(video.Path),
            _ => true,
        };

        /// <summary>The type filter and the current search (on the title), as the flat list applies them.</summary>
        private bool MatchesSearchAndFilter(Video video) =>
            (string.IsNullOrEmpty(_currentSearch) || video.Title?.Contains(_currentSearch, StringComparison.OrdinalIgnoreCase) == true)
            && MatchesFilter(video);

        public string Title => "Library".GetLocalized();

        private bool _subscribed;

        /// <summary>
        /// Display-ordered, flat items mirrored from the cache.
        /// </summary>
        public ObservableCollection<IVideoFolder> SourcePrivate
        {
            get => _sourcePrivate;
            private set
            {
                _sourcePrivate = value;
                // Any new flat list invalidates the parked cards. Parking is keyed only on the
                // item count, so cards built for other content must not be re-attached.
                _parkedGroups = null;
                // ObservableCollection raises CollectionChanged per instance, so each replacement
                // collection needs its own handler for ShowNoItems to follow later inserts and
                // removals.
                _sourcePrivate.CollectionChanged += (s, e) => OnPropertyChanged(nameof(ShowNoItems));
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowNoItems));
            }
        }

        /// <summary>
        /// True when the library is empty and no load is running, so a
        /// first-run / post-update rebuild does not look like an empty library.
        /// </summary>
        public bool ShowNoItems => SourcePrivate.Count == 0 && !LibraryLoading;

        private ObservableCollection<IVideoFolder> _sourcePrivate = new();

        /// <summary>Folder or media-type groups. Populated only while grouped.</summary>
        public ObservableCollection<VideoGroup> Groups { get; } = new();
        private SortMode _sortMode;
        private SortDirection _sortDirection;
        private string? _currentSearch;
        private List<Video> _allVideos = new();
        private readonly HashSet<string> _syncedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Ordering changes are debounced like group rebuilds: rapid re-sorts
        // keep only the latest pass.
        private volatile bool _viewOpQueued;
        private bool _viewOpRunning;
        // Set by "expand all" so the next reordering pass expands every group.
        private bool _viewOpForceExpanded;

        // Parked group cards for the grouping round trip. Turning grouping
        // off keeps the cards alive, detached, and turning it on again
        // re-attaches them instead of rebuilding. Keyed on
        // SourcePrivate.Count so the parked cards are only reused for the
        // same content.
        private List<VideoGroup>? _parkedGroups;
        /// <summary>
        /// -1 never equals a collection count, so nothing is reused before a first park.
        /// </summary>
        private int _parkedContentVersion = -1;

        public LibraryViewModel()
        {
            ViewState.CurrentContext = "Library";
            // If the stored value differs from the current one, this runs OnIsGroupedChanged. That
            // writes the value back unless the sort mode is Type, and either queues a grouped
            // rebuild or parks the groups.
            IsGrouped = ViewState.ReadGroupByPath();
            // Mirror the shared cache rather than scanning per-VM. EnsureSubscribed
            // is separate from LoadedCommand so the pre-warm can keep this live
            // while the page stays in the back-stack cache.
            EnsureSubscribed();
            if (LibraryCache.Current.IsLoaded)
            {
                RefreshFromCache();
            }

            // When the cache was not loaded yet, the collection from the field initializer is
            // still current and has never passed through the setter, so its ShowNoItems handler is
            // attached here.
            _sourcePrivate.CollectionChanged += (s, e) => OnPropertyChanged(nameof(ShowNoItems));
        }

        public void ApplySort(SortMode mode, SortDirection direction)
        {
            // VM instances are reused when this page is in the navigation
            // cache and NavigationView re-creates the page. Always allow the
            // ordering to be applied once per mode; otherwise sorts only took
            // effect on the first navigation into the library after launch.
            if (mode == _sortMode && direction == _sortDirection && SourcePrivate?.Count > 0)
            {
                return;
            }

            // Kept so that leaving Type sorting restores the user's saved grouping choice instead
            // of leaving the forced grouping on.
            var previous = _sortMode;
            _sortMode = mode;
            _sortDirection = direction;
            // Stops OnIsGroupedChanged from persisting the forced value or queuing its own
            // rebuild. The view pass queued below reorders and regroups in one go.
            _suppressGroupRebuild = true;
            try
            {
                if (mode == SortMode.Type)
                    IsGrouped = true;
                else if (previous == SortMode.Type)
                    IsGrouped = ViewState.ReadGroupByPath();
            }
            finally { _suppressGroupRebuild = false; }

            // The flag must be set before the call. If a pass is already running, the call returns
            // at once and the running loop picks the request up after its next delay.
            _viewOpQueued = true;
            _ = QueueViewOpAsync(false);
        }

        /// <summary>
        /// Debounced. Reorders the flat list first (a cheap ObservableCollection
        /// mutation), then rebuilds groups. _viewOpQueued is re-checked after
        /// the work so a sort change made meanwhile gets its own pass.
        /// </summary>
        private async Task QueueViewOpAsync(bool forceExpanded)
        {
            if (forceExpanded)
                _viewOpForceExpanded = true;   // latch until the pass actually runs
            if (_viewOpRunning)
                return;

            _viewOpRunning = true;
            try
            {
                while (true)
                {
                    // Each 120 ms wait comes before the flag is checked, so several sorts
                    // requested within one wait collapse into a single pass.
                    await Task.Delay(120);
                    if (!_viewOpQueued)
                        break;

                    // Cleared before the work. A request that arrives during the next delay sets
                    // it again and causes one more iteration.
                    _viewOpQueued = false;
                    var expand = _viewOpForceExpanded;
                    _viewOpForceExpanded = false;
                    ReorderFlat();
                    if (IsGrouped)
                        RebuildGroups(_currentSearch, expand);
                }
            }
            finally
            {
                _viewOpRunning = false;
            }
        }

        /// <summary>
        /// Applies the current filter + sort as a full replacement order.
        /// </summary>
        private void ReorderFlat()
        {
            // Deferred query. It is enumerated once, either by ToList or inside
            // VideoSortHelper.Order.
            var filtered = _allVideos.Where(MatchesSearchAndFilter);

            List<Video> ordered;
            if (_sortMode == SortMode.Added)
            {
                // Added order is the cache's own order, so descending is just that order reversed.
                ordered = filtered.ToList();
                if (_sortDirection == SortDirection.Descending)
                    ordered.Reverse();
            }
            else
            {
                ordered = VideoSortHelper.Order(filtered, _sortMode, _sortDirection);
            }

            SourcePrivate = new ObservableCollection<IVideoFolder>(ordered);
        }

        /// <summary>
        /// Debounced grouped rebuild for group toggles *and* search edits.
        /// Reads _currentSearch at fire time so back-to-back keystrokes
        /// coalesce and only the final term is applied once.
        /// </summary>
        private async Task QueueGroupedRebuildAsync(bool forceExpanded = false)
        {
            // While a rebuild waits out its delay, later requests only set _groupedRebuildQueued
            // and return. The waiting rebuild applies whatever _currentSearch holds when it fires.
            if (_groupedRebuildRunning)
                return;

            _groupedRebuildRunning = true;
            try
            {
                await Task.Delay(120);
                // OnIsGroupedChanged clears the flag when grouping is turned off, which cancels a
                // rebuild still in its delay.
                if (!_groupedRebuildQueued)
                    return;

                _groupedRebuildQueued = false;
                RebuildGroups(_currentSearch, forceExpanded);
            }
            finally
            {
                _groupedRebuildRunning = false;
            }
        }

        [RelayCommand]
        private async Task AddFoldersAsync()
        {
            try
            {
                var added = await LibraryFolderHelper.AddFolderAsync("Video");
                if (added)
                {
                    // Started without awaiting, so the sync below works on whatever the cache
                    // holds at this moment.
                    LibraryCache.Current.RefreshAsync();
                    // LibraryCache.VideosChanged drives RefreshFromCache; this
                    // VM does not scan the source folders on its own.
                    await SyncFromCacheAsync();
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("Add folder failed", ex);
            }
        }

        [RelayCommand]
        public async Task LoadedAsync()
        {
            EnsureSubscribed();

            // Fresh VM instances re-enter this path every time the page is
            // re-created (e.g. cache eviction or the grouping toggle). Show the
            // loading overlay only when the cache is genuinely empty.
            LibraryLoading = !LibraryCache.Current.IsLoaded;
            if (!LibraryCache.Current.IsLoaded)
            {
                // On a re-navigation EnsureLoadedAsync is a fast path that
                // reuses the in-flight or completed load.
                await LibraryCache.Current.EnsureLoadedAsync();
            }
            RefreshFromCache();
            LibraryLoading = false;
        }

        /// <summary>
        /// Synchronously snapshots the shared cache into SourcePrivate, once per VM.
        /// Page calls this from OnNavigatedTo so leaving a tab and returning paints
        /// the cached list before Loaded->LoadedAsync yields to the dispatcher queue.
        /// </summary>
        public void SeedFromCache()
        {
            // A non-empty _syncedPaths means this VM already took a snapshot. An empty library
            // leaves it empty, so a later call tries again.
            if (!LibraryCache.Current.IsLoaded || _syncedPaths.Count > 0)
                return;

            var flat = new List<Video>();
            foreach (var v in LibraryCache.Current.Videos)
            {
                // Only the type filter applies here, not the search. Videos skipped here enter
                // neither _allVideos nor _syncedPaths.
                if (!MatchesFilter(v))
                    continue;

                // Paths compare case-insensitively, so a path listed twice in the cache is taken
                // only once.
                if (_syncedPaths.Add(v.Path))
                {
                    _allVideos.Add(v);
                    flat.Add(v);
                    if (IsGrouped) AddVideoToGroup(v);
                }
            }

            if (IsGrouped)
            {
                SourcePrivate = new ObservableCollection<IVideoFolder>(flat);
                RebuildGroups(_currentSearch);
                return;
            }

            var ordered = _sortMode == SortMode.Added
                ? (_sortDirection == SortDirection.Descending ? flat.AsEnumerable().Reverse().ToList() : flat)
                : VideoSortHelper.Order(flat.Where(MatchesFilter), _sortMode, _sortDirection);
            SourcePrivate = new ObservableCollection<IVideoFolder>(ordered);
        }

        public void RefreshFromCache()
        {
            // A teardown/rebuild while grouping reads the flat list back. The
            // cache version is still identical at that point even if the
            // presented grouping has changed, so compare the exact source set
            // before deciding there is nothing to do.
            if (LibraryCache.Current.ContentVersion == _renderedContentVersion && !IsGrouped &&
                SourcePrivate?.Count == LibraryCache.Current.Videos.Count)
                return;
            if (!IsGrouped)
            {
                _renderedContentVersion = LibraryCache.Current.ContentVersion;
            }

            _syncedPaths.Clear();
            // _allVideos keeps every cached video, unfiltered. Search and type filter are applied
            // to copies, so changing either needs no cache reload.
            _allVideos = LibraryCache.Current.Videos.ToList();
            foreach (var v in _allVideos)
            {
                _syncedPaths.Add(v.Path);
            }
            var filtered = _allVideos.Where(MatchesSearchAndFilter).ToList();

            if (IsGrouped)
            {
                SourcePrivate = new ObservableCollection<IVideoFolder>(filtered);
                RebuildGroups(_currentSearch);
                return;
            }

            var ordered = _sortMode == SortMode.Added
                ? (_sortDirection == SortDirection.Descending ? filtered.AsEnumerable().Reverse().ToList() : filtered)
                : VideoSortHelper.Order(filtered, _sortMode, _sortDirection);

            SourcePrivate = new ObservableCollection<IVideoFolder>(ordered);
        }

        [RelayCommand]
        private void CollapseExpandAll()
        {
            // With no groups, All is true for an empty sequence, so the Count check keeps the
            // toggle from "collapsing" nothing. Instead it falls through to the expanding pass.
            if (Groups.Count > 0 && Groups.All(g => g.IsExpanded))
            {
                Groups.CollapseAll();
                return;
            }

            // The user explicitly asked to see content, so the full reset
            // expands every group rather than keeping any of them collapsed.
            _viewOpQueued = true;
            _ = QueueViewOpAsync(forceExpanded: true);
        }

        /// <summary>
        /// Drops the long-lived cache subscription. Called when this VM is
        /// evicted from the navigation page-cache so a cached page does not
        /// keep refreshing itself after the user has navigated away.
        /// </summary>
        public void Dispose()
        {
            if (!_subscribed)
                return;

            LibraryCache.Current.VideosChanged -= Cache_VideosChanged;
            _subscribed = false;
        }

        private void EnsureSubscribed()
        {
            if (_subscribed)
                return;

            _subscribed = true;
            LibraryCache.Current.VideosChanged += Cache_VideosChanged;
        }

        private async void Cache_VideosChanged(object? sender, EventArgs e)
        {
            // The cache event can be raised from any thread, while the bound collections must be
            // changed on the UI thread.
            await DispatcherHelper.ExecuteOnUIThreadAsync(async () =>
            {
                await SyncFromCacheAsync();
                // While the cache is still loading, only the incremental sync runs. The full
                // refresh waits for the final change event after loading ends.
                if (!LibraryCache.Current.IsLoading)
                    RefreshFromCache();

                LibraryLoading = LibraryCache.Current.IsLoading;
            });
        }

        /// <summary>
        /// Instant search filter: never runs the library scan, so every
        /// keystroke is a cheap re-filter instead of a full reload.
        /// </summary>
        public void ApplySearch(string? text)
        {
            var hasFilter = !string.IsNullOrWhiteSpace(text);
            // Whitespace-only input counts as no search and clears the stored term.
            _currentSearch = hasFilter ? text : null;

            var filtered = _allVideos.Where(v =>
                (!hasFilter || v.Title?.Contains(text!, StringComparison.OrdinalIgnoreCase) == true) &&
                MatchesFilter(v)).ToList();

            // Only Added ascending keeps the cache order as is. Every other combination goes
            // through VideoSortHelper.Order.
            var ordered = (_sortMode == SortMode.Added && _sortDirection == SortDirection.Ascending)
                ? filtered
                : VideoSortHelper.Order(filtered, _sortMode, _sortDirection);

            SourcePrivate = new ObservableCollection<IVideoFolder>(ordered);
            if (IsGrouped)
                RebuildGroups(_currentSearch);
        }

        /// <summary>
        /// Incremental, memory-only sync with the shared cache: removed paths are
        /// evicted immediately, new paths are inserted at their sorted position
        /// while grouping is off, or appended and added to their group with
        /// grouping on. No disk IO. Uses FindInsertIndex so neighbours keep
        /// their layout slots.
        /// </summary>
        private async Task<bool> SyncFromCacheAsync()
        {
            // Case-insensitive, to match _syncedPaths, so a path whose casing changed is not
            // treated as removed and re-added.
            var currentPaths = LibraryCache.Current.Videos.Select(v => v.Path)
                                            .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Materialized first because the loop below removes from _allVideos.
            var removed = _allVideos.Where(v => !currentPaths.Contains(v.Path)).ToList();
            foreach (var video in removed)
            {
                _allVideos.Remove(video);
                SourcePrivate.Remove(video);
                _syncedPaths.Remove(video.Path);
                if (IsGrouped)
                    RemoveVideoFromGroup(video);
            }

            // Snapshot once rather than asking the cache repeatedly.
            var pending = LibraryCache.Current.Videos.Where(v => !_syncedPaths.Contains(v.Path)).ToList();

            var added = 0;
            for (var i = 0; i < pending.Count; i++)
            {
                var video = pending[i];
                if (!MatchesFilter(video))
                    continue;
                // Add returns false for a path seen earlier in this loop, so duplicate cache
                // entries are inserted once.
                if (!_syncedPaths.Add(video.Path))
                    continue;

                added++;
                if (IsGrouped)
                {
                    SourcePrivate.Add(video);
                    AddVideoToGroup(video);
                }
                else
                {
                    InsertVideoSorted(video);
                }

                // Yield between small batches so a large sync never starves
                // input or navigation. Every 64 items keeps UI time bounded
                // even on big libraries.
                if ((i & 63) == 63)
                    await Task.Yield();
            }

            // Replaced with a full copy of the cache, including videos the type filter skipped, so
            // _allVideos stays the unfiltered source for ReorderFlat and ApplySearch.
            if (pending.Count > 0)
                _allVideos = LibraryCache.Current.Videos.ToList();

            return removed.Count > 0 || added > 0;
        }

        /// <summary>
        /// Inserts into the stable <see cref="SourcePrivate"/> collection instead
        /// of rebuilding it.
        /// </summary>
        private void InsertVideoSorted(Video video)
        {
            // Assumes SourcePrivate is already ordered by the current mode and direction.
            // Otherwise the returned index is meaningless.
            var insertIndex = VideoSortHelper.FindInsertIndex(SourcePrivate, video, _sortMode, _sortDirection);
            SourcePrivate.Insert(insertIndex, video);
        }

        // Localized headers of the media-type groups, resolved on first use.
        private string? _typeGroupImages;
        private string? _typeGroupVideos;
        private string? _typeGroupAudio;
        private string? _typeGroupOther;

        private string? GetGroupKey(Video video)
        {
            if (video == null || string.IsNullOrEmpty(video.Path))
                return null;

            if (_sortMode == SortMode.Type)
            {
                _typeGroupImages ??= "MediaTypeImages".GetLocalized();
                _typeGroupVideos ??= "MediaTypeVideos".GetLocalized();
                _typeGroupAudio ??= "MediaTypeAudio".GetLocalized();
                _typeGroupOther ??= "MediaTypeOther".GetLocalized();

                // Order values 0, 1 and 2 map to the first three headers. Any other value falls
                // into the Other group.
                return VideoSortHelper.GetMediaTypeOrder(video) switch
                {
                    0 => _typeGroupImages,
                    1 => _typeGroupVideos,
                    2 => _typeGroupAudio,
                    _ => _typeGroupOther,
                };
            }

            // Folder grouping keys on the parent directory. Path.GetDirectoryName returns null for
            // a root path, and such videos are left out of every group.
            return Path.GetDirectoryName(video.Path);
        }

        private readonly Dictionary<string, VideoGroup> _groupIndex = new();

        private void RemoveVideoFromGroup(Video video)
        {
            var key = GetGroupKey(video);
            if (key != null && _groupIndex.TryGetValue(key, out var group))
                group.RemoveVideo(video);
        }

        private void AddVideoToGroup(Video video)
        {
            var key = GetGroupKey(video);
            // A null or empty key means the video belongs to no group, so no card is created for
            // it.
            if (string.IsNullOrEmpty(key))
                return;

            if (!_groupIndex.TryGetValue(key, out var group))
            {
                group = new VideoGroup(key);
                _groupIndex[key] = group;
                Groups.Add(group);
            }

            // The sorted position is only computed when the group needs it.
            group.AddVideo(video, () => VideoSortHelper.FindInsertIndex(group.Videos, video, _sortMode, _sortDirection));
        }

        /// <summary>
        /// Rebuilds the folder/type grouping from the flat library snapshot.
        /// Every step is an incremental sync against the live collections:
        /// groups that still hold the same videos keep their cards, and
        /// untouched groups are moved in place instead of being evicted and
        /// re-added.
        /// </summary>
        private void RebuildGroups(string? search = null, bool forceExpanded = false)
        {
            // Capture the user's expand/collapse state before the rebuild so
            // it survives, keyed by the unique header. Only collapsed groups
            // are tracked: expanded is the default for any header not in the set.
            var collapsedHeaders = forceExpanded
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : Groups.Where(g => !g.IsExpanded)
                        .Select(g => g.Header)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var liveGroups = new Dictionary<string, VideoGroup>(StringComparer.OrdinalIgnoreCase);
            // Headers compare case-insensitively. If two cards differ only in casing, the later
            // one wins.
            foreach (var g in Groups)
                liveGroups[g.Header] = g;

            var survivors = new List<VideoGroup>();
            IEnumerable<IVideoFolder> folders = string.IsNullOrEmpty(search)
                ? SourcePrivate
                : SourcePrivate.Where(v => v is Video video && video.Title?.Contains(search, StringComparison.OrdinalIgnoreCase) == true);

            foreach (var groupResult in folders
                .OfType<Video>()
                .Where(v => !string.IsNullOrEmpty(v.Path))
                .GroupBy(GetGroupKey))
            {
                if (string.IsNullOrEmpty(groupResult.Key))
                    continue;

                VideoGroup? group = null;
                // A card that matches the header but holds different videos is replaced by a new
                // card. Its collapsed state still carries over through collapsedHeaders.
                if (liveGroups.TryGetValue(groupResult.Key, out var existing) && existing != null)
                {
                    // Reuse the existing card only when it holds the same videos
                    // in the same order.
                    var existingPaths = existing.EnumerateAll()
                        .OfType<Video>()
                        .Select(v => v.Path)
                        .ToList();
                    var incomingPaths = groupResult.Select(v => v.Path).ToList();
                    if (existingPaths.Count == incomingPaths.Count &&
                        existingPaths.SequenceEqual(incomingPaths, StringComparer.OrdinalIgnoreCase))
                    {
                        group = existing;
                        group.IsExpanded = !collapsedHeaders.Contains(groupResult.Key);
                    }
                }

                if (group == null)
                {
                    group = new VideoGroup(groupResult.Key) { IsExpanded = !collapsedHeaders.Contains(groupResult.Key) };
                    // Kept as a deferred query: the group builds its child list
                    // the first time it is expanded, so initial paint cost does
                    // not scale with library size.
                    group.SetSource(groupResult);
                }

                survivors.Add(group);
            }

            // Remove the departed groups in place.
            for (var i = Groups.Count - 1; i >= 0; i--)
            {
                if (!survivors.Contains(Groups[i]))
                    Groups.RemoveAt(i);
            }

            // Express the final order as moves and inserts.
            for (var target = 0; target < survivors.Count; target++)
            {
                var group = survivors[target];
                // After the removals Groups holds only survivors, so this loop ends with Groups in
                // exactly the survivors' order. Cards already in place raise no change.
                if (target < Groups.Count && ReferenceEquals(Groups[target], group))
                    continue;

                var current = Groups.IndexOf(group);
                if (current >= 0)
                {
                    if (current != target)
                        Groups.Move(current, target);
                }
                else
                {
                    Groups.Insert(target, group);
                }
            }

            foreach (var g in survivors)
            {
                _groupIndex[g.Header] = g;
            }

            // A fresh rebuild supersedes any parked cards.
            _parkedGroups = null;
        }

        partial void OnIsGroupedChanged(bool value)
        {
            if (_suppressGroupRebuild)
                return;

            // Type sorting forces grouping; only the user's own choice is persisted.
            if (_sortMode != SortMode.Type)
                ViewState.SaveGroupByPath(value);

            if (value)
            {
                if (_parkedGroups != null && _parkedGroups.Count > 0 && _parkedContentVersion == SourcePrivate.Count)
                {
                    Groups.Clear();
                    foreach (var group in _parkedGroups)
                        Groups.Add(group);
                    _parkedGroups = null;
                    return;
                }

                _groupedRebuildQueued = true;
                _ = QueueGroupedRebuildAsync();
                return;
            }

            // Clears the flag so a grouped rebuild still waiting out its delay does nothing.
            _groupedRebuildQueued = false;
            // Records the item count at parking time. Re-attachment requires the same count.
            _parkedContentVersion = SourcePrivate.Count;
            _parkedGroups = Groups.ToList();
            foreach (var group in _parkedGroups)
                MemoryHub.EvictGroup(group);
            Groups.Clear();
        }

        /// <summary>
        /// Re-runs the current search with the new filter. ApplySearch also regroups when grouping
        /// is on.
        /// </summary>
        partial void OnTypeFilterChanged(LibraryTypeFilter value) => ApplySearch(_currentSearch);

        private volatile bool _groupedRebuildQueued;
        private bool _groupedRebuildRunning;
        private bool _suppressGroupRebuild;
        private long _renderedContentVersion = -1;
    }
}
