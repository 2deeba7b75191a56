using System;
using System.Threading.Tasks;
using VallaTix.Models;
using VallaTix.Services;

namespace VallaTix.Helpers;

/// <summary>
/// The app's web playback engine: the music player's own <see cref="WebPlaybackSession"/>, which plays
/// the music queue's web tracks. Pages ask it about "the current web track" (<see cref="NeedsSignIn"/>,
/// <see cref="CurrentUrl"/>) and hand a reload of that track back to the music player.
/// </summary>
internal static class WebPlaybackEngine
{
    /// <summary>True while the music player's session holds a loaded web track (playing or paused).</summary>
    public static bool HasActiveTrack => MusicPlayerService.Current.WebSession?.HasActiveTrack == true;

    /// <summary>The music player's current web track; null when there is none.</summary>
    public static string? CurrentUrl => MusicWebTrack()?.Path;

    /// <summary>
    /// True when a web track cannot play because there is no Spotify session: the music player holds a
    /// Spotify track while the user is not signed in. (The session refuses a load exactly when its
    /// sign-in check finds no session, and that check clears <see cref="SpotifyAuthHelper.IsSignedIn"/>.)
    /// </summary>
    public static bool NeedsSignIn
    {
        get
        {
            // When the user is signed in, the track is never inspected.
            if (SpotifyAuthHelper.IsSignedIn) return false;
            return MusicWebTrack() is { } track && WebMediaResolver.GetSourceBadgeText(track.Path) == "Spotify";
        }
    }

    /// <summary>
    /// Loads the music player's current web track again and starts it, through the music player
    /// (its own session, position and queue).
    /// </summary>
    public static Task LoadTrackAsync(string url)
    {
        var musicTrack = MusicWebTrack();
        // Only a reload of the same item, compared in canonical form, is passed on. Any other URL
        // does nothing.
        if (musicTrack != null && SameItem(musicTrack.Path, url))
            MusicPlayerService.Current.PlayTrack(musicTrack);
        return Task.CompletedTask;
    }

    /// <summary>Pauses the music player's web track (the session keeps it loaded, so it can be resumed).</summary>
    public static void Pause() => MusicPlayerService.Current.WebSession?.Pause();

    /// <summary>The music player's current track when it is a web track.</summary>
    private static Video? MusicWebTrack()
    {
        var music = MusicPlayerService.Current;
        var track = music.CurrentTrack;
        // Both the player's web flag and an http(s) path are required.
        return music.CurrentTrackIsWeb && track != null && WebMediaResolver.IsWebUrl(track.Path) ? track : null;
    }

    /// <summary>
    /// Null or empty never matches. The canonical forms are compared ignoring case.
    /// </summary>
    private static bool SameItem(string? a, string? b)
        => !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
           && string.Equals(WebMediaResolver.Canonicalize(a), WebMediaResolver.Canonicalize(b), StringComparison.OrdinalIgnoreCase);
}
