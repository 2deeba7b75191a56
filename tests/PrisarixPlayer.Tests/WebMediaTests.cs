/*
 * Exercises web-media handling through the app's static services: URL classification and canonical
 * forms, reading page metadata served by a local site, the JSON cache keyed by canonical URL,
 * lists and the music queue, and the Spotify sign-in flag. The tests share process-wide state: the
 * test database, the cache folder, MusicPlayerService.Current and AppSettings values. Tests that
 * touch the player therefore clear its queue before and after. xUnit builds a new instance per
 * test, so each test gets its own _site, disposed afterwards. Its per-path request counts show
 * whether a value came from the cache or from a fresh fetch.
 */
using System.Text.Json;
using PrisarixPlayer.Stubs;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.Services;
using Xunit;

namespace PrisarixPlayer.Tests;

/// <summary>
/// Web media: URL rules, resolution against a web site's stand-in on 127.0.0.1 (the providers' oEmbed endpoints are
/// fixed addresses, so pages on 127.0.0.1 are read as any other web page), the web-media cache in the temp data
/// folder, web URLs in lists and the music queue, the Spotify sign-in gate and sign-out. Playing in WebView2 and the
/// sign-in dialog need the WinUI runtime.
/// </summary>
public sealed class WebMediaTests : IDisposable
{
    /// <summary>
    /// Serves canned bodies by path and counts requests per path; BaseUrl ends with a slash, as the
    /// "art/nd.jpg" concatenation relies on.
    /// </summary>
    private readonly WebSiteStandIn _site = new();

    public WebMediaTests() => TestDb.Ensure();

    public void Dispose() => _site.Dispose();

    /// <summary>
    /// Rebuilds the path where the cache writes an entry: the parent folder of ArtFolder, named by
    /// the gallery media id of the URL. Pass the canonical form, since the id is computed from the
    /// string exactly as given.
    /// </summary>
    private static string CacheFileFor(string canonicalUrl) =>
        Path.Combine(Path.GetDirectoryName(WebMediaCache.ArtFolder)!, MediaGalleryServer.ComputeGalleryMediaId(canonicalUrl) + ".json");

    /// <summary>
    /// Wraps head markup in a minimal HTML document, so each test writes only the tags it cares
    /// about.
    /// </summary>
    private static string Page(string head) => $"<!doctype html><html><head>{head}</head><body>...</body></html>";

    [Fact]
    public async Task WebUrlAddedToAList_IsResolvedCachedAndShownWithItsBadgeAndArtist()
    {
        // Served unchanged and later compared with the thumbnail file, proving the picture was
        // downloaded byte for byte.
        byte[] art = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3];
        _site.Serve("/art/nd.jpg", "image/jpeg", art);
        // The head mixes quote styles, puts content before property, and has an entity and a line
        // break in og:title. The expected "Night & Drive (live)" shows that entities decode,
        // whitespace runs collapse to one space, and og:title wins over <title>. The relative
        // og:image resolves against BaseUrl.
        string page = _site.Serve("/watch/night-drive", "text/html; charset=utf-8", Page(
            "<title>ignored</title>" +
            "<meta content=\"Night &amp; Drive\n  (live)\" property=\"og:title\">" +
            "<meta name='author' content='The Band'>" +
            "<meta property=\"og:image\" content=\"/art/nd.jpg\">" +
            "<meta property=\"og:site_name\" content=\"Local Tube\">"));
        // The list keeps this URL with its fragment, but the cache entry's Url is the page without
        // it.
        string url = page + "#t=30";

        // The context menu's "Add to list" > "New list", then the list played in Music.
        await DbHelper.CreatePlaylistOnly("Web finds", null, null, null);
        await DbHelper.AddToPlaylist("Web finds", url);
        var paths = await DbHelper.GetVideosForPlaylist("Web finds");
        Assert.Equal(new[] { url }, paths);
        // Before any lookup the artist line is empty, so building the queue fetches nothing by
        // itself.
        var video = Assert.Single(MusicQueueLauncher.BuildFromPaths(paths));
        Assert.True(video.IsWebItem);
        Assert.Equal("Web", video.SourceBadgeText);
        Assert.Equal(string.Empty, WebMediaResolver.GetArtistLine(url));

