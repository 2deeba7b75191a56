using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using VallaTix.Helpers;
using VallaTix.Models;

namespace VallaTix.Services;

public static class MemoryHub
{
    private sealed class HubEntry
    {
        public string Path = string.Empty;
        public bool Pinned;
        public long LastUseTicks;
        public WeakReference<Video>? Owner;
    }

    private static readonly object SyncRoot = new();

    private static readonly Dictionary<string, HubEntry> _entries =
        new(StringComparer.OrdinalIgnoreCase);

    // Encoded thumbnail bytes remain resident independently of the decoded bitmap.
    // MaxBytesCacheTotalBytes is the byte budget, summed per item from the size
    // passed on registration. MaxBytesCache is an item-count ceiling that stays
    // a safety net for many small thumbs.
    public const long MaxBytesCacheTotalBytes = 64L * 1024 * 1024; // 64 MB
    public const int MaxBytesCache = 4096; // item-count safety ceiling
    public const int LiveSourceBudget = 600;

    // tracks total bytes in the compressed thumb cache
    private static readonly Queue<string> _bytesLru = new();
    /// <summary>
    /// Mirrors _bytesLru for constant-time membership. Both must always hold the same paths.
    /// </summary>
    private static readonly HashSet<string> _bytesSet = new(StringComparer.OrdinalIgnoreCase);
    private static long _bytesTotalSize = 0;

    private static bool _trimNudged;

    public static long EvictionCount;
    public static int LiveCount { get { lock (SyncRoot) return _entries.Count; } }
    public static int BytesCacheCount { get { lock (SyncRoot) return _bytesLru.Count; } }

    public static string Describe()
    {
        lock (SyncRoot)
            return $"hub: live={_entries.Count} bytes={_bytesLru.Count} evictions={EvictionCount}";
    }

    public static void Pin(Video video)
    {
        if (video == null || string.IsNullOrEmpty(video.Path)) return;
        lock (SyncRoot)
        {
            if (!_entries.TryGetValue(video.Path, out HubEntry? entry))
            {
                entry = new HubEntry { Path = video.Path };
                _entries[video.Path] = entry;
            }
            entry.Pinned = true;
            entry.LastUseTicks = Stopwatch.GetTimestamp();
            // The weak reference to the first Video registered for this path is kept. Later
            // instances with the same path do not replace it.
            entry.Owner ??= new WeakReference<Video>(video);
            CacheBytesLocked(video.Path);
        }
    }

    public static void Unpin(Video video)
    {
        if (video == null || string.IsNullOrEmpty(video.Path)) return;
        lock (SyncRoot)
        {
            // An unpinned entry stays in the hub as an eviction candidate. A path that was never
            // pinned is ignored.
            if (_entries.TryGetValue(video.Path, out HubEntry? entry))
            {
                entry.Pinned = false;
                entry.LastUseTicks = Stopwatch.GetTimestamp();
            }
        }
    }

    public static void UnpinAll(IEnumerable<Video> videos)
    {
        if (videos == null) return;
        lock (SyncRoot)
        {
            // One timestamp for the whole batch, so these entries share the same age.
            long now = Stopwatch.GetTimestamp();
            foreach (Video video in videos)
            {
                if (video != null && _entries.TryGetValue(video.Path, out HubEntry? entry))
                {
                    entry.Pinned = false;
                    entry.LastUseTicks = now;
                }
            }
        }
    }

    public static bool Evict(Video video, string reason)
    {
        if (video == null) return false;
        // EvictThumbnailCore runs before SyncRoot is taken, so the video's own work happens
        // without the hub lock held.
        bool didEvict = video.EvictThumbnailCore();
        lock (SyncRoot)
        {
            if (!string.IsNullOrEmpty(video.Path) &&
                _entries.TryGetValue(video.Path, out HubEntry? entry))
            {
                // The entry is unpinned and aged even when EvictThumbnailCore reports nothing
                // evicted.
                entry.Pinned = false;
                entry.LastUseTicks = Stopwatch.GetTimestamp();
            }

            if (didEvict) EvictionCount++;
            // Keep the path's encoded bytes tracked in the LRU queue.
            if (!string.IsNullOrEmpty(video.Path))
                CacheBytesLocked(video.Path);
        }
        return didEvict;
    }

