using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VallaTix.Database;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Centralized helpers for the factory playlists every PrisarixPlayer
    /// install ships with: Favorites and five star-rating
    /// buckets (★ through ★★★★★). The DB-side names are kept in English
    /// on purpose – switching languages must never orphan the tracks the
    /// user stored under the previous UI name.
    /// </summary>
    public static class PlaylistDefaults
    {
        /// <summary>
        /// This is the stored name. Anything written to the database must use this constant rather
        /// than FavoritesName.
        /// </summary>
        public const string FavoritesDbName = "Favorites";

        /// <summary>
        /// This is the display text only. It changes with the UI language and must not be used as a
        /// key.
        /// </summary>
        public static string FavoritesName => "FavoritesList".GetLocalized();

        public static readonly string[] StarNames = new[]
        {
            "★", "★★", "★★★", "★★★★", "★★★★★",
        };

        /// <summary>
        /// A new list is built on each access, so callers may modify it. The order is Favorites,
        /// then one to five stars.
        /// </summary>
        public static List<string> Names
        {
            get
            {
                var list = new List<string> { FavoritesDbName };
                list.AddRange(StarNames);
                return list;
            }
        }

        /// <summary>True when the given DB name corresponds to the
        /// Favorites factory playlist (regardless of UI language).</summary>
        public static bool IsFavorites(string playlistName)
        {
            if (string.IsNullOrEmpty(playlistName)) return false;
            // The match ignores case and accepts the stored name, a fixed alternate literal, and
            // several localized display names.
            return string.Equals(playlistName, FavoritesDbName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(playlistName, "Favoritos", StringComparison.OrdinalIgnoreCase)
                || string.Equals(playlistName, FavoritesName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(playlistName, "FavoritesList".GetLocalized(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(playlistName, "Shell_Favorites", StringComparison.OrdinalIgnoreCase)
                || string.Equals(playlistName, "Shell_Favorites.Content".GetLocalized(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True for both flavours of default playlist (Favorites +
        /// any ★ bucket).</summary>
        public static bool IsDefault(string playlistName)
        {
            if (string.IsNullOrEmpty(playlistName)) return false;
            if (IsFavorites(playlistName)) return true;
            // The empty check above matters here because All() returns true for an empty string.
            // Six or more stars do not count.
            if (playlistName.Length <= 5 && playlistName.All(c => c == '★'))
                return true;
            return false;
        }

        /// <summary>Returns 1‑5 when the playlist is a star-rating bucket,
        /// 0 otherwise (e.g. for Favorites or user playlists).</summary>
        public static int StarRatingOf(string playlistName)
        {
            if (string.IsNullOrEmpty(playlistName)) return 0;
            // The length is the rating, so "★★★" gives 3.
            if (playlistName.Length <= 5 && playlistName.All(c => c == '★'))
                return playlistName.Length;
            return 0;
        }

        /// <summary>
        /// Ensures that Favorites and all five ★ star-rating playlists exist
        /// in the database. Safe to call repeatedly; only missing entries
        /// are created.
        /// </summary>
        public static async Task EnsureDefaultsAsync()
        {
            // The list is read once, and each check is an exact match against stored names. A
            // playlist saved under a localized Favorites name does not stop "Favorites" from being
            // created.
            var existing = await DbHelper.GetPlaylists();

            if (!existing.Contains(FavoritesDbName))
            {
                await DbHelper.CreatePlaylistOnly(FavoritesDbName);
            }

            foreach (var star in StarNames)
            {
                if (!existing.Contains(star))
                {
                    await DbHelper.CreatePlaylistOnly(star);
                }
            }
        }
    }
}
