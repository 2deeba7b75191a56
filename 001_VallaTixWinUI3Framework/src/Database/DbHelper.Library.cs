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
        /// Both sides are lowercased, so the match ignores case.
        /// </summary>
        public static async Task RemoveFromAllPlaylists(string path)
        {
            using DatabaseContext MyDb = new();
            var PlaylistFiles = MyDb.PlaylistFileDatas.Where(a => a.Path.ToLower() == path.ToLower());
            if (PlaylistFiles != null)
            {
                MyDb.PlaylistFileDatas.RemoveRange(PlaylistFiles);
                await MyDb.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Runs once per process through the static flag. A failure leaves the flag unset, so the
        /// next call retries. Existing rows read SortOrder as 0 via the column default.
        /// </summary>
        public static void EnsureLibraryFolderSortOrderColumn(DatabaseContext db)
        {
            if (_libraryFolderSortOrderEnsured) return;
            try
            {
                EnsureColumn(db, "LibraryFolderDatas", "SortOrder", "INTEGER DEFAULT 0");
                _libraryFolderSortOrderEnsured = true;
            }
            catch
            {
            }
        }

        public static async Task<List<LibraryFolderData>> GetLibraryFolders(string kind)
        {
            using DatabaseContext MyDb = new();
            EnsureLibraryFolderSortOrderColumn(MyDb);
            // Ties on SortOrder show the newest Id first.
            return await MyDb.LibraryFolderDatas.Where(a => a.Kind == kind).OrderBy(a => a.SortOrder).ThenByDescending(a => a.Id).ToListAsync();
        }

        // Persist the on-screen order: `folderPaths` lists the library folder paths of this kind in
        // the new order. Each one gets its 0-based position, saved as SortOrder.
        public static async Task SaveLibraryFoldersOrder(IEnumerable<string> folderPaths, string kind)
        {
            if (folderPaths == null) return;
            using DatabaseContext MyDb = new();
            EnsureLibraryFolderSortOrderColumn(MyDb);
            var all = await MyDb.LibraryFolderDatas.Where(a => a.Kind == kind).ToListAsync();
            int position = 0;
            foreach (var path in folderPaths)
            {
                // Paths with no matching folder do not use up a position. Folders not listed keep
                // their old SortOrder.
                var folder = all.FirstOrDefault(a => string.Equals(a.Path, path, StringComparison.OrdinalIgnoreCase));
                if (folder != null)
                {
                    folder.SortOrder = position++;
                }
            }
            await MyDb.SaveChangesAsync();
        }

        public static async Task<bool> AddLibraryFolder(string path, string title, string kind, string token = null)
        {
            using DatabaseContext MyDb = new();
            EnsureLibraryFolderSortOrderColumn(MyDb);
            var exists = await MyDb.LibraryFolderDatas.FirstOrDefaultAsync(a => a.Path == path && a.Kind == kind);
            if (exists != null)
            {
                return false;
            }

            // A new folder goes before every existing one of its kind: the current minimum minus
            // 1. An empty kind gives null, then 0, so SortOrder is -1.
            int newSortOrder = (await MyDb.LibraryFolderDatas.Where(a => a.Kind == kind).MinAsync(a => (int?)a.SortOrder)) ?? 0;
            MyDb.LibraryFolderDatas.Add(new LibraryFolderData
            {
                Path = path,
                Title = title,
                Kind = kind,
                Token = token,
                SortOrder = newSortOrder - 1
            });
            await MyDb.SaveChangesAsync();
            return true;
        }

        public static async Task RemoveLibraryFolder(string path, string kind)
        {
            using DatabaseContext MyDb = new();
            EnsureLibraryFolderSortOrderColumn(MyDb);
            var folder = await MyDb.LibraryFolderDatas.FirstOrDefaultAsync(a => a.Path == path && a.Kind == kind);
            if (folder != null)
            {
                MyDb.LibraryFolderDatas.Remove(folder);
                await MyDb.SaveChangesAsync();
            }

            // Also drop media rows for this root, but only when no other kind still
            // tracks the same path — otherwise we'd yank items still indexed elsewhere.
            bool stillTracked = await MyDb.LibraryFolderDatas.AnyAsync(a => a.Path == path);
            // Checked after the removal is saved, so the removed row itself does not count. The
            // check also runs when no folder matched.
            if (!stillTracked)
            {
                var items = await MyDb.MediaItemDatas.Where(m => m.RootPath == path).ToListAsync();
                if (items.Count > 0)
                {
                    MyDb.MediaItemDatas.RemoveRange(items);
                    await MyDb.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Points the library folder of <paramref name="kind"/> at <paramref name="oldPath"/> to
        /// <paramref name="newPath"/> and re-roots its indexed media items and exclusions.
        /// If another folder of the same kind already uses the new path, the old row is removed.
        /// Returns <b>(true, N)</b>, where N is the first value reported by the folder batch relocation.
        /// </summary>
        public static async Task<(bool Success, int Moved)> RelocateLibraryFolderAsync(
            string oldPath,
            string newPath,
            string newTitle,
            string kind,
            string newToken = null)
        {
            if (string.IsNullOrWhiteSpace(oldPath) || string.IsNullOrWhiteSpace(newPath))
            {
                return (false, 0);
            }

            string normalizedOld = oldPath.TrimEnd('\\', '/');
            string normalizedNew = newPath.TrimEnd('\\', '/');

            // Defensive: verify the destination actually exists before we commit
            // to the move.
            if (!System.IO.Directory.Exists(normalizedNew))
            {
                return (false, 0);
            }

            try
            {
                using DatabaseContext db = new();
                EnsureLibraryFolderSortOrderColumn(db);

                // Matched in memory, ignoring case and trailing separators, so "D:\A\" finds
                // "d:\a".
                var allForKind = await db.LibraryFolderDatas.Where(a => a.Kind == kind).ToListAsync();
                var target = allForKind.FirstOrDefault(a =>
                    string.Equals(a.Path?.TrimEnd('\\', '/'), normalizedOld, StringComparison.OrdinalIgnoreCase));
                if (target == null)
                {
                    return (false, 0);
                }

                // If another row already points at the new path, drop ours as a
                // duplicate rather than tripping the unique index.
                var dup = allForKind.FirstOrDefault(a =>
                    !ReferenceEquals(a, target)
                    && string.Equals(a.Path?.TrimEnd('\\', '/'), normalizedNew, StringComparison.OrdinalIgnoreCase));
                string origRootPath = target.Path; // captured before any mutation

                if (dup != null)
                {
                    db.LibraryFolderDatas.Remove(target);
                    // When merging into the duplicate, newTitle is ignored, and the token is
                    // replaced only when one is given.
                    dup.ItemCount = -1;
                    if (!string.IsNullOrEmpty(newToken))
                    {
                        dup.Token = newToken;
                    }
                }
                else
                {
                    target.Path = normalizedNew;
                    target.Title = !string.IsNullOrWhiteSpace(newTitle) ? newTitle : new System.IO.DirectoryInfo(normalizedNew).Name;
                    // The token is overwritten even when newToken is null.
                    target.Token = newToken;
                    target.ItemCount = -1;
                }

                // Stage A: re-point MediaItemData.RootPath.
                // Match both the stored and the trimmed old path.
                var stageATargets = await db.MediaItemDatas.Where(m => m.RootPath == origRootPath || m.RootPath == normalizedOld).ToListAsync();
                foreach (var item in stageATargets)
                {
                    item.RootPath = normalizedNew;
                }

                // Stage B: re-path absolute playback exclusions so they still
                // mean the same location after the move.
                var orphanExclusions = await db.ExcludedPathDatas.Where(e => e.RootPath == origRootPath || e.RootPath == normalizedOld).ToListAsync();
                foreach (var ex in orphanExclusions)
                {
                    ex.RootPath = normalizedNew;
                    if (!string.IsNullOrEmpty(ex.Path))
                    {
                        // A path under the old root is rebased. For example, "D:\A\x\y" becomes
                        // "E:\B\x\y" for a move from D:\A to E:\B.
                        if (ex.Path.StartsWith(normalizedOld + "\\", StringComparison.OrdinalIgnoreCase) || ex.Path.StartsWith(normalizedOld + "/", StringComparison.OrdinalIgnoreCase))
                        {
                            string suffix = ex.Path.Substring(normalizedOld.Length).TrimStart('\\', '/');
                            ex.Path = System.IO.Path.Combine(normalizedNew, suffix);
                        }
                        else if (string.Equals(ex.Path?.TrimEnd('\\', '/'), normalizedOld, StringComparison.OrdinalIgnoreCase))
                        {
                            ex.Path = normalizedNew;
                        }
                    }
                }

                // Saved first so RelinkMovedLibraryFolderAsync, which opens its own contexts, sees
                // this folder row already moved.
                await db.SaveChangesAsync();

                // A null section relinks across all sections. Item1 is the count of missing-log
                // rows restored.
                var batchResult = await RelinkMovedLibraryFolderAsync(normalizedOld, normalizedNew, null);
                return (true, batchResult.Item1);
            }
            catch
            {
                // An exception after the save above leaves that save in place; only the relink's
                // own work is affected.
                return (false, 0);
            }
        }

        /// <summary>
        /// Given a just-relocated library root (<paramref name="oldPath"/> ->
        /// <paramref name="newPath"/>), looks for SIBLING library roots of the
        /// same <paramref name="kind"/> whose path is under the same
        /// ancestor folder — i.e. the user moved a whole category
        /// folder in one go and only this one root got caught.
        ///
        /// For each sibling whose old path no longer exists and whose projected
        /// new path (oldAncestor -> newAncestor + same suffix) exists on disk,
        /// returns the pair for the caller to offer. Nothing is modified here.
        /// </summary>
        public static async Task<(string OldAncestor, string NewAncestor, List<(string OldPath, string NewPath)> Siblings)>
            FindSiblingRelocatableLibraryFoldersAsync(string oldPath, string newPath, string kind)
        {
            var empty = (OldAncestor: (string)null, NewAncestor: (string)null, Siblings: new List<(string, string)>());
            if (string.IsNullOrWhiteSpace(oldPath) || string.IsNullOrWhiteSpace(newPath))
            {
                return empty;
            }

            try
            {
                string normOld = oldPath.TrimEnd('\\', '/');
                string normNew = newPath.TrimEnd('\\', '/');

                var oldParts = normOld.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                var newParts = normNew.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);

                // Longest common suffix of the two paths.
                int commonSuffixLength = 0;
                // The loop stops one part short of either path's length, so at least one leading
                // part always remains as the ancestor.
                while (commonSuffixLength < oldParts.Length - 1
                    && commonSuffixLength < newParts.Length - 1
                    && string.Equals(oldParts[oldParts.Length - 1 - commonSuffixLength], newParts[newParts.Length - 1 - commonSuffixLength], StringComparison.OrdinalIgnoreCase))
                {
                    commonSuffixLength++;
                }

                if (commonSuffixLength == 0)
                {
                    // No shared tail — we can't reason about an arbitrary
                    // move where every ancestor changed independently.
                    return empty;
                }

                // With a longer shared tail, step one level down so the ancestor
                // keeps one shared folder instead of stopping right above it.
                int effectiveSuffix = (commonSuffixLength >= 2) ? commonSuffixLength - 1 : commonSuffixLength;
                // Example: old "D:\Movies\Action\Heat" and new "E:\Films\Movies\Action\Heat" share
                // 3 parts. effectiveSuffix is 2, giving ancestors "D:\Movies" and
                // "E:\Films\Movies". A sibling "D:\Movies\Drama\X" then projects to
                // "E:\Films\Movies\Drama\X".
                int ancestorCutIndex = oldParts.Length - effectiveSuffix;
                string oldAncestor = string.Join("\\", oldParts.Take(ancestorCutIndex));
                string newAncestor = string.Join("\\", newParts.Take(newParts.Length - effectiveSuffix));

                if (string.IsNullOrWhiteSpace(oldAncestor) || string.IsNullOrWhiteSpace(newAncestor))
                {
                    return empty;
                }

                if (string.Equals(oldAncestor, newAncestor, StringComparison.OrdinalIgnoreCase))
                {
                    // Ancestors are the same — this was a rename-in-place, not a
                    // folder-tree move. Nothing else follows automatically.
                    return empty;
                }

                if (!System.IO.Directory.Exists(newAncestor))
                {
                    return empty;
                }

                var siblings = new List<(string, string)>();
                using DatabaseContext db = new();
                EnsureLibraryFolderSortOrderColumn(db);
                var allForKind = await db.LibraryFolderDatas.Where(a => a.Kind == kind).ToListAsync();
                foreach (var candidate in allForKind)
                {
                    if (string.IsNullOrWhiteSpace(candidate.Path)) continue;

                    string candPath = candidate.Path.TrimEnd('\\', '/');
                    if (string.Equals(candPath, normOld, StringComparison.OrdinalIgnoreCase))
                    {
                        // This is the one the user relocated.
                        continue;
                    }

                    // Only care about paths that no longer exist on disk —
                    // if the folder is still valid, don't "relocate" it.
                    if (System.IO.Directory.Exists(candPath))
                    {
                        continue;
                    }

                    // The separator check keeps "D:\Movies2\..." from matching the ancestor
                    // "D:\Movies".
                    if (!(candPath.StartsWith(oldAncestor + "\\", StringComparison.OrdinalIgnoreCase)
                        || candPath.StartsWith(oldAncestor + "/", StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    string suffix = candPath.Substring(oldAncestor.Length).TrimStart('\\', '/');
                    string projectedNew = System.IO.Path.Combine(newAncestor, suffix);

                    if (!System.IO.Directory.Exists(projectedNew))
                    {
                        // The sibling folder wasn't moved along — don't claim it.
                        continue;
                    }

                    // OldPath keeps the stored, untrimmed form, so the caller can match the row
                    // exactly.
                    siblings.Add((OldPath: candidate.Path, NewPath: projectedNew));
                }

                return (OldAncestor: oldAncestor, NewAncestor: newAncestor, Siblings: siblings);
            }
            catch
            {
                return empty;
            }
        }

        public static async Task UpdateLibraryFolderItemCount(string path, string kind, int count)
        {
            using DatabaseContext MyDb = new();
            var folder = await MyDb.LibraryFolderDatas.FirstOrDefaultAsync(a => a.Path == path && a.Kind == kind);
            if (folder != null)
            {
                folder.ItemCount = count;
                await MyDb.SaveChangesAsync();
            }
        }

        public static async Task UpdateLibraryFolderIncludeFlags(string path, string kind, bool includeVideo, bool includeImage, bool includeMusic)
        {
            using DatabaseContext MyDb = new();
            var folder = await MyDb.LibraryFolderDatas.FirstOrDefaultAsync(a => a.Path == path && a.Kind == kind);
            if (folder != null)
            {
                folder.IncludeVideo = includeVideo;
                folder.IncludeImage = includeImage;
                folder.IncludeMusic = includeMusic;
                await MyDb.SaveChangesAsync();
            }
        }

        public static async Task<List<MediaItemData>> GetMediaItems(string kind = null)
        {
            using DatabaseContext MyDb = new();
            IQueryable<MediaItemData> query = MyDb.MediaItemDatas.AsQueryable();
            if (!string.IsNullOrEmpty(kind))
            {
                query = query.Where(a => a.Kind == kind);
            }

            return await query.ToListAsync();
        }

        public static async Task<List<MediaItemData>> GetMediaItemsForRoots(IReadOnlyCollection<string> rootPaths)
        {
            if (rootPaths == null || rootPaths.Count == 0)
            {
                return new List<MediaItemData>();
            }

            using DatabaseContext MyDb = new();
            // Root paths must match exactly as stored.
            return await MyDb.MediaItemDatas
                .Where(a => rootPaths.Contains(a.RootPath))
                .ToListAsync();
        }

        // When the library roots table is empty, the media cache is cleared too so
        // no orphan MediaItemDatas rows are left behind.
        public static async Task PurgeLibraryIndexWhenNoRootsAsync()
        {
            try
            {
                using DatabaseContext MyDb = new();
                if (await MyDb.LibraryFolderDatas.AnyAsync())
                {
                    return;
                }

                // Raw SQL deletes every cached item without loading the entities.
                await MyDb.Database.ExecuteSqlRawAsync("DELETE FROM MediaItemDatas;");
            }
            catch
            {
            }
        }

        public static async Task ReplaceMediaItemsForRoot(string rootPath, List<MediaItemData> items)
        {
            using DatabaseContext MyDb = new();
            // Only Add and Remove are used here, with no property edits, so change detection can
            // stay off. Removal and insert go out in one SaveChanges.
            MyDb.ChangeTracker.AutoDetectChangesEnabled = false;
            var existing = await MyDb.MediaItemDatas.Where(a => a.RootPath == rootPath).ToListAsync();
            if (existing.Count > 0)
            {
                MyDb.MediaItemDatas.RemoveRange(existing);
            }

            if (items.Count > 0)
            {
                MyDb.MediaItemDatas.AddRange(items);
            }

            await MyDb.SaveChangesAsync();
        }

        public static async Task RemoveMediaItem(string path)
        {
            using DatabaseContext MyDb = new();
            var item = await MyDb.MediaItemDatas.FirstOrDefaultAsync(a => a.Path == path);
            if (item != null)
            {
                MyDb.MediaItemDatas.Remove(item);
                await MyDb.SaveChangesAsync();
            }
        }

        public static async Task AddMediaItem(MediaItemData item)
        {
            using DatabaseContext MyDb = new();
            // Upsert keyed on Path. Only Title, Kind and RootPath are copied onto an existing row.
            var existing = await MyDb.MediaItemDatas.FirstOrDefaultAsync(a => a.Path == item.Path);
            if (existing != null)
            {
                existing.Title = item.Title;
                existing.Kind = item.Kind;
                existing.RootPath = item.RootPath;
            }
            else
            {
                MyDb.MediaItemDatas.Add(item);
            }

            await MyDb.SaveChangesAsync();
        }

        public static async Task<List<ExcludedPathData>> GetExcludedPaths()
        {
            using DatabaseContext MyDb = new();
            return await MyDb.ExcludedPathDatas.ToListAsync();
        }

        public static async Task<bool> AddExcludedPath(string path, bool isDirectory, string rootPath)
        {
            using DatabaseContext MyDb = new();
            var exists = await MyDb.ExcludedPathDatas.FirstOrDefaultAsync(a => a.Path == path);
            if (exists != null)
            {
                return false;
            }

            MyDb.ExcludedPathDatas.Add(new ExcludedPathData
            {
                Path = path,
                IsDirectory = isDirectory,
                RootPath = rootPath
            });
            await MyDb.SaveChangesAsync();
            return true;
        }

        public static async Task RemoveExcludedPath(string path)
        {
            using DatabaseContext MyDb = new();
            var exclusion = await MyDb.ExcludedPathDatas.FirstOrDefaultAsync(a => a.Path == path);
            if (exclusion != null)
            {
                MyDb.ExcludedPathDatas.Remove(exclusion);
                await MyDb.SaveChangesAsync();
            }
        }
        /// <summary>
        /// Removes indexed media for library roots that are no longer registered.
        /// Then truncates the SQLite WAL and, when worthwhile, runs VACUUM to reclaim disk space.
        /// </summary>
        public static async Task<(int Removed, long WalBefore, bool VacuumDone)> RemoveMediaItemsForMissingRootsAsync(IList<string> validRoots)
        {
            // A null or empty list returns before anything is deleted, so it never removes every
            // item.
            if (validRoots == null || validRoots.Count == 0)
            {
                return (Removed: 0, WalBefore: 0L, VacuumDone: false);
            }

            using DatabaseContext MyDb = new();
            var valid = new HashSet<string>(validRoots, StringComparer.OrdinalIgnoreCase);

            // Distinct roots are compared in memory, ignoring case. A root differing from a valid
            // one only in case is kept.
            var stale = (await MyDb.MediaItemDatas.Select(m => m.RootPath).Distinct().ToListAsync())
                .Where(r => !string.IsNullOrEmpty(r) && !valid.Contains(r)).ToList();

            int removed = 0;
            foreach (var root in stale)
            {
                var rows = await MyDb.MediaItemDatas.Where(m => m.RootPath == root).ToListAsync();
                if (rows.Count > 0)
                {
                    MyDb.MediaItemDatas.RemoveRange(rows);
                    removed += rows.Count;
                }
            }

            // Rows with no root belong to no registered folder and are always removed.
            var orphaned = await MyDb.MediaItemDatas.Where(m => m.RootPath == null || m.RootPath == string.Empty).ToListAsync();
            if (orphaned.Count > 0)
            {
                MyDb.MediaItemDatas.RemoveRange(orphaned);
                removed += orphaned.Count;
            }

            if (removed > 0)
            {
                await MyDb.SaveChangesAsync();
            }

            // Record the WAL size before the checkpoint truncates it, so we can report the size
            // of the reclaimed space. WAL lives next to the main database file.
            long walBefore = 0L;
            try
            {
                string walPath = MyDb.Database.GetDbConnection().DataSource + "-wal";
                if (System.IO.File.Exists(walPath))
                {
                    walBefore = new System.IO.FileInfo(walPath).Length;
                }
            }
            catch
            {
            }

            // Fold outstanding WAL entries into the main database file and reset the WAL.
            try
            {
                // Runs after SaveChanges, so the removals are already committed when the WAL is
                // folded in.
                MyDb.Database.ExecuteSqlRaw("PRAGMA wal_checkpoint(TRUNCATE);");
            }
            catch
            {
            }

            // Compact the database file only when rows were removed or the WAL was large,
            // since VACUUM rewrites the whole file.
            bool vacuumDone = false;
            // 1_048_576 bytes is 1 MiB.
            if (removed > 0 || walBefore > 1_048_576L)
            {
                try
                {
                    MyDb.Database.ExecuteSqlRaw("VACUUM;");
                    vacuumDone = true;
                }
                catch
                {
                    // VACUUM can fail under lock contention; the checkpoint above has already run.
                }
            }

            return (Removed: removed, WalBefore: walBefore, VacuumDone: vacuumDone);
        }

        public static async Task RemoveMediaItemsUnderPath(string path, bool isDirectory)
        {
            using DatabaseContext MyDb = new();
            List<MediaItemData> media;
            if (isDirectory)
            {
                // Appending "\\" limits the match to items inside the folder. "D:\AB\x" does not
                // match "D:\A", and the folder's own path is not matched.
                media = await MyDb.MediaItemDatas.Where(m => m.Path.StartsWith(path + "\\")).ToListAsync();
            }
            else
            {
                media = await MyDb.MediaItemDatas.Where(m => m.Path == path).ToListAsync();
            }

            if (media.Count > 0)
            {
                MyDb.MediaItemDatas.RemoveRange(media);
                await MyDb.SaveChangesAsync();
            }
        }

        public static void EnsureCustomVolumeTable(DatabaseContext db)
        {
            // The table is created once per process. A failure leaves the flag unset so the next
            // call retries.
            if (_tableEnsured) return;
            try
            {
                db.Database.ExecuteSqlRaw("CREATE TABLE IF NOT EXISTS CustomVolumeDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Path TEXT, Volume INTEGER);");
                _tableEnsured = true;
            }
            catch
            {
            }
        }
    }
}
