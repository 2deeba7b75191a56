using System;

namespace VallaTix.Database
{
    // Kind values stored on PlaylistData: a normal playlist or a standalone tracking playlist.
    public static class PlaylistKinds
    {
        public const string Normal = "normal";
        public const string Tracking = "tracking";

        public static bool IsTracking(string kind)
        {
            // Comparison ignores case, so "Tracking" matches; a null kind returns false.
            return string.Equals(kind, Tracking, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsTracking(PlaylistData data)
        {
            return data != null && IsTracking(data.Kind);
        }

        /// <summary>
        /// A null PlaylistData counts as normal, as does any Kind other than tracking.
        /// </summary>
        public static bool IsNormal(PlaylistData data)
        {
            return !IsTracking(data);
        }
    }
}
