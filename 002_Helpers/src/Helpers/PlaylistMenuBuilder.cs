/*
 * Fills a menu item collection with the user's playlists from DbHelper, leaving out default
 * playlists. Groups become submenus, built recursively from ParentGroupName links. At each level,
 * submenus and playlists are merged and ordered by SortOrder, and groups that end up with no items
 * are dropped. Clicking an ordinary playlist passes its name to the caller's callback, while
 * tracking playlists only show a brief notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using VallaTix.Database;
using VallaTix.Services;

namespace VallaTix.Helpers;

/// <summary>
/// One source of truth for the grouped playlist menu (flyout / submenu).
/// </summary>
public static class PlaylistMenuBuilder
{
    /// <summary>
    /// Rebuilds <paramref name="menu"/>: group submenus (nested) and
    /// ungrouped playlists, ordered together by their sort order.
    /// <paramref name="checkedNames"/> are shown with a check, everything
    /// else with the playlist's own stored icon.
    /// </summary>
    public static Task BuildAsync(MenuFlyout menu,
        Func<string, Task> onPlaylistClick,
        HashSet<string>? checkedNames = null)
    {
        if (menu == null) return Task.CompletedTask;
        // A null menu returns a completed task without touching the database.
        return BuildItemsAsync(menu.Items, onPlaylistClick, checkedNames);
    }

    /// <summary>Items-collection overload — same content, but can target a
    /// sub-item's <c>Items</c>.</summary>
    public static async Task BuildItemsAsync(IList<MenuFlyoutItemBase>? targetItems,
        Func<string, Task> onPlaylistClick,
        HashSet<string>? checkedNames = null)
    {
        if (targetItems == null) return;

        var details = await DbHelper.GetPlaylistsWithDetails();
        var groups = await DbHelper.GetPlaylistGroups();
        var userPlaylists = details.Where(p => !PlaylistDefaults.IsDefault(p.Playlist)).ToList();

        if (!LicenseService.IsPro)
        {
            groups = new List<PlaylistGroupData>();
            // When LicenseService.IsPro is false, groups are discarded and only the first five
            // user playlists remain. They are copied with color, icon and group cleared, so all
            // five land at top level with the fallback glyph and color.
            userPlaylists = userPlaylists.Take(5)
                .Select(p => new PlaylistData
                {
                    Playlist = p.Playlist,
                    Color = null,
                    Icon = null,
                    GroupName = null,
                    SortOrder = p.SortOrder,
                    Kind = p.Kind,
                    SourcePath = p.SourcePath
                })
                .ToList();
        }

        var disabledBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 154, 163, 181));

        MenuFlyoutItem MakeItem(PlaylistData pData)
        {
            var name = pData.Playlist;
            // A null checkedNames set means no item is checked.
            bool isChecked = checkedNames?.Contains(name) ?? false;

            // Tracking playlists can't be added to — show them for context
            // but make the dead end explicit with a tooltip when poked.
            if (PlaylistKinds.IsTracking(pData))
            {
                // Tracking items are dimmed with the shared grey brush and never call
                // onPlaylistClick.
                var trackingItem = new ToggleMenuFlyoutItem
                {
                    Text = name,
                    IsChecked = false,
                    Opacity = 0.6,
                    Foreground = disabledBrush,
                    Icon = new FontIcon
                    {
                        Glyph = "\uE8A7",
                        Foreground = disabledBrush
                    }
                };
                ToolTipService.SetToolTip(trackingItem,
                    ResourceExtensions.GetLocalized("TrackingListCannotAdd", "Items cannot be added to a tracking list."));
                trackingItem.Click += async (s, e) =>
                {
                    // The toggle flips its check when clicked, so it is reset to unchecked. The
                    // name is then swapped for a notice for 1800 ms and restored, and any failure
                    // during the wait or the restore is swallowed.
                    trackingItem.IsChecked = false;
                    var original = name;
                    trackingItem.Text = ResourceExtensions.GetLocalized("TrackingListCannotAddShort", "Does not accept items");
                    try { await Task.Delay(1800); } catch { }
                    try { trackingItem.Text = original; } catch { }
                };
                return trackingItem;
            }

            var item = new MenuFlyoutItem
            {
                Text = name,
                Icon = new FontIcon
                {
                    Glyph = isChecked ? "\uE73E" : (string.IsNullOrEmpty(pData.Icon) ? "\uE8FD" : pData.Icon),
                    Foreground = PlaylistColors.Brush(pData.Color ?? "#767676")
                }
            };
            item.Click += (s, e) => onPlaylistClick(name);
            return item;
        }

        MenuFlyoutSubItem MakeGroupSubmenu(PlaylistGroupData group)
        {
            var sub = new MenuFlyoutSubItem
            {
                Text = group.Name,
                Icon = new FontIcon
                {
                    Glyph = string.IsNullOrEmpty(group.Icon) ? "\uE8B7" : group.Icon,
                    Foreground = PlaylistColors.Brush(group.Color ?? "#767676")
                }
            };

            var nestedGroups = new List<(int sort, MenuFlyoutItemBase item)>();
            // Matching on names is case-insensitive, and each child group is built recursively.
            foreach (var child in groups.Where(g => string.Equals(g.ParentGroupName, group.Name, StringComparison.OrdinalIgnoreCase)))
            {
                var childSub = MakeGroupSubmenu(child);
                // Empty children are skipped, so a group holding only empty subgroups is itself
                // empty and its parent drops it.
                if (childSub.Items.Count > 0)
                    nestedGroups.Add((child.SortOrder, childSub));
            }

            var directPlaylists = userPlaylists
                .Where(p => string.Equals(p.GroupName, group.Name, StringComparison.OrdinalIgnoreCase))
                .Select(p => (sort: p.SortOrder, item: (MenuFlyoutItemBase)MakeItem(p)));

            var combinedItems = new List<(int sort, MenuFlyoutItemBase item)>();
            combinedItems.AddRange(nestedGroups);
            combinedItems.AddRange(directPlaylists);

            // OrderBy is stable, so on equal sort values subgroups, which were added first, come
            // before playlists. For example, a subgroup with sort 2 and a playlist with sort 1
            // gives the playlist first.
            foreach (var entry in combinedItems.OrderBy(x => x.sort))
                sub.Items.Add(entry.item);

            return sub;
        }

        var topLevels = new List<(int sort, MenuFlyoutItemBase item)>();

        // Only root groups start the recursion, so a group appears only if its chain of parents
        // leads up to a root.
        foreach (var group in groups.Where(g => string.IsNullOrEmpty(g.ParentGroupName)))
        {
            var sub = MakeGroupSubmenu(group);
            if (sub.Items.Count > 0)
                topLevels.Add((group.SortOrder, sub));
        }

        // Only playlists with a blank GroupName go to the top level. A named one appears only
        // inside the group whose name matches it.
        foreach (var p in userPlaylists.Where(p => string.IsNullOrWhiteSpace(p.GroupName)))
            topLevels.Add((p.SortOrder, MakeItem(p)));

        foreach (var entry in topLevels.OrderBy(x => x.sort))
            targetItems.Add(entry.item);

        // The placeholder is added only if the collection is still empty, so items already present
        // suppress it.
        if (targetItems.Count == 0)
            targetItems.Add(new MenuFlyoutItem { Text = ResourceExtensions.GetLocalized("NoListsAvailable", "No lists available"), IsEnabled = false });
    }
}
