using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using VallaTix.Services;

namespace VallaTix.Helpers
{
    /// <summary>
    /// On-disk (and in-memory) cache of resolved web-media metadata, so a re-visit shows the cached
    /// title / channel / thumbnail instantly instead of refetching from the provider.
    ///
    /// Entries are keyed on the canonical URL. Stale entries (older than <see cref="MaxAge"/>) are refreshed
    /// in the background. Cache files live under %LOCALAPPDATA%\NaviPlayer\&lt;private?&gt;\webitemcache, so
    /// private and public modes never share entries.
    /// </summary>
    internal static class WebMediaCache
    {
        /// <summary>
        /// Each entry is stored as one JSON file per key. Pending entries live only in memory.
        /// </summary>
        public sealed class Entry
        {
            public string Url { get; set; }
            public string Source { get; set; }
            public string ExternalId { get; set; }
            public string Title { get; set; }
            public string Artist { get; set; }
            public string ProviderName { get; set; }

            /// <summary>Thumbnail file; stored as a bare file name and resolved to an absolute path on read.</summary>
            public string ThumbnailPath { get; set; }

            /// <summary>Provider thumbnail URL, downloaded into <see cref="ArtFolder"/> on refresh.</summary>
            public string ArtUrl { get; set; }

            /// <summary>True when the provider has no usable file (expired / region-locked).</summary>
            public bool Unavailable { get; set; }

            /// <summary>True while the item is queued but its metadata hasn't been written yet.</summary>
            public bool Pending { get; set; }

            /// <summary>Duration in whole seconds (0 = not yet probed).</summary>
            public int DurationSec { get; set; }

            public DateTime ResolvedUtc { get; set; }
        }

        /// <summary>
        /// Evaluated on every access, so changing PrivacyManager.IsPrivate switches folders at
        /// once. In public mode Path.Combine skips the empty segment, giving
        /// ...\LantaTor\webitemcache.
        /// </summary>
        private static string CacheFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "LantaTor", PrivacyManager.IsPrivate ? "private" : string.Empty, "webitemcache");

        /// <summary>Persisted thumbnails live in their own folder beside the item cache.</summary>
        public static string ArtFolder => Path.Combine(CacheFolder, "art");

        private static readonly ConcurrentDictionary<string, Entry> _memory =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Older entries are still returned. Their age only triggers a background refresh.
        /// </summary>
        private static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

        /// <summary>In-flight guard: a URL refreshing only counts while fresh (<see cref="RefreshRetryDelay"/>),
        /// so a lookup killed by a page teardown doesn't wedge the cache aging at 7 days forever.</summary>
        private static readonly ConcurrentDictionary<string, DateTime> _refreshing = new();

        /// <summary>
        /// Example: a claim taken at 10:00 blocks further refreshes of that URL until 16:00. A
        /// stale read after that reclaims the URL and runs again.
        /// </summary>
        private static readonly TimeSpan RefreshRetryDelay = TimeSpan.FromHours(6);

        /// <summary>One-time index of pre-canonicalization entries (full raw-URL keys), mapping canonical key to file.</summary>
        private static bool _legacyScanned;
        private static readonly ConcurrentDictionary<string, string> _legacyIndex = new();

        /// <summary>Process-shared client — a fresh HttpClient per download opens and tears down a socket per use.</summary>
        private static readonly HttpClient Http = new();

        /// <summary>
        /// Returns the cached entry for url, or null. A stale entry is returned as it is and
        /// refreshed in the background.
        /// </summary>
        public static Entry GetLocal(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            string key = KeyFor(url);

            Entry e = GetLocalExact(key);
            if (e != null) return e;

            // Entries recorded before canonical keying live under the raw URL; migrate them lazily.
            e = FindLegacyEntry(key);
            if (e != null)
            {
                _memory[key] = e;
                if (DateTime.UtcNow - e.ResolvedUtc > MaxAge) ScheduleRefresh(key);
                return e;
            }
            return null;
        }

        /// <summary>Collapse a stored or paste-time URL to the canonical identity key. Unknown shapes pass through
        /// untouched.</summary>
        private static string KeyFor(string url)
        {
            if (string.IsNullOrEmpty(url)) return url;
            string canonical = WebMediaResolver.Canonicalize(url);
            return !string.IsNullOrEmpty(canonical) ? canonical : url;
        }

