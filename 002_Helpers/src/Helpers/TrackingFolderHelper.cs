using System;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Search;

namespace VallaTix.Helpers;

/// <summary>
/// Shared helpers for scanning a video/image tracking folder.
///
/// Supported media-type rules come from FileHelper.
/// </summary>
public static class TrackingFolderHelper
{
    /// <summary>
    /// Enumerates all supported media files (video + image) directly inside
    /// a tracking folder, sorted by file name.
    /// Returns found=false if the folder is inaccessible / does not exist.
    /// </summary>
    public static async Task<(List<string> paths, bool found)> ScanAsync(string folderPath)
    {
        var paths = new List<string>();
        if (string.IsNullOrWhiteSpace(folderPath))
            return (paths, false);

        // Preferred path: a Windows.Storage file query filtered to the supported types.
        try
        {
            var storage = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(folderPath);
            // Shallow lists direct children only. Bypassing the indexer makes results reflect the
            // disk rather than the index.
            var query = new QueryOptions
            {
                FolderDepth = FolderDepth.Shallow,
                IndexerOption = IndexerOption.DoNotUseIndexer,
            };

            foreach (var type in FileHelper.AllMediaFileTypes)
                query.FileTypeFilter.Add(type);

            var files = await storage.CreateFileQueryWithOptions(query).GetFilesAsync();
            paths.AddRange(files.Select(f => f.Path));
            // Order depends only on file name (current culture, case-insensitive), not on query
            // order.
            Sort(paths);
            return (paths, true);
        }
        catch
        {
            // Fall back to plain file-system enumeration below.
        }

        try
        {
            if (!Directory.Exists(folderPath))
                return (paths, false);

            // Top-level files only, matching the Shallow query above.
            foreach (var file in Directory.EnumerateFiles(folderPath))
            {
                if (FileHelper.IsSupportedMediaPath(file))
                    paths.Add(file);
            }

            Sort(paths);
            return (paths, true);
        }
        catch
        {
            // Files gathered before the failure are still returned, alongside found=false.
            return (paths, false);
        }
    }

    private static void Sort(List<string> paths)
    {
        paths.Sort((a, b) => string.Compare(
            Path.GetFileName(a), Path.GetFileName(b),
            StringComparison.CurrentCultureIgnoreCase));
    }

    // ── Existence cache ──
    //
    // Answers to "does this folder exist" are cached for a short time, and the
    // probe itself runs on a background thread with a hard deadline so a slow
    // drive never blocks the caller.

    private static readonly ConcurrentDictionary<string, (bool exists, System.DateTime atUtc)> _existsCache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly System.TimeSpan _existsTtl = System.TimeSpan.FromSeconds(5);

    public static async Task<bool> FolderExistsAsync(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath)) return false;

        // Keys are case-insensitive, and an answer is reused for up to 5 s.
        if (_existsCache.TryGetValue(folderPath, out var cached) &&
            (System.DateTime.UtcNow - cached.atUtc) < _existsTtl)
            return cached.exists;

        bool result;
        try
        {
            // Task.Run keeps the blocking probe off the caller. WaitAsync
            // bounds it to 2 s; a timeout or failure returns false and is
            // NOT cached.
            result = await System.Threading.Tasks.Task.Run(() => System.IO.Directory.Exists(folderPath))
                .WaitAsync(System.TimeSpan.FromSeconds(2));
        }
        catch
        {
            // WaitAsync does not cancel the probe; after a timeout the Directory.Exists call keeps
            // running in the background.
            return false;
        }

        // Both true and false are cached. A newly created folder can read as missing for up to 5 s
        // unless Invalidate is called.
        _existsCache[folderPath] = (result, System.DateTime.UtcNow);
        return result;
    }

    /// <summary>Drops the cached answer for a folder.</summary>
    public static void Invalidate(string folderPath)
    {
        if (!string.IsNullOrWhiteSpace(folderPath))
            _existsCache.TryRemove(folderPath, out _);
    }
}
