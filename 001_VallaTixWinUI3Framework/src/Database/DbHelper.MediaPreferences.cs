/*
 * Keeps per-file media preferences in the app database through short-lived DatabaseContext
 * instances and raw table-creation SQL: a custom volume, a stereo mode, a custom cover image and a
 * playback weight per path. It also keeps per-playlist custom orderings and sets up the
 * missing-media log table. Volumes, stereo modes, cover images and weights are mirrored in static
 * in-memory dictionaries keyed by path: Load methods fill them at start-up, and the Cached getters
 * and GetCustomCoverArt read only memory. Each setter and remover of these values changes the
 * dictionary before touching the database, so callers see the change at once. Each Ensure method
 * in this file runs its CREATE TABLE IF NOT EXISTS once per process, guarded by a static flag, and
 * methods that open a context call the matching Ensure method first. Database errors are
 * swallowed, so after a failed write the in-memory value and the stored row can differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace VallaTix.Database
{
    public static partial class DbHelper
    {
        // Load all custom volumes into memory cache during app start
        public static async Task LoadAllCustomVolumesAsync()
        {
            // Rows are copied into _customVolumeCache without clearing it first, so memory-only
            // entries for paths with no row survive. Rows with an empty path are skipped, and any
            // failure while opening or reading ends the load silently.
            try
            {
                using (var MyDb = new DatabaseContext())
                {
                    EnsureCustomVolumeTable(MyDb);
                    var volumes = await MyDb.CustomVolumeDatas.ToListAsync();
                    foreach (var vol in volumes)
                    {
                        if (!string.IsNullOrEmpty(vol.Path))
                        {
                            _customVolumeCache[vol.Path] = vol.Volume;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Answers from memory only, so a stored row that has not been loaded yet counts as absent.
        /// </summary>
        public static bool HasCustomVolumeCached(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            return _customVolumeCache.ContainsKey(path);
        }

        /// <summary>
        /// Returning null rather than 0 keeps "no custom volume" distinct from a stored volume of
        /// zero.
        /// </summary>
        public static int? GetCustomVolumeCached(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (_customVolumeCache.TryGetValue(path, out var vol)) return vol;
            return null;
        }

        public static async Task<int?> GetCustomVolume(string path)
        {
            // A cache hit returns without database access. On a miss the row is read and cached,
            // but a path with no row is not cached, so repeated misses query the table each time.
            if (string.IsNullOrEmpty(path)) return null;

            // Check memory cache first!
            if (_customVolumeCache.TryGetValue(path, out var cachedVol))
            {
                return cachedVol;
            }

            try
            {
                using (var MyDb = new DatabaseContext())
                {
                    EnsureCustomVolumeTable(MyDb);

                    var volData = await MyDb.CustomVolumeDatas.FirstOrDefaultAsync(a => a.Path == path);
                    if (volData != null)
                    {
                        // Update in-memory cache
                        _customVolumeCache[path] = volData.Volume;
                        return volData.Volume;
                    }
                }
            }
            catch { }
            // Reached both when no row matches and when the read throws, and callers cannot tell
            // the two apart.
            return null;
        }

        public static async Task SetCustomVolume(string path, int volume)
        {
            if (string.IsNullOrEmpty(path)) return;

            // Update in-memory cache IMMEDIATELY before database IO so the new custom volume is visible globally right away!
            _customVolumeCache[path] = volume;

            // The write is an upsert by exact path: change the matching row's volume or add a new
            // row, then save. If it throws, the cache keeps the new value and the table keeps the
            // old one.
            try
            {
                using (var MyDb = new DatabaseContext())
                {
                    EnsureCustomVolumeTable(MyDb);

                    var existing = await MyDb.CustomVolumeDatas.FirstOrDefaultAsync(a => a.Path == path);
                    if (existing != null)
                    {
                        existing.Volume = volume;
                    }
                    else
                    {
                        MyDb.CustomVolumeDatas.Add(new CustomVolumeData { Path = path, Volume = volume });
                    }
                    await MyDb.SaveChangesAsync();
                }
            }
            catch { }
        }

        public static async Task RemoveCustomVolume(string path)
        {
            if (string.IsNullOrEmpty(path)) return;

            // Remove from memory cache immediately
            _customVolumeCache.TryRemove(path, out _);

            // The row is deleted only if one exists, so removing an unknown path costs one query
            // and no save.
            try
            {
                using (var MyDb = new DatabaseContext())
                {
                    EnsureCustomVolumeTable(MyDb);

                    var existing = await MyDb.CustomVolumeDatas.FirstOrDefaultAsync(a => a.Path == path);
                    if (existing != null)
                    {
                        MyDb.CustomVolumeDatas.Remove(existing);
                        await MyDb.SaveChangesAsync();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Ensures the MediaStereoModeDatas table exists. Uses CREATE TABLE IF NOT EXISTS so it
        /// works even if the app was upgraded without a proper migration.
        /// </summary>
        public static void EnsureMediaStereoModeTable(DatabaseContext db)
        {
            // The flag is set only after ExecuteSqlRaw returns, so a failed attempt is retried on
            // the next call. Path is UNIQUE here, which allows at most one stereo row per exact
            // path string.
            if (_stereoModeTableEnsured) return;
            try
            {
                db.Database.ExecuteSqlRaw(
                    "CREATE TABLE IF NOT EXISTS MediaStereoModeDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Path TEXT UNIQUE, StereoMode TEXT, UpdatedAt TEXT);");
                _stereoModeTableEnsured = true;
            }
            catch { }
        }

        public static async Task LoadAllMediaStereoModesAsync()
        {
            try
            {
                using (var MyDb = new DatabaseContext())
                {
                    EnsureMediaStereoModeTable(MyDb);
                    // Each stored mode goes through StereoModes.Normalize and the result is
                    // cached. When the result differs ordinally from the stored text, the tracked
                    // entity is changed, so one SaveChanges below rewrites every such row. Rows
                    // with an empty path or mode are skipped.
                    var list = await MyDb.MediaStereoModeDatas.ToListAsync();
                    bool dirty = false;
                    foreach (var item in list)
                    {
                        if (!string.IsNullOrEmpty(item.Path) && !string.IsNullOrEmpty(item.StereoMode))
                        {
                            var normalized = StereoModes.Normalize(item.StereoMode);
                            _stereoModeCache[item.Path] = normalized;
                            if (!string.Equals(normalized, item.StereoMode, System.StringComparison.Ordinal))
                            {
                                item.StereoMode = normalized;
                                dirty = true;
                            }
                        }
                    }
                    if (dirty)
                    {
                        // The write-back has its own catch, so a failed save does not stop the
                        // cache that was already filled from being used.
                        try { await MyDb.SaveChangesAsync(); } catch { }
                    }
                }
            }
            catch { }
        }

        public static string GetMediaStereoModeCached(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // A cached entry that is present but empty counts as a miss and falls through to the
            // filename rule. Cached values are normalized again on each read.
            if (_stereoModeCache.TryGetValue(path, out var mode) && !string.IsNullOrEmpty(mode))
                return StereoModes.Normalize(mode);
            // Cache miss: derive from filename. Persisted rows always win above, so an explicit
            // SBS_HALF/TAB/etc. saved by the user takes precedence over the filename suffix.
            return StereoModes.FromFileName(path);
        }

        /// <summary>
        /// Unlike GetMediaStereoModeCached, this returns null when neither the cache nor the table
        /// has the path; it never consults the filename.
        /// </summary>
        public static async Task<string> GetMediaStereoModeAsync(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;

            // A cache hit returns even when the cached value is null or empty, passing it to
            // Normalize as is.
            if (_stereoModeCache.TryGetValue(path, out var cachedMode))
            {
                return StereoModes.Normalize(cachedMode);
            }

            try
            {
                using (var MyDb = new DatabaseContext())
                {
                    EnsureMediaStereoModeTable(MyDb);
                    var entry = await MyDb.MediaStereoModeDatas.FirstOrDefaultAsync(a => a.Path == path);
                    if (entry != null)
                    {
                        var normalized = StereoModes.Normalize(entry.StereoMode);
                        _stereoModeCache[path] = normalized;
                        return normalized;
                    }
                }
            }
            catch { }
            return null;
        }

        public static async Task SetMediaStereoModeAsync(string path, string stereoMode)
        {
            if (string.IsNullOrEmpty(path)) return;
            // An empty mode is stored as the normalized "2D" rather than rejected. Calling this
            // with null therefore records 2D explicitly instead of removing the row.
            if (string.IsNullOrEmpty(stereoMode)) stereoMode = "2D";
            stereoMode = StereoModes.Normalize(stereoMode);

            // Memory cache first so the change is visible to playback callers immediately,
            // even while the database write is still in flight.
            _stereoModeCache[path] = stereoMode;

            try
            {
                using (var MyDb = new DatabaseContext())
                {
                    EnsureMediaStereoModeTable(MyDb);
                    // Upsert keyed by exact path; UpdatedAt is stamped in UTC on both insert and
                    // update.
                    var existing = await MyDb.MediaStereoModeDatas.FirstOrDefaultAsync(a => a.Path == path);
                    if (existing != null)
                    {
                        existing.StereoMode = stereoMode;
                        existing.UpdatedAt = DateTime.UtcNow;
                    }
                    else
                    {
                        MyDb.MediaStereoModeDatas.Add(new MediaStereoModeData
                        {
                            Path = path,
                            StereoMode = stereoMode,
                            UpdatedAt = DateTime.UtcNow,
                        });
                    }
                    await MyDb.SaveChangesAsync();
                }
            }
            catch { }
        }

        public static async Task RemoveMediaStereoModeAsync(string path)
        {
            if (string.IsNullOrEmpty(path)) return;

            // The cache entry is removed first, so GetMediaStereoModeCached falls back to the
            // filename immediately, even before the row is deleted.
            _stereoModeCache.TryRemove(path, out _);
            try
            {
                using (var MyDb = new DatabaseContext())
                {
                    EnsureMediaStereoModeTable(MyDb);
                    var existing = await MyDb.MediaStereoModeDatas.FirstOrDefaultAsync(a => a.Path == path);
                    if (existing != null)
                    {
                        MyDb.MediaStereoModeDatas.Remove(existing);
                        await MyDb.SaveChangesAsync();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes stereo mode and custom volume rows whose Path no longer exists on disk,
        /// so these tables are not left with orphaned entries.
        /// </summary>
        public static async Task PurgeOrphanAuxDataAsync()
        {
            try
            {
                using (var MyDb = new DatabaseContext())
                {
                    EnsureMediaStereoModeTable(MyDb);
                    EnsureCustomVolumeTable(MyDb);

                    // Each table is loaded whole, and rows whose non-empty Path fails File.Exists
                    // are marked for removal; rows with an empty path are kept. File.Exists also
                    // returns false for paths that cannot be reached, so a file on a disconnected
                    // drive counts as orphaned.
                    var stereoRows = await MyDb.MediaStereoModeDatas.ToListAsync();
                    var stereoOrphans = stereoRows.Where(r => !string.IsNullOrEmpty(r.Path) && !System.IO.File.Exists(r.Path)).ToList();
                    if (stereoOrphans.Count > 0)
                    {
                        MyDb.MediaStereoModeDatas.RemoveRange(stereoOrphans);
                        // Removed stereo rows are also dropped from _stereoModeCache, so that
                        // cache matches the table once the save commits.
                        foreach (var r in stereoOrphans) _stereoModeCache.TryRemove(r.Path, out _);
                    }

                    var volRows = await MyDb.CustomVolumeDatas.ToListAsync();
                    var volOrphans = volRows.Where(r => !string.IsNullOrEmpty(r.Path) && !System.IO.File.Exists(r.Path)).ToList();
                    if (volOrphans.Count > 0) MyDb.CustomVolumeDatas.RemoveRange(volOrphans);

                    // One SaveChanges commits the deletions from both tables; nothing is written
                    // when there are no orphans.
                    if (stereoOrphans.Count > 0 || volOrphans.Count > 0)
                    {
                        await MyDb.SaveChangesAsync();
                    }
                }
            }
            catch { }
        }

        /// <summary>Custom cover art mapping. Maps an audio file path to its saved cover image path.</summary>
        public static void EnsureCustomCoverArtTable(DatabaseContext db)
        {
            // Same once-per-process guard as the stereo table, but AudioPath has no uniqueness
            // constraint here.
            if (_customCoverArtTableEnsured) return;
            try
            {
                db.Database.ExecuteSqlRaw(
                    "CREATE TABLE IF NOT EXISTS CustomCoverArtDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, AudioPath TEXT, CoverImagePath TEXT);");
                _customCoverArtTableEnsured = true;
            }
            catch { }
        }

        public static async Task<int> RepairCustomCoverArtPathsAsync(string oldFragment, string newFragment)
        {
            // Replaces oldFragment with newFragment in every stored cover path that contains it
            // and returns the row count from ExecuteSqlRawAsync. It returns 0 for empty arguments
            // or any error. EF Core sends the {0}..{2} placeholders as parameters. Example: old
            // "\A\" and new "\B\" turn "C:\A\x.jpg" into "C:\B\x.jpg" and return 1.
            // _customCoverArtCache still holds the old paths until LoadAllCustomCoverArtsAsync
            // runs again.
            if (string.IsNullOrEmpty(oldFragment) || string.IsNullOrEmpty(newFragment)) return 0;
            try
            {
                using (var MyDb = new DatabaseContext())
                {
                    EnsureCustomCoverArtTable(MyDb);
                    
                    int changed = await MyDb.Database.ExecuteSqlRawAsync(
                        "UPDATE CustomCoverArtDatas SET CoverImagePath = REPLACE(CoverImagePath, {0}, {1}) " +
                        "WHERE CoverImagePath LIKE {2};",
                        oldFragment, newFragment, "%" + oldFragment + "%");
                    
                    return changed;
                }
            }
            catch
            {
                return 0;
            }
        }

        public static async Task LoadAllCustomCoverArtsAsync()
        {
            try
            {
                using (var MyDb = new DatabaseContext())
                {
                    EnsureCustomCoverArtTable(MyDb);
                    try
                    {
                        // Before loading, one fixed folder segment in stored cover paths is
                        // rewritten to another. This runs in its own try so that a failure here
                        // does not stop the load.
                        await MyDb.Database.ExecuteSqlRawAsync(
                            "UPDATE CustomCoverArtDatas SET CoverImagePath = REPLACE(CoverImagePath, '\\VallaTix\\', '\\PrisarixPlayer\\') WHERE CoverImagePath LIKE '%\\VallaTix\\%';");
                    }
                    catch { }

                    var list = await MyDb.CustomCoverArtDatas.ToListAsync();
                    // Unlike the volume and priority loads, this clears the cache first so it
                    // mirrors the table exactly. With duplicate AudioPath rows, the last row read
                    // wins.
                    _customCoverArtCache.Clear();
                    foreach (var item in list)
                    {
                        if (!string.IsNullOrEmpty(item.AudioPath) && !string.IsNullOrEmpty(item.CoverImagePath))
                        {
                            _customCoverArtCache[item.AudioPath] = item.CoverImagePath;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Memory-only lookup: it returns null for empty input or when there is no mapping, and
        /// never queries the database.
        /// </summary>
        public static string GetCustomCoverArt(string audioPath)
        {
            if (string.IsNullOrEmpty(audioPath)) return null;
            if (_customCoverArtCache.TryGetValue(audioPath, out string coverPath))
            {
                return coverPath;
            }
            return null;
        }

        public static async Task SetCustomCoverArt(string audioPath, string coverImagePath)
        {
            if (string.IsNullOrEmpty(audioPath) || string.IsNullOrEmpty(coverImagePath)) return;

            _customCoverArtCache[audioPath] = coverImagePath;

            try
            {
                using (var MyDb = new DatabaseContext())
                {
                    EnsureCustomCoverArtTable(MyDb);
                    var db = await MyDb.CustomCoverArtDatas.FirstOrDefaultAsync(a => a.AudioPath == audioPath);
                    // previousCoverPath stays null when a new row is added, so no file is deleted
                    // in that case.
                    string previousCoverPath = null;
                    if (db != null)
                    {
                        previousCoverPath = db.CoverImagePath;
                        db.CoverImagePath = coverImagePath;
                    }
                    else
                    {
                        MyDb.CustomCoverArtDatas.Add(new CustomCoverArtData
                        {
                            AudioPath = audioPath,
                            CoverImagePath = coverImagePath
                        });
                    }
                    await MyDb.SaveChangesAsync();

                    // After the save succeeds, the old image file is deleted if its path differs
                    // from the new one, compared ignoring case. Setting the same path again, in
                    // any case, keeps the file. A failed delete is ignored, and the mapping still
                    // points at the new image.
                    if (!string.IsNullOrEmpty(previousCoverPath) &&
                        !string.Equals(previousCoverPath, coverImagePath, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            if (System.IO.File.Exists(previousCoverPath))
                                System.IO.File.Delete(previousCoverPath);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        public static async Task RemoveCustomCoverArt(string audioPath)
        {
            if (string.IsNullOrEmpty(audioPath)) return;

            _customCoverArtCache.TryRemove(audioPath, out _);

            try
            {
                using (var MyDb = new DatabaseContext())
                {
                    EnsureCustomCoverArtTable(MyDb);
                    var db = await MyDb.CustomCoverArtDatas.FirstOrDefaultAsync(a => a.AudioPath == audioPath);
                    if (db != null)
                    {
                        // The cover path is read before the row is removed so that the file can be
                        // deleted afterwards. If SaveChanges throws, the catch skips the delete
                        // and the image stays on disk.
                        var coverPath = db.CoverImagePath;
                        MyDb.CustomCoverArtDatas.Remove(db);
                        await MyDb.SaveChangesAsync();

                        if (!string.IsNullOrEmpty(coverPath))
                        {
                            try
                            {
                                if (System.IO.File.Exists(coverPath))
                                    System.IO.File.Delete(coverPath);
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

        public static void EnsureMediaPriorityTable(DatabaseContext db)
        {
            // Same once-per-process guard; Path is plain TEXT, and weights are stored as REAL.
            if (_mediaPriorityTableEnsured) return;
            try
            {
                db.Database.ExecuteSqlRaw(
                    "CREATE TABLE IF NOT EXISTS MediaPriorityDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Path TEXT, Weight REAL);");
                _mediaPriorityTableEnsured = true;
            }
            catch { }
        }

        public static async Task<Dictionary<string, double>> GetAllMediaPriorities()
        {
            try
            {
                using var db = new DatabaseContext();
                EnsureMediaPriorityTable(db);
                var list = await db.MediaPriorityDatas.ToListAsync();
                // The map's keys ignore case, so rows that differ only in path case collapse into
                // one entry holding the last row's weight. An error returns an empty map with the
                // same comparer.
                var dict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in list)
                {
                    if (!string.IsNullOrEmpty(item.Path))
                        dict[item.Path] = item.Weight;
                }
                return dict;
            }
            catch
            {
                return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            }
        }

        public static async Task<double> GetMediaPriority(string path)
        {
            if (string.IsNullOrEmpty(path)) return 1.0;
            try
            {
                using var db = new DatabaseContext();
                EnsureMediaPriorityTable(db);
                // Both sides are lowercased, so the match ignores case. When there is no row, or
                // on error, the neutral weight 1.0 is returned.
                var entry = await db.MediaPriorityDatas.FirstOrDefaultAsync(a => a.Path.ToLower() == path.ToLower());
                return entry?.Weight ?? 1.0;
            }
            catch
            {
                return 1.0;
            }
        }

        public static async Task LoadAllMediaPrioritiesAsync()
        {
            // Entries are merged into _mediaPriorityCache without clearing it. The cache's own key
            // comparer, not that of the map returned here, decides whether paths with different
            // case collide.
            var dict = await GetAllMediaPriorities();
            foreach (var kv in dict)
            {
                _mediaPriorityCache[kv.Key] = kv.Value;
            }
        }

        public static double GetMediaPriorityCached(string path)
        {
            // 1.0 is the neutral weight, returned for empty paths and for paths with no cached
            // entry.
            if (string.IsNullOrEmpty(path)) return 1.0;
            if (_mediaPriorityCache.TryGetValue(path, out double weight))
                return weight;
            return 1.0;
        }

        public static async Task SetMediaPriority(string path, double weight)
        {
            if (string.IsNullOrEmpty(path)) return;

            // Weights within 0.001 of 1.0 count as the default and are removed from the cache and
            // the table rather than stored. For example, 1.0004 deletes the entry, while 1.5 is
            // stored.
            if (Math.Abs(weight - 1.0) < 0.001)
            {
                _mediaPriorityCache.TryRemove(path, out _);
            }
            else
            {
                _mediaPriorityCache[path] = weight;
            }

            try
            {
                using var db = new DatabaseContext();
                EnsureMediaPriorityTable(db);
                // Uses the same case-insensitive match as GetMediaPriority, so a new weight
                // updates a row stored under a differently cased path instead of adding a second
                // row.
                var entry = await db.MediaPriorityDatas.FirstOrDefaultAsync(a => a.Path.ToLower() == path.ToLower());

                if (Math.Abs(weight - 1.0) < 0.001)
                {
                    if (entry != null)
                    {
                        db.MediaPriorityDatas.Remove(entry);
                        await db.SaveChangesAsync();
                    }
                    // This return sits inside the try, so nothing below runs for a default weight,
                    // whether or not a row existed.
                    return;
                }

                if (entry == null)
                {
                    await db.MediaPriorityDatas.AddAsync(new MediaPriorityData
                    {
                        Path = path,
                        Weight = weight
                    });
                }
                else
                {
                    entry.Weight = weight;
                    db.MediaPriorityDatas.Update(entry);
                }
                await db.SaveChangesAsync();
            }
            catch { }
        }

        public static void EnsurePlaylistCustomOrderTable(DatabaseContext db)
        {
            // Same guard; Playlist and Path are plain TEXT with no key or uniqueness between them.
            if (_customOrderTableEnsured) return;
            try
            {
                db.Database.ExecuteSqlRaw(
                    "CREATE TABLE IF NOT EXISTS PlaylistCustomOrderDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Playlist TEXT, Path TEXT, CustomIndex INTEGER);");
                _customOrderTableEnsured = true;
            }
            catch { }
        }

        public static async Task<bool> HasPlaylistCustomOrder(string playlist)
        {
            if (string.IsNullOrEmpty(playlist)) return false;
            try
            {
                using var db = new DatabaseContext();
                EnsurePlaylistCustomOrderTable(db);
                return await db.PlaylistCustomOrderDatas.AnyAsync(x => x.Playlist == playlist);
            }
            catch { return false; }
        }

        public static async Task<List<string>> GetPlaylistCustomOrder(string playlist)
        {
            // Paths come back sorted by CustomIndex. An empty playlist name or any error yields an
            // empty list, the same result as a playlist with no saved order.
            if (string.IsNullOrEmpty(playlist)) return new List<string>();
            try
            {
                using var db = new DatabaseContext();
                EnsurePlaylistCustomOrderTable(db);
                return await db.PlaylistCustomOrderDatas
                    .Where(x => x.Playlist == playlist)
                    .OrderBy(x => x.CustomIndex)
                    .Select(x => x.Path)
                    .ToListAsync();
            }
            catch { return new List<string>(); }
        }

        public static async Task SavePlaylistCustomOrder(string playlist, IList<string> paths)
        {
            if (string.IsNullOrEmpty(playlist) || paths == null) return;
            try
            {
                using var db = new DatabaseContext();
                EnsurePlaylistCustomOrderTable(db);
                // The playlist's rows are replaced rather than edited: the old rows are marked
                // removed, the new ones added, and a single SaveChanges commits both. A failed
                // save therefore leaves the old order in place. A null list returns early, but an
                // empty list clears the saved order.
                var existing = await db.PlaylistCustomOrderDatas.Where(x => x.Playlist == playlist).ToListAsync();
                if (existing.Count > 0)
                    db.PlaylistCustomOrderDatas.RemoveRange(existing);

                var newRows = new List<PlaylistCustomOrderData>();
                for (int i = 0; i < paths.Count; i++)
                {
                    // CustomIndex keeps the position in the input list, so skipped empty entries
                    // leave gaps. For example, ["a", "", "c"] stores a at 0 and c at 2, which
                    // still sorts correctly in GetPlaylistCustomOrder.
                    if (!string.IsNullOrEmpty(paths[i]))
                    {
                        newRows.Add(new PlaylistCustomOrderData
                        {
                            Playlist = playlist,
                            Path = paths[i],
                            CustomIndex = i
                        });
                    }
                }

                if (newRows.Count > 0)
                    await db.PlaylistCustomOrderDatas.AddRangeAsync(newRows);

                await db.SaveChangesAsync();
            }
            catch { }
        }

        public static async Task RemovePlaylistCustomOrder(string playlist)
        {
            if (string.IsNullOrEmpty(playlist)) return;
            try
            {
                using var db = new DatabaseContext();
                EnsurePlaylistCustomOrderTable(db);
                // Nothing is saved when the playlist has no rows.
                var existing = await db.PlaylistCustomOrderDatas.Where(x => x.Playlist == playlist).ToListAsync();
                if (existing.Count > 0)
                {
                    db.PlaylistCustomOrderDatas.RemoveRange(existing);
                    await db.SaveChangesAsync();
                }
            }
            catch { }
        }

        public static void EnsureMissingMediaLogTable(DatabaseContext db)
        {
            if (_missingMediaLogTableEnsured) return;
            try
            {
                // CREATE TABLE IF NOT EXISTS leaves an existing table's columns unchanged, so
                // EnsureColumn is then called for OriginalPlaylist, OriginalId and Sections.
                // Sections is added only through EnsureColumn.
                db.Database.ExecuteSqlRaw(
                    "CREATE TABLE IF NOT EXISTS MissingMediaLogDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Section TEXT, Path TEXT, DetectedDate TEXT, OriginalPlaylist TEXT, OriginalId INTEGER);");
                EnsureColumn(db, "MissingMediaLogDatas", "OriginalPlaylist", "TEXT");
                EnsureColumn(db, "MissingMediaLogDatas", "OriginalId", "INTEGER");
                EnsureColumn(db, "MissingMediaLogDatas", "Sections", "TEXT");
                // Backfills NULL OriginalId values with 0 in its own try, so a failure here still
                // lets the flag be set. An exception from the CREATE or from EnsureColumn skips
                // the flag, and the whole sequence reruns on the next call.
                try { db.Database.ExecuteSqlRaw("UPDATE MissingMediaLogDatas SET OriginalId = 0 WHERE OriginalId IS NULL;"); } catch { }
                _missingMediaLogTableEnsured = true;
            }
            catch { }
        }
    }
}
