using System;
using VallaTix.Helpers;

namespace VallaTix.ViewModels
{
    /// <summary>
    /// The playlist views that are not a single database playlist. "Rated" is the
    /// view of the five star playlists (<see cref="PlaylistDefaults.StarNames"/>): it
    /// is opened, and its changes are announced
    /// (<see cref="MediaContextMenu.PlaylistItemsChanged"/>), under
    /// <see cref="RatedTitle"/>.
    /// </summary>
    public static class PlaylistViewModel
    {
        private const string RatedKey = "Shell_Rated.Content";
        private const string RatedEnglish = "Rated";

        /// <summary>The name and title of the Rated view, in the UI language.</summary>
        public static string RatedTitle => RatedKey.GetLocalized(RatedEnglish);

        /// <summary>
        /// True for the Rated view (its title in the UI language or in English) and
        /// for each of the five star playlists it is made of.
        /// </summary>
        public static bool IsRated(string playlistName)
        {
            if (string.IsNullOrWhiteSpace(playlistName)) return false;
            var name = playlistName.Trim();
            return string.Equals(name, RatedTitle, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, RatedEnglish, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, RatedKey, StringComparison.OrdinalIgnoreCase)
                || PlaylistDefaults.StarRatingOf(name) > 0;
        }
    }
}