        /// <summary>Searches the legacy raw-URL-keyed sidecars for an entry that names this (canonical) URL. Scans
        /// the folder once. A matched entry has its embedded Url set to the canonical form, its thumbnail path
        /// resolved, and is rewritten under the canonical key (the legacy file is removed).</summary>
        private static Entry FindLegacyEntry(string canonicalKey)
        {
            try
            {
                // The flag is set before scanning, so the folder is scanned at most once per
                // process, even if the scan throws. The outer catch then returns null.
                if (!_legacyScanned)
                {
                    _legacyScanned = true;
                    foreach (string path in Directory.GetFiles(CacheFolder, "*.json"))
                    {
                        try
                        {
                            Entry probe = JsonSerializer.Deserialize<Entry>(File.ReadAllText(path));
                            // A null Url gives a null key, which is skipped.
                            string k = KeyFor(probe?.Url);
                            if (!string.IsNullOrEmpty(k)) _legacyIndex[k] = path;
                        }
                        catch { /* ignore corrupt entries */ }
                    }
                }

                // The file may have been migrated or deleted since the scan.
                if (!_legacyIndex.TryGetValue(canonicalKey, out string legacyPath) || !File.Exists(legacyPath)) return null;
                Entry e = JsonSerializer.Deserialize<Entry>(File.ReadAllText(legacyPath));
                if (e == null) return null;

                e.Url = canonicalKey;  // holder lookups key on Url; it must carry the canonical identity
                e.ThumbnailPath = ResolveThumbnailPath(e.ThumbnailPath);

                // Best-effort migration: write under the canonical key, drop the legacy file. If either IO step
                // fails the in-memory fault-in is still correct and the next run retries the migration.
                try
                {
                    File.WriteAllText(PathFor(canonicalKey), JsonSerializer.Serialize(e));
                    File.Delete(legacyPath);
                    // The index entry is dropped only after both IO steps succeed, so a failed
                    // migration can retry from the same path.
                    _legacyIndex.TryRemove(canonicalKey, out _);
                }
                catch { /* keep legacy file */ }

                return e;
            }
            catch { return null; }
        }

        /// <summary>Cache-hit path for a URL already on its canonical (or pass-through) key.</summary>
        private static Entry GetLocalExact(string url)
        {
            // A memory hit needs no disk. ResolveThumbnailPath uses only the file name, so
            // re-resolving a path that is already absolute gives the same result.
            if (_memory.TryGetValue(url, out var e))
            {
                // _memory is process-lifetime; re-resolve the thumbnail path so readers see a current file.
                e.ThumbnailPath = ResolveThumbnailPath(e.ThumbnailPath);
                if (DateTime.UtcNow - e.ResolvedUtc > MaxAge) ScheduleRefresh(url);
                return e;
            }
            try
            {
                string path = PathFor(url);
                if (!File.Exists(path)) return null;
                e = JsonSerializer.Deserialize<Entry>(File.ReadAllText(path));
                if (e == null) return null;
                // Resolve the stored marker (bare file NAME or path-qualified) to an absolute path.
                e.ThumbnailPath = ResolveThumbnailPath(e.ThumbnailPath);
                _memory[url] = e;
                if (DateTime.UtcNow - e.ResolvedUtc > MaxAge) ScheduleRefresh(url);
                return e;
            }
            catch { return null; }
        }

