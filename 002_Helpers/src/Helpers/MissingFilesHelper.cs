using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VallaTix.Database;
using VallaTix.Services;

namespace VallaTix.Helpers;

/// <summary>
/// Whole-list jobs on the missing-files list (the missing-media log). They finish before they
/// return, so the caller can reload the list right after.
/// </summary>
public static class MissingFilesHelper
{
    /// <summary>
    /// Restores every missing entry whose file is back at its logged path among
    /// <paramref name="discoveredFiles"/> (the files a scan of <paramref name="folderPath"/> found):
    /// the file returns to its playlists and leaves the list. Returns how many were restored.
    /// </summary>
    public static int RestoreDetectedMissingFiles(string folderPath, IEnumerable<FileInfo> discoveredFiles)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || discoveredFiles == null) return 0;

        // Matched case-insensitively on full paths, so logged paths must be full paths to be
        // found.
        var found = new HashSet<string>(
            discoveredFiles.Where(f => f != null).Select(f => f.FullName),
            StringComparer.OrdinalIgnoreCase);
        if (found.Count == 0) return 0;

        // The database calls await on their own; run them off the caller's (UI) thread and wait.
        return Task.Run(async () =>
        {
            int restored = 0;
            // Every logged entry is checked, not only those under folderPath; the found set alone
            // decides.
            foreach (var entry in await DbHelper.GetMissingMediaLogsAsync())
            {
                if (string.IsNullOrEmpty(entry.Path) || !found.Contains(entry.Path))
                    continue;
                // Only restores the database reports as done are counted.
                if (await DbHelper.RestoreMissingMediaLogAsync(entry.Id))
                    restored++;
            }
            if (restored > 0)
                StartupDiagnostics.Log($"Missing files restored under '{folderPath}': {restored}");
            return restored;
        }).GetAwaiter().GetResult();
    }

    /// <summary>Empties the whole missing-files list (every section); scans fill it again.</summary>
    public static bool ClearMissingFilesList()
    {
        // Null clears every section. The caller is blocked until the clear finishes.
        return Task.Run(() => DbHelper.ClearMissingMediaLogsAsync(null)).GetAwaiter().GetResult();
    }
}
