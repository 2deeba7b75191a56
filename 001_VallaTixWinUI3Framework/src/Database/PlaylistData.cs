/*
 * Holds one playlist row: nullable text for its Playlist label, color, icon, group, kind and
 * source path, plus an integer sort order.
 */
#pragma warning disable IDE1006

namespace VallaTix.Database
{
    public class PlaylistData
    {
        public int Id { get; set; }
        public string? Playlist { get; set; }
        public string? Color { get; set; }
        public string? Icon { get; set; }
        public string? GroupName { get; set; }
        public int SortOrder { get; set; }

        // Normal playlist vs standalone tracking playlist, see PlaylistKinds.
        public string? Kind { get; set; }

        public string? SourcePath { get; set; }
    }
}