        /// <summary>Queue a background refresh for a cache-hit entry that has aged past <see cref="MaxAge"/>.
        /// Only one refresh runs per URL while its claim is fresh.</summary>
        private static void ScheduleRefresh(string url)
        {
            if (string.IsNullOrEmpty(url)) return;

            DateTime now = DateTime.UtcNow;
            // Claims are timestamps and are never removed. Only their age decides whether another
            // refresh may start.
            if (_refreshing.TryGetValue(url, out DateTime claimed))
            {
                if (now - claimed < RefreshRetryDelay) return;   // in flight, or retry only after the delay
                _refreshing[url] = now;                          // stale claim: reclaim and run
            }
            else
            {
                _refreshing.TryAdd(url, now);
            }

            DispatcherQueue queue = WindowHelper.DispatcherQueue;
            // The claim is kept, so without a dispatcher the next attempt waits RefreshRetryDelay.
            if (queue is null) return; // claim retries after the delay instead of wedging at MaxAge

            queue.TryEnqueue(async () =>
            {
                try
                {
                    // The entry is re-read when the work runs, because it may have changed since
                    // it was scheduled.
                    Entry existing = GetLocalExact(url);
                    bool refreshed = false;
                    if (existing != null && !string.IsNullOrEmpty(existing.ArtUrl))
                    {
                        // Try re-downloading the art first; fall back to a full resolve.
                        refreshed = await DownloadArtAsync(url, existing.ArtUrl);
                    }
                    if (!refreshed)
                    {
                        WebMediaResolver.Resolved fresh = await WebMediaResolver.ResolveAsync(url);
                        // Put replaces the whole entry with the fresh result and a new
                        // ResolvedUtc.
                        if (fresh != null) Put(url, fresh);
                    }
                }
                catch { /* best-effort: a failed live refresh keeps the cached art */ }
            });
        }

