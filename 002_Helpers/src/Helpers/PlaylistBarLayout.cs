using System;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Publishes the baseline mode of the playlist bar (IsOneRow) to every
    /// media player page.
    /// </summary>
    public static class PlaylistBarLayout
    {
        private static bool? _oneRow;

        public static bool IsOneRow => _oneRow == true;

        /// <summary>
        /// Fired when the baseline mode changes.
        /// </summary>
        public static event System.Action? Changed;

        /// <summary>
        /// Sets the baseline mode; raises Changed only when the value differs.
        /// </summary>
        public static void Publish(bool oneRow)
        {
            if (_oneRow == oneRow) return;
            _oneRow = oneRow;
            Changed?.Invoke();
        }
    }
}
