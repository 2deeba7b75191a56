using System;
using Windows.Media.Playback;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Raised by <see cref="VlcPlaybackList.CurrentItemChanged"/>: why the playlist moved to its
    /// current item (first item, end of the previous one, an error, or a request of the app).
    /// </summary>
    public class CurrentItemChangedEventArgs : EventArgs
    {
        public MediaPlaybackItemChangedReason Reason { get; set; }
    }
}
