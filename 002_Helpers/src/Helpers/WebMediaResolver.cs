using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using VallaTix.Services;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Identifies web-media URLs (YouTube, Spotify, SoundCloud, Vimeo, other pages), collapses them to one
    /// canonical form per item, and resolves their title / artist / thumbnail through the providers' public
    /// oEmbed endpoints, or the page's own &lt;title&gt; and og: tags for other sites.
    /// </summary>
    internal static class WebMediaResolver
    {
        /// <summary>Metadata of one web item, as <see cref="WebMediaCache.Put"/> records it.</summary>
        public sealed class Resolved
        {
            /// <summary>Provider key: "YouTube", "Spotify", "SoundCloud", "Vimeo" or "Web".</summary>
            public string Source { get; set; }

            /// <summary>The provider's own id (video id, track id, "user/track" slug); null for other pages.</summary>
            public string ExternalId { get; set; }

            public string Title { get; set; }
            public string Artist { get; set; }
            public string ProviderName { get; set; }

            /// <summary>Downloaded thumbnail file in <see cref="WebMediaCache.ArtFolder"/>; null if none.</summary>
            public string ThumbnailPath { get; set; }

            /// <summary>Provider thumbnail URL.</summary>
            public string ArtUrl { get; set; }
        }

        /// <summary>
        /// IsAudio decides IsWebAudio / IsWebVideo for every link of the provider, whatever its
        /// extension. OEmbed is a prefix: the escaped canonical URL is appended to it.
        /// </summary>
        private sealed record Provider(string Name, bool IsAudio, string OEmbed);

        private static readonly Provider YouTube = new("YouTube", false, "https://www.youtube.com/oembed?format=json&url=");
        private static readonly Provider Spotify = new("Spotify", true, "https://open.spotify.com/oembed?url=");
        private static readonly Provider SoundCloud = new("SoundCloud", true, "https://soundcloud.com/oembed?format=json&url=");
        private static readonly Provider Vimeo = new("Vimeo", false, "https://vimeo.com/api/oembed.json?url=");

        private static readonly string[] SpotifyTypes = { "track", "album", "playlist", "episode", "show", "artist" };
        private static readonly string[] AudioExtensions = { ".mp3", ".m4a", ".aac", ".flac", ".ogg", ".opus", ".wav", ".wma" };
        private static readonly string[] VideoExtensions = { ".mp4", ".m4v", ".webm", ".mkv", ".mov", ".avi", ".wmv" };

        /// <summary>
        /// A YouTube id is exactly 11 characters from this set. Any other v= value or path segment
        /// is rejected, so such a link falls through to the generic canonical form.
        /// </summary>
        private static readonly Regex YouTubeIdPattern = new("^[A-Za-z0-9_-]{11}$", RegexOptions.Compiled);
        private static readonly Regex MetaTag = new(@"<meta\s[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Only quoted values are captured, so an unquoted attribute such as content=x never
        /// reaches the meta table.
        /// </summary>
        private static readonly Regex Attribute = new(@"([\w:-]+)\s*=\s*(?:""([^""]*)""|'([^']*)')", RegexOptions.Compiled);
        /// <summary>
        /// Singleline lets a title span lines, and the lazy group stops at the first closing tag.
        /// </summary>
        private static readonly Regex TitleTag = new(@"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

        /// <summary>Largest part of a page read for its head tags.</summary>
        private const int MaxPageChars = 1 << 20;

        /// <summary>One client for every lookup, with a short timeout so a slow provider never stalls a view.</summary>
        private static readonly HttpClient Http = CreateClient();

        /// <summary>Artist lookups by canonical URL and when they last ran: one at a time, retried after a while.</summary>
        private static readonly ConcurrentDictionary<string, DateTime> _artistLookups = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A lookup for a URL that ran less than this long ago is skipped. A successful lookup
        /// removes its key.
        /// </summary>
        private static readonly TimeSpan ArtistRetryDelay = TimeSpan.FromMinutes(30);

        /// <summary>Raised with the URL given to <see cref="EnsureArtistAsync"/> once its artist is recorded.</summary>
        public static event Action<string> ArtistResolved;

        private static HttpClient CreateClient()
        {
            // The 8 s timeout applies to each oEmbed, page and thumbnail request alike.
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) PrisarixPlayer");
            client.DefaultRequestHeaders.AcceptLanguage.ParseAdd("en");
            return client;
        }

        /// <summary>True for an absolute http(s) URL.</summary>
        public static bool IsWebUrl(string value) => TryGetWebUri(value, out _);

        /// <summary>Spotify and SoundCloud items, and other URLs naming an audio file.</summary>
        public static bool IsWebAudio(string value) => KindOf(value) == true;

        /// <summary>YouTube and Vimeo items, and other URLs naming a video file.</summary>
        public static bool IsWebVideo(string value) => KindOf(value) == false;

        /// <summary>Short provider label for a web item ("YouTube", "Spotify", ..., "Web"); null for local paths.</summary>
        public static string GetSourceBadgeText(string path)
            => IsWebUrl(path) ? ProviderOf(path)?.Name ?? "Web" : null;

        /// <summary>The artist line shown under a web track's title (from the cache); empty for local files.</summary>
        public static string GetArtistLine(string path)
        {
            // Local paths never consult the cache.
            if (!IsWebUrl(path)) return string.Empty;
            return WebMediaCache.GetLocal(path)?.Artist?.Trim() ?? string.Empty;
        }

        /// <summary>One stable form per item: YouTube links become https://www.youtube.com/watch?v=ID, Spotify links
        /// https://open.spotify.com/TYPE/ID, SoundCloud and Vimeo lose their query; other URLs are trimmed and lose
        /// their fragment. Anything that is not a web URL is returned untouched.</summary>
        public static string Canonicalize(string url)
        {
            // Null and white space come back as given.
            if (string.IsNullOrWhiteSpace(url)) return url;
            string s = url.Trim();

            // spotify:track:ID (the desktop client's "copy URI")
            string[] parts = s.Split(':');
            if (parts.Length == 3 && parts[0].Equals("spotify", StringComparison.OrdinalIgnoreCase)
                && SpotifyTypes.Contains(parts[1].ToLowerInvariant()) && parts[2].Length > 0)
                return $"https://open.spotify.com/{parts[1].ToLowerInvariant()}/{parts[2]}";

            // Returns the original, untrimmed argument, not s.
            if (!TryGetWebUri(s, out Uri uri)) return url;

            string id = YouTubeIdOf(uri);
            if (id != null) return "https://www.youtube.com/watch?v=" + id;

            string spotify = SpotifyPathOf(uri);
            if (spotify != null) return "https://open.spotify.com/" + spotify;

            string host = HostOf(uri);
            string[] segs = Segments(uri);
            if (host == "soundcloud.com" && segs.Length >= 2)
                return "https://soundcloud.com/" + string.Join("/", segs);

            // A numeric id keeps a second segment only when it is hex. "/123/abc12" keeps both
            // segments, while "/123/extra" keeps only "/123".
            if (host == "vimeo.com" && segs.Length >= 1 && segs[0].All(char.IsDigit))
                return "https://vimeo.com/" + string.Join("/", segs.Take(segs.Length > 1 && IsHex(segs[1]) ? 2 : 1));
            // HostOf does not strip "player.", so the embed host is matched separately.
            // "player.vimeo.com/video/ID?h=HASH" becomes "vimeo.com/ID/HASH".
            if (host == "player.vimeo.com" && segs.Length >= 2 && segs[0] == "video" && segs[1].All(char.IsDigit))
            {
                string h = HttpUtility.ParseQueryString(uri.Query)["h"];
                return "https://vimeo.com/" + segs[1] + (IsHex(h) ? "/" + h : string.Empty);
            }

            // The generic form keeps the query and cuts the fragment from the trimmed text, so the
            // host keeps its typed case.
            int hash = s.IndexOf('#');
            return hash >= 0 ? s[..hash] : s;
        }

        /// <summary>Looks a web URL up: the provider's oEmbed answer, then (for other sites, or when it lacks title
        /// or artist) the page's head tags; the thumbnail is downloaded into <see cref="WebMediaCache.ArtFolder"/>.
        /// A failed lookup still returns the provider and a title taken from the URL. Null for non-web input.</summary>
        public static async Task<Resolved> ResolveAsync(string url)
        {
            // Everything below uses the canonical form, so differently written links to one item
            // share the same lookup and thumbnail file.
            string canonical = Canonicalize(url);
            if (!TryGetWebUri(canonical, out Uri uri)) return null;

            // A spotify: URI is already https here, so its provider is found.
            Provider provider = ProviderOf(canonical);
            var r = new Resolved
            {
                Source = provider?.Name ?? "Web",
                ExternalId = ExternalIdOf(uri),
                ProviderName = provider?.Name ?? HostOf(uri),
            };

            // Whether any source gave a non-blank title. It gates both the page lookup and
            // FallbackTitle.
            bool titled = false;
            if (provider != null)
            {
                using JsonDocument doc = await GetJsonAsync(provider.OEmbed + Uri.EscapeDataString(canonical)).ConfigureAwait(false);
                // GetJsonAsync gives null on any failure. A non-object answer is ignored, just
                // like a missing one.
                if (doc != null && doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    JsonElement o = doc.RootElement;
                    // Set returns false for a value that is blank after cleaning, so only a usable
                    // title counts.
                    titled = Set(Str(o, "title"), v => r.Title = v);
                    Set(Str(o, "author_name"), v => r.Artist = v);
                    Set(Str(o, "provider_name"), v => r.ProviderName = v);
                    Set(Str(o, "thumbnail_url"), v => r.ArtUrl = v);
                }
            }

            // Other sites always reach this, because titled is still false. Providers reach it
            // only when title, artist or art is missing.
            if (!titled || string.IsNullOrEmpty(r.Artist) || string.IsNullOrEmpty(r.ArtUrl))
            {
                // Meta is null when the page failed or is not HTML; pageTitle is then unused.
                var (meta, pageTitle) = await GetPageHeadAsync(canonical).ConfigureAwait(false);
                if (meta != null)
                {
                    // og:title wins over twitter:title, which wins over the <title> element.
                    if (!titled) titled = Set(Pick(meta, "og:title", "twitter:title") ?? pageTitle, v => r.Title = v);
                    if (string.IsNullOrEmpty(r.Artist))
                        Set(Pick(meta, "music:musician_description", "twitter:audio:artist_name", "author", "article:author"), v => r.Artist = v);
                    // The image link may be relative, so it is resolved against the page URL.
                    if (string.IsNullOrEmpty(r.ArtUrl))
                        Set(Absolute(uri, Pick(meta, "og:image:secure_url", "og:image", "twitter:image")), v => r.ArtUrl = v);
                    // Only other sites take og:site_name. Providers keep the oEmbed provider_name,
                    // or their own name.
                    if (provider == null) Set(Pick(meta, "og:site_name"), v => r.ProviderName = v);
                }
            }

            if (!titled) r.Title = FallbackTitle(uri, r.ExternalId);
            // A failed download leaves ThumbnailPath null but keeps ArtUrl.
            if (!string.IsNullOrEmpty(r.ArtUrl)) r.ThumbnailPath = await DownloadArtAsync(canonical, r.ArtUrl).ConfigureAwait(false);
            return r;
        }

        /// <summary>Records the artist of a web item that has none in <see cref="WebMediaCache"/> yet (an item not
        /// cached at all is recorded whole), then raises <see cref="ArtistResolved"/>. Never throws.</summary>
        public static async Task EnsureArtistAsync(string canonicalUrl)
        {
            // The throttle key is the canonical form. Cache calls and the event use the argument
            // as given.
            if (!IsWebUrl(canonicalUrl)) return;
            string key = Canonicalize(canonicalUrl);
            try
            {
                WebMediaCache.Entry e = WebMediaCache.GetLocal(canonicalUrl);
                // Skipped when the entry already has an artist, or is Pending or Unavailable.
                if (e != null && (!string.IsNullOrWhiteSpace(e.Artist) || e.Pending || e.Unavailable)) return;

                DateTime now = DateTime.UtcNow;
                // The time is stored before the await, so an overlapping call for the same key
                // inside the delay returns here.
                if (_artistLookups.TryGetValue(key, out DateTime last) && now - last < ArtistRetryDelay) return;
                _artistLookups[key] = now;

                Resolved r = await ResolveAsync(canonicalUrl).ConfigureAwait(false);
                if (r == null) return;

                // Read again, because the cache may have changed during the lookup.
                e = WebMediaCache.GetLocal(canonicalUrl);
                bool recorded;
                if (e == null)
                {
                    // An uncached item is recorded whole. The event fires only when it has an
                    // artist; otherwise the key stays throttled.
                    WebMediaCache.Put(canonicalUrl, r);
                    recorded = !string.IsNullOrWhiteSpace(r.Artist);
                }
                else
                {
                    // The same conditions as above are checked again on the fresh entry, and
                    // SetArtist's result decides.
                    recorded = !e.Pending && !e.Unavailable && string.IsNullOrWhiteSpace(e.Artist)
                               && WebMediaCache.SetArtist(canonicalUrl, r.Artist);
                }
                if (!recorded) return;

                // Cleared on success only, so failed lookups wait out ArtistRetryDelay.
                _artistLookups.TryRemove(key, out _);
                ArtistResolved?.Invoke(canonicalUrl);
            }
            catch { /* best-effort: the artist line just stays empty */ }
        }

        private static bool TryGetWebUri(string value, out Uri uri)
        {
            uri = null;
            if (string.IsNullOrWhiteSpace(value)) return false;
            // Only http and https with a host pass. file: and spotify: inputs are rejected.
            return Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri)
                   && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                   && !string.IsNullOrEmpty(uri.Host);
        }

        /// <summary>True = audio, false = video, null = not a web URL or kind unknown.</summary>
        private static bool? KindOf(string value)
        {
            if (!TryGetWebUri(value, out Uri uri)) return null;
            // A known provider decides the kind before any extension is looked at.
            Provider p = ProviderOf(value);
            if (p != null) return p.IsAudio;
            // Taken from the path, so a query does not hide it: "a.mp3?x=1" counts as audio.
            string ext = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
            if (AudioExtensions.Contains(ext)) return true;
            if (VideoExtensions.Contains(ext)) return false;
            return null;
        }

        private static Provider ProviderOf(string url)
        {
            if (!TryGetWebUri(url, out Uri uri)) return null;
            string host = HostOf(uri);
            // youtu.be must match exactly. youtube.com also matches its subdomains, such as
            // music.youtube.com.
            if (host == "youtu.be" || IsDomain(host, "youtube.com") || IsDomain(host, "youtube-nocookie.com")) return YouTube;
            // spotify.link short links name the provider but have no TYPE/ID path, so they keep
            // the generic canonical form.
            if (IsDomain(host, "spotify.com") || host == "spotify.link") return Spotify;
            if (IsDomain(host, "soundcloud.com")) return SoundCloud;
            if (IsDomain(host, "vimeo.com")) return Vimeo;
            return null;
        }

        /// <summary>
        /// The leading dot keeps "notyoutube.com" from matching "youtube.com".
        /// </summary>
        private static bool IsDomain(string host, string domain)
            => host == domain || host.EndsWith("." + domain, StringComparison.Ordinal);

        /// <summary>Lower-case host without "www." / "m.".</summary>
        private static string HostOf(Uri uri)
        {
            string host = uri.Host.ToLowerInvariant();
            if (host.StartsWith("www.", StringComparison.Ordinal)) return host[4..];
            if (host.StartsWith("m.", StringComparison.Ordinal)) return host[2..];
            return host;
        }

        private static string[] Segments(Uri uri)
            => uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);

        private static bool IsHex(string s) => !string.IsNullOrEmpty(s) && s.All(Uri.IsHexDigit);

        private static string YouTubeIdOf(Uri uri)
        {
            string host = HostOf(uri);
            string[] segs = Segments(uri);
            string id = null;
            if (host == "youtu.be")
                id = segs.FirstOrDefault();
            else if (IsDomain(host, "youtube.com") || IsDomain(host, "youtube-nocookie.com"))
            {
                // /watch must be the only segment. The id then comes from v=, and the other forms
                // take the second segment.
                if (segs.Length == 1 && segs[0] == "watch")
                    id = HttpUtility.ParseQueryString(uri.Query)["v"];
                else if (segs.Length >= 2 && (segs[0] is "shorts" or "embed" or "live" or "v" or "e"))
                    id = segs[1];
            }
            return id != null && YouTubeIdPattern.IsMatch(id) ? id : null;
        }

        /// <summary>"TYPE/ID" for an open.spotify.com item link (with or without intl-xx / embed); null otherwise.</summary>
        private static string SpotifyPathOf(Uri uri)
        {
            string host = HostOf(uri);
            if (host != "open.spotify.com" && host != "play.spotify.com") return null;
            // Only leading locale or embed segments are skipped. "/intl-de/track/ID" and
            // "/embed/track/ID" both become "track/ID".
            var segs = Segments(uri).SkipWhile(s => s.StartsWith("intl-", StringComparison.OrdinalIgnoreCase) || s == "embed").ToArray();
            if (segs.Length < 2) return null;
            string type = segs[0].ToLowerInvariant();
            // An id with any character other than a letter or digit is rejected.
            return SpotifyTypes.Contains(type) && segs[1].All(char.IsLetterOrDigit) ? type + "/" + segs[1] : null;
        }

        private static string ExternalIdOf(Uri uri)
        {
            string yt = YouTubeIdOf(uri);
            if (yt != null) return yt;
            string sp = SpotifyPathOf(uri);
            // Keeps only the id after "TYPE/".
            if (sp != null) return sp[(sp.IndexOf('/') + 1)..];
            string[] segs = Segments(uri);
            string host = HostOf(uri);
            if (host == "soundcloud.com" && segs.Length >= 2) return string.Join("/", segs);
            // Only the numeric id; a private hash is not included.
            if (host == "vimeo.com" && segs.Length >= 1 && segs[0].All(char.IsDigit)) return segs[0];
            return null;
        }

        /// <summary>A title from the URL alone: the last path segment (slug dashes as spaces, no extension),
        /// the provider id, or the host.</summary>
        private static string FallbackTitle(Uri uri, string externalId)
        {
            string last = Segments(uri).LastOrDefault();
            // YouTube and Spotify paths carry no readable name, so the id or the host is used
            // instead.
            if (YouTubeIdOf(uri) != null || SpotifyPathOf(uri) != null || string.IsNullOrEmpty(last) || last == "watch")
                return externalId ?? HostOf(uri);
            string name = Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(last));
            // Slug separators become spaces only when the name has none. "my-song_title.mp3"
            // becomes "my song title".
            if (!name.Contains(' ')) name = name.Replace('-', ' ').Replace('_', ' ');
            return string.IsNullOrWhiteSpace(name) ? HostOf(uri) : name.Trim();
        }

        private static async Task<JsonDocument> GetJsonAsync(string url)
        {
            try
            {
                using HttpResponseMessage resp = await Http.GetAsync(url).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The caller owns and disposes the document. Any HTTP, network or parse failure
                // gives null.
                return JsonDocument.Parse(body);
            }
            catch { return null; }
        }

        /// <summary>The page's meta tags (property/name -> content, first wins) and &lt;title&gt;, read up to the
        /// end of its head. Nulls when the page cannot be had or is not HTML.</summary>
        private static async Task<(Dictionary<string, string> Meta, string Title)> GetPageHeadAsync(string url)
        {
            try
            {
                using HttpResponseMessage resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                string type = resp.Content.Headers.ContentType?.MediaType;
                // A response without a content type is still read.
                if (!resp.IsSuccessStatusCode || (type != null && !type.Contains("html", StringComparison.OrdinalIgnoreCase)))
                    return (null, null);

                using Stream stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                // The body is always decoded as UTF-8, whatever charset the page declares.
                using var reader = new StreamReader(stream, Encoding.UTF8);
                var sb = new StringBuilder();
                char[] buffer = new char[16384];
                int n;
                // The cap is checked before each read, so up to MaxPageChars + 16383 characters
                // can be held.
                while (sb.Length < MaxPageChars && (n = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    sb.Append(buffer, 0, n);
                    // "</head>" is 7 characters, so going 8 back finds a tag split across two
                    // reads.
                    int from = Math.Max(0, sb.Length - n - 8);   // the new text and the end of the previous read
                    if (sb.ToString(from, sb.Length - from).Contains("</head>", StringComparison.OrdinalIgnoreCase)) break;
                }
                string html = sb.ToString();

                var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (Match tag in MetaTag.Matches(html))
                {
                    string name = null, content = null;
                    foreach (Match a in Attribute.Matches(tag.Value))
                    {
                        string attr = a.Groups[1].Value.ToLowerInvariant();
                        string value = a.Groups[2].Success ? a.Groups[2].Value : a.Groups[3].Value;
                        // Within one tag the first naming attribute wins, and the last content
                        // wins.
                        if (attr is "property" or "name" or "itemprop") name ??= value;
                        else if (attr == "content") content = value;
                    }
                    // Across the page, the first tag with a given name wins.
                    if (!string.IsNullOrEmpty(name) && content != null) meta.TryAdd(name, content);
                }
                Match title = TitleTag.Match(html);
                // The title is raw; Set decodes its entities later.
                return (meta, title.Success ? title.Groups[1].Value : null);
            }
            catch { return (null, null); }
        }

        /// <summary>Downloads the thumbnail under the name WebMediaCache's refresh uses; an existing file is kept.</summary>
        private static async Task<string> DownloadArtAsync(string canonical, string artUrl)
        {
            try
            {
                // The name comes from the gallery id of the canonical URL and always ends in .jpg,
                // whatever the image format.
                string path = Path.Combine(WebMediaCache.ArtFolder, MediaGalleryServer.ComputeGalleryMediaId(canonical) + ".web_t2.jpg");
                // An existing file is returned as is, so a changed thumbnail is not fetched again.
                if (File.Exists(path)) return path;
                byte[] bytes = await Http.GetByteArrayAsync(artUrl).ConfigureAwait(false);
                if (bytes == null || bytes.Length == 0) return null;
                Directory.CreateDirectory(WebMediaCache.ArtFolder);
                await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
                return path;
            }
            catch { return null; }
        }

        /// <summary>
        /// Numbers, nulls and objects all count as missing.
        /// </summary>
        private static string Str(JsonElement o, string name)
            => o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>
        /// Names are tried in order, and the first non-blank value wins.
        /// </summary>
        private static string Pick(Dictionary<string, string> meta, params string[] names)
            => names.Select(n => meta.TryGetValue(n, out string v) ? v : null).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

        /// <summary>
        /// Attribute text is raw, so entities such as &amp;amp; in a query are decoded before the
        /// link is resolved.
        /// </summary>
        private static string Absolute(Uri page, string link)
            => !string.IsNullOrWhiteSpace(link) && Uri.TryCreate(page, WebUtility.HtmlDecode(link.Trim()), out Uri u) ? u.AbsoluteUri : null;

        /// <summary>Cleans a text (HTML entities, runs of white space) and passes it on when it is not empty.</summary>
        private static bool Set(string value, Action<string> assign)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            // Example: "Song &amp;\n  Title " becomes "Song & Title".
            string clean = Regex.Replace(WebUtility.HtmlDecode(value), @"\s+", " ").Trim();
            if (clean.Length == 0) return false;
            assign(clean);
            return true;
        }
    }
}
