/*
 * Pairs a Path with a Playlist value, alongside an integer Id.
 */
#pragma warning disable IDE1006

namespace VallaTix.Database
{
    public class PlaylistFileData
    {
        public int Id { get; set; }
        public string Path { get; set; }
        public string Playlist { get; set; }
    }
}
