/*
 * Moves a media library from one folder to another by rewriting stored file paths, for only those
 * files and folders that now exist under the new location. The first database context loads
 * missing-media log rows and path columns from six tables, maps each path under the old folder to
 * the new one, and passes every pair whose target file exists to MoveMediaReferencesBatchAsync. A
 * second context then reloads the log and removes rows whose files were found, adding their paths
 * back to playlists. It also rewrites custom-order entries and library folder roots, then saves
 * everything in one SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using VallaTix.Database;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace VallaTix.Database;

public static partial class DbHelper
{
    /// <summary>
    /// Returns (0, 0) when either folder is null or empty, when both name the same folder, or when
    /// anything throws.
    /// </summary>
    public static async Task<(int TotalCount, int MissingCount)> RelinkMovedLibraryFolderAsync(string oldFolder, string newFolder, string? section = null)
    {
        if (string.IsNullOrEmpty(oldFolder) || string.IsNullOrEmpty(newFolder))
            return (0, 0);

        try
        {
            // Trailing separators are trimmed so "D:\Music\" and "D:\Music" compare equal,
            // case-insensitively.
            var normalizedOld = oldFolder.TrimEnd('\\', '/');
            var normalizedNew = newFolder.TrimEnd('\\', '/');
            if (string.Equals(normalizedOld, normalizedNew, StringComparison.OrdinalIgnoreCase))
                return (0, 0);

            {
                // This context lives only inside the block, so it is disposed before the second
                // context is opened.
                using var context = new DatabaseContext();
                EnsureMissingMediaLogTable(context);
                EnsurePlaylistCustomOrderTable(context);
                var missingRows = await context.MissingMediaLogDatas.ToListAsync();
                IEnumerable<MissingMediaLogData> scopedRows = missingRows;
                // A null or empty section, "All" or "All sections" leaves every loaded row in
                // scope.
                if (!string.IsNullOrEmpty(section)
                    && !string.Equals(section, "All", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(section, "All sections", StringComparison.OrdinalIgnoreCase))
                {
                    // The filter expression is compiled because it runs in memory over the already
                    // loaded list, not in a query.
                    var missingSectionFilter = MissingSectionFilter(section).Compile();
                    scopedRows = scopedRows.Where(missingSectionFilter);
                }

                // Rows with a positive OriginalId sort by it; the rest sort by negative Id, ahead
                // of them. For example, OriginalId 5 gives key 5, while a null OriginalId with Id
                // 7 gives -7.
                var missingRowsToRelink = scopedRows
                    .Where(a => PathStartsWith(a.Path, normalizedOld))
                    .OrderBy(a => a.OriginalId.GetValueOrDefault() > 0 ? a.OriginalId.Value : -a.Id)
                    .ToList();

                // Sequential operations on a single DatabaseContext must NOT be parallelized.
                var pathResolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var missingResolved = new List<(MissingMediaLogData Row, string TargetPath)>();

                foreach (var row in missingRowsToRelink)
                {
                    var targetPath = RelinkMovedPath(row.Path, normalizedOld, normalizedNew);
                    if (File.Exists(targetPath))
                    {
                        pathResolved[row.Path] = targetPath;
                        missingResolved.Add((row, targetPath));
                    }
                }

                // This second pass reads every loaded row, ignoring the section filter, and adds
                // rows the scoped pass did not. The section therefore only sets which rows enter
                // missingResolved first.
                foreach (var row in missingRows)
                {
                    if (!PathStartsWith(row.Path, normalizedOld))
                        continue;
                    var targetPath = RelinkMovedPath(row.Path, normalizedOld, normalizedNew);
                    if (!File.Exists(targetPath))
                        continue;
                    pathResolved[row.Path] = targetPath;
                    // Deduplicates by Id, so a row already added by the scoped pass is not added
                    // twice.
                    if (!missingResolved.Any(b => b.Row.Id == row.Id))
                        missingResolved.Add((row, targetPath));
                }

                // Collects distinct paths under the old folder from all six tables, comparing
                // case-insensitively.
                var referencedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var path in await context.PlaylistFileDatas.Where(x => x.Path != null).Select(x => x.Path).ToListAsync())
                    if (PathStartsWith(path, normalizedOld)) referencedPaths.Add(path);
                foreach (var path in await context.PlaylistCustomOrderDatas.Where(x => x.Path != null).Select(x => x.Path).ToListAsync())
                    if (PathStartsWith(path, normalizedOld)) referencedPaths.Add(path);
                foreach (var path in await context.MediaItemDatas.Where(x => x.Path != null).Select(x => x.Path).ToListAsync())
                    if (PathStartsWith(path, normalizedOld)) referencedPaths.Add(path);
                foreach (var path in await context.MediaStereoModeDatas.Where(x => x.Path != null).Select(x => x.Path).ToListAsync())
                    if (PathStartsWith(path, normalizedOld)) referencedPaths.Add(path);
                foreach (var path in await context.CustomVolumeDatas.Where(x => x.Path != null).Select(x => x.Path).ToListAsync())
                    if (PathStartsWith(path, normalizedOld)) referencedPaths.Add(path);
                foreach (var path in await context.MediaPriorityDatas.Where(x => x.Path != null).Select(x => x.Path).ToListAsync())
                    if (PathStartsWith(path, normalizedOld)) referencedPaths.Add(path);

                foreach (var path in referencedPaths)
                {
                    // Paths already resolved from the missing log are not mapped or checked on
                    // disk again.
                    if (pathResolved.ContainsKey(path))
                        continue;
                    var targetPath = RelinkMovedPath(path, normalizedOld, normalizedNew);
                    if (File.Exists(targetPath))
                        pathResolved[path] = targetPath;
                }

                var pairsToMove = pathResolved
                    .Select(kv => (SourcePath: kv.Key, TargetPath: kv.Value))
                    .ToList();
                // The batch move is skipped entirely when no target file exists.
                if (pairsToMove.Count > 0)
                {
                    await MoveMediaReferencesBatchAsync(pairsToMove);
                }
            }

            // Opens a fresh context so that the rows read next reflect the batch move above.
            using var contextScope = new DatabaseContext();
            EnsureMissingMediaLogTable(contextScope);
            EnsurePlaylistCustomOrderTable(contextScope);
            EnsureLibraryFolderSortOrderColumn(contextScope);
            var updated = false;

            var missingRowsFinal = await contextScope.MissingMediaLogDatas
                .OrderBy(a => (a.OriginalId ?? 0) > 0 ? a.OriginalId.Value : -a.Id)
                .ToListAsync();
            var toRemove = new List<(MissingMediaLogData Row, string TargetPath)>();

            // Every row in the log is considered here, whatever the section. A row is removed only
            // if its mapped file exists.
            foreach (var row in missingRowsFinal)
            {
                if (!PathStartsWith(row.Path, normalizedOld))
                    continue;

                var targetPath = RelinkMovedPath(row.Path, normalizedOld, normalizedNew);
                if (!File.Exists(targetPath))
                    continue;

                toRemove.Add((row, targetPath));
            }

            if (toRemove.Count > 0)
            {
                // Sequential operations on a single DatabaseContext must NOT be parallelized.
                var realPlaylistsMap = await LoadRealPlaylistsMapAsync(contextScope);
                var existingRealPairs = await contextScope.PlaylistFileDatas
                    .Where(p => p.Path != null && p.Playlist != null)
                    .Select(p => new { p.Path, p.Playlist })
                    .ToListAsync();
                // Keys are lowercased path, a NUL character, then playlist. The NUL keeps path "a"
                // with playlist "bc" distinct from path "ab" with playlist "c".
                var existingRealPairSet = new HashSet<string>(
                    existingRealPairs.Select(p => p.Path.ToLower() + "\0" + p.Playlist),
                    StringComparer.OrdinalIgnoreCase);

                foreach (var (row, targetPath) in toRemove)
                {
                    foreach (var target in ResolveRestoreTargetPlaylists(row, realPlaylistsMap))
                    {
                        var pairKey = targetPath.ToLower() + "\0" + target;
                        // Add returns false for a pair already present, so each path and playlist
                        // pair is inserted once, even when several log rows map to the same
                        // target.
                        if (existingRealPairSet.Add(pairKey))
                        {
                            contextScope.PlaylistFileDatas.Add(new PlaylistFileData { Path = targetPath, Playlist = target });
                            updated = true;
                        }
                    }
                }

                // Log rows are removed whether or not any playlist entry was added for them.
                contextScope.MissingMediaLogDatas.RemoveRange(toRemove.Select(r => r.Row));
                updated = true;
            }

            var customs = await contextScope.PlaylistCustomOrderDatas.ToListAsync();
            // Seeded with the current keys of entries under the old folder. This key puts the
            // playlist first, unlike the playlist file key above.
            var existingPairs = new HashSet<string>(
                customs
                    .Where(c => PathStartsWith(c.Path, normalizedOld))
                    .Select(c => (c.Playlist ?? string.Empty) + "\0" + c.Path.ToLower()),
                StringComparer.OrdinalIgnoreCase);

            foreach (var entry in customs)
            {
                if (!PathStartsWith(entry.Path, normalizedOld))
                    continue;

                var newPath = RelinkMovedPath(entry.Path, normalizedOld, normalizedNew);
                var pairKey = (entry.Playlist ?? string.Empty) + "\0" + newPath.ToLower();
                // If the same playlist already has an entry at the new path, this entry is
                // deleted; otherwise its path is rewritten. Unlike the log rows, entries are
                // rewritten without checking that the file exists.
                if (!existingPairs.Add(pairKey))
                {
                    contextScope.PlaylistCustomOrderDatas.Remove(entry);
                }
                else
                {
                    entry.Path = newPath;
                }

                updated = true;
            }

            var folders = await contextScope.LibraryFolderDatas.ToListAsync();
            foreach (var row in folders)
            {
                if (string.IsNullOrEmpty(row.Path))
                    continue;

                // An exact match maps to the new folder, and a subfolder keeps its relative part.
                // For example, with old "D:\Music" and new "E:\Media", "D:\Music\Rock\" becomes
                // "E:\Media\Rock". The separator in the prefix check keeps "D:\Music2" from
                // matching.
                var rowNormalized = row.Path.TrimEnd('\\', '/');
                string? mappedFolder = null;
                if (string.Equals(rowNormalized, normalizedOld, StringComparison.OrdinalIgnoreCase))
                    mappedFolder = normalizedNew;
                else if (rowNormalized.StartsWith(normalizedOld + "\\", StringComparison.OrdinalIgnoreCase)
                         || rowNormalized.StartsWith(normalizedOld + "/", StringComparison.OrdinalIgnoreCase))
                {
                    var relative = rowNormalized.Substring(normalizedOld.Length).TrimStart('\\', '/');
                    mappedFolder = Path.Combine(normalizedNew, relative);
                }

                if (string.IsNullOrEmpty(mappedFolder) || !Directory.Exists(mappedFolder))
                    continue;

                var oldRootPath = row.Path;
                // The search runs over the in-memory list, which already holds paths rewritten
                // earlier in this loop. A second folder mapping to the same place therefore finds
                // the first and is removed.
                var existing = folders.FirstOrDefault(f => !ReferenceEquals(f, row)
                    && string.Equals(f.Path?.TrimEnd('\\', '/'), mappedFolder, StringComparison.OrdinalIgnoreCase));

                if (existing != null)
                {
                    contextScope.LibraryFolderDatas.Remove(row);
                }
                else
                {
                    row.Path = mappedFolder;
                    row.Title = new DirectoryInfo(mappedFolder).Name;
                    row.ItemCount = -1;
                }

                // Media items are matched on the untrimmed stored root path and are repointed in
                // both branches.
                foreach (var item in await contextScope.MediaItemDatas.Where(m => m.RootPath == oldRootPath).ToListAsync())
                    item.RootPath = mappedFolder;

                updated = true;
            }

            // All changes from this second context are written together in this one call.
            if (updated)
                await contextScope.SaveChangesAsync();

            // The first value is the number of log rows removed. The second comes from
            // ComputeGlobalMissingTotal given that count.
            return (Math.Max(toRemove.Count, 0), ComputeGlobalMissingTotal(toRemove.Count));
        }
        catch
        {
            // A failure here also returns (0, 0), even when the batch move in the first block has
            // already completed.
            return (0, 0);
        }
    }
}