    public static int EvictGroup(VideoGroup group)
    {
        if (group == null) return 0;
        int count = 0;
        foreach (IVideoFolder folder in group.EnumerateAll())
        {
            if (folder is not Video video) continue;
            if (Evict(video, "group-collapse")) count++;
        }
        if (count > 0)
        {
            // Track which groups have been through an eviction so that when the user
            // expands them again we can recover thumbnails without a full rescan.
            lock (SyncRoot)
            {
                _recoverableGroups.Add(group);
            }
            PerfLog.Mark($"MemoryHub: EvictGroup '{group.Header}' evicted={count} {Describe()}");
        }
        return count;
    }

    public static void EnforceBudget()
    {
        List<Video>? evictionBatch = null;
        lock (SyncRoot)
        {
            if (_entries.Count <= LiveSourceBudget)
                return;

            int overflow = _entries.Count - LiveSourceBudget;
            // Unpinned entries go first, oldest use first, and pinned ones only once those run
            // out. Example: 650 entries against a budget of 600 give an overflow of 50, so the 50
            // oldest unpinned entries are taken. Dead owners and videos without a Thumbnail are
            // dropped after Take, so fewer than the overflow may be evicted.
            evictionBatch = _entries.Values
                .Where(e => !e.Pinned)
                .OrderBy(e => e.LastUseTicks)
                .Concat(_entries.Values
                    .Where(e => e.Pinned)
                    .OrderBy(e => e.LastUseTicks))
                .Take(overflow)
                .Select(e =>
                {
                    Video? video = null;
                    e.Owner?.TryGetTarget(out video);
                    return video;
                })
                .Where(v => v != null && v.Thumbnail != null)
                .Cast<Video>()
                .ToList();
        }

        if (evictionBatch == null || evictionBatch.Count == 0)
            return;

        // Eviction runs outside SyncRoot because Evict takes the lock itself. Evict never removes
        // hub entries, so the live count only drops when PruneDeadEntries runs.
        foreach (Video video in evictionBatch)
        {
            Evict(video, "budget");
        }

        PerfLog.Mark($"MemoryHub: budget enforced evicted={evictionBatch.Count} {Describe()}");
    }

    public static void PruneDeadEntries()
    {
        List<string>? dead = null;
        lock (SyncRoot)
        {
            foreach (KeyValuePair<string, HubEntry> pair in _entries)
            {
                Video? video = null;
                // An entry whose weak reference has been collected counts as dead. Removal waits
                // until the loop ends so the dictionary is not changed while it is being
                // enumerated.
                pair.Value.Owner?.TryGetTarget(out video);
                // Prune entries whose video is gone or holds neither a bitmap nor
                // encoded bytes, regardless of whether the video was pinned.
                if (video == null || (video.Thumbnail == null && !video.HasThumbnailBytes))
                {
                    (dead ??= new()).Add(pair.Key);
                }
            }
            if (dead != null)
            {
                foreach (string path in dead)
                    _entries.Remove(path);
            }
        }

        if (dead != null && dead.Count > 0)
            PerfLog.Mark($"MemoryHub: pruned {dead.Count} dead entries {Describe()}");
    }

    /// When a previously-evicted group is expanded again, this asks every video
    /// in it to recover from eviction.
    public static void TryRecoverGroup(VideoGroup group)
    {
        if (group == null) return;
        lock (SyncRoot)
        {
            // The group leaves the recoverable list even if it was never in it, and every video is
            // asked to recover whether or not it was evicted.
            _recoverableGroups.Remove(group);
        }
        foreach (IVideoFolder folder in group.EnumerateAll())
        {
            if (folder is not Video video) continue;
            video.RecoverFromEviction();
        }
    }

    private static readonly List<VideoGroup> _recoverableGroups = new();

