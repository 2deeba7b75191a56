/*
 * Exposes one shared MainMediaPlayer, created by the static initializer and never reassigned, for
 * app-wide playback.
 */
using Windows.Media;
using Windows.Media.Editing;
using Windows.Media.Playback;
using Windows.Media.Streaming.Adaptive;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace VallaTix.Helpers
{
    public static class MediaHelper
    {
        public static MainMediaPlayer MyMediaPlayer { get; } = new();
    }
}
