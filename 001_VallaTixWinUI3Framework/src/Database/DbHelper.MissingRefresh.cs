/*
 * Brings back media that reappeared on disk. It loads missing-media log rows, optionally narrowed
 * to one section, and for each row whose file exists again adds the path to the playlists
 * ResolveRestoreTargetPlaylists returns, skipping path-playlist pairs already stored. Restored
 * rows leave the log in one SaveChangesAsync call, and the method returns how many were restored.
 */
#pragma warning disable IDE1006

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace VallaTix.Database
{
    public static partial class DbHelper
    {
        public static async Task<int> FinalizeManualMissingRefresh(string section = "All")
        {
            try
            {
                using (DatabaseContext database = new DatabaseContext())
                {
                    EnsureMissingMediaLogTable(database);
                    IQueryable<MissingMediaLogData> candidatesQuery = database.MissingMediaLogDatas.AsQueryable();
                    // Null, empty, "All" or "All sections" in any letter case leaves the query
                    // unfiltered.
                    if (!string.IsNullOrEmpty(section) &&
                        !string.Equals(section, "All", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(section, "All sections", StringComparison.OrdinalIgnoreCase))
                    {
                        candidatesQuery = candidatesQuery.Where(MissingSectionFilter(section));
                    }
                    List<MissingMediaLogData> entries = await candidatesQuery.ToListAsync();
                    // Rows with an OriginalId sort by it, others by negated Id, so a row with Id 7
                    // and no OriginalId (key -7) precedes one with OriginalId 2.
                    List<MissingMediaLogData> validTargets = entries.OrderBy((MissingMediaLogData a) => (!a.OriginalId.HasValue) ? (-a.Id) : a.OriginalId.Value).ToList();
                    int foundCount = 0;
                    List<MissingMediaLogData> toRemove = new List<MissingMediaLogData>();
                    Dictionary<string, string> list = await LoadRealPlaylistsMapAsync(database);
                    Dictionary<string, string> realPlaylistsMap = list;
                    // Keys join the lowercased path and the playlist with a NUL character, and the
                    // set also ignores case.
                    HashSet<string> existingAssignments = new HashSet<string>((from p in await database.PlaylistFileDatas.Where((PlaylistFileData p) => p.Path != null && p.Playlist != null).Select((PlaylistFileData p) => new { p.Path, p.Playlist }).ToListAsync()
                        select p.Path.ToLower() + "\0" + p.Playlist), StringComparer.OrdinalIgnoreCase);
                    foreach (MissingMediaLogData oldRecord in validTargets)
                    {
                        // Rows whose file is still absent, or whose path is null, stay in the log
                        // uncounted.
                        if (!File.Exists(oldRecord.Path))
                        {
                            continue;
                        }
                        foreach (string targetId in ResolveRestoreTargetPlaylists(oldRecord, realPlaylistsMap))
                        {
                            string key = oldRecord.Path.ToLower() + "\0" + targetId;
                            // Add returns false for a pair already stored or added earlier in this
                            // loop, preventing duplicate inserts.
                            if (existingAssignments.Add(key))
                            {
                                database.PlaylistFileDatas.Add(new PlaylistFileData
                                {
                                    Path = oldRecord.Path,
                                    Playlist = targetId
                                });
                            }
                        }
                        toRemove.Add(oldRecord);
                        foundCount++;
                    }
                    // Nothing is written when no file reappeared.
                    if (toRemove.Count > 0)
                    {
                        database.MissingMediaLogDatas.RemoveRange(toRemove);
                        await database.SaveChangesAsync();
                    }
                    return foundCount;
                }
            }
            catch
            {
                // Any exception, from the queries or the save, yields 0 instead of propagating.
                return 0;
            }
        }
    }
}
