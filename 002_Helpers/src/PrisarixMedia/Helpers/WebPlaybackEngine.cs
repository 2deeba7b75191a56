using System;
using System.ComponentModel;
using System.Threading.Tasks;
using VallaTix.Database;
using VallaTix.Models;
using VallaTix.Services;

namespace VallaTix.Helpers;

/// <summary>
/// The app's web playback engine for web items played outside the music queue: one hidden
/// <see cref="WebPlaybackSession"/> (created on first load) that plays a web URL, at the app volume
/// the music player shares. The music queue's web tracks play in the music player's own session;
/// this engine also answers for that track where a page asks about "the current web track"
/// (<see cref="NeedsSignIn"/>, <see cref="CurrentUrl"/>) and hands a reload of it back to the music player.
/// </summary>
internal static class WebPlaybackEngine
{
    private const string Tag = "engine";
    private const string HostLayerName = "WebEngineHostLayer";

    private static WebPlaybackSession? _session;

    /// <summary>
    /// The URL last given to this engine's session, so a load the session refused for sign-in can be
    /// found again (the session only records a URL once its Spotify check let the load through).
    /// </summary>
    private static string? _requestedUrl;

    /// <summary>True while this engine's session holds a loaded web track (playing or paused).</summary>
    public static bool HasActiveTrack => _session?.HasActiveTrack == true;

    /// <summary>
    /// The web track at hand: this engine's track while it plays or waits for sign-in (or when the
    /// music player holds no web track), otherwise the music player's current web track; null when
    /// there is none.
    /// </summary>
    public static string? CurrentUrl
    {
        get
        {
            var own = OwnUrl();
            var musicTrack = MusicWebTrack();
            return OwnIsCurrent(own, musicTrack) ? own : musicTrack?.Path ?? own;
        }
    }

    /// <summary>
    /// True when a web track cannot play because there is no Spotify session: this engine's last
    /// load was refused, or the music player holds a Spotify track, while the user is not signed in.
    /// (The session refuses a load exactly when its sign-in check finds no session, and that check
    /// clears <see cref="SpotifyAuthHelper.IsSignedIn"/>.)
    /// </summary>
    public static bool NeedsSignIn
    {
        get
        {
            if (SpotifyAuthHelper.IsSignedIn) return false;
            if (_session?.NeedsSignIn == true) return true;
            return MusicWebTrack() is { } track && WebMediaResolver.GetSourceBadgeText(track.Path) == "Spotify";
        }
    }

    /// <summary>
    /// Loads a web URL and starts it. The music player's current web track is reloaded through the
    /// music player (its own session, position and queue); any other URL plays in this engine,
    /// after the music player is paused so two tracks never play at once.
    /// </summary>
    public static Task LoadTrackAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return Task.CompletedTask;

        var own = OwnUrl();
        var musicTrack = MusicWebTrack();
        if (musicTrack != null && SameItem(musicTrack.Path, url) && !(OwnIsCurrent(own, musicTrack) && SameItem(own, url)))
        {
            MusicPlayerService.Current.PlayTrack(musicTrack);
            return Task.CompletedTask;
        }

        return LoadOwnAsync(url);
    }

    /// <summary>Pauses this engine's track (the session keeps it loaded, so it can be resumed).</summary>
    public static void Pause() => _session?.Pause();

    private static async Task LoadOwnAsync(string url)
    {
        var session = EnsureSession();
        _requestedUrl = url;

        try
        {
            MusicPlayerService.Current.PauseForViewer();
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("WebPlaybackEngine: pausing the music player failed", ex);
        }

        session.AdoptAppVolume(AppVolumeFor(url), MusicPlayerService.Current.IsMuted);
        await session.LoadTrackAsync(url);
        // A load refused for sign-in leaves the URL in _requestedUrl, so a later reload finds it.
    }

    /// <summary>Creates the session on first use and joins it to the music player's volume and mute.</summary>
    private static WebPlaybackSession EnsureSession()
    {
        if (_session != null) return _session;

        _session = new WebPlaybackSession(Tag, HostLayerName);
        var music = MusicPlayerService.Current;
        music.VolumeChanged += _ => FollowAppVolume();
        music.PropertyChanged += OnMusicPropertyChanged;
        return _session;
    }

    private static void OnMusicPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MusicPlayerService.IsMuted))
            FollowAppVolume();
    }

    /// <summary>
    /// The web sessions of the app share one mixer level (<see cref="AudioSessionNameHelper.RequestWebVolume"/>):
    /// while this engine holds a track, it takes the app volume again after the music player set its own.
    /// </summary>
    private static void FollowAppVolume()
    {
        var session = _session;
        if (session == null || !session.HasActiveTrack) return;
        session.AdoptAppVolume(AppVolumeFor(session.CurrentUrl), MusicPlayerService.Current.IsMuted);
    }

    /// <summary>The item's own volume when it has one, else the shared app volume (web output tops at 100).</summary>
    private static int AppVolumeFor(string? url)
    {
        int volume = (int)Math.Round(MusicPlayerService.Current.Volume);
        if (!string.IsNullOrEmpty(url) && DbHelper.HasCustomVolumeCached(url))
            volume = DbHelper.GetCustomVolumeCached(url) ?? volume;
        return Math.Clamp(volume, 0, WebPlaybackSession.MaxSliderVolume);
    }

    /// <summary>This engine's loaded URL, or the one whose load waits for sign-in.</summary>
    private static string? OwnUrl()
    {
        var session = _session;
        if (session == null) return null;
        return session.CurrentUrl ?? (session.NeedsSignIn ? _requestedUrl : null);
    }

    private static bool OwnIsCurrent(string? own, Video? musicTrack)
        => own != null && (musicTrack == null || _session?.IsPlaying == true || _session?.NeedsSignIn == true);

    /// <summary>The music player's current track when it is a web track.</summary>
    private static Video? MusicWebTrack()
    {
        var music = MusicPlayerService.Current;
        var track = music.CurrentTrack;
        return music.CurrentTrackIsWeb && track != null && WebMediaResolver.IsWebUrl(track.Path) ? track : null;
    }

    private static bool SameItem(string? a, string? b)
        => !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
           && string.Equals(WebMediaResolver.Canonicalize(a), WebMediaResolver.Canonicalize(b), StringComparison.OrdinalIgnoreCase);
}