        /// <summary>Downloads the provider thumbnail into <see cref="ArtFolder"/> under the ".web"-marked
        /// gallery-hash name and rewrites the entry. The bytes are written only when the file is missing, and the
        /// entry is re-read before marking, so a rebuild that landed meanwhile isn't clobbered. False on any
        /// download/IO failure.</summary>
        private static async Task<bool> DownloadArtAsync(string key, string artUrl)
        {
            try
            {
                // The name depends only on the key, so an existing file is reused without a
                // download.
                string file = MediaGalleryServer.ComputeGalleryMediaId(key) + ".web_t2.jpg";
                Directory.CreateDirectory(ArtFolder);
                string path = Path.Combine(ArtFolder, file);
                if (!File.Exists(path))
                {
                    // With ConfigureAwait(false), the code after this await may run on a pool
                    // thread rather than the dispatcher.
                    byte[] bytes = await Http.GetByteArrayAsync(artUrl).ConfigureAwait(false);
                    // An empty body counts as failure, so the caller falls back to a full resolve.
                    if (bytes == null || bytes.Length == 0) return false;
                    File.WriteAllBytes(path, bytes);
                }

                Entry current = GetLocalExact(key);
                if (current != null)
                {
                    // Stored as a bare name, as Put stores it. Readers get the absolute path from
                    // ResolveThumbnailPath.
                    current.ThumbnailPath = file;
                    _memory[key] = current;
                    try { File.WriteAllText(PathFor(key), JsonSerializer.Serialize(current)); } catch { }
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>Resolves a stored ThumbnailPath (bare name or path) to an existing absolute file: the art
        /// folder, the thumbnail cache, then the legacy gallery-thumb roots. Null if none exists.</summary>
        private static string ResolveThumbnailPath(string stored)
        {
            if (string.IsNullOrWhiteSpace(stored)) return null;
            // Only the file name is used, so a path recorded under another folder still resolves
            // if the file exists in one of the roots below.
            string file = Path.GetFileName(stored);
            if (string.IsNullOrWhiteSpace(file)) return null;

            string canonicalArt = Path.Combine(ArtFolder, file);
            if (File.Exists(canonicalArt)) return canonicalArt;

            string thumbCached = Path.Combine(ThumbnailCache.Folder, file);
            if (File.Exists(thumbCached)) return thumbCached;

            // Compatibility: older gallery-thumb folders in ProgramData and LocalAppData.
            string commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!string.IsNullOrEmpty(commonData))
            {
                foreach (string root in new[] { "LantaTor", "VallaTix" })
                {
                    string art = Path.Combine(commonData, root, "gallerythumbs", file);
                    if (File.Exists(art)) return art;
                }
            }

            string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(localData))
            {
                string localArt = Path.Combine(localData, "VallaTix", "gallerythumbs", file);
                if (File.Exists(localArt)) return localArt;
            }
            return null;
        }

        public static Entry Put(string url, WebMediaResolver.Resolved resolved)
        {
            // Put, SetDurationSec and SetArtist canonicalize the key. PutPending, PutQueued and
            // MarkUnavailable store url exactly as passed.
            string key = KeyFor(url);
            var e = new Entry
            {
                Url = key,
                Source = resolved.Source,
                ExternalId = resolved.ExternalId,
                Title = resolved.Title,
                Artist = resolved.Artist,
                ProviderName = resolved.ProviderName,
                ThumbnailPath = Path.GetFileName(resolved.ThumbnailPath),
                ArtUrl = resolved.ArtUrl,
                ResolvedUtc = DateTime.UtcNow,
            };
            _memory[key] = e;
            try
            {
                Directory.CreateDirectory(CacheFolder);
                File.WriteAllText(PathFor(key), JsonSerializer.Serialize(e));
            }
            catch { /* best-effort: a write failure just means we re-resolve next time */ }
            return e;
        }

        /// <summary>Marks a queued item as Pending (process-confined, never to disk).</summary>
        public static void PutPending(string url)
        {
            // Keyed on url as passed, without KeyFor. GetLocal looks up the canonical key, so a
            // non-canonical url stored here is not found through it. ResolvedUtc is now, so the
            // entry does not look stale for MaxAge.
            _memory[url] = new Entry { Url = url, Pending = true, ResolvedUtc = DateTime.UtcNow };
        }

        /// <summary>Seats already-known title / artist / duration for a queued item before resolution finishes
        /// (process-confined, never to disk). The entry stays Pending.</summary>
        public static void PutQueued(string url, string title, string artist, int durationSec)
        {
            _memory[url] = new Entry
            {
                Url = url,
                Title = title,
                Artist = artist,
                DurationSec = durationSec,
                Pending = true,
                ResolvedUtc = DateTime.UtcNow,
            };
        }

        /// <summary>
        /// Caches a "no playable file" verdict (expired / region-locked / blocked) so the URL isn't re-probed.
        /// </summary>
        public static void MarkUnavailable(string url)
        {
            // The verdict carries ResolvedUtc. Once it is older than MaxAge, a read schedules a
            // refresh, and a successful resolve replaces it.
            var e = new Entry { Url = url, Unavailable = true, ResolvedUtc = DateTime.UtcNow };
            _memory[url] = e;
            try
            {
                Directory.CreateDirectory(CacheFolder);
                File.WriteAllText(PathFor(url), JsonSerializer.Serialize(e));
            }
            catch { /* best-effort, as with the other mark-and-put writers */ }
        }

        /// <summary>Record a probed duration and persist. False = nothing changed (non-positive input, no entry,
        /// or the same value already stored) — no disk write.</summary>
        public static bool SetDurationSec(string url, int durationSec)
        {
            // 0 means "not probed", so only positive values are stored.
            if (durationSec <= 0) return false;
            url = KeyFor(url);
            Entry e = GetLocal(url);
            // e is the shared in-memory object, so readers see the change before the disk write.
            if (e == null || e.DurationSec == durationSec) return false;
            e.DurationSec = durationSec;
            _memory[url] = e;
            try
            {
                Directory.CreateDirectory(CacheFolder);
                File.WriteAllText(PathFor(url), JsonSerializer.Serialize(e));
            }
            catch { /* best-effort, as with every other writer */ }
            return true;
        }

        /// <summary>Replace the stored artist and persist. False = nothing to change (empty input, no entry, or
        /// the entry already reads exactly that) — no disk write.</summary>
        public static bool SetArtist(string url, string artist)
        {
            if (string.IsNullOrWhiteSpace(artist)) return false;
            url = KeyFor(url);
            Entry e = GetLocal(url);
            if (e == null || string.Equals(e.Artist, artist, StringComparison.Ordinal)) return false;
            e.Artist = artist;
            _memory[url] = e;
            try
            {
                Directory.CreateDirectory(CacheFolder);
                File.WriteAllText(PathFor(url), JsonSerializer.Serialize(e));
            }
            catch { /* best-effort, as with every other writer */ }
            return true;
        }

        /// <summary>Format whole seconds as display text. Null for values ≤ 0.</summary>
        public static string FormatDuration(int totalSeconds)
        {
            if (totalSeconds <= 0) return null;
            return FileHelper.FormatDurationText(TimeSpan.FromSeconds(totalSeconds));
        }

        /// <summary>
        /// The file name is a hash of the key, so the same key always maps to the same file. A
        /// non-canonical url gets a different file from its canonical form.
        /// </summary>
        private static string PathFor(string url)
            => Path.Combine(CacheFolder, MediaGalleryServer.ComputeGalleryMediaId(url) + ".json");
    }
}
