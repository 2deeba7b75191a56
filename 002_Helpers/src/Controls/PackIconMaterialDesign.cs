/*
 * Shows an icon from a symbol font picked by an enum value rather than by a raw glyph string.
 * PackIconMaterialDesign is a FontIcon whose Kind dependency property is turned into a Glyph by
 * the static Map switch, once in the constructor and again through the property-changed callback
 * whenever Kind changes. Map is public, so other code can also get a kind's glyph string.
 * SortChangedEventArgs is event data that pairs a sort mode with a sort direction.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace VallaTix.Controls;

/// <summary>
/// Event data holding a sort mode and direction, both settable after construction.
/// </summary>
public class SortChangedEventArgs : EventArgs
{
    public Helpers.SortMode Mode { get; set; }
    public Helpers.SortDirection Direction { get; set; }
}

/// <summary>
/// FontIcon subclass whose Glyph is set from Kind by the constructor and by the change callback,
/// both going through Map.
/// </summary>
public class PackIconMaterialDesign : FontIcon
{
    /// <summary>
    /// Default value None with OnKindChanged as callback; the framework calls it only when the
    /// stored value actually changes, so setting Kind to None on a fresh icon does not fire it.
    /// </summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(PackIconMaterialDesignKind), typeof(PackIconMaterialDesign), new PropertyMetadata(PackIconMaterialDesignKind.None, OnKindChanged));

    public PackIconMaterialDesignKind Kind
    {
        get => (PackIconMaterialDesignKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public PackIconMaterialDesign()
    {
        // Fixed symbol font for every instance; the code points Map returns are looked up in this
        // font.
        FontFamily = new FontFamily("Segoe MDL2 Assets");
        // Kind is still None here, so this yields the string from Map's default arm; without it an
        // icon whose Kind is never changed would show no glyph, because the callback does not run
        // for the default value.
        Glyph = Map(Kind);
    }

    private static void OnKindChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The pattern check guards the cast; e.NewValue holds the new Kind, so setting Kind to
        // Pause puts Map(Pause) into Glyph.
        if (d is FontIcon icon) icon.Glyph = Map((PackIconMaterialDesignKind)e.NewValue);
    }

    /// <summary>
    /// Several kinds share one string, for example PlayArrow and PlayCircleFilled, or Forward5 and
    /// Forward30. Kinds without an arm, such as None and OndemandVideo, fall to the default arm,
    /// which returns the same string as Audiotrack.
    /// </summary>
    public static string Map(PackIconMaterialDesignKind kind) => kind switch
    {
        PackIconMaterialDesignKind.ArrowBack => "\uE72B",
        PackIconMaterialDesignKind.Settings => "\uE713",
        PackIconMaterialDesignKind.Apps => "\uE71D",
        PackIconMaterialDesignKind.KeyboardArrowLeft => "\uE76B",
        PackIconMaterialDesignKind.KeyboardArrowRight => "\uE76C",
        PackIconMaterialDesignKind.Folder => "\uE8B7",
        PackIconMaterialDesignKind.Clear => "\uE894",
        PackIconMaterialDesignKind.Menu => "\uE700",
        PackIconMaterialDesignKind.VolumeUp => "\uE995",
        PackIconMaterialDesignKind.VolumeDown => "\uE992",
        PackIconMaterialDesignKind.VolumeMute => "\uE74F",
        PackIconMaterialDesignKind.Loop => "\uE8ED",
        PackIconMaterialDesignKind.BorderBottom => "\uE8D8",
        PackIconMaterialDesignKind.OpenInBrowser => "\uE774",
        PackIconMaterialDesignKind.SpeakerGroup => "\uE8D6",
        PackIconMaterialDesignKind.PlaylistAdd => "\uE8FD",
        PackIconMaterialDesignKind.Add => "\uE710",
        PackIconMaterialDesignKind.PlayCircleFilled => "\uE768",
        PackIconMaterialDesignKind.Close => "\uE711",
        PackIconMaterialDesignKind.PlayArrow => "\uE768",
        PackIconMaterialDesignKind.Pause => "\uE769",
        PackIconMaterialDesignKind.ClosedCaption => "\uE8A7",
        PackIconMaterialDesignKind.Audiotrack => "\uE8B6",
        PackIconMaterialDesignKind.Stop => "\uE71A",
        PackIconMaterialDesignKind.SkipPrevious => "\uE892",
        PackIconMaterialDesignKind.SkipNext => "\uE893",
        PackIconMaterialDesignKind.FastRewind => "\uE9A8",
        PackIconMaterialDesignKind.FastForward => "\uE9A9",
        PackIconMaterialDesignKind.AvTimer => "\uE823",
        PackIconMaterialDesignKind.Repeat => "\uE8EE",
        PackIconMaterialDesignKind.RepeatOne => "\uE8ED",
        PackIconMaterialDesignKind.AspectRatio => "\uE799",
        PackIconMaterialDesignKind.Cast => "\uE767",
        PackIconMaterialDesignKind.PictureInPicture => "\uE8FD",
        PackIconMaterialDesignKind.PictureInPictureAlt => "\uE8FD",
        PackIconMaterialDesignKind.Fullscreen => "\uE740",
        PackIconMaterialDesignKind.History => "\uE81C",
        PackIconMaterialDesignKind.ClearAll => "\uE8C9",
        PackIconMaterialDesignKind.VideoLibrary => "\uE8BB",
        PackIconMaterialDesignKind.LibraryAdd => "\uE8F1",
        PackIconMaterialDesignKind.PlaylistPlay => "\uE8FD",
        PackIconMaterialDesignKind.DeleteForever => "\uE74D",
        PackIconMaterialDesignKind.ColorLens => "\uE790",
        PackIconMaterialDesignKind.Keyboard => "\uE765",
        PackIconMaterialDesignKind.Home => "\uE80F",
        PackIconMaterialDesignKind.SpaceBar => "\uE8C8",
        PackIconMaterialDesignKind.Forward5 => "\uE9A9",
        PackIconMaterialDesignKind.Replay5 => "\uE9A8",
        PackIconMaterialDesignKind.Forward30 => "\uE9A9",
        PackIconMaterialDesignKind.Replay30 => "\uE9A8",
        PackIconMaterialDesignKind.RotateRight => "\uE7AD",
        PackIconMaterialDesignKind.RotateLeft => "\uE7AE",
        PackIconMaterialDesignKind.ArrowUpward => "\uE74A",
        PackIconMaterialDesignKind.ArrowDownward => "\uE74B",
        PackIconMaterialDesignKind.ViewList => "\uE8FD",
        PackIconMaterialDesignKind.ViewComfy => "\uE8FC",
        PackIconMaterialDesignKind.Edit => "\uE70F",
        PackIconMaterialDesignKind.Heart => "\uEB51",
        PackIconMaterialDesignKind.HeartFill => "\uEB52",
        PackIconMaterialDesignKind.FavoriteStarFill => "\uE735",
        PackIconMaterialDesignKind.Image => "\uEB9F",
        PackIconMaterialDesignKind.Shuffle => "\uE8B1",
        _ => "\uE8B6"
    };
}
