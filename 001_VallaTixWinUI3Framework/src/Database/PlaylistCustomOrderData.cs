/*
 * Row placing a path at an integer CustomIndex within a named playlist.
 */
#pragma warning disable IDE1006

namespace VallaTix.Database
{
    public class PlaylistCustomOrderData
    {
        public int Id { get; set; }
        public string? Playlist { get; set; }
        public string? Path { get; set; }
        public int CustomIndex { get; set; }
    }
}
