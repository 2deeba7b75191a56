using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace VallaTix.Database
{
    public static partial class DbHelper
    {
        /// <summary>
        /// Adds a column to an existing table when missing. Uses raw PRAGMA/ALTER
        /// commands to avoid EF Core SQLite migration edge cases.
        /// </summary>
        private static void EnsureColumn(DatabaseContext db, string table, string column, string definition)
        {
            try
            {
                // The connection belongs to the context; `opened` records whether this method
                // opened it, so the finally block closes only a connection it opened and leaves a
                // caller-opened one open.
                var conn = db.Database.GetDbConnection();
                bool opened = false;
                if (conn.State != System.Data.ConnectionState.Open) { conn.Open(); opened = true; }
                try
                {
                    bool exists = false;
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA table_info(\"" + table + "\");";
                        using (var rdr = cmd.ExecuteReader())
                        {
                            // Names compare case-insensitively, as SQLite identifiers do, so an
                            // existing 'kind' counts as 'Kind' and no duplicate ALTER is tried.
                            while (rdr.Read())
                            {
                                // PRAGMA table_info columns: cid, name, type, notnull, dflt_value, pk
                                if (string.Equals(rdr.GetValue(1) as string, column, System.StringComparison.OrdinalIgnoreCase))
                                {
                                    exists = true;
                                    break;
                                }
                            }
                        }
                    }
                    if (!exists)
                    {
                        using (var cmd = conn.CreateCommand())
                        {
                            // The definition is appended as given, so it can carry a default:
                            // ("PlaylistDatas", "SortOrder", "INTEGER DEFAULT 0") becomes ALTER
                            // TABLE "PlaylistDatas" ADD COLUMN SortOrder INTEGER DEFAULT 0; and
                            // SQLite gives existing rows 0.
                            cmd.CommandText = "ALTER TABLE \"" + table + "\" ADD COLUMN " + column + " " + definition + ";";
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                finally
                {
                    if (opened) conn.Close();
                }
            }
            catch { }
        }
        
        /// <summary>
        /// Migrations run first so the mapped tables exist; the raw steps then cover tables and
        /// columns the migrations don't create. A throw inside one try block skips the rest of that
        /// block only, so the Favorites rename still runs after a failed column patch.
        /// </summary>
        public static void Initialize()
        {
            using (var context = new DatabaseContext())
            {
                context.Database.Migrate();

                try
                {
                    // CREATE TABLE IF NOT EXISTS does nothing when the table exists, even with
                    // fewer columns, which is why MissingMediaLogDatas columns are then checked
                    // one by one.
                    context.Database.ExecuteSqlRaw("CREATE TABLE IF NOT EXISTS CustomVolumeDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Path TEXT, Volume INTEGER);");
                    context.Database.ExecuteSqlRaw("CREATE TABLE IF NOT EXISTS MediaStereoModeDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Path TEXT UNIQUE, StereoMode TEXT, UpdatedAt TEXT);");

                    context.Database.ExecuteSqlRaw("CREATE TABLE IF NOT EXISTS MissingMediaLogDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Section TEXT, Path TEXT, DetectedDate TEXT, OriginalPlaylist TEXT, OriginalId INTEGER);");
                    // Older databases may have the table without these columns.
                    // Add them with raw ALTER TABLE after checking PRAGMA table_info.
                    EnsureColumn(context, "MissingMediaLogDatas", "OriginalPlaylist", "TEXT");
                    EnsureColumn(context, "MissingMediaLogDatas", "OriginalId", "INTEGER");
                    // Backfill NULLs so .NET non-nullable int mapping doesn't fail.
                    try { context.Database.ExecuteSqlRaw("UPDATE MissingMediaLogDatas SET OriginalId = 0 WHERE OriginalId IS NULL;"); } catch { }

                    // Older databases may not have newer playlist metadata columns yet.
                    EnsureColumn(context, "PlaylistDatas", "Kind", "TEXT");
                    // EnsurePlaylistGroupTables adds these same two columns again; the existence
                    // check in EnsureColumn makes the repeat a no-op.
                    EnsureColumn(context, "PlaylistDatas", "SourcePath", "TEXT");
                }
                catch { }

                // Migrar datos legacy con nombre en español a la clave interna en inglés
                try
                {
                    // Each UPDATE matches only exact 'Favoritos' values, so running it on an
                    // already migrated database changes zero rows.
                    context.Database.ExecuteSqlRaw("UPDATE PlaylistFileDatas SET Playlist = 'Favorites' WHERE Playlist = 'Favoritos';");
                    context.Database.ExecuteSqlRaw("UPDATE Playlists SET Name = 'Favorites' WHERE Name = 'Favoritos';");
                    context.Database.ExecuteSqlRaw("UPDATE PlaylistGroupItems SET ItemName = 'Favorites' WHERE ItemName = 'Favoritos';");
                    context.Database.ExecuteSqlRaw("UPDATE PlaylistCustomOrders SET Playlist = 'Favorites' WHERE Playlist = 'Favoritos';");
                    context.Database.ExecuteSqlRaw("UPDATE PlaylistColors SET Playlist = 'Favorites' WHERE Playlist = 'Favoritos';");
                    context.Database.ExecuteSqlRaw("UPDATE PlaylistIcons SET Playlist = 'Favorites' WHERE Playlist = 'Favoritos';");
                }
                catch { }
            }
        }

        /// <summary>
        /// Migra nombres de playlists en idioma antiguo (Español: 'Favoritos') a la clave interna en inglés ('Favorites').
        /// </summary>
        public static void MigrateLegacyPlaylistNames(DatabaseContext db)
        {
            // A null db returns at once. Each statement runs through Try on its own, so a missing
            // table such as PlaylistIcons fails only that UPDATE and the others still run.
            if (db == null) return;
            Try(db, "UPDATE PlaylistFileDatas SET Playlist = 'Favorites' WHERE Playlist = 'Favoritos';");
            Try(db, "UPDATE Playlists SET Name = 'Favorites' WHERE Name = 'Favoritos';");
            Try(db, "UPDATE PlaylistGroupItems SET ItemName = 'Favorites' WHERE ItemName = 'Favoritos';");
            Try(db, "UPDATE PlaylistCustomOrders SET Playlist = 'Favorites' WHERE Playlist = 'Favoritos';");
            Try(db, "UPDATE PlaylistColors SET Playlist = 'Favorites' WHERE Playlist = 'Favoritos';");
            Try(db, "UPDATE PlaylistIcons SET Playlist = 'Favorites' WHERE Playlist = 'Favoritos';");
        }

        /// <summary>
        /// Runs one raw statement and discards any exception, letting a sequence of statements
        /// continue past a failure.
        /// </summary>
        private static void Try(DatabaseContext db, string sql)
        {
            try { db.Database.ExecuteSqlRaw(sql); } catch { }
        }

        /// <summary>
        /// A path with no FileDatas row yields 0 through the null-conditional and ??.
        /// </summary>
        public static async Task<int> GetMyViews(string folderRelativeId)
        {
            using (var MyDb = new DatabaseContext())
            {
                return (await MyDb.FileDatas.FirstOrDefaultAsync(a => a.Path == folderRelativeId))?.Views ?? 0;
            }
        }
        /// <summary>
        /// The first view of a path inserts a row with Views = 1; each later call adds one, so a
        /// stored 3 becomes 4. On an empty table the path cannot exist yet, so the row is inserted
        /// without a lookup.
        /// </summary>
        public static async Task UpdateViews(string folderRelativeId)
        {
            using (var MyDb = new DatabaseContext())
            {
                // initial create only for the first item
                if (MyDb.FileDatas.Count() == 0)
                {
                    await MyDb.FileDatas.AddAsync(new FileData() { Path = folderRelativeId, Views = 1 });
                    await MyDb.SaveChangesAsync();
                    return;
                }

                var currentItem = await MyDb.FileDatas.FirstOrDefaultAsync(a => a.Path == folderRelativeId);
                if (currentItem == null)
                {
                    await MyDb.FileDatas.AddAsync(new FileData() { Path = folderRelativeId, Views = 1 });
                    await MyDb.SaveChangesAsync();
                }
                else
                {
                    // The row is already tracked from the query; Update marks it Modified and the
                    // increment after it is still saved by SaveChangesAsync.
                    MyDb.FileDatas.Update(currentItem);
                    currentItem.Views += 1;
                    await MyDb.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Names come back in database order with no sorting; the column patches run first so older
        /// databases have the expected PlaylistDatas columns.
        /// </summary>
        public static async Task<List<string>> GetPlaylists()
        {
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                return await MyDb.PlaylistDatas.Select(a => a.Playlist).ToListAsync();
            }
        }

        /// <summary>
        /// Returns false for blank input or when the trimmed name already exists as an exact match;
        /// otherwise the playlist is stored trimmed, marked "tracking", and appended after the
        /// others in its group.
        /// </summary>
        public static async Task<bool> CreateTrackingPlaylistAsync(string playlistName, string sourcePath, string color = null, string icon = null, string groupName = null)
        {
            if (string.IsNullOrWhiteSpace(playlistName) || string.IsNullOrWhiteSpace(sourcePath)) return false;
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                var trimmed = playlistName.Trim();
                if (await MyDb.PlaylistDatas.AnyAsync(a => a.Playlist == trimmed))
                    return false;
                // The int? cast makes MaxAsync return null instead of throwing on no rows, and ??
                // turns that into 0. If the group's highest SortOrder is 4 the new row gets 5; an
                // empty group gives 1. A null groupName is compared as IS NULL, which selects the
                // ungrouped playlists.
                var maxOrder = await MyDb.PlaylistDatas.Where(p => p.GroupName == groupName).Select(p => (int?)p.SortOrder).MaxAsync() ?? 0;
                MyDb.PlaylistDatas.Add(new PlaylistData
                {
                    Playlist = trimmed,
                    Color = color,
                    Icon = icon,
                    GroupName = groupName,
                    SortOrder = maxOrder + 1,
                    Kind = "tracking",
                    SourcePath = sourcePath.Trim()
                });
                await MyDb.SaveChangesAsync();
                return true;
            }
        }

        /// <summary>
        /// The name is matched exactly, not trimmed. A row that PlaylistKinds.IsTracking rejects,
        /// such as an ordinary playlist of that name, gives null.
        /// </summary>
        public static async Task<PlaylistData> GetTrackingPlaylistAsync(string playlistName)
        {
            if (string.IsNullOrWhiteSpace(playlistName)) return null;
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                var row = await MyDb.PlaylistDatas.FirstOrDefaultAsync(a => a.Playlist == playlistName);
                if (!PlaylistKinds.IsTracking(row)) return null;
                return row;
            }
        }

        /// <summary>
        /// Opens its own context through GetTrackingPlaylistAsync and is true only when that
        /// returns a row.
        /// </summary>
        public static async Task<bool> IsTrackingPlaylistAsync(string playlistName)
            => (await GetTrackingPlaylistAsync(playlistName)) != null;

        /// <summary>Map playlist name -> source folder path for tracking lists.</summary>
        public static async Task<Dictionary<string, string>> GetTrackingPlaylistsAsync()
        {
            // Keys compare case-insensitively, so two tracking playlists differing only by case
            // collapse to one entry and the later row read wins; a null SourcePath maps to an
            // empty string.
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                var rows = await MyDb.PlaylistDatas.Where(a => a.Kind == "tracking").ToListAsync();
                var map = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                foreach (var r in rows)
                    map[r.Playlist] = r.SourcePath ?? string.Empty;
                return map;
            }
        }

        /// <summary>
        /// Only rows accepted by PlaylistKinds.IsTracking can change source. Blank input or no such
        /// row gives false, and the path is stored trimmed, as CreateTrackingPlaylistAsync stores
        /// it.
        /// </summary>
        public static async Task<bool> SetPlaylistSourcePathAsync(string playlistName, string sourcePath)
        {
            if (string.IsNullOrWhiteSpace(playlistName) || string.IsNullOrWhiteSpace(sourcePath))
                return false;
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                var row = await MyDb.PlaylistDatas.FirstOrDefaultAsync(a => a.Playlist == playlistName);
                if (!PlaylistKinds.IsTracking(row)) return false;
                row.SourcePath = sourcePath.Trim();
                await MyDb.SaveChangesAsync();
                return true;
            }
        }

        /// <summary>Returns the first tracking playlist for a main folder path, if any.</summary>
        public static async Task<string> FindTrackingPlaylistForFolderAsync(string sourcePath)
        {
            // Every tracking row is loaded and compared in memory, with both sides trimmed and
            // compared case-insensitively, so "D:\Media " matches "d:\media"; the first match in
            // query order wins.
            if (string.IsNullOrWhiteSpace(sourcePath)) return null;
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                var trackings = await MyDb.PlaylistDatas.Where(a => a.Kind == "tracking").ToListAsync();
                return trackings.FirstOrDefault(r =>
                    string.Equals((r.SourcePath ?? string.Empty).Trim(), sourcePath.Trim(), System.StringComparison.OrdinalIgnoreCase))?.Playlist;
            }
        }

        /// <summary>
        /// Contains on the in-memory list is exact and case-sensitive, so "Mix" counts as new even
        /// when "mix" exists, and untrimmed input is compared as given.
        /// </summary>
        public static async Task<bool> IsPlaylistNameNew(string name)
        {
            using (var MyDb = new DatabaseContext())
            {
                return !(await MyDb.PlaylistDatas.Select(a => a.Playlist).ToListAsync()).Contains(name);
            }
        }
        /// <summary>
        /// Both deletions are saved in one SaveChangesAsync, so they commit together. File entries
        /// are removed even when no PlaylistDatas row has that name.
        /// </summary>
        public static async Task RemovePlaylist(string playlistName)
        {
            using (var MyDb = new DatabaseContext())
            {
                var playlist = await MyDb.PlaylistDatas.FirstOrDefaultAsync(a => a.Playlist == playlistName);
                if (playlist != null) MyDb.PlaylistDatas.Remove(playlist);
                MyDb.PlaylistFileDatas.RemoveRange(MyDb.PlaylistFileDatas.Where(a => a.Playlist == playlistName));
                await MyDb.SaveChangesAsync();
            }
        }
        /// <summary>
        /// The playlist row, its file entries and its custom-order entries are renamed in one save;
        /// an unknown oldName returns before any change. The custom-order table is ensured before
        /// it is queried.
        /// </summary>
        public static async Task RenamePlaylist(string oldName, string newName)
        {
            using (var MyDb = new DatabaseContext())
            {
                var playlist = await MyDb.PlaylistDatas.FirstOrDefaultAsync(a => a.Playlist == oldName);
                if (playlist == null) return;
                playlist.Playlist = newName;
                var items = await MyDb.PlaylistFileDatas.Where(a => a.Playlist == oldName).ToListAsync();
                foreach (var item in items) item.Playlist = newName;
                EnsurePlaylistCustomOrderTable(MyDb);
                var custom = await MyDb.PlaylistCustomOrderDatas.Where(a => a.Playlist == oldName).ToListAsync();
                foreach (var c in custom) c.Playlist = newName;
                await MyDb.SaveChangesAsync();
            }
        }
        /// <summary>
        /// 'Favorites' or 'Favoritos' in any casing reads rows stored under either spelling. Rows
        /// are ordered newest Id first, then Distinct keeps each path's first occurrence, so a path
        /// added at Ids 3 and 9 appears at the position of 9.
        /// </summary>
        public static async Task<List<string>> GetVideosForPlaylist(string playlistName)
        {
            using (var MyDb = new DatabaseContext())
            {
                var query = string.Equals(playlistName, "Favorites", StringComparison.OrdinalIgnoreCase) || string.Equals(playlistName, "Favoritos", StringComparison.OrdinalIgnoreCase)
                    ? MyDb.PlaylistFileDatas.Where(a => a.Playlist == "Favorites" || a.Playlist == "Favoritos")
                    : MyDb.PlaylistFileDatas.Where(a => a.Playlist == playlistName);
                return (await query.OrderByDescending(a => a.Id).Select(a => a.Path).ToListAsync()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        /// <summary>
        /// Paths in several playlists, most recently added across all of them first
        /// (highest PlaylistFileData.Id in the group).
        /// </summary>
        public static async Task<List<string>> GetVideosForPlaylistsNewestFirst(IEnumerable<string> playlistNames)
        {
            using (var MyDb = new DatabaseContext())
            {
                // Materialising the names lets EF translate Contains into an IN list. Names match
                // exactly, with no Favorites aliasing, and each path appears once at the position
                // of its newest entry across all the listed playlists.
                var names = playlistNames.ToList();
                return (await MyDb.PlaylistFileDatas.OrderByDescending(a => a.Id).Where(a => names.Contains(a.Playlist)).Select(a => a.Path).ToListAsync()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }
        public static async Task<List<string>> GetPlaylistsForVideo(string path)
        {
            using (var MyDb = new DatabaseContext())
            {
                // Both sides are lower-cased, so a stored path that differs only in case still
                // matches. Both Favorites spellings fold to 'Favorites' before Distinct, so a file
                // saved under each spelling reports it once.
                return (await MyDb.PlaylistFileDatas.Where(a => a.Path.ToLower() == path.ToLower()).Select(a => a.Playlist).ToListAsync()).Select(p => string.Equals(p, "Favorites", StringComparison.OrdinalIgnoreCase) || string.Equals(p, "Favoritos", StringComparison.OrdinalIgnoreCase) ? "Favorites" : p).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        // ============================================================
        // Playlist groups: logical (not filesystem) groups of playlists
        // ============================================================

        private const char MissingSectionsSeparator = '\n';
        private static bool _stereoModeTableEnsured = false;

        /// <summary>
        /// Once every step succeeds the flag is set and later calls in the process return at once;
        /// a throw leaves it unset, so the next call tries all steps again.
        /// </summary>
        public static void EnsurePlaylistGroupTables(DatabaseContext db)
        {
            if (_groupTablesEnsured) return;
            try
            {
                // The table is created here with all its columns, so the three PlaylistGroupDatas
                // column checks below matter only for a table that already existed with fewer
                // columns.
                db.Database.ExecuteSqlRaw("CREATE TABLE IF NOT EXISTS PlaylistGroupDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, SortOrder INTEGER, IsExpanded INTEGER, Color TEXT, Icon TEXT, ParentGroupName TEXT);");
                // Older databases (created before GroupName/Color/Icon were added) may lack
                // these columns on the existing tables; ensure them so queries never fail.
                EnsureColumn(db, "PlaylistDatas", "GroupName", "TEXT");
                // With DEFAULT 0, existing playlists get SortOrder 0, and appended ones start at
                // 1, so older playlists sort first in GetPlaylistsWithDetails and their ties fall
                // back to Id.
                EnsureColumn(db, "PlaylistDatas", "SortOrder", "INTEGER DEFAULT 0");
                EnsureColumn(db, "PlaylistDatas", "Kind", "TEXT");
                EnsureColumn(db, "PlaylistDatas", "SourcePath", "TEXT");
                // Group customization columns (PlaylistGroupDatas)
                EnsureColumn(db, "PlaylistGroupDatas", "Color", "TEXT");
                EnsureColumn(db, "PlaylistGroupDatas", "Icon", "TEXT");
                EnsureColumn(db, "PlaylistGroupDatas", "ParentGroupName", "TEXT");
                _groupTablesEnsured = true;
            }
            catch { }
        }

        /// <summary>
        /// One flat list across all parents; groups with equal SortOrder keep insertion order
        /// through the Id tiebreak.
        /// </summary>
        public static async Task<List<PlaylistGroupData>> GetPlaylistGroups()
        {
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                return await MyDb.PlaylistGroupDatas.OrderBy(g => g.SortOrder).ThenBy(g => g.Id).ToListAsync();
            }
        }

        /// <summary>
        /// Exact name match; returns null when no group has that name.
        /// </summary>
        public static async Task<PlaylistGroupData> GetPlaylistGroup(string name)
        {
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                return await MyDb.PlaylistGroupDatas.FirstOrDefaultAsync(g => g.Name == name);
            }
        }

        /// <summary>
        /// Nothing happens for an unknown name; passing null for color or icon clears the stored
        /// value.
        /// </summary>
        public static async Task UpdatePlaylistGroupCustomization(string name, string color, string icon)
        {
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                var g = await MyDb.PlaylistGroupDatas.FirstOrDefaultAsync(x => x.Name == name);
                if (g != null)
                {
                    g.Color = color;
                    g.Icon = icon;
                    await MyDb.SaveChangesAsync();
                }
            }
        }

        public static async Task<List<PlaylistData>> GetPlaylistsWithDetails()
        {
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                return await MyDb.PlaylistDatas.OrderBy(p => p.SortOrder).ThenBy(p => p.Id).ToListAsync();
            }
        }

        /// <summary>
        /// A blank name is ignored. A name already used by any group, under any parent, is also
        /// ignored. Otherwise the group is appended among its siblings at the highest SortOrder
        /// plus one.
        /// </summary>
        public static async Task CreatePlaylistGroup(string name, string color = null, string icon = null, string parentGroupName = null)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                var trimmed = name.Trim();
                if (await MyDb.PlaylistGroupDatas.AnyAsync(g => g.Name == trimmed))
                    return;
                var maxOrder = await MyDb.PlaylistGroupDatas
                    .Where(g => g.ParentGroupName == parentGroupName)
                    .Select(g => (int?)g.SortOrder)
                    .MaxAsync() ?? 0;
                // New groups start expanded, and a blank parent is stored as null, which marks a
                // root group.
                MyDb.PlaylistGroupDatas.Add(new PlaylistGroupData
                {
                    Name = trimmed,
                    ParentGroupName = string.IsNullOrWhiteSpace(parentGroupName) ? null : parentGroupName.Trim(),
                    SortOrder = maxOrder + 1,
                    IsExpanded = true,
                    Color = color,
                    Icon = icon
                });
                await MyDb.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Nests a group under a parent (or to root when parent is null/empty).
        /// Appends it at the end of the target parent's child list.
        /// </summary>
        public static async Task SetPlaylistGroupParent(string groupName, string parentGroupName)
        {
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                var group = await MyDb.PlaylistGroupDatas.FirstOrDefaultAsync(g => g.Name == groupName);
                if (group == null) return;
                // IsGroupDescendantOf also answers true for the group itself.
                if (!string.IsNullOrWhiteSpace(parentGroupName) && await IsGroupDescendantOf(MyDb, parentGroupName.Trim(), groupName))
                    return;
                group.ParentGroupName = string.IsNullOrWhiteSpace(parentGroupName) ? null : parentGroupName.Trim();
                // The moved group is left out so its old SortOrder doesn't count: siblings at 1
                // and 2 give it 3, and a parent with no other children gives 1. A null parent is
                // compared as IS NULL and selects root groups.
                var maxOrder = await MyDb.PlaylistGroupDatas
                    .Where(g => g.ParentGroupName == group.ParentGroupName && g.Name != groupName)
                    .Select(g => (int?)g.SortOrder)
                    .MaxAsync() ?? 0;
                group.SortOrder = maxOrder + 1;
                await MyDb.SaveChangesAsync();
            }
        }
    }
}
