/*
 * Keeps playlist membership rows and a log of media files missing from disk, and reads that log
 * back for filtering, counting, paging and restoring. Membership helpers treat "Favorites" and
 * "Favoritos" as one playlist when looking up or removing rows. Missing-media entries are keyed by
 * path: writers merge newline-separated section names into one row per path, and
 * DedupeMissingMediaLogByPathAsync folds any leftover duplicates into the oldest row. Readers
 * filter on those sections in SQL through MissingSectionFilter, while MergeMissingSections and
 * GetMissingSections are the shared way to build and split the section list. Each method opens and
 * disposes its own DatabaseContext, and most of them swallow exceptions and return an empty or
 * zero result.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VallaTix.Database;

public static partial class DbHelper
{
    // Elimina filas de membership cuya playlist ya no existe en PlaylistDatas ("playlist fantasma").
    // Las de "Favoritos" se conservan aunque no tengan fila propia.
    public static async Task<int> RemoveOrphanPlaylistMembershipsAsync()
    {
        // Any failure, whether loading or saving, is reported as 0 removed rows, so callers cannot
        // tell an error from a clean table.
        try
        {
            using var db = new DatabaseContext();
            var propios = await db.PlaylistDatas.Select(p => p.Playlist).ToListAsync();
            // Playlist names are compared ignoring case, so a membership under "rock" survives if
            // a playlist "Rock" exists.
            var reales = new HashSet<string>(propios.Where(n => !string.IsNullOrEmpty(n)), StringComparer.OrdinalIgnoreCase);
            // Every membership row is loaded into memory, because the orphan test uses the
            // in-memory name set.
            var membresias = await db.PlaylistFileDatas.ToListAsync();
            var huerfanas = membresias.Where(p => string.IsNullOrEmpty(p.Playlist)
                || (!reales.Contains(p.Playlist) && !string.Equals(p.Playlist, "Favoritos", StringComparison.OrdinalIgnoreCase))).ToList();
            if (huerfanas.Count == 0) return 0;
            db.PlaylistFileDatas.RemoveRange(huerfanas);
            await db.SaveChangesAsync();
            return huerfanas.Count;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Returns the playlist's rows newest first by Id. Asking for either favorites spelling returns
    /// rows stored under both spellings, while other names are matched as exact values in the
    /// query.
    /// </summary>
    public static async Task<List<PlaylistFileData>> GetPlaylistFileDatasAsync(string playlistName)
    {
        using var MyDb = new DatabaseContext();
        return await (string.Equals(playlistName, "Favorites", StringComparison.OrdinalIgnoreCase)
            || string.Equals(playlistName, "Favoritos", StringComparison.OrdinalIgnoreCase)
            ? MyDb.PlaylistFileDatas.Where(a => a.Playlist == "Favorites" || a.Playlist == "Favoritos")
            : MyDb.PlaylistFileDatas.Where(a => a.Playlist == playlistName))
            .OrderByDescending(a => a.Id)
            .ToListAsync();
    }

    public static async Task RemovePathsFromPlaylistAsync(string playlistName, IEnumerable<string> paths)
    {
        // Returns early before opening a database context when there are no paths.
        if (paths is null || !paths.Any()) return;

        using var MyDb = new DatabaseContext();

        bool isFavorites = string.Equals(playlistName, "Favorites", StringComparison.OrdinalIgnoreCase)
            || string.Equals(playlistName, "Favoritos", StringComparison.OrdinalIgnoreCase);

        // Paths are matched ignoring case, so "C:\a.mp3" also removes a row stored as "c:\A.mp3".
        var pathSet = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        // http and https entries are dropped from the set, so streamed URLs are never removed by
        // this method. If only URLs were passed, nothing is queried.
        pathSet.RemoveWhere(p => p is not null && (
            p.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || p.StartsWith("https://", StringComparison.OrdinalIgnoreCase)));
        if (pathSet.Count == 0) return;

        var rows = await (isFavorites
            ? MyDb.PlaylistFileDatas.Where(a => a.Playlist == "Favorites" || a.Playlist == "Favoritos")
            : MyDb.PlaylistFileDatas.Where(a => a.Playlist == playlistName))
            .ToListAsync();

        // The path filter runs in memory on the loaded rows, so it uses the set's case-insensitive
        // comparer.
        var toRemove = rows.Where(a => pathSet.Contains(a.Path)).ToList();

        if (toRemove.Count > 0)
        {
            MyDb.PlaylistFileDatas.RemoveRange(toRemove);
            await MyDb.SaveChangesAsync();
        }
    }

    // Para cada path, lista las playlists indicadas (todas si playlists es null) en que ya existe. Soporta un mismo path en varias playlists.
    public static async Task<List<(string Path, string Playlist, int Id)>> GetPlaylistAssignmentsForPathsAsync(IEnumerable<string> playlists, IEnumerable<string> paths)
    {
        // A non-null but empty playlist list means "none" and gives an empty result, while null
        // means every playlist. Null or empty paths also return empty.
        if ((playlists is not null && !playlists.Any()) || paths is null || !paths.Any())
            return new List<(string Path, string Playlist, int Id)>();

        try
        {
            using var db = new DatabaseContext();
            var playlistSet = playlists is null ? null : new HashSet<string>(playlists, StringComparer.OrdinalIgnoreCase);
            var pathSet = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);

            // Only the playlist filter goes to the query; every row of the selected playlists is
            // loaded and the path match happens in memory.
            var results = await db.PlaylistFileDatas
                .Where(p => playlistSet == null || playlistSet.Contains(p.Playlist))
                .ToListAsync();

            // A path that belongs to several playlists yields one tuple per row, so duplicates
            // within one playlist also appear more than once.
            return results.Where(r => pathSet.Contains(r.Path))
                .Select(r => (r.Path, r.Playlist, r.Id))
                .ToList();
        }
        catch
        {
            return new List<(string Path, string Playlist, int Id)>();
        }
    }

    // Devuelve el mapa path -> playlists propias en las que aparece.
    public static async Task<Dictionary<string, List<string>>> GetPlaylistMembershipsForPathsAsync(IEnumerable<string> paths)
    {
        var memberships = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // Passing null as the playlist list includes every playlist. A failed lookup comes back as
        // an empty list, so the map is then empty as well.
        foreach (var assignment in await GetPlaylistAssignmentsForPathsAsync(null, paths))
        {
            // Keys ignore case, so rows for "A.mp3" and "a.mp3" share one list, keyed by whichever
            // spelling came first.
            if (!memberships.TryGetValue(assignment.Path, out var playlists))
            {
                playlists = new List<string>();
                memberships[assignment.Path] = playlists;
            }

            // Each playlist name is added once per path, ignoring case, even when several rows
            // link the path to it.
            if (!playlists.Contains(assignment.Playlist, StringComparer.OrdinalIgnoreCase))
                playlists.Add(assignment.Playlist);
        }

        return memberships;
    }

    // Registra en Missing_Media_Log los elementos de una seccion cuyo archivo No existe
    // en disco, para poder revisarlos (y restaurarlos a una playlist real) despues.
    // originalPlaylist guarda de donde provino el item.
    public static async Task RecordMissingMediaAsync(string section, IEnumerable<string> missingPaths, string? originalPlaylist = null, IDictionary<string, int>? pathOriginalIds = null, IEnumerable<string>? extraSections = null, IDictionary<string, List<string>>? pathExtraSections = null)
    {
        if (missingPaths is null || !missingPaths.Any()) return;
        try
        {
            using var db = new DatabaseContext();
            // Called before any query so that the table is present before it is read or written.
            EnsureMissingMediaLogTable(db);
            var now = DateTime.Now;
            // Blank paths are dropped and case-insensitive duplicates collapse to their first
            // spelling, so one call never inserts two rows for the same file.
            var paths = missingPaths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (paths.Count == 0) return;

            // Loads only the log rows whose path is in this batch. byPath keeps the first row per
            // path, matched ignoring case.
            var existing = await db.MissingMediaLogDatas.Where(e => paths.Contains(e.Path)).ToListAsync();
            var byPath = new Dictionary<string, MissingMediaLogData>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in existing)
                if (!byPath.ContainsKey(row.Path)) byPath[row.Path] = row;

            foreach (var path in paths)
            {
                var origId = 0;
                if (pathOriginalIds is not null && pathOriginalIds.TryGetValue(path, out var po)) origId = po;
                // The extra sections are the shared extraSections followed by any per-path list
                // for this path. Either part may be missing.
                var sections = extraSections;
                if (pathExtraSections is not null && pathExtraSections.TryGetValue(path, out var perPathSections))
                    sections = extraSections is null ? perPathSections : extraSections.Concat(perPathSections);

                // An existing row only has empty fields filled in. Its OriginalPlaylist, non-zero
                // OriginalId, Section and DetectedDate are never overwritten, and its section list
                // only grows.
                if (byPath.TryGetValue(path, out var row0))
                {
                    if (string.IsNullOrEmpty(row0.OriginalPlaylist) && !string.IsNullOrEmpty(originalPlaylist)) row0.OriginalPlaylist = originalPlaylist;
                    if (!row0.OriginalId.HasValue || row0.OriginalId == 0) { if (origId != 0) row0.OriginalId = origId; }
                    if (string.IsNullOrEmpty(row0.Section)) row0.Section = section ?? string.Empty;
                    // The section list is built from the stored Sections, then the row's Section
                    // as fallback, then the new section, then each extra, with no duplicates.
                    row0.Sections = WithExtraMissingSections(MergeMissingSections(row0.Sections, section, row0.Section), sections);
                }
                else
                {
                    // New rows take the current time as DetectedDate. An OriginalId of 0 means no
                    // id was supplied for the path.
                    db.MissingMediaLogDatas.Add(new MissingMediaLogData
                    {
                        Section = section ?? string.Empty,
                        Path = path,
                        DetectedDate = now,
                        OriginalPlaylist = originalPlaylist,
                        OriginalId = origId,
                        Sections = WithExtraMissingSections(MergeMissingSections(null, section, null), sections)
                    });
                }
            }
            // All inserts and updates are saved in one call. Any exception is swallowed, so a
            // failure loses the whole batch silently.
            await db.SaveChangesAsync();
        }
        catch { }
    }

    // Fusiona secciones sin duplicar, separadas por salto de linea.
    public static string MergeMissingSections(string? raw, string? section, string? fallback)
    {
        // Order is kept: entries from raw first, then fallback, then section. Each is normalized
        // and skipped if empty or already present ignoring case.
        var result = new List<string>();
        if (!string.IsNullOrEmpty(raw))
        {
            foreach (var part in raw.Split('\n'))
            {
                var d = MediaTypeNormalizer.NormalizePlaylistIdentity(part);
                if (string.IsNullOrEmpty(d) || result.Contains(d, StringComparer.OrdinalIgnoreCase)) continue;
                result.Add(d);
            }
        }

        // Example, assuming the names normalize to themselves: raw "Music\nVideo", fallback
        // "Video", section "Podcasts" gives "Music\nVideo\nPodcasts".
        var playlist = MediaTypeNormalizer.NormalizePlaylistIdentity(fallback);
        if (!string.IsNullOrEmpty(playlist) && !result.Contains(playlist, StringComparer.OrdinalIgnoreCase))
            result.Add(playlist);

        section = MediaTypeNormalizer.NormalizePlaylistIdentity(section);
        if (!string.IsNullOrEmpty(section) && !result.Contains(section, StringComparer.OrdinalIgnoreCase))
            result.Add(section);

        // Returns an empty string, never null, when nothing is left.
        return result.Count > 0 ? string.Join('\n', result) : string.Empty;
    }

    /// <summary>
    /// Folds each extra section into raw one at a time through MergeMissingSections with no
    /// fallback.
    /// </summary>
    private static string? WithExtraMissingSections(string? raw, IEnumerable<string>? extraSections)
    {
        // With no extras, raw is returned as given, without normalization or dedup.
        if (extraSections is null) return raw;
        string? result = raw;
        foreach (var sec in extraSections)
            result = MergeMissingSections(result, sec, null);
        return result;
    }

    // Devuelve la lista de secciones de un registro (columna Sections, o Section como respaldo).
    public static List<string> GetMissingSections(MissingMediaLogData? item)
    {
        var result = new List<string>();
        if (item == null) return result;
        // Sections takes priority. Section is read only when Sections is empty, so a Section
        // missing from a non-empty Sections list is not returned.
        if (!string.IsNullOrEmpty(item.Sections))
        {
            foreach (var part in item.Sections.Split('\n'))
            {
                var s = MediaTypeNormalizer.NormalizePlaylistIdentity(part);
                if (!string.IsNullOrEmpty(s) && !result.Contains(s, StringComparer.OrdinalIgnoreCase)) result.Add(s);
            }
        }
        else
        {
            var s = MediaTypeNormalizer.NormalizePlaylistIdentity(item.Section);
            if (!string.IsNullOrEmpty(s)) result.Add(s);
        }
        return result;
    }

    // Filtro a nivel de SQL que coincide con cualquier registro cuya "Sections" contenga la seccion
    // pedida (exacta o entre saltos de linea), sin arrastrar toda la tabla a memoria.
    private static System.Linq.Expressions.Expression<Func<MissingMediaLogData, bool>> MissingSectionFilter(string section)
    {
        // Wrapping both the stored value and the trimmed name in newlines makes the Contains test
        // match whole entries only. For example, "Music" matches "Video\nMusic" because
        // "\nVideo\nMusic\n" contains "\nMusic\n", but it does not match "Music Videos".
        var exact = section.Trim();
        var needle = "\n" + exact + "\n";
        // This lambda is translated by the query provider, so it uses only concatenation, Contains
        // and equality and no C# helpers.
        return a => a.Section == exact || (a.Sections != null && ("\n" + a.Sections + "\n").Contains(needle));
    }

    // Depura Missing_Media_Log: un solo registro por "Path". Fusiona las secciones en el superviviente
    // y descarta el resto, igual que los registros sin Path. Devuelve cuantos se eliminaron.
    public static async Task<int> DedupeMissingMediaLogByPathAsync()
    {
        try
        {
            using var db = new DatabaseContext();
            EnsureMissingMediaLogTable(db);
            // Rows are ordered by ascending Id, so the oldest row for each path becomes the one
            // that is kept.
            var all = await db.MissingMediaLogDatas.OrderBy(a => a.Id).ToListAsync();
            if (all.Count == 0) return 0;

            var seen = new Dictionary<string, MissingMediaLogData>(StringComparer.OrdinalIgnoreCase);
            var duplicates = new List<MissingMediaLogData>();
            foreach (var item in all)
            {
                // Rows with a null or empty path are always deleted, and they are counted in the
                // result along with the duplicates.
                var p = item.Path ?? string.Empty;
                if (string.IsNullOrEmpty(p)) { duplicates.Add(item); continue; }
                // Paths compare ignoring case, so "C:\A.mp4" and "c:\a.mp4" are the same entry.
                if (seen.TryGetValue(p, out var keeper))
                {
                    // The kept row only takes values it lacks. An OriginalId of 0 counts as
                    // missing, like null.
                    if (string.IsNullOrEmpty(keeper.OriginalPlaylist) && !string.IsNullOrEmpty(item.OriginalPlaylist)) keeper.OriginalPlaylist = item.OriginalPlaylist;
                    if ((!keeper.OriginalId.HasValue || keeper.OriginalId == 0) && item.OriginalId.HasValue && item.OriginalId != 0) keeper.OriginalId = item.OriginalId;
                    if (string.IsNullOrEmpty(keeper.Section) && !string.IsNullOrEmpty(item.Section)) keeper.Section = item.Section;
                    // Every section of the duplicate is merged into the kept row, which is tracked
                    // by the context and saved together with the removals.
                    foreach (var sec in GetMissingSections(item))
                        keeper.Sections = MergeMissingSections(keeper.Sections, sec, keeper.Section);
                    duplicates.Add(item);
                }
                else
                {
                    seen[p] = item;
                }
            }

            if (duplicates.Count > 0)
            {
                db.MissingMediaLogDatas.RemoveRange(duplicates);
                await db.SaveChangesAsync();
            }
            return duplicates.Count;
        }
        catch { return 0; }
    }

    public static async Task<List<MissingMediaLogData>> GetMissingMediaLogsAsync(string? section = null)
    {
        try
        {
            using var db = new DatabaseContext();
            EnsureMissingMediaLogTable(db);
            IQueryable<MissingMediaLogData> query = db.MissingMediaLogDatas.AsQueryable();
            // Null, empty or "All" (any case) means no section filter.
            if (!string.IsNullOrEmpty(section) && !string.Equals(section, "All", StringComparison.OrdinalIgnoreCase))
                query = query.Where(MissingSectionFilter(section));
            // Mas recientes primero (Id decreciente)
            return await query.OrderByDescending(a => a.Id).ToListAsync();
        }
        catch { return new List<MissingMediaLogData>(); }
    }

    public static async Task<List<MissingMediaLogData>> GetMissingMediaPageAsync(string? section, int skip, int take)
    {
        try
        {
            using var db = new DatabaseContext();
            EnsureMissingMediaLogTable(db);
            IQueryable<MissingMediaLogData> query = db.MissingMediaLogDatas.AsQueryable();
            if (!string.IsNullOrEmpty(section) && !string.Equals(section, "All", StringComparison.OrdinalIgnoreCase))
                query = query.Where(MissingSectionFilter(section));
            if (skip < 0) skip = 0;
            // Out-of-range inputs are clamped: skip -5 becomes 0 and take 0 becomes 100, so the
            // call returns the 100 newest entries.
            if (take <= 0) take = 100;
            // Ordering by descending Id before Skip and Take keeps pages stable and newest first.
            return await query.OrderByDescending(a => a.Id).Skip(skip).Take(take).ToListAsync();
        }
        catch { return new List<MissingMediaLogData>(); }
    }

    public static async Task<Dictionary<string, int>> GetMissingMediaCountsAsync()
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var db = new DatabaseContext();
            EnsureMissingMediaLogTable(db);
            // Only the two section columns are loaded, and the matching is done in memory.
            var rows = await db.MissingMediaLogDatas.Select(a => new { a.Section, a.Sections }).ToListAsync();
            // Splits a stored value on newlines and compares each trimmed entry to the name,
            // ignoring case.
            bool matchesMissingSection(object? raw, string name)
            {
                if (raw is null) return false;
                foreach (var part in raw.ToString()!.Split('\n'))
                {
                    var segment = part.Trim();
                    if (!string.IsNullOrEmpty(segment) && string.Equals(segment, name, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
            // Every section in WatchAndFindVisibleOrder gets an entry, even with zero matches. A
            // row is counted once per section even when both columns mention it.
            foreach (var section in MediaTypeNormalizer.WatchAndFindVisibleOrder)
                counts[section] = rows.Count(r => matchesMissingSection(r.Section, section) || matchesMissingSection(r.Sections, section));
        }
        catch { }
        // On an exception the dictionary holds whatever was counted so far, and it is empty if
        // loading failed.
        return counts;
    }

    public static async Task<int> CountRecoverableMissingEntriesAsync(string? section, int probeLimit = 8)
    {
        const int scanLimit = 300;
        int recoverableCount = 0;
        int skip = 0;

        // Reads the matching entries newest first, 300 at a time. Each page for which
        // FindRecoverableMissingEntryAsync returns non-null adds one to the count.
        while (recoverableCount < probeLimit)
        {
            var batch = await GetMissingMediaPageAsync(section, skip, scanLimit);
            if (batch.Count == 0)
                break;

            if (await FindRecoverableMissingEntryAsync(batch) != null)
                recoverableCount++;

            // A short page means the end of the log. For example, 650 rows are read as pages at
            // skip 0, 300 and 600, and the 50-row page stops the loop.
            if (batch.Count < scanLimit)
                break;

            skip += scanLimit;
        }

        // The result never exceeds probeLimit, and a probeLimit of 0 or less returns 0 without
        // querying.
        return recoverableCount;
    }

    // Conteo del filtro activo (sin cargar todas las filas).
    public static async Task<int> GetMissingMediaCountAsync(string? section)
    {
        try
        {
            using var db = new DatabaseContext();
            EnsureMissingMediaLogTable(db);
            IQueryable<MissingMediaLogData> query = db.MissingMediaLogDatas.AsQueryable();
            if (!string.IsNullOrEmpty(section) && !string.Equals(section, "All", StringComparison.OrdinalIgnoreCase))
                query = query.Where(MissingSectionFilter(section));
            // Uses the same section rule as the page query, so the count matches the number of
            // rows paging can return.
            return await query.CountAsync();
        }
        catch { return 0; }
    }

    public static async Task<int> GetMissingMediaTotalCountAsync()
    {
        try
        {
            using var db = new DatabaseContext();
            EnsureMissingMediaLogTable(db);
            return await db.MissingMediaLogDatas.CountAsync();
        }
        catch { return 0; }
    }

    // Secciones disponibles en Missing_Media_Log para el filtro (cada uno es un union de SELECT DISTINCT en la BD).
    public static async Task<List<string>> GetMissingMediaSectionsAsync()
    {
        try
        {
            using var db = new DatabaseContext();
            EnsureMissingMediaLogTable(db);
            // Collects trimmed names from both columns without duplicates, ignoring case.
            var distinct = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in await db.MissingMediaLogDatas.Select(a => a.Section).Distinct().ToListAsync())
                if (!string.IsNullOrWhiteSpace(raw)) distinct.Add(raw.Trim());
            foreach (var raw in await db.MissingMediaLogDatas.Select(a => a.Sections).Distinct().ToListAsync())
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                foreach (var part in raw.Split('\n'))
                {
                    var segment = part.Trim();
                    if (!string.IsNullOrEmpty(segment)) distinct.Add(segment);
                }
            }
            var order = MediaTypeNormalizer.WatchAndFindVisibleOrder;
            // Names whose normalized form appears in WatchAndFindVisibleOrder come first, in that
            // order. All other names sort after them, alphabetically by normalized name.
            var result = distinct.OrderBy(name =>
            {
                var normalized = MediaTypeNormalizer.NormalizePlaylistIdentity(name) ?? string.Empty;
                var index = Array.IndexOf(order, normalized);
                return index < 0 ? int.MaxValue : index;
            }).ThenBy(name => MediaTypeNormalizer.NormalizePlaylistIdentity(name), StringComparer.OrdinalIgnoreCase).ToList();
            return result;
        }
        catch { return new List<string>(); }
    }

    // La playlist real a la que pertenecia, para poder recuperarla despues.
    // Si no quedo registrada (registros antiguos), se infiere de la seccion;
    // Favoritos se recupera entonces como "Favorites".
    public static string ResolveTargetPlaylist(MissingMediaLogData? item)
    {
        // Only a Section of Favorites or Favoritos is converted. Any other section is returned as
        // stored, without normalization.
        if (item == null) return string.Empty;
        if (!string.IsNullOrEmpty(item.OriginalPlaylist))
            return item.OriginalPlaylist;
        if (string.Equals(item.Section, "Favorites", StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.Section, "Favoritos", StringComparison.OrdinalIgnoreCase))
            return "Favorites";
        return item.Section ?? string.Empty;
    }

    private static async Task<Dictionary<string, string>> LoadRealPlaylistsMapAsync(DatabaseContext db)
    {
        // Runs before querying PlaylistDatas so that the playlist tables exist before they are
        // read.
        EnsurePlaylistGroupTables(db);
        // Playlists whose Kind is "tracking" are left out, so they are never offered as restore
        // targets.
        var names = await db.PlaylistDatas
            .Where(p => p.Playlist != null && (p.Kind == null || p.Kind != "tracking"))
            .Select(p => p.Playlist)
            .ToListAsync();

        // Each name maps to itself under a case-insensitive key, so a lookup returns the stored
        // spelling. When two names differ only in case, the first one loaded wins.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            if (!map.ContainsKey(name)) map[name] = name;
        }
        return map;
    }

    private static List<string> ResolveRestoreTargetPlaylists(MissingMediaLogData? item, Dictionary<string, string>? realPlaylistsMap)
    {
        var targets = new List<string>();

        // A candidate is trimmed, and either favorites spelling is turned into "Favorites". It is
        // kept only if a real playlist with that name exists and it is not already in the list.
        void TryAddCandidate(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return;
            var normalized = raw.Trim();
            if (string.Equals(normalized, "Favorites", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "Favoritos", StringComparison.OrdinalIgnoreCase))
                normalized = "Favorites";

            if (realPlaylistsMap!.TryGetValue(normalized, out var realName)
                && !targets.Contains(realName, StringComparer.OrdinalIgnoreCase))
                targets.Add(realName);
        }

        // Without an entry or any real playlists, the result is an empty list.
        if (item == null || realPlaylistsMap == null || realPlaylistsMap.Count == 0)
            return targets;

        // Candidates are tried in priority order: OriginalPlaylist, then Section, then each entry
        // of Sections. The first valid one comes first in the list.
        TryAddCandidate(item.OriginalPlaylist);
        TryAddCandidate(item.Section);
        foreach (var sec in GetMissingSections(item))
            TryAddCandidate(sec);

        return targets;
    }
}
