/*
 * Named playlist group with sort order, color, icon and parent group name; groups start expanded.
 */
namespace VallaTix.Database
{
    public class PlaylistGroupData
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int SortOrder { get; set; }
        public string Color { get; set; }
        public string Icon { get; set; }
        public string ParentGroupName { get; set; }
        public bool IsExpanded { get; set; } = true;
    }
}
