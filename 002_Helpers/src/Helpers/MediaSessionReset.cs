using VallaTix.Services;
using VallaTix.Views;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Cross-page reset between Music-only and broad Library mode.
    /// Without this, picking a track in Music leaves the shared playback
    /// queue + system media session metadata behind, and entering broad
    /// Library mode keeps showing the last Music cover in SMTC.
    /// </summary>
    internal static class MediaSessionReset
    {
        public static void ResetForModeSwitch()
        {
            try { MediaHelper.MyMediaPlayer?.CurrentPlaybackList?.ClearForModeSwitch(); } catch { }
            try { MusicPlayerService.Current?.ClearForModeSwitch(); } catch { }
            try { TestGalleryPage.ResetForModeSwitch(); } catch { }
            try { PlayerPage.Current?.ResetForModeSwitch(); } catch { }
        }
    }
}
