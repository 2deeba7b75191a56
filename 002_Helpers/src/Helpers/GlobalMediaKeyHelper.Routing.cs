using VallaTix.Services;
using VallaTix.Views;
using Windows.Media.Playback;

namespace VallaTix.Helpers
{
    public static partial class GlobalMediaKeyHelper
    {
        /// <summary>
        /// The video player takes the keys while it plays, or while its page is shown and the
        /// music is not playing; otherwise the music player takes them when it has a queue.
        /// </summary>
        static partial void Route(MediaKey key)
        {
            var video = MediaHelper.MyMediaPlayer;
            var list = video?.CurrentPlaybackList;
            var music = MusicPlayerService.Current;
            bool useVideo = video?.VlcPlayer != null && list != null
                            && (video.IsPlaying || (NavigationService.Frame?.Content is PlayerPage && !music.IsPlaying));

            if (useVideo)
            {
                switch (key)
                {
                    case MediaKey.PlayPause:
                        if (video.IsPlaying) video.Pause();
                        else list.ResumeCurrent();
                        break;
                    case MediaKey.Next:
                        _ = list.MoveNext(MediaPlaybackItemChangedReason.AppRequested, transport: true);
                        break;
                    case MediaKey.Previous:
                        _ = list.MovePrevious(MediaPlaybackItemChangedReason.AppRequested, transport: true);
                        break;
                    case MediaKey.Stop:
                        // The video page keeps its item and frame: stop pauses it.
                        if (video.IsPlaying) video.Pause();
                        break;
                }
            }
            else if (music.HasActiveSession || music.Queue.Count > 0)
            {
                switch (key)
                {
                    case MediaKey.PlayPause: music.TogglePlayPause(); break;
                    case MediaKey.Next: music.NextTrack(); break;
                    case MediaKey.Previous: music.PrevTrack(); break;
                    case MediaKey.Stop: music.Stop(); break;
                }
            }
        }
    }
}
