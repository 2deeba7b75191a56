using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using VallaTix.Models;
using VallaTix.Services;

namespace VallaTix.Helpers;

/// <summary>
/// Bulk expand/collapse helpers for VideoGroup lists.
/// </summary>
public static class VideoGroupExtensions
{
    /// <summary>
    /// Clears IsExpanded on every expanded group and evicts it from MemoryHub.
    /// </summary>
    public static void CollapseAll(this IReadOnlyList<VideoGroup> groups)
    {
        foreach (var group in groups)
        {
            if (group.IsExpanded)
            {
                group.IsExpanded = false;
                // Only groups that were expanded are evicted.
                MemoryHub.EvictGroup(group);
            }
        }
    }

    /// <summary>
    /// Rebuilds the collection from its non-empty groups, marks each of them
    /// expanded, and asks MemoryHub to recover them.
    /// </summary>
    public static void ExpandAllReset(this ObservableCollection<VideoGroup> groups)
    {
        // Snapshot is taken before Clear, and empty groups are dropped. If every group is empty,
        // the collection is left untouched, empty groups included.
        var snapshot = groups.Where(g => g.TotalCount > 0).ToList();
        if (snapshot.Count == 0) return;

        // Clear raises a reset, followed by one Add notification per group.
        groups.Clear();
        foreach (var g in snapshot)
        {
            g.IsExpanded = true;
            groups.Add(g);
        }

        // Recovery runs only after every group is back in the collection.
        foreach (var group in snapshot)
            MemoryHub.TryRecoverGroup(group);
    }
}
