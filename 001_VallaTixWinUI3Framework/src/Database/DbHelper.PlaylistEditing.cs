/*
 * Keeps a tree of playlists and playlist groups in order in the database: each playlist row names
 * its group, each group row names its parent group, and the items in one container are ordered by
 * an integer SortOrder. IsGroupDescendantOf works on the caller's context. Every other method
 * opens its own DatabaseContext, directly or through ReorderUnifiedItem or AddPlaylist, and
 * changes rows in memory. Each commits with at most one SaveChangesAsync, so a method that returns
 * early writes nothing. Drag-style moves go through ReorderUnifiedItem, which ranks groups and
 * playlists together, while the Move*Order methods rank only one kind. The file-list methods treat
 * "Favorites" and "Favoritos" as one playlist, and new entries are stored under "Favorites".
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VallaTix.Database
{
    public static partial class DbHelper
    {
        /// <summary>
        /// Walks up the parent chain from targetGroup, one query per level, and returns true once a
        /// parent matches ancestorGroup ignoring case. It returns false when the chain ends at a
        /// missing row or an empty parent name. A group counts as its own descendant. For example,
        /// with Root &gt; Mid &gt; Leaf, asking about ("Leaf", "Root") reads Leaf, whose parent Mid
        /// does not match, then reads Mid, whose parent Root does, and returns true.
        /// </summary>
        public static async Task<bool> IsGroupDescendantOf(DatabaseContext db, string targetGroup, string ancestorGroup)
        {
            if (string.Equals(targetGroup, ancestorGroup, StringComparison.OrdinalIgnoreCase))
                return true;

            string currentName = targetGroup;
            while (!string.IsNullOrEmpty(currentName))
            {
                var g = await db.PlaylistGroupDatas.FirstOrDefaultAsync(g => g.Name == currentName);
                if (g == null || string.IsNullOrEmpty(g.ParentGroupName))
                    break;

                if (string.Equals(g.ParentGroupName, ancestorGroup, StringComparison.OrdinalIgnoreCase))
                    return true;

                currentName = g.ParentGroupName;
            }
            return false;
        }

        /// <summary>
        /// Moves one playlist or group (srcType "PLAYLIST" or "GROUP", matched exactly) into
        /// containerGroup and places it next to a target item there. A blank container means the
        /// top level. All siblings in the container are renumbered 0..n-1, so gaps or duplicate
        /// SortOrder values go away on every move. When insertAfter is false the item goes before
        /// the target. With no target it goes to the start, or to the end when insertAfter is true.
        /// </summary>
        public static async Task ReorderUnifiedItem(string srcType, string srcName, string targetType, string targetName, bool insertAfter, string containerGroup)
        {
            if (string.IsNullOrWhiteSpace(srcName))
                return;

            using (var db = new VallaTix.Database.DatabaseContext())
            {
                EnsurePlaylistGroupTables(db);

                // A whitespace-only container name becomes null, so that both the row updates and
                // the sibling query treat it as the top level.
                string normalizedContainer = string.IsNullOrWhiteSpace(containerGroup) ? null : containerGroup.Trim();
                PlaylistData srcPlaylist = null;
                PlaylistGroupData srcGroup = null;

                // Anchor moving item
                if (srcType == "PLAYLIST")
                {
                    srcPlaylist = await db.PlaylistDatas.FirstOrDefaultAsync(p => p.Playlist == srcName);
                    if (srcPlaylist == null) return;
                    // The container is set only on the tracked entity here. It reaches the
                    // database only through the SaveChangesAsync at the end.
                    srcPlaylist.GroupName = normalizedContainer;
                }
                else if (srcType == "GROUP")
                {
                    srcGroup = await db.PlaylistGroupDatas.FirstOrDefaultAsync(g => g.Name == srcName);
                    if (srcGroup == null) return;
                    
                    // Cycle check
                    if (!string.IsNullOrEmpty(normalizedContainer))
                    {
                        // Refuses to move a group into itself or into one of its own descendants.
                        // Returning here skips SaveChangesAsync, so the row keeps its old parent.
                        if (await IsGroupDescendantOf(db, normalizedContainer, srcName))
                        {
                            return; // Prevent circular cycle inside the tree
                        }
                    }
                    srcGroup.ParentGroupName = normalizedContainer;
                }
                else
                {
                    return;
                }

                // Fetch siblings in target container
                var siblingGroups = await db.PlaylistGroupDatas
                    .Where(g => g.ParentGroupName == normalizedContainer && (srcType != "GROUP" || g.Name != srcName))
                    .ToListAsync();
                // The moving item is left out of both sibling lists so that it can be inserted
                // once, at the position being computed.
                var siblingPlaylists = await db.PlaylistDatas
                    .Where(p => p.GroupName == normalizedContainer && (srcType != "PLAYLIST" || p.Playlist != srcName))
                    .ToListAsync();

                // Combine in memory for exact reorder mechanics
                var entries = new List<PlaylistItemEntry>();
                foreach (var g in siblingGroups)
                {
                    entries.Add(new PlaylistItemEntry { IsGroup = true, Name = g.Name, SortOrder = g.SortOrder, GroupData = g });
                }
                foreach (var p in siblingPlaylists)
                {
                    entries.Add(new PlaylistItemEntry { IsGroup = false, Name = p.Playlist, SortOrder = p.SortOrder, PlaylistData = p });
                }

                // OrderBy is stable. Items with equal SortOrder keep their insertion order, which
                // puts groups before playlists.
                entries = entries.OrderBy(x => x.SortOrder).ToList();

                // The entry's SortOrder is left unset because its position comes from where it is
                // inserted, and the renumbering loop below gives it its real value.
                var srcEntry = new PlaylistItemEntry
                {
                    IsGroup = srcType == "GROUP",
                    Name = srcName,
                    PlaylistData = srcPlaylist,
                    GroupData = srcGroup
                };

                // Locate target index
                if (!string.IsNullOrEmpty(targetName) && !string.IsNullOrEmpty(targetType))
                {
                    bool targetIsGroup = (targetType == "GROUP");
                    // The target must match both the kind and the name, ignoring case. A group and
                    // a playlist with the same name are therefore told apart by targetType.
                    int targetIndex = entries.FindIndex(x => x.IsGroup == targetIsGroup && string.Equals(x.Name, targetName, StringComparison.OrdinalIgnoreCase));
                    if (targetIndex >= 0)
                    {
                        int insertIndex = insertAfter ? targetIndex + 1 : targetIndex;
                        // Keeps the index inside 0..Count, the range that List.Insert accepts.
                        if (insertIndex > entries.Count) insertIndex = entries.Count;
                        entries.Insert(insertIndex, srcEntry);
                    }
                    else
                    {
                        // When the named target is not in this container, the item is appended at
                        // the end instead of the move being dropped.
                        entries.Add(srcEntry);
                    }
                }
                else
                {
                    if (insertAfter)
                        entries.Add(srcEntry);
                    else
                        entries.Insert(0, srcEntry);
                }

                // Sequentially assign sort ordering (0, 1, 2...)
                for (int i = 0; i < entries.Count; i++)
                {
                    // Positions are written back into the tracked entities. For example, with
                    // [groupA, list1, list2] and list9 moved before list2, the list becomes
                    // [groupA, list1, list9, list2] and gets 0, 1, 2, 3.
                    if (entries[i].IsGroup && entries[i].GroupData != null)
                    {
                        entries[i].GroupData.SortOrder = i;
                    }
                    else if (!entries[i].IsGroup && entries[i].PlaylistData != null)
                    {
                        entries[i].PlaylistData.SortOrder = i;
                    }
                }

                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Reorders one playlist before another playlist inside targetGroup.
        /// </summary>
        public static async Task ReorderPlaylist(string sourcePlaylist, string targetPlaylist, string targetGroup)
        {
            await ReorderUnifiedItem("PLAYLIST", sourcePlaylist, "PLAYLIST", targetPlaylist, insertAfter: false, containerGroup: targetGroup);
        }

        /// <summary>
        /// Reorders one group before another group inside targetParentGroup.
        /// </summary>
        public static async Task ReorderPlaylistGroup(string sourceGroupName, string targetGroupName, string targetParentGroup)
        {
            await ReorderUnifiedItem("GROUP", sourceGroupName, "GROUP", targetGroupName, insertAfter: false, containerGroup: targetParentGroup);
        }

        /// <summary>
        /// Renames a group and repoints both the playlists that name it and its child groups to the
        /// trimmed new name. All of these changes are saved together. When oldName is not found,
        /// nothing changes.
        /// </summary>
        public static async Task RenamePlaylistGroup(string oldName, string newName)
        {
            if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
                return;

            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);

                var group = await MyDb.PlaylistGroupDatas.FirstOrDefaultAsync(g => g.Name == oldName);
                if (group != null)
                {
                    // Update group name
                    group.Name = newName.Trim();

                    // Update assigned playlists
                    var playlists = await MyDb.PlaylistDatas.Where(p => p.GroupName == oldName).ToListAsync();
                    foreach (var playlist in playlists)
                    {
                        playlist.GroupName = newName.Trim();
                    }

                    // The groups inside keep their place, under the new name.
                    foreach (var child in await MyDb.PlaylistGroupDatas.Where(g => g.ParentGroupName == oldName).ToListAsync())
                        child.ParentGroupName = newName.Trim();

                    await MyDb.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Deletes a group without deleting its contents. Its child groups and playlists move up to
        /// the deleted group's parent.
        /// </summary>
        public static async Task DeletePlaylistGroup(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return;

            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);

                var group = await MyDb.PlaylistGroupDatas.FirstOrDefaultAsync(g => g.Name == name);
                if (group != null)
                {
                    MyDb.PlaylistGroupDatas.Remove(group);

                    // Its playlists and groups move, in their order, to the end of the group's parent.
                    var parent = string.IsNullOrWhiteSpace(group.ParentGroupName) ? null : group.ParentGroupName;
                    // The first free SortOrder in the parent is one past the highest value among
                    // its other groups and its playlists. When the parent is empty, MaxAsync on
                    // the nullable values gives null, so it falls back to 0 and the value becomes
                    // 1. For example, with sibling groups at 0 and 2 and playlists at 1 and 3, the
                    // moved items start at 4.
                    int next = Math.Max(
                        await MyDb.PlaylistGroupDatas.Where(g => g.ParentGroupName == parent && g.Name != name).Select(g => (int?)g.SortOrder).MaxAsync() ?? 0,
                        await MyDb.PlaylistDatas.Where(p => p.GroupName == parent).Select(p => (int?)p.SortOrder).MaxAsync() ?? 0) + 1;
                    // Each pending move pairs the child's old SortOrder with a closure that
                    // reparents it and assigns it a new position. This lets groups and playlists
                    // be sorted together before numbering.
                    var moves = new List<(int SortOrder, Action<int> Place)>();
                    foreach (var g in await MyDb.PlaylistGroupDatas.Where(g => g.ParentGroupName == name).ToListAsync())
                        moves.Add((g.SortOrder, order => { g.ParentGroupName = parent; g.SortOrder = order; }));
                    foreach (var playlist in await MyDb.PlaylistDatas.Where(p => p.GroupName == name).ToListAsync())
                        moves.Add((playlist.SortOrder, order => { playlist.GroupName = parent; playlist.SortOrder = order; }));
                    // Children are numbered in their old relative order, so the deleted group's
                    // contents stay together, in order, at the end of the parent.
                    foreach (var move in moves.OrderBy(m => m.SortOrder))
                        move.Place(next++);

                    await MyDb.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Moves a playlist into a group (blank means the top level, and the name is trimmed) and
        /// puts it last.
        /// </summary>
        public static async Task SetPlaylistGroup(string playlistName, string groupName)
        {
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                var playlist = await MyDb.PlaylistDatas.FirstOrDefaultAsync(p => p.Playlist == playlistName);
                if (playlist != null)
                {
                    playlist.GroupName = string.IsNullOrWhiteSpace(groupName) ? null : groupName.Trim();
                    // Only the other playlists in the destination are counted, not its groups. The
                    // playlist gets that maximum plus 1, or 1 when it is alone there.
                    var maxOrder = await MyDb.PlaylistDatas.Where(p => p.GroupName == playlist.GroupName && p.Playlist != playlistName).Select(p => (int?)p.SortOrder).MaxAsync() ?? 0;
                    playlist.SortOrder = maxOrder + 1;
                    await MyDb.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Saves whether a group is shown expanded. An unknown group name is ignored.
        /// </summary>
        public static async Task SetGroupExpanded(string groupName, bool isExpanded)
        {
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                var group = await MyDb.PlaylistGroupDatas.FirstOrDefaultAsync(g => g.Name == groupName);
                if (group != null)
                {
                    group.IsExpanded = isExpanded;
                    await MyDb.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Swaps a playlist with the neighbouring playlist in its own group, up or down. Groups are
        /// not counted as neighbours.
        /// </summary>
        public static async Task MovePlaylistOrder(string playlistName, bool moveUp)
        {
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                var current = await MyDb.PlaylistDatas.FirstOrDefaultAsync(p => p.Playlist == playlistName);
                if (current == null)
                    return;

                // Ordering by Id after SortOrder gives rows with the same SortOrder a fixed order,
                // so the renumbering below is repeatable.
                var siblings = await MyDb.PlaylistDatas
                    .Where(p => p.GroupName == current.GroupName)
                    .OrderBy(p => p.SortOrder)
                    .ThenBy(p => p.Id)
                    .ToListAsync();

                // Renumbers the siblings 0..n-1 before swapping, so that the swap always changes
                // the visible order even when the stored values were equal. For example, [1, 1, 5]
                // becomes [0, 1, 2].
                for (int i = 0; i < siblings.Count; i++)
                {
                    siblings[i].SortOrder = i;
                }

                var idx = siblings.FindIndex(p => p.Playlist == playlistName);
                if (idx < 0)
                    return;

                var swapIdx = moveUp ? idx - 1 : idx + 1;
                // At either end of the list nothing is saved, and the renumbering above is
                // discarded along with the context.
                if (swapIdx >= 0 && swapIdx < siblings.Count)
                {
                    var temp = siblings[idx].SortOrder;
                    siblings[idx].SortOrder = siblings[swapIdx].SortOrder;
                    siblings[swapIdx].SortOrder = temp;
                    await MyDb.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Does for sibling groups under the same parent what MovePlaylistOrder does for playlists.
        /// It uses the same Id tie-break and the same 0..n-1 renumbering before the swap.
        /// </summary>
        public static async Task MoveGroupOrder(string groupName, bool moveUp)
        {
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                var current = await MyDb.PlaylistGroupDatas.FirstOrDefaultAsync(g => g.Name == groupName);
                if (current == null)
                    return;

                var groups = await MyDb.PlaylistGroupDatas
                    .Where(g => g.ParentGroupName == current.ParentGroupName)
                    .OrderBy(g => g.SortOrder)
                    .ThenBy(g => g.Id)
                    .ToListAsync();
                for (int i = 0; i < groups.Count; i++)
                {
                    groups[i].SortOrder = i;
                }

                var idx = groups.FindIndex(g => g.Name == groupName);
                if (idx < 0)
                    return;

                var swapIdx = moveUp ? idx - 1 : idx + 1;
                if (swapIdx >= 0 && swapIdx < groups.Count)
                {
                    var temp = groups[idx].SortOrder;
                    groups[idx].SortOrder = groups[swapIdx].SortOrder;
                    groups[swapIdx].SortOrder = temp;
                    await MyDb.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Creates a playlist row and its first file entry and saves both in one call. The new
        /// playlist goes after the playlists already in groupName, or gets SortOrder 1 when there
        /// are none. The group name is stored exactly as given.
        /// </summary>
        public static async Task AddPlaylist(string playlistName, string path, string color = null, string icon = null, string groupName = null)
        {
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);

                var maxOrder = await MyDb.PlaylistDatas.Where(p => p.GroupName == groupName).Select(p => (int?)p.SortOrder).MaxAsync() ?? 0;
                var newOrder = maxOrder + 1;

                MyDb.PlaylistDatas.Add(new PlaylistData
                {
                    Playlist = playlistName,
                    Color = color,
                    Icon = icon,
                    GroupName = groupName,
                    SortOrder = newOrder
                });
                MyDb.PlaylistFileDatas.Add(new PlaylistFileData
                {
                    Playlist = playlistName,
                    Path = path
                });
                await MyDb.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Creates a playlist with one file. All of the work is done by AddPlaylist.
        /// </summary>
        public static async Task CreateNewPlaylist(string playlistName, string path, string color = null, string icon = null, string groupName = null)
        {
            await AddPlaylist(playlistName, path, color, icon, groupName);
        }

        /// <summary>
        /// Creates an empty playlist, with no file entry, and only when no playlist with that name
        /// exists yet. Its SortOrder is worked out the same way as in AddPlaylist.
        /// </summary>
        public static async Task CreatePlaylistOnly(string playlistName, string color = null, string icon = null, string groupName = null)
        {
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                if (!await MyDb.PlaylistDatas.AnyAsync(a => a.Playlist == playlistName))
                {
                    var maxOrder = await MyDb.PlaylistDatas.Where(p => p.GroupName == groupName).Select(p => (int?)p.SortOrder).MaxAsync() ?? 0;
                    MyDb.PlaylistDatas.Add(new PlaylistData
                    {
                        Playlist = playlistName,
                        Color = color,
                        Icon = icon,
                        GroupName = groupName,
                        SortOrder = maxOrder + 1
                    });
                    await MyDb.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Returns null when the playlist does not exist or has no color.
        /// </summary>
        public static async Task<string> GetPlaylistColor(string playlistName)
        {
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                var data = await MyDb.PlaylistDatas.FirstOrDefaultAsync(a => a.Playlist == playlistName);
                return data?.Color;
            }
        }

        /// <summary>
        /// Returns null when the playlist does not exist or has no icon.
        /// </summary>
        public static async Task<string> GetPlaylistIcon(string playlistName)
        {
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                var data = await MyDb.PlaylistDatas.FirstOrDefaultAsync(a => a.Playlist == playlistName);
                return data?.Icon;
            }
        }

        /// <summary>
        /// The returned entity comes from a context that is disposed when this method returns, so
        /// changing it here does not save anything.
        /// </summary>
        public static async Task<PlaylistData> GetPlaylistData(string playlistName)
        {
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                return await MyDb.PlaylistDatas.FirstOrDefaultAsync(a => a.Playlist == playlistName);
            }
        }

        /// <summary>
        /// The color is always overwritten, even with null, but the icon is changed only when a
        /// non-empty one is given.
        /// </summary>
        public static async Task UpdatePlaylistAppearance(string playlistName, string color, string icon)
        {
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                var playlist = await MyDb.PlaylistDatas.FirstOrDefaultAsync(a => a.Playlist == playlistName);
                if (playlist != null)
                {
                    playlist.Color = color;
                    if (!string.IsNullOrEmpty(icon))
                    {
                        playlist.Icon = icon;
                    }
                    await MyDb.SaveChangesAsync();
                }
            }
        }

        public static async Task UpdatePlaylistColor(string playlistName, string color)
        {
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                var playlist = await MyDb.PlaylistDatas.FirstOrDefaultAsync(a => a.Playlist == playlistName);
                if (playlist != null)
                {
                    playlist.Color = color;
                    await MyDb.SaveChangesAsync();
                }
            }
        }

        public static async Task AddToPlaylist(string playlistName, string path)
        {
            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);
                // Either spelling of the favorites name, in any case, is stored under "Favorites".
                var isFav = string.Equals(playlistName, "Favorites", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(playlistName, "Favoritos", StringComparison.OrdinalIgnoreCase);
                var targetName = isFav ? "Favorites" : playlistName;

                var existingPlaylist = await MyDb.PlaylistDatas.FirstOrDefaultAsync(a => a.Playlist == targetName);
                // Files are not added by hand to a playlist that PlaylistKinds.IsTracking reports
                // as tracking.
                if (PlaylistKinds.IsTracking(existingPlaylist))
                    return;

                // The duplicate check looks under both favorites names and lower-cases both paths.
                // A path that differs only in letter case is therefore not added again.
                var exists = await MyDb.PlaylistFileDatas.FirstOrDefaultAsync(
                    a => (isFav ? (a.Playlist == "Favorites" || a.Playlist == "Favoritos") : a.Playlist == targetName)
                         && a.Path.ToLower() == path.ToLower());
                if (exists == null)
                {
                    MyDb.PlaylistFileDatas.Add(new PlaylistFileData
                    {
                        Playlist = targetName,
                        Path = path
                    });
                    await MyDb.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Adds many files to a playlist in one save and returns how many were actually added. It
        /// returns 0 for an empty or null list, or for a tracking playlist.
        /// </summary>
        public static async Task<int> AddManyToPlaylist(string playlistName, IReadOnlyList<string> paths)
        {
            if (paths == null || paths.Count == 0)
                return 0;

            using (var MyDb = new DatabaseContext())
            {
                EnsurePlaylistGroupTables(MyDb);

                var isFav = string.Equals(playlistName, "Favorites", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(playlistName, "Favoritos", StringComparison.OrdinalIgnoreCase);
                var targetName = isFav ? "Favorites" : playlistName;

                var existingPlaylist = await MyDb.PlaylistDatas.FirstOrDefaultAsync(a => a.Playlist == targetName);
                if (PlaylistKinds.IsTracking(existingPlaylist))
                    return 0;

                var existingPaths = await MyDb.PlaylistFileDatas
                    .Where(a => isFav
                        ? (a.Playlist == "Favorites" || a.Playlist == "Favoritos")
                        : a.Playlist == targetName)
                    .Select(a => a.Path)
                    .ToListAsync();

                // A case-insensitive set seeded with the stored paths. It also catches repeats
                // inside the incoming list, because each accepted path is added to it.
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in existingPaths)
                {
                    if (!string.IsNullOrEmpty(p))
                        set.Add(p);
                }

                int added = 0;
                foreach (var p in paths)
                {
                    if (string.IsNullOrWhiteSpace(p))
                        continue;
                    // For example, with "A.mp3" stored and the input ["a.mp3", "B.mp3", "b.mp3",
                    // ""], only "B.mp3" is added and the method returns 1.
                    if (!set.Add(p))
                        continue;

                    MyDb.PlaylistFileDatas.Add(new PlaylistFileData
                    {
                        Playlist = targetName,
                        Path = p
                    });
                    added++;
                }

                // Skips the database write when every path was blank or already present.
                if (added > 0)
                    await MyDb.SaveChangesAsync();

                return added;
            }
        }

        /// <summary>
        /// Removes every file entry of the playlist, under both names when it is the favorites
        /// list. The playlist row itself stays.
        /// </summary>
        public static async Task ClearPlaylist(string playlistName)
        {
            using (var MyDb = new DatabaseContext())
            {
                var itemsToRemove = string.Equals(playlistName, "Favorites", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(playlistName, "Favoritos", StringComparison.OrdinalIgnoreCase)
                    ? await MyDb.PlaylistFileDatas.Where(a => a.Playlist == "Favorites" || a.Playlist == "Favoritos").ToListAsync()
                    : await MyDb.PlaylistFileDatas.Where(a => a.Playlist == playlistName).ToListAsync();

                if (itemsToRemove.Count > 0)
                {
                    MyDb.PlaylistFileDatas.RemoveRange(itemsToRemove);
                    await MyDb.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Removes each entry whose path matches ignoring case, under both names when it is the
        /// favorites list. If the same path was stored more than once, all of its copies go.
        /// </summary>
        public static async Task RemoveFromPlaylist(string playlistName, string path)
        {
            using (var MyDb = new DatabaseContext())
            {
                var itemsToRemove = string.Equals(playlistName, "Favorites", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(playlistName, "Favoritos", StringComparison.OrdinalIgnoreCase)
                    ? await MyDb.PlaylistFileDatas.Where(a => (a.Playlist == "Favorites" || a.Playlist == "Favoritos") && a.Path.ToLower() == path.ToLower()).ToListAsync()
                    : await MyDb.PlaylistFileDatas.Where(a => a.Playlist == playlistName && a.Path.ToLower() == path.ToLower()).ToListAsync();

                if (itemsToRemove.Count > 0)
                {
                    MyDb.PlaylistFileDatas.RemoveRange(itemsToRemove);
                    await MyDb.SaveChangesAsync();
                }
            }
        }
    }
}
