/*
 * Holds one library folder's stored settings: its path, display title, kind, sort position, token,
 * a cached item count and three per-media-type inclusion flags that default to on.
 */
namespace VallaTix.Database
{
    /// <summary>
    /// One managed library folder.
    /// </summary>
    public class LibraryFolderData
    {
        public const string KindVideo = "Video";
        public const string KindImage = "Image";

        public int Id { get; set; }
        public string Path { get; set; }
        public string Title { get; set; }
        public string Kind { get; set; }       // KindVideo or KindImage
        public string Token { get; set; }
        public int SortOrder { get; set; }
        /// <summary>
        /// Starts at -1, a value no real count can take, so it stays distinct from an empty
        /// folder's 0.
        /// </summary>
        public int ItemCount { get; set; } = -1;
        public bool IncludeVideo { get; set; } = true;
        public bool IncludeImage { get; set; } = true;
        public bool IncludeMusic { get; set; } = true;
    }
}
