namespace VallaTix.Helpers
{
    /// <summary>Values shared by several screens.</summary>
    public static class Constants
    {
        /// <summary>How many items a Home rail shows.</summary>
        public const int TrainViewMaxItems = 20;

        /// <summary>The Tag of the navigation items that open a playlist.</summary>
        public const string PlaylistTag = "Playlist";
    }
}
