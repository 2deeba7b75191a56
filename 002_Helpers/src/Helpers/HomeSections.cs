using System;
using System.Collections.Generic;
using System.Linq;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Which rails the Home page shows (Library, History, Favorites, Rated and the playlists the
    /// user added), kept in the settings. Private mode has its own set.
    /// </summary>
    public static class HomeSections
    {
        private const string CustomPlaylistsKey = "HomeCustomPlaylists";
        private const string CustomRailPrefix = "HomeShowPlaylist_";
        private static string _modePrefix = string.Empty;

        public static event Action SectionsChanged;

        /// <summary>Switches to the set of the current mode (normal or private).</summary>
        public static void EnsureModeInitialized()
        {
            _modePrefix = PrivacyManager.IsPrivate ? "Private_" : string.Empty;
            SectionsChanged?.Invoke();
        }

        /// <summary>A rail is shown unless the user turned it off.</summary>
        public static bool IsVisible(string key) =>
            !AppSettings.Values.TryGetValue(_modePrefix + key, out var value) || value?.ToString() != "False";

        public static void SetVisible(string key, bool visible)
        {
            AppSettings.Values.SaveString(_modePrefix + key, visible ? "True" : "False");
            SectionsChanged?.Invoke();
        }

        /// <summary>The playlists added to Home, in the order they were added.</summary>
        public static List<string> GetCustomPlaylists() =>
            AppSettings.Values.TryGetValue(_modePrefix + CustomPlaylistsKey, out var value)
                ? (value?.ToString() ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList()
                : new List<string>();

        public static void AddCustomPlaylist(string name)
        {
            var playlists = GetCustomPlaylists();
            if (string.IsNullOrWhiteSpace(name) || playlists.Contains(name, StringComparer.OrdinalIgnoreCase)) return;
            playlists.Add(name);
            SavePlaylists(playlists);
            SetVisible(CustomRailPrefix + name, true);
        }

        public static void RemoveCustomPlaylist(string name)
        {
            var playlists = GetCustomPlaylists();
            playlists.RemoveAll(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase));
            AppSettings.Values.Remove(_modePrefix + CustomRailPrefix + name);
            SavePlaylists(playlists);
            SectionsChanged?.Invoke();
        }

        private static void SavePlaylists(List<string> playlists) =>
            AppSettings.Values.SaveString(_modePrefix + CustomPlaylistsKey, string.Join("\n", playlists));
    }
}