    /// Add to the byte-level cache and enforce its item-count ceiling.
    /// Called from inside lock(SyncRoot) sites that decide a path is worth
    /// remembering.
    private static void CacheBytesLocked(string path)
    {
        // Caller must hold SyncRoot. No size is known here, so _bytesTotalSize is not increased
        // and only the item-count ceiling is enforced.
        if (_bytesSet.Contains(path))
        {
            RefreshLruLocked(path);
            return;
        }

        _bytesLru.Enqueue(path);
        _bytesSet.Add(path);

        while (_bytesLru.Count > MaxBytesCache)
        {
            string oldest = _bytesLru.Dequeue();
            _bytesSet.Remove(oldest);

            // A victim with no Video in LibraryCache leaves tracking without its bytes being
            // released or the total reduced. The subtraction is clamped so the total never goes
            // negative.
            Video? video = LibraryCache.Current?.GetVideoByPath(oldest);
            if (video != null)
            {
                _bytesTotalSize = Math.Max(0L, _bytesTotalSize - video.ThumbnailBytesLength);
                video.ReleaseBytesCache();
            }
        }
    }

    private static void RefreshLruLocked(string path)
    {
        // Moves the path to the back by rebuilding the queue, which is linear in its length.
        // Example: [a, b, c] refreshed with a becomes [b, c, a], and refreshing c changes nothing.
        if (_bytesLru.Count > 0 && string.Equals(_bytesLru.Last(), path, StringComparison.OrdinalIgnoreCase))
            return;
        Queue<string> next = new(_bytesLru.Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase)));
        next.Enqueue(path);
        _bytesLru.Clear();
        foreach (string p in next) _bytesLru.Enqueue(p);
    }

    /// Drop the encoded byte cache entry for a path and rebuild the LRU queue
    /// without it. Safe no-op if the path was not tracked.
    public static void InvalidateBytes(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        lock (SyncRoot)
        {
            // Only tracking is dropped here. _bytesTotalSize and the video's bytes are left as
            // they are.
            if (!_bytesSet.Remove(path)) return;
            Queue<string> next = new(_bytesLru.Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase)));
            _bytesLru.Clear();
            foreach (string p in next) _bytesLru.Enqueue(p);
        }
    }

    // ----- Bytes-cache admission per path. Increments _bytesTotalSize by sizeBytes
    // and evicts LRU entries until the byte budget and item-count ceiling both hold.
    internal static void CacheBytesRegister(string path, long sizeBytes = 0L)
    {
        if (string.IsNullOrEmpty(path)) return;
        lock (SyncRoot)
        {
            // A path already tracked is only moved to the back, and its size is not added again.
            if (_bytesSet.Contains(path))
            {
                RefreshLruLocked(path);
                return;
            }
            _bytesLru.Enqueue(path);
            _bytesSet.Add(path);
            _bytesTotalSize += sizeBytes;

            // Evict until both the MB budget and item-count ceiling are satisfied.
            while (_bytesTotalSize > MaxBytesCacheTotalBytes || _bytesLru.Count > MaxBytesCache)
            {
                if (_bytesLru.Count == 0) break;
                string victim = _bytesLru.Dequeue();
                _bytesSet.Remove(victim);

                Video? video = LibraryCache.Current?.GetVideoByPath(victim);
                if (video != null)
                {
                    _bytesTotalSize = Math.Max(0L, _bytesTotalSize - video.ThumbnailBytesLength);
                    video.ReleaseBytesCache();
                }
            }
        }
    }

    /// Schedules a memory trim after a batch of evictions, coalescing
    /// requests made within the two-second delay.
    public static void NudgeTrim()
    {
        lock (SyncRoot)
        {
            // Calls that arrive while a trim is pending return here, so many evictions within two
            // seconds produce one ScheduleTrim call. The flag is cleared only after that call.
            if (_trimNudged) return;
            _trimNudged = true;
        }
        Task.Delay(2000).ContinueWith(_ =>
        {
            MemoryCleanupHelper.ScheduleTrim(0);
            lock (SyncRoot) _trimNudged = false;
        });
    }
}
