/*
 * Media library row with path, title, duration and root path. Kind is a plain string with Video,
 * Image and Audio given as constants, and rating and favourite start at 0 and false.
 */
namespace VallaTix.Database
{
    public class MediaItemData
    {
        public const string KindVideo = "Video";
        public const string KindImage = "Image";
        public const string KindAudio = "Audio";

        public int Id { get; set; }
        public string Path { get; set; }
        public string Title { get; set; }
        public string Kind { get; set; }
        public string Duration { get; set; }
        public string RootPath { get; set; }
        public int Rating { get; set; } = 0;
        public bool IsFavorite { get; set; } = false;
    }
}
