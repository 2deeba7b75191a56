/*
 * Small model and UI helper types for the player. They are event argument classes for looping and
 * audio device changes, an item model for the playlist flyout, and a style selector that renders
 * the flyout's group headers as disabled, semibold rows.
 */
using Windows.Devices.Enumeration;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using VallaTix.Helpers;
using VallaTix.Views;

namespace VallaTix;

public class LoopingToggledEventArgs : EventArgs
{
    public bool IsChecked { get; set; }
}

public class AudioDeviceChangedEventArgs : EventArgs
{
    public int SelectedIndex { get; set; }
    public DeviceInformation AudioDevice { get; set; }
}

/// <summary>
/// One row in the playlist flyout, either a group header or a playlist; IsGroupHeader decides its
/// icon and style.
/// </summary>
public class PlaylistFlyoutEntry
{
    public string Name { get; set; }
    public bool IsGroupHeader { get; set; }
    public string Color { get; set; }
    public string Icon { get; set; }
    public override string ToString() => Name ?? "";

    /// <summary>
    /// A null Color falls back to a fixed grey hex value before the brush is built.
    /// </summary>
    public Brush EntryBrush => PlaylistColors.Brush(Color ?? "#767676");

    /// <summary>
    /// Group headers always get the folder glyph. Playlists use their own Icon when it is
    /// non-empty, and the default playlist glyph otherwise.
    /// </summary>
    public string IconChar
    {
        get
        {
            if (IsGroupHeader)
                return "\uE8B7"; // folder
            if (!string.IsNullOrEmpty(Icon))
                return Icon;
            return "\uE8FD"; // playlist
        }
    }
}

public class PlaylistFlyoutStyleSelector : StyleSelector
{
    protected override Style SelectStyleCore(object item, DependencyObject container)
    {
        // A new Style is built for each item. Ordinary rows get no setters and keep the default
        // look, while headers are disabled so they cannot be selected.
        var style = new Style(typeof(ListViewItem));
        if (item is PlaylistFlyoutEntry entry && entry.IsGroupHeader)
        {
            style.Setters.Add(new Setter(Control.IsEnabledProperty, false));
            style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        }
        return style;
    }
}
