using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;

namespace VallaTix.Database;

/// <summary>
/// Helper class for common database operations.
/// </summary>
public static partial class DbHelper
{
    private static bool _groupTablesEnsured = false;
    private static bool _libraryFolderSortOrderEnsured = false;
    private static readonly ConcurrentDictionary<string, int> _customVolumeCache = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    private static bool _tableEnsured = false;
    private static readonly ConcurrentDictionary<string, string> _stereoModeCache = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, string> _customCoverArtCache = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static bool _customCoverArtTableEnsured = false;
    private static bool _mediaPriorityTableEnsured = false;
    private static readonly ConcurrentDictionary<string, double> _mediaPriorityCache = new ConcurrentDictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    private static bool _customOrderTableEnsured = false;
    private static bool _missingMediaLogTableEnsured = false;

    /// <summary>
    /// Batch version of MoveMediaReferencesAsync. Each (oldPath, newPath) tuple is one file move.
    /// All tables are updated through a single context and saved once at the end.
    /// Updates PlaylistFileDatas, CustomVolumeDatas, MediaPriorityDatas, MediaStereoModeDatas, FileDatas, CustomCoverArtDatas and MediaItemDatas.
    /// </summary>
    public static async Task<int> MoveMediaReferencesBatchAsync(IReadOnlyList<(string oldPath, string newPath)> moves)
    {
        if (moves == null || moves.Count == 0) return 0;

        // Blank paths and moves whose paths differ only in case are dropped, so a case-only rename
        // leaves every table untouched.
        var pairs = moves
            .Where(m => !string.IsNullOrWhiteSpace(m.oldPath) && !string.IsNullOrWhiteSpace(m.newPath))
            .Where(m => !string.Equals(m.oldPath, m.newPath, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (pairs.Count == 0) return 0;

        int changed = 0;
        try
        {
            using var db = new DatabaseContext();
            var oldKeys = new HashSet<string>(pairs.Select(m => m.oldPath.ToLower()), StringComparer.OrdinalIgnoreCase);
            var newKeys = new HashSet<string>(pairs.Select(m => m.newPath.ToLower()), StringComparer.OrdinalIgnoreCase);
            // Two moves with the same old path (ignoring case) make ToDictionary throw; the catch
            // below then returns 0 and nothing is saved.
            var map = pairs.ToDictionary(m => m.oldPath.ToLower(), m => m.newPath, StringComparer.OrdinalIgnoreCase);

            // --- PlaylistFileDatas ---
            var playlistRows = (await db.PlaylistFileDatas.ToListAsync())
                .Where(p => p.Path != null && oldKeys.Contains(p.Path.ToLower())).ToList();
            // Existing (path, playlist) pairs already stored at the new paths.
            var existingNewPlaylists = (await db.PlaylistFileDatas.ToListAsync())
                .Where(p => p.Path != null && newKeys.Contains(p.Path.ToLower()))
                .Select(p => p.Path.ToLower() + "\0" + (p.Playlist ?? string.Empty))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in playlistRows)
            {
                // Always found, because playlistRows was filtered with oldKeys, which holds the
                // same lowered keys as map.
                var newPath = map[entry.Path.ToLower()];
                // The NUL separator keys on (path, playlist), so one file in two playlists keeps a
                // row in each; only a repeat within the same playlist is dropped.
                var key = newPath.ToLower() + "\0" + (entry.Playlist ?? string.Empty);
                // Add returns false for a pair already stored or already claimed by an earlier
                // move in this batch, e.g. two old paths moved to one new path in the same
                // playlist.
                if (existingNewPlaylists.Add(key))
                {
                    // Not in playlist: rename to new path
                    entry.Path = newPath;
                }
                else
                {
                    // Already in this playlist: remove the old path record
                    db.PlaylistFileDatas.Remove(entry);
                }
                // Removals are counted as well as renames, so the save below still runs when every
                // row is a duplicate.
                changed++;
            }

            EnsurePlaylistCustomOrderTable(db);

            // --- CustomVolumeDatas ---
            await ReplacePathBatchAsync(db.CustomVolumeDatas, r => r.Path, (r, p) => r.Path = p);
            // --- MediaPriorityDatas ---
            await ReplacePathBatchAsync(db.MediaPriorityDatas, r => r.Path, (r, p) => r.Path = p);
            // --- MediaStereoModeDatas ---
            await ReplacePathBatchAsync(db.MediaStereoModeDatas, r => r.Path, (r, p) => r.Path = p);
            // --- FileDatas ---
            await ReplacePathBatchAsync(db.FileDatas, r => r.Path, (r, p) => r.Path = p);

            // --- CustomCoverArtDatas (path lives in two columns: AudioPath, CoverImagePath) ---
            var coverRows = await db.CustomCoverArtDatas.ToListAsync();
            foreach (var row in coverRows)
            {
                if (row.AudioPath != null && map.TryGetValue(row.AudioPath.ToLower(), out var newAudio))
                {
                    // Another row already points at the new audio path: drop this row to avoid UNIQUE violation.
                    if (coverRows.Any(o => !ReferenceEquals(o, row) &&
                        string.Equals(o.AudioPath, newAudio, StringComparison.OrdinalIgnoreCase)))
                    {
                        db.CustomCoverArtDatas.Remove(row);
                    }
                    else
                    {
                        row.AudioPath = newAudio;
                    }
                    // A row whose audio and cover paths both move counts twice.
                    changed++;
                }
                // Still runs for a row just marked for removal; that removal wins at save time.
                if (row.CoverImagePath != null && map.TryGetValue(row.CoverImagePath.ToLower(), out var newCover))
                {
                    row.CoverImagePath = newCover;
                    changed++;
                }
            }

            // --- MediaItemDatas ---
            // Same UNIQUE collision rule as above: if a row already exists at the new path, drop the old row.
            var mediaItemRows = (await db.MediaItemDatas.ToListAsync())
                .Where(m => m.Path != null && oldKeys.Contains(m.Path.ToLower()))
                .ToList();
            // The second full load is skipped when no row uses an old path.
            if (mediaItemRows.Count > 0)
            {
                var existingMediaItemNew = (await db.MediaItemDatas.ToListAsync())
                    .Where(m => m.Path != null && newKeys.Contains(m.Path.ToLower()))
                    .Select(m => m.Path.ToLower())
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var mi in mediaItemRows)
                {
                    var newPath = map[mi.Path.ToLower()];
                    if (!existingMediaItemNew.Add(newPath.ToLower()))
                    {
                        db.MediaItemDatas.Remove(mi);
                    }
                    else
                    {
                        mi.Path = newPath;
                    }
                    changed++;
                }
            }

            // All tables are written by this one SaveChangesAsync call; when nothing matched, no
            // save is attempted.
            if (changed > 0)
                await db.SaveChangesAsync();

            // Moves the path of every row of one table; a row whose new path already exists is removed instead.
            async Task ReplacePathBatchAsync<T>(IQueryable<T> all, Func<T, string?> getPath, Action<T, string> setPath) where T : class
            {
                // Path matching is done in memory with ToLower, so the whole table is loaded.
                var rows = (await all.ToListAsync())
                    .Where(r => getPath(r) != null && oldKeys.Contains(getPath(r)!.ToLower())).ToList();
                if (rows.Count == 0) return;
                // A tracking context hands back the same instances on the second load, so rows
                // renamed here are not read twice.
                var existingNew = (await all.ToListAsync())
                    .Where(r => getPath(r) != null && newKeys.Contains(getPath(r)!.ToLower()))
                    .Select(r => getPath(r)!.ToLower())
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var r in rows)
                {
                    var newPath = map[getPath(r)!.ToLower()];
                    // Rows of this table removed earlier in the same batch still count as present
                    // at their old path only; the set holds lowered new paths claimed so far.
                    if (!existingNew.Add(newPath.ToLower()))
                    {
                        db.Remove(r);
                    }
                    else
                    {
                        setPath(r, newPath);
                    }
                    changed++;
                }
            }
        }
        catch
        {
        }
        // If SaveChangesAsync throws, the count of tracked changes is still returned even though
        // nothing was stored.
        return changed;
    }

    /// <summary>Update all stored path references for a single moved file.</summary>
    public static Task<int> MoveMediaReferencesAsync(string oldPath, string newPath)
    {
        return MoveMediaReferencesBatchAsync(new[] { (oldPath, newPath) });
    }

    /// <summary>Restore a missing media (log) entry to PlaylistFileDatas; if newPath is provided and the file exists there, update path references (playlists, cover art) to newPath</summary>
    public static async Task<bool> RestoreMissingMediaLogAsync(int id, string? newPath = null)
    {
        try
        {
            using var db = new DatabaseContext();
            EnsureMissingMediaLogTable(db);

            var item = await db.MissingMediaLogDatas.FirstOrDefaultAsync(a => a.Id == id);
            if (item == null) return false;

            // An empty newPath falls back to the logged path.
            var finalPath = !string.IsNullOrEmpty(newPath) ? newPath : item.Path;

            // Nothing is changed when the file is absent at the final path.
            if (!File.Exists(finalPath))
            {
                return false;
            }

            // Handle new folder scenario: update references when user selected a relocated file
            if (!string.Equals(finalPath, item.Path, StringComparison.OrdinalIgnoreCase))
            {
                // Runs on its own context and commits before the restore below, so references stay
                // moved even if the rest fails; its count is ignored.
                await MoveMediaReferencesAsync(item.Path, finalPath);
            }

            var playlistMap = await LoadRealPlaylistsMapAsync(db);
            var targets = ResolveRestoreTargetPlaylists(item, playlistMap);
            foreach (var targetPlaylist in targets)
            {
                // Path is matched ignoring case, playlist name exactly.
                var exists = await db.PlaylistFileDatas.AnyAsync(p => p.Path.ToLower() == finalPath.ToLower() && p.Playlist == targetPlaylist);
                if (!exists)
                {
                    db.PlaylistFileDatas.Add(new PlaylistFileData { Path = finalPath, Playlist = targetPlaylist });
                }
            }

            // The log row goes away in the same save that adds the playlist rows.
            db.MissingMediaLogDatas.Remove(item);
            await db.SaveChangesAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Counts missing entries in the same disk folder as a missing entry (for limiting bulk folder relink prompts).</summary>
    public static async Task<int> CountOtherFilesInSameFolderAsync(string folderPath, int excludeLogId, string? section = null)
    {
        if (string.IsNullOrEmpty(folderPath)) return 0;
        try
        {
            using var db = new DatabaseContext();
            EnsureMissingMediaLogTable(db);
            // Trailing separators are trimmed so "C:\Music\" and "C:\Music" count the same
            // entries.
            var normalized = folderPath.TrimEnd('\\', '/');
            var query = db.MissingMediaLogDatas.Where(a => a.Id != excludeLogId);
            // "All" and "All sections" both mean no section filter.
            if (!string.IsNullOrEmpty(section) && !string.Equals(section, "All", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(section, "All sections", StringComparison.OrdinalIgnoreCase))
                query = query.Where(MissingSectionFilter(section));
            var items = await query.ToListAsync();
            // Appending a separator keeps "C:\Music" from matching "C:\Music2\a.mp3"; files in
            // subfolders are counted too.
            return items.Count(a => !string.IsNullOrEmpty(a.Path) &&
                (a.Path.StartsWith(normalized + "\\", StringComparison.OrdinalIgnoreCase) ||
                 a.Path.StartsWith(normalized + "/", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(Path.GetDirectoryName(a.Path), normalized, StringComparison.OrdinalIgnoreCase)));
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>Delete one MissingMediaLog row by id</summary>
    public static async Task<bool> DeleteMissingMediaLogAsync(int id)
    {
        try
        {
            using var db = new DatabaseContext();
            EnsureMissingMediaLogTable(db);
            var item = await db.MissingMediaLogDatas.FirstOrDefaultAsync(a => a.Id == id);
            // False both for an unknown id and when deleting throws.
            if (item != null)
            {
                db.MissingMediaLogDatas.Remove(item);
                await db.SaveChangesAsync();
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>Clear all missing media logs for a given section (or all sections if section is null)</summary>
    public static async Task<bool> ClearMissingMediaLogsAsync(string? section = null)
    {
        try
        {
            using var db = new DatabaseContext();
            EnsureMissingMediaLogTable(db);
            var query = db.MissingMediaLogDatas.AsQueryable();
            // Only "All" clears every section here; "All sections" is passed to
            // MissingSectionFilter.
            if (!string.IsNullOrEmpty(section) && !string.Equals(section, "All", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(MissingSectionFilter(section));
            }
            var logs = await query.ToListAsync();
            if (logs.Count > 0)
            {
                db.MissingMediaLogDatas.RemoveRange(logs);
                await db.SaveChangesAsync();
            }
            // True even when there was nothing to delete.
            return true;
        }
        catch { }
        return false;
    }

    /// <summary>One entry of a playlist list: either a playlist or a playlist group.</summary>
    public class PlaylistItemEntry
    {
        public bool IsGroup { get; set; }
        public string Name { get; set; }
        public int SortOrder { get; set; }
        public PlaylistData? PlaylistData { get; set; }
        public PlaylistGroupData? GroupData { get; set; }
    }
}
