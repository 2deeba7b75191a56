/*
 * Reads the missing-media log and playlist tables through a new DatabaseContext per call and
 * returns summaries. These are whether a recent logged path now exists on disk, the distinct
 * section names, row counts per section, and playlists per file path. Each of the three log
 * methods calls EnsureMissingMediaLogTable before querying, and expands each row's Section and
 * Sections values into names with GetMissingSections. Exceptions inside each try are swallowed,
 * giving 0 or an empty or partly filled collection.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;


namespace VallaTix.Database
{
    public static partial class DbHelper
    {
        /// <summary>
        /// Returns 1 as soon as one of the newest probeLimit log entries, highest Id first, has a
        /// path that exists on disk, and 0 otherwise. A probeLimit of 0 or less falls back to 8.
        /// </summary>
        public static async Task<int> ValidateAsync(int probeLimit = 8, string section = "All")
        {
            try
            {
                if (probeLimit <= 0) probeLimit = 8;
                using var db = new DatabaseContext();

                EnsureMissingMediaLogTable(db);

                var query = db.MissingMediaLogDatas.AsQueryable();
                // A null, empty or "All" section, in any letter case, skips the filter, so every
                // section is probed.
                if (!string.IsNullOrEmpty(section) &&
                    !string.Equals(section, "All", StringComparison.OrdinalIgnoreCase))
                {
                    query = query.Where(MissingSectionFilter(section));
                }

                // Only Id and Path are projected, and Take runs in the query, so at most
                // probeLimit rows are loaded.
                var entries = await query
                    .OrderByDescending(a => a.Id)
                    .Select(a => new { a.Id, a.Path })
                    .Take(probeLimit)
                    .ToListAsync();

                foreach (var entry in entries)
                {
                    if (!string.IsNullOrEmpty(entry.Path) && File.Exists(entry.Path))
                        return 1;
                }

                return 0;
            }
            catch
            {
                return 0;
            }
        }

        public static async Task<List<string>> GetAllMissingSectionNamesAsync()
        {
            try
            {
                using var db = new DatabaseContext();
                EnsureMissingMediaLogTable(db);
                // All rows are loaded, and each is expanded in memory through GetMissingSections.
                var allRows = await db.MissingMediaLogDatas.Select(a => new { a.Section, a.Sections }).ToListAsync();
                var result = new List<string>();
                foreach (var row in allRows)
                {
                    // A temporary MissingMediaLogData carries only the two section fields. Names
                    // keep first-seen order and are deduplicated ignoring case, so "Music" and
                    // "music" appear once.
                    foreach (var s in GetMissingSections(new MissingMediaLogData
                    {
                        Section = row.Section,
                        Sections = row.Sections
                    }))
                        if (!result.Contains(s, StringComparer.OrdinalIgnoreCase))
                            result.Add(s);
                }
                return result;
            }
            catch
            {
                return new List<string>();
            }
        }

        public static async Task<Dictionary<string, int>> GetMissingCountsBySectionAsync()
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var db = new DatabaseContext();
                EnsureMissingMediaLogTable(db);
                // Grouping by the Section and Sections pair lets the database count rows per
                // distinct combination, so each combination is expanded once instead of once per
                // row.
                var rows = await db.MissingMediaLogDatas
                    .GroupBy(a => new { a.Section, a.Sections })
                    .Select(g => new { g.Key.Section, g.Key.Sections, Count = g.Count() })
                    .ToListAsync();

                foreach (var row in rows)
                {
                    foreach (var section in GetMissingSections(new MissingMediaLogData
                    {
                        Section = row.Section,
                        Sections = row.Sections
                    }))
                    {
                        // A group's count is added to every section it expands to. If a group of 3
                        // rows expands to A and B, both A and B gain 3.
                        counts[section] = counts.TryGetValue(section, out var current)
                            ? current + row.Count
                            : row.Count;
                    }
                }
            }
            catch
            {
            }

            // If an exception occurs partway through the loop, the dictionary can hold partial
            // totals.
            return counts;
        }

        public static async Task<Dictionary<string, List<string>>> GetPlaylistsForFilesAsync(
            IEnumerable<string>? paths)
        {
            var playlistsByPath = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (paths == null) return playlistsByPath;

            // Null and empty paths are dropped and duplicates removed ignoring case, and an empty
            // result skips the database entirely.
            var pathList = paths
                .Where(path => !string.IsNullOrEmpty(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (pathList.Count == 0) return playlistsByPath;

            try
            {
                using var db = new DatabaseContext();
                // The Contains filter matches paths by the database's comparison, while the
                // returned dictionary groups paths ignoring case.
                var rows = await db.PlaylistFileDatas
                    .Where(p => pathList.Contains(p.Path))
                    .Select(p => new { p.Path, p.Playlist })
                    .ToListAsync();

                foreach (var row in rows)
                {
                    if (string.IsNullOrEmpty(row.Path) || string.IsNullOrEmpty(row.Playlist))
                        continue;

                    if (!playlistsByPath.TryGetValue(row.Path, out var playlists))
                    {
                        playlists = new List<string>();
                        playlistsByPath[row.Path] = playlists;
                    }

                    // Each path's playlist list keeps first-seen order, with case-insensitive
                    // duplicates removed.
                    if (!playlists.Contains(row.Playlist, StringComparer.OrdinalIgnoreCase))
                        playlists.Add(row.Playlist);
                }
            }
            catch
            {
            }

            return playlistsByPath;
        }
    }
}
