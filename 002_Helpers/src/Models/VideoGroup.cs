using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace VallaTix.Models
{
    public partial class VideoGroup : ObservableObject
    {
        public string Header { get; }
        public ObservableCollection<IVideoFolder> Videos { get; }

        [ObservableProperty]
        private bool isExpanded = true;

        // Full virtual backing list; only part of it is loaded into `Videos`
        private List<IVideoFolder> _allVideos = new List<IVideoFolder>();
        public const int InitialChunk = 24;
        public const int MoreChunk = 100;

        public VideoGroup(string header)
        {
            Header = header;
            Videos = new ObservableCollection<IVideoFolder>();
        }

        // Total number of videos available (virtual)
        public int TotalCount => _allVideos.Count;

        // Whether more videos remain beyond those currently loaded into `Videos`
        public bool HasMore => Videos.Count < _allVideos.Count;

        // Assign the full source without populating all GridView items
        public void SetSource(IEnumerable<IVideoFolder> items)
        {
            // A List argument is kept by reference, so later adds and removes also change the
            // caller's list. Null gives an empty source.
            _allVideos = items as List<IVideoFolder> ?? (items != null ? new List<IVideoFolder>(items) : new List<IVideoFolder>());
            ResetLoadedChunk();
        }

        // Load up to MoreChunk additional items from the virtual source; returns count loaded
        public int LoadMore()
        {
            if (!HasMore) return 0;
            var toLoad = Math.Min(MoreChunk, _allVideos.Count - Videos.Count);
            for (int i = 0; i < toLoad; i++)
            {
                // Videos.Count grows by one on each pass, so this always reads the next unloaded
                // item and keeps Videos an in-order prefix of the source.
                Videos.Add(_allVideos[Videos.Count]);
            }
            return toLoad;
        }

        // Reset the loaded portion back to the initial chunk
        public void ResetLoadedChunk()
        {
            Videos.Clear();
            var initial = Math.Min(InitialChunk, _allVideos.Count);
            for (int i = 0; i < initial; i++)
            {
                Videos.Add(_allVideos[i]);
            }
        }

        // Pre-load tiles until the loaded chunk covers roughly two viewports.
        // Falls back to a single extra chunk when the viewport or tile size
        // isn't measurable yet.
        public void FillUntil(double viewportHeight, double tileHeight, int columnsPerRow)
        {
            if (!HasMore) return;
            if (tileHeight <= 0 || viewportHeight <= 0)
            {
                // Without measurements, loads at most one extra chunk, and only while fewer than
                // 48 items are loaded.
                if (Videos.Count < InitialChunk * 2) LoadMore();
                return;
            }

            var cols = Math.Max(1, columnsPerRow);
            // Example: a 600 viewport with 200 tiles gives ceil(6) + 1 = 7 rows; with 4 columns
            // that targets 28 more items.
            var rowsNeeded = (int)Math.Ceiling(viewportHeight * 2d / tileHeight) + 1;
            var targetChunk = Math.Min(TotalCount, rowsNeeded * cols + Videos.Count);
            // Always aims for at least InitialChunk more items, capped at TotalCount.
            targetChunk = Math.Max(targetChunk, Math.Min(TotalCount, Videos.Count + InitialChunk));

            // Each LoadMore adds up to 100 items, so the load can go past the target.
            while (Videos.Count < targetChunk && HasMore)
                LoadMore();
        }

        // Load the entire virtual source into the loaded chunk.
        public void EnsureAllLoaded()
        {
            while (HasMore) LoadMore();
        }

        // True if any virtual source item has the given path.
        public bool ContainsPath(string path)
        {
            foreach (var it in _allVideos)
                if (string.Equals((it as Video)?.Path, path, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        // Index of a video in the currently loaded chunk, or -1 if it's in the virtual
        // region that hasn't been pulled into `Videos` yet.
        public int VisibleIndexOf(Video video) => Videos.IndexOf(video);

        // Enumerate the entire virtual source, including items not loaded yet.
        public IEnumerable<IVideoFolder> EnumerateAll() => _allVideos;

        // Remove a video from both the virtual source and the visible chunk.
        public bool RemoveVideo(Video video)
        {
            if (video == null) return false;
            // Removes every source entry with the same path, case-insensitive. The result reflects
            // only the source removal.
            var removedFromVirtual = _allVideos.RemoveAll(v => ReferenceEquals(v, video) || string.Equals((v as Video)?.Path, video.Path, StringComparison.OrdinalIgnoreCase)) > 0;
            Videos.Remove(video);
            return removedFromVirtual;
        }

        // Insert a video into the virtual source and — if the insert index is within the
        // currently loaded chunk — into the visible ObservableCollection.
        public void AddVideo(IVideoFolder item, Func<int> findInsertIndexInVideos)
        {
            var insertIndex = findInsertIndexInVideos();
            // Relies on Videos being the leading part of the source, so an index into Videos is
            // also valid in the source. An index outside the loaded range appends to the end of
            // the source instead of using that position.
            if (insertIndex >= 0 && insertIndex <= Videos.Count)
            {
                _allVideos.Insert(insertIndex, item);
                Videos.Insert(Math.Min(insertIndex, Videos.Count), item);
            }
            else
                _allVideos.Add(item);
        }
    }
}
