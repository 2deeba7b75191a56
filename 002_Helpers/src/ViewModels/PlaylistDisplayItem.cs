/*
 * Display data for one playlist; its label joins group and name.
 */
namespace VallaTix.ViewModels
{
    public class PlaylistDisplayItem
    {
        public string Name { get; set; }
        public string GroupName { get; set; }
        /// <summary>
        /// A whitespace-only or missing group shows just the name.
        /// </summary>
        public string DisplayText => !string.IsNullOrWhiteSpace(GroupName) ? GroupName + " ➔ " + Name : Name;
        public string Icon { get; set; }
        public string Color { get; set; }
    }
}