        string raised = null;
        Action<string> onArtist = u => raised = u;
        // ArtistResolved is static, so the handler is removed in finally to keep it from firing in
        // other tests.
        WebMediaResolver.ArtistResolved += onArtist;
        try { await WebMediaResolver.EnsureArtistAsync(url); }
        finally { WebMediaResolver.ArtistResolved -= onArtist; }

        // The event carries the URL as passed, fragment included, not its canonical form.
        Assert.Equal(url, raised);
        // The Video built before resolution now reports the resolved title.
        Assert.Equal("Night & Drive (live)", video.Title);
        Assert.Equal("The Band", WebMediaResolver.GetArtistLine(url));
        var entry = WebMediaCache.GetLocal(url);
        Assert.Equal(page, entry.Url);
        Assert.Equal(("Web", "Local Tube"), (entry.Source, entry.ProviderName));
        Assert.Equal(_site.BaseUrl + "art/nd.jpg", entry.ArtUrl);
        Assert.Equal(art, File.ReadAllBytes(entry.ThumbnailPath));
        Assert.True(File.Exists(CacheFileFor(page)));

        // A second look-up comes from the cache.
        await WebMediaResolver.EnsureArtistAsync(url);
        // Asking by the fragment-free page finds the same entry, and request counts of one show
        // the second call used the cache.
        Assert.Equal("The Band", WebMediaResolver.GetArtistLine(page));
        Assert.Equal(1, _site.Requests("/watch/night-drive"));
        Assert.Equal(1, _site.Requests("/art/nd.jpg"));
    }

    [Fact]
    public void WebUrlInAList_BecomesAQueueEntryTheMusicPlayerTakes()
    {
        // MusicViewModel.PlayPlaylist builds the queue so.
        var queue = MusicQueueLauncher.BuildFromPaths(new[] { "https://youtu.be/dQw4w9WgXcQ", "/nowhere/notes.txt", "" });
        var track = Assert.Single(queue);
        Assert.True(MusicPlayerService.IsQueueable(track));
        Assert.True(track.IsVideo);
        Assert.Equal("YouTube", track.SourceBadgeText);
    }

    [Fact]
    public void AWebTrackReachesItsPlaybackSessionInCanonicalForm()
    {
        // A queue taken without playing hands its web track to the session, which loads it on Play; the host page
        // (web_item_host.html) knows only the canonical forms.
        var player = MusicPlayerService.Current;
        // ClearQueue both here and in finally, because the player is a shared singleton.
        player.ClearQueue();
        try
        {
            player.PlayQueue(new[] { new Video("https://www.youtube.com/shorts/dQw4w9WgXcQ") }, autoPlay: false);
            // The shorts path arrives at the session rewritten to the watch?v= form.
            Assert.Equal("https://www.youtube.com/watch?v=dQw4w9WgXcQ", player.WebSession.LastRequestedUrl);
        }
        finally
        {
            player.ClearQueue();
        }
    }

    /// <summary>
    /// Rules shown by the cases: whitespace is trimmed, and fragments and extra query parameters
    /// are dropped. Host variants fold into one host, and a short YouTube id is still kept.
    /// spotify: URIs and locale or embed segments become plain open.spotify.com links. Vimeo's h=
    /// value moves into the path. Other web URLs keep their query. Local paths stay unchanged.
    /// </summary>
    [Theory]
    [InlineData(" https://youtu.be/dQw4w9WgXcQ?t=42 ", "https://www.youtube.com/watch?v=dQw4w9WgXcQ")]
    [InlineData("https://m.youtube.com/watch?v=dQw4w9WgXcQ&list=PL1&index=2", "https://www.youtube.com/watch?v=dQw4w9WgXcQ")]
    [InlineData("https://www.youtube.com/shorts/dQw4w9WgXcQ", "https://www.youtube.com/watch?v=dQw4w9WgXcQ")]
    [InlineData("https://www.youtube-nocookie.com/embed/dQw4w9WgXcQ?autoplay=1", "https://www.youtube.com/watch?v=dQw4w9WgXcQ")]
    [InlineData("https://www.youtube.com/watch?v=tooShort#x", "https://www.youtube.com/watch?v=tooShort")]
    [InlineData("spotify:track:4uLU6hMCjMI75M1A2tKUQC", "https://open.spotify.com/track/4uLU6hMCjMI75M1A2tKUQC")]
    [InlineData("https://open.spotify.com/intl-de/track/4uLU6hMCjMI75M1A2tKUQC?si=abc", "https://open.spotify.com/track/4uLU6hMCjMI75M1A2tKUQC")]
    [InlineData("https://open.spotify.com/embed/album/1DFixLWuPkv3KT3TnV35m3", "https://open.spotify.com/album/1DFixLWuPkv3KT3TnV35m3")]
    [InlineData("https://m.soundcloud.com/artist/track-name?in=set", "https://soundcloud.com/artist/track-name")]
    [InlineData("https://vimeo.com/76979871/abc123ef?share=copy", "https://vimeo.com/76979871/abc123ef")]
    [InlineData("https://player.vimeo.com/video/76979871?h=abc123ef&autoplay=1", "https://vimeo.com/76979871/abc123ef")]
    [InlineData("http://127.0.0.1:8080/a/song.mp3?x=1#frag", "http://127.0.0.1:8080/a/song.mp3?x=1")]
    [InlineData("/music/local.mp3", "/music/local.mp3")]
    [InlineData(@"C:\Music\a.mp3", @"C:\Music\a.mp3")]
    public void Canonicalize_GivesOneFormPerItem(string url, string canonical)
        => Assert.Equal(canonical, WebMediaResolver.Canonicalize(url));

    /// <summary>
    /// Only http and https count as web: ftp links and spotify: URIs do not, although Canonicalize
    /// rewrites the latter. Extension checks ignore case and the query string (Song.MP3?dl=1). Host
    /// matching is exact, so notyoutube.com is plain Web. A page with no media extension is neither
    /// audio nor video.
    /// </summary>
    [Theory]
    [InlineData("https://youtu.be/dQw4w9WgXcQ", true, false, true, "YouTube")]
    [InlineData("https://open.spotify.com/track/4uLU6hMCjMI75M1A2tKUQC", true, true, false, "Spotify")]
    [InlineData("https://spotify.link/abc", true, true, false, "Spotify")]
    [InlineData("https://soundcloud.com/a/b", true, true, false, "SoundCloud")]
    [InlineData("https://vimeo.com/1", true, false, true, "Vimeo")]
    [InlineData("https://example.org/files/Song.MP3?dl=1", true, true, false, "Web")]
    [InlineData("https://example.org/clip.webm", true, false, true, "Web")]
    [InlineData("https://example.org/page", true, false, false, "Web")]
    [InlineData("https://notyoutube.com/watch?v=dQw4w9WgXcQ", true, false, false, "Web")]
    [InlineData("ftp://example.org/a.mp3", false, false, false, null)]
    [InlineData("spotify:track:4uLU6hMCjMI75M1A2tKUQC", false, false, false, null)]
    [InlineData("/home/u/Music/a.mp3", false, false, false, null)]
    [InlineData(@"C:\Music\a.mp3", false, false, false, null)]
    [InlineData("", false, false, false, null)]
    public void UrlRules_TellWebItemsTheirKindAndSource(string value, bool web, bool audio, bool video, string badge)
    {
        Assert.Equal(web, WebMediaResolver.IsWebUrl(value));
        Assert.Equal(audio, WebMediaResolver.IsWebAudio(value));
        Assert.Equal(video, WebMediaResolver.IsWebVideo(value));
        Assert.Equal(badge, WebMediaResolver.GetSourceBadgeText(value));
    }

    [Fact]
    public async Task Resolve_FallsBackToTheTitleTagThenTheUrl()
    {
        // The title tag's line break, runs of spaces and &quot; entities collapse to A plain
        // "page". With no site name, the provider falls back to the host. /missing.jpg is never
        // served, so ArtUrl is kept but ThumbnailPath stays null.
        string titled = _site.Serve("/p/plain", "text/html", Page("<title>\n  A   plain &quot;page&quot; </title><meta property='og:image' content='/missing.jpg'>"));
        var r = await WebMediaResolver.ResolveAsync(titled);
        Assert.Equal(("Web", "A plain \"page\"", "127.0.0.1"), (r.Source, r.Title, r.ProviderName));
        Assert.Null(r.Artist);
        Assert.Equal(_site.BaseUrl + "missing.jpg", r.ArtUrl);
        Assert.Null(r.ThumbnailPath);   // the picture could not be had

        // For a media file the title comes from the file name: the extension is dropped and the
        // hyphen and underscore become spaces.
        string file = _site.Serve("/media/My-Song_01.mp3", "audio/mpeg", new byte[] { 1, 2, 3 });
        r = await WebMediaResolver.ResolveAsync(file);
        Assert.Equal(("Web", "My Song 01"), (r.Source, r.Title));
        Assert.Null(r.ExternalId);

        // An unserved path still gets a title from its last segment, with the query removed and
        // the hyphen turned into a space.
        r = await WebMediaResolver.ResolveAsync(_site.BaseUrl + "gone/lost-track?x=1");
        Assert.Equal("lost track", r.Title);

        // A local path is not web media, so nothing is resolved.
        Assert.Null(await WebMediaResolver.ResolveAsync("/music/local.mp3"));
    }

    [Fact]
    public async Task EnsureArtist_FillsOnlyAMissingArtistAndWaitsBeforeAskingAgain()
    {
        string page = _site.Serve("/song", "text/html", Page("<meta property='og:title' content='Page title'><meta name='author' content='Found Artist'>"));
        // Seeds a cached title with no artist, so the lookup must add the page's author while
        // keeping "Kept title" over the page's og:title.
        WebMediaCache.Put(page, new WebMediaResolver.Resolved { Source = "Web", Title = "Kept title" });
        string raised = null;
        Action<string> onArtist = u => raised = u;
        WebMediaResolver.ArtistResolved += onArtist;
        try
        {
            await WebMediaResolver.EnsureArtistAsync(page + "#a");
            Assert.Equal(page + "#a", raised);
            Assert.Equal(("Kept title", "Found Artist"), (WebMediaCache.GetLocal(page).Title, WebMediaCache.GetLocal(page).Artist));
            // Reads the JSON file itself, proving the artist reached disk and not only memory.
            Assert.Equal("Found Artist", JsonSerializer.Deserialize<WebMediaCache.Entry>(File.ReadAllText(CacheFileFor(page))).Artist);

            // A page with no artist: nothing recorded, no event, and no new request before the retry delay.
            string bare = _site.Serve("/bare", "text/html", Page("<title>Bare</title>"));
            raised = null;
            await WebMediaResolver.EnsureArtistAsync(bare);
            // Two back-to-back calls on a page with no author.
            await WebMediaResolver.EnsureArtistAsync(bare);
            Assert.Null(raised);
            Assert.Equal(("Bare", null), (WebMediaCache.GetLocal(bare).Title, WebMediaCache.GetLocal(bare).Artist));
            // One request in all means the failed lookup was remembered and the second call did
            // not fetch.
            Assert.Equal(1, _site.Requests("/bare"));
        }
        finally { WebMediaResolver.ArtistResolved -= onArtist; }
    }

    [Fact]
    public void CacheWriters_PersistUnderTheCanonicalKey()
    {
        const string canonical = "https://www.youtube.com/watch?v=Ab3_-xYz901";
        // Stored by the short link; every writer below resolves to the same canonical entry.
        WebMediaCache.Put("https://youtu.be/Ab3_-xYz901", new WebMediaResolver.Resolved { Source = "YouTube", ExternalId = "Ab3_-xYz901", Title = "Clip" });

        // SetArtist reports true only when it changes the entry: a repeated value or a blank one
        // returns false.
        Assert.True(WebMediaCache.SetArtist("https://m.youtube.com/watch?v=Ab3_-xYz901&t=5", "Someone"));
        Assert.False(WebMediaCache.SetArtist(canonical, "Someone"));
        Assert.False(WebMediaCache.SetArtist(canonical, " "));
        Assert.True(WebMediaCache.SetDurationSec("https://youtu.be/Ab3_-xYz901", 215));
        // A zero duration is refused, leaving the stored 215.
        Assert.False(WebMediaCache.SetDurationSec(canonical, 0));

        var saved = JsonSerializer.Deserialize<WebMediaCache.Entry>(File.ReadAllText(CacheFileFor(canonical)));
        Assert.Equal((canonical, "Clip", "Someone", 215), (saved.Url, saved.Title, saved.Artist, saved.DurationSec));
        // An id never stored gives null, not an empty entry.
        Assert.Null(WebMediaCache.GetLocal("https://youtu.be/zzzzzzzzzzz"));

        // 215 s is 3 min 35 s, giving 3:35. 3725 s is 1 h plus 125 s, giving 1:02:05. Zero gives
        // null.
        Assert.Equal("3:35", WebMediaCache.FormatDuration(saved.DurationSec));
        Assert.Equal("1:02:05", WebMediaCache.FormatDuration(3725));
        Assert.Null(WebMediaCache.FormatDuration(0));
    }

    [Fact]
    public void SignInGate_AnswersForTheMusicPlayersWebTrack()
    {
        // The music player holds a Spotify track (prepared: loading it needs WebView2), the user is signed out.
        var player = MusicPlayerService.Current;
        player.ClearQueue();
        var track = Assert.Single(MusicQueueLauncher.BuildFromPaths(new[] { "https://open.spotify.com/track/4uLU6hMCjMI75M1A2tKUQC" }));
        player.Queue.Add(track);
        // Prepared without autoPlay, so the Spotify track is current but not active.
        player.PlayIndex(0, autoPlay: false);
        // Signed out, which together with a current Spotify track raises the gate.
        AppSettings.Values.SaveString("SpotifySignedIn", "0");

        // MusicPage's gate shows; the URL that Settings' sign-in reloads is this track.
        Assert.True(WebPlaybackEngine.NeedsSignIn);
        Assert.Equal(track.Path, WebPlaybackEngine.CurrentUrl);
        Assert.False(WebPlaybackEngine.HasActiveTrack);

        // With the queue empty there is no current web track, so the gate and CurrentUrl clear.
        player.ClearQueue();
        Assert.False(WebPlaybackEngine.NeedsSignIn);
        Assert.Null(WebPlaybackEngine.CurrentUrl);
    }

    [Fact]
    public async Task SpotifySignOut_ForgetsTheRememberedSession()
    {
        // What SpotifyAuthHelper.SignInAsync records after the login dialog (which needs WebView2).
        AppSettings.Values.SaveString("SpotifySignedIn", "1");
        Assert.True(SpotifyAuthHelper.IsSignedIn);
        Assert.False(WebPlaybackEngine.NeedsSignIn);

        await SpotifyAuthHelper.SignOutAsync();   // Settings' sign-out button

        Assert.False(SpotifyAuthHelper.IsSignedIn);
        // Reads settings.json from disk to prove sign-out saved the "0" flag, not only changed the
        // value in memory.
        var saved = File.ReadAllText(Path.Combine(AppSettings.LocalDataFolder, "settings.json"));
        Assert.Contains("\"SpotifySignedIn\":\"0\"", saved);
    }
}
