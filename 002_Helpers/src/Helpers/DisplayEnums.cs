/*
 * Enumerations of display, layout, sort, repeat and thumbnail-size choices; no values are given
 * explicitly, so each member's value is its position, starting at zero.
 */
namespace VallaTix.Helpers
{
    public enum ContentBarPosition { Right, Bottom }

    public enum CurrentCollectionView { GridView, ListView }

    public enum CurrentDisplayMode { LeftMode, TopMode }

    public enum CurrentListMode { None, Single, Multiple }

    public enum ExternalOpenLayout { ListVisible, Compact, SideMenuOpen, Full }

    public enum RepeatMode { None, All, One }

    public enum SortDirection { Ascending, Descending }

    public enum SortMode { Default, Added, Name, Date, Type, Custom }

    public enum ThumbnailSizeLevel { Compact, Normal, Medium, Large }
}
