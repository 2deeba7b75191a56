using System;

namespace VallaTix.Database
{
    /// <summary>
    /// Section names of the missing-media log.
    /// </summary>
    public static class MediaTypeNormalizer
    {
        /// <summary>The sections, in the order the missing-files views list them.</summary>
        public static readonly string[] WatchAndFindVisibleOrder = { "Library", "Favorites", "Rated", "History" };

        /// <summary>The stored name of a section or playlist: trimmed, legacy "Favoritos" as "Favorites", null when blank.</summary>
        public static string NormalizePlaylistIdentity(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            name = name.Trim();
            return string.Equals(name, "Favoritos", StringComparison.OrdinalIgnoreCase) ? "Favorites" : name;
        }
    }
}
