/*
 * Pairs an icon kind with tooltip text; the constructor sets both once and they stay read-only
 * afterwards.
 */
using VallaTix.Controls;

namespace VallaTix.Models
{
    public class FolderFilterItem
    {
        public PackIconMaterialDesignKind MyKind { get; private set; }
        public string MyTooltip { get; private set; }
        public FolderFilterItem(PackIconMaterialDesignKind kind, string tooltip)
        {
            MyKind = kind;
            MyTooltip = tooltip;
        }
    }
}
