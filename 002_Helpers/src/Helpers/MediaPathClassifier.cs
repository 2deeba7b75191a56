using VallaTix.Database;

namespace VallaTix.Helpers
{
    /// <summary>The library folder kind that a media path belongs to.</summary>
    public static class MediaPathClassifier
    {
        /// <summary><see cref="LibraryFolderData.KindImage"/> for images; <see cref="LibraryFolderData.KindVideo"/>
        /// (the kind that also holds music) for the rest.</summary>
        public static string ClassifyPathForDb(string path) =>
            FileHelper.IsImagePath(path) ? LibraryFolderData.KindImage : LibraryFolderData.KindVideo;
    }
}
