/*
 * Runs the one static MediaGalleryServer instance against media files written to a temporary
 * folder and checks what it answers over HTTP: the page and the JSON listing, paging, falling back
 * to another port, byte ranges, the thumbnail cache, home rails, missing-file rows, and the pages
 * as rendered by headless chromium. Each test writes its files with NewMedia, sets gallery state
 * through the Set* calls, then calls Start with a port from FreePort. It queries through Url, Json
 * and Get, which read Server.Port at call time. xunit builds a new instance per test and calls
 * Dispose after it, so every test starts the server itself.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Services;
using Xunit;

namespace PrisarixPlayer.Tests;

/// <summary>
/// MediaGalleryServer on 127.0.0.1 with media files the tests write, asked as its pages ask it (the pages are
/// served from Assets/MediaGallery of the build output). TestGalleryPage, WebMediaViewerPage and
/// ExternalFolderGridDialog are WinUI views: the tests set the server up as TestGalleryPage does.
/// </summary>
public sealed class GalleryServerTests : IDisposable
{
    private static readonly MediaGalleryServer Server = MediaGalleryServer.Instance;
    /// <summary>
    /// The ten-second timeout makes a hung server fail the test instead of stalling the run.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly string _folder = Directory.CreateTempSubdirectory("prisarix-gallery-").FullName;

    public GalleryServerTests() => TestDb.Ensure();

    public void Dispose()
    {
        // A running server keeps its port when Start is called again, so stopping here lets the
        // next test bind the port it asks for.
        Server.Stop();
        _http.Dispose();
    }

    /// <summary>
    /// Byte i of the file holds i, cast to byte and so wrapping past 255. The range test relies on
    /// this: for a 100-byte file, bytes=10-19 must return the values 10 to 19.
    /// </summary>
    private string NewMedia(string name, int size = 10)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)i).ToArray());
        return path;
    }

    /// <summary>
    /// Binding port 0 lets the OS choose a free loopback port, which is read back and then released
    /// for the server to take.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Server.Port can differ from the port passed to Start, so URLs are built from the port the
    /// server actually holds.
    /// </summary>
    private string Url(string path) => $"http://127.0.0.1:{Server.Port}{path}";

    private async Task<JObject> Json(string path) => JObject.Parse(await _http.GetStringAsync(Url(path)));

    private async Task<HttpResponseMessage> Get(string path, string range = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, Url(path));
        // TryAddWithoutValidation sends the header exactly as written, so reversed or out-of-range
        // values such as "bytes=20-10" reach the server without the client's header parser
        // checking them.
        if (range != null) request.Headers.TryAddWithoutValidation("Range", range);
        return await _http.SendAsync(request);
    }

    /// <summary>
    /// Uses the server's own id function, so expected ids and URLs match what the server emits for
    /// each path.
    /// </summary>
    private static string Id(string path) => MediaGalleryServer.ComputeGalleryMediaId(path);

    [Fact]
    public async Task TheGalleryPageAndTheItemsWithTheirMetadataAreServed()
    {
        var photo = NewMedia("photo.jpg");
        var clip = NewMedia("clip_sbs.mp4");
        var song = NewMedia("song.mp3");
        // This path is never created, so the tracked folder reads as missing.
        var gone = Path.Combine(_folder, "followed-gone");
        Server.SetGalleryKind("trackingList");
        Server.SetGalleryTitle("Road trip");
        Server.SetGalleryCanReorder(true);
        Server.SetGalleryHasCustomOrder(true);
        Server.SetGalleryCustomOrderIndex(new Dictionary<string, int> { [song] = 0, [photo] = 1 });
        Server.SetGalleryRatedState(4, null);
        Server.SetGalleryTrackingState(gone, false);
        var meta = new Dictionary<string, MediaGalleryServer.MediaMeta> { [clip] = new("1:23", true) };
        // The list holds photo twice, the second time upper-cased, plus an empty path, yet the
        // total asserted below is 3. The server drops the empty entry and the duplicate that
        // differs only in case, and keeps the order photo, clip, song.
        Assert.True(Server.Start(FreePort(), new[] { photo, clip, song, photo.ToUpperInvariant(), "" }, meta));

        var page = await _http.GetAsync(Url("/gallery.html"));
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Equal("text/html", page.Content.Headers.ContentType.MediaType);
        Assert.Contains("/api/media", await page.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, (await _http.GetAsync(Url("/"))).StatusCode);

        var media = await Json("/api/media");
        Assert.Equal(3, (int)media["total"]);
        Assert.Equal("Road trip", (string)media["title"]);
        Assert.Equal("trackingList", (string)media["kind"]);
        // hasAudioOrVideo comes out true because the clip and the song are listed.
        Assert.True((bool)media["canReorder"] && (bool)media["hasCustomOrder"] && (bool)media["hasAudioOrVideo"]);
        Assert.Equal(4, (int)media["ratedStar"]);
        Assert.False((bool)media["trackingFolderExists"]);
        Assert.Contains(gone, (string)media["trackingFolderMissingMessage"]);

        var items = media["items"].ToDictionary(i => (string)i["name"]);
        // Items stay in the order given to Start even though the custom order index puts the song
        // first.
        Assert.Equal(new[] { "photo.jpg", "clip_sbs.mp4", "song.mp3" }, items.Keys);
        Assert.Equal(("image", "video", "audio"), ((string)items["photo.jpg"]["kind"], (string)items["clip_sbs.mp4"]["kind"], (string)items["song.mp3"]["kind"]));
        var c = items["clip_sbs.mp4"];
        Assert.Equal(Id(clip), (string)c["id"]);
        Assert.Equal($"/api/file/{Id(clip)}", (string)c["url"]);
        // providerName is the folder that holds the file.
        Assert.Equal(_folder, (string)c["providerName"]);
        Assert.Equal("1:23", (string)c["duration"]);
        Assert.True((bool)c["favorite"]);
        Assert.False((bool)items["photo.jpg"]["favorite"]);
        // The "_sbs" in the file name is what yields the SBS_LR stereo mode.
        Assert.Equal("SBS_LR", (string)c["stereo"]);
        Assert.Equal(0, (int)items["song.mp3"]["customOrderIndex"]);
        // The clip has no entry in the custom order dictionary, so its index is null rather than a
        // number.
        Assert.Equal(JTokenType.Null, c["customOrderIndex"].Type);

        // With offset=1 and limit=1 only the second item comes back, but total still counts all 3.
        // Without a limit, offset=1 returns the rest.
        var page2 = await Json("/api/media?offset=1&limit=1");
        Assert.Equal(new[] { "clip_sbs.mp4" }, page2["items"].Select(i => (string)i["name"]));
        Assert.Equal(3, (int)page2["total"]);
        Assert.Equal(new[] { "clip_sbs.mp4", "song.mp3" }, (await Json("/api/media?offset=1"))["items"].Select(i => (string)i["name"]));

        var strings = await Json("/api/strings");
        Assert.Equal("FullScreen".GetLocalized(), (string)strings["FullScreen"]);
    }

    [Fact]
    public async Task TheServerTakesTheNextFreePortUpdatesItsItemsWhileRunningAndStops()
    {
        int preferred = FreePort();
        // Holding the preferred port with a listener forces Start to pick another port, asserted
        // to lie between preferred+1 and preferred+49.
        var taken = new TcpListener(IPAddress.Loopback, preferred);
        taken.Start();
        try
        {
            Assert.True(Server.Start(preferred, new[] { NewMedia("a.jpg") }));
            Assert.True(Server.IsRunning);
            Assert.NotEqual(preferred, Server.Port);
            Assert.InRange(Server.Port, preferred + 1, preferred + 49);
        }
        finally { taken.Stop(); }

        int port = Server.Port;
        // Start on a running server keeps the current port and replaces the items, so the total
        // becomes 2.
        Assert.True(Server.Start(FreePort(), new[] { NewMedia("b.jpg"), NewMedia("c.jpg") }));
        Assert.Equal(port, Server.Port);
        Assert.Equal(2, (int)(await Json("/api/media"))["total"]);

        Server.Stop();
        Assert.False(Server.IsRunning);
        // A new client has no pooled connection from earlier requests, so it must open a
        // connection, which the stopped server refuses.
        using var fresh = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        await Assert.ThrowsAsync<HttpRequestException>(() => fresh.GetAsync(Url("/api/media")));
    }

    [Fact]
    public async Task MediaIsStreamedByRangeAndBadRequestsAreRefused()
    {
        var clip = NewMedia("clip.mp4", 100);
        var gone = NewMedia("gone.mp4");
        Server.Start(FreePort(), new[] { clip, gone });
        // Deleting the file after Start leaves the server knowing its id while the file is gone,
        // which must give 404.
        File.Delete(gone);

        var whole = await Get($"/api/file/{Id(clip)}");
        Assert.Equal(HttpStatusCode.OK, whole.StatusCode);
        Assert.Equal("video/mp4", whole.Content.Headers.ContentType.MediaType);
        Assert.Equal("bytes", whole.Headers.AcceptRanges.Single());
        Assert.Equal(100, (await whole.Content.ReadAsByteArrayAsync()).Length);

        // Range ends are inclusive: 10-19 is 10 bytes, echoed as "bytes 10-19/100".
        var part = await Get($"/api/file/{Id(clip)}", "bytes=10-19");
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal("bytes 10-19/100", part.Content.Headers.ContentRange.ToString());
        Assert.Equal(Enumerable.Range(10, 10).Select(i => (byte)i), await part.Content.ReadAsByteArrayAsync());

        // An open end means up to the last byte, so 95- returns 95 to 99.
        var tail = await Get($"/api/file/{Id(clip)}", "bytes=95-");
        Assert.Equal(HttpStatusCode.PartialContent, tail.StatusCode);
        Assert.Equal(new byte[] { 95, 96, 97, 98, 99 }, await tail.Content.ReadAsByteArrayAsync());

        foreach (var bad in new[] { "bytes=100-", "bytes=50-100", "bytes=20-10" })
        {
            var refused = await Get($"/api/file/{Id(clip)}", bad);
            Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, refused.StatusCode);
            Assert.Equal("bytes */100", refused.Content.Headers.ContentRange.ToString());
        }

        Assert.Equal(HttpStatusCode.NotFound, (await Get("/api/file/000000000000")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Get($"/api/file/{Id(gone)}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Get("/api/thumb/000000000000")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Get("/nothing-here")).StatusCode);

        // A CORS preflight is answered with 204 and must allow the Range header.
        var preflight = await _http.SendAsync(new HttpRequestMessage(HttpMethod.Options, Url("/api/media")));
        Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
        Assert.Contains("Range", preflight.Headers.GetValues("Access-Control-Allow-Headers").Single());
    }

    /// <summary>Making a thumbnail decodes with WinRT (Windows only); a cached one is served from disk here.</summary>
    [Fact]
    public async Task AThumbnailStampedForItsSourceIsServedFromTheDiskCacheAndDroppedWhenTheSourceChanges()
    {
        var photo = NewMedia("cover.jpg");
        Server.Start(FreePort(), new[] { photo });
        var cached = ThumbnailCache.FileFor(Id(photo), ".jpg");
        // Stamp ties the thumbnail bytes to the current state of photo, so the cached file is only
        // served while the source is unchanged.
        var thumb = ThumbnailCache.Stamp(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }, photo);
        File.WriteAllBytes(cached, thumb);

        var hit = await Get($"/api/thumb/{Id(photo)}");
        Assert.Equal("image/jpeg", hit.Content.Headers.ContentType.MediaType);
        Assert.Equal(thumb, await hit.Content.ReadAsByteArrayAsync());

        // Changing the source invalidates the stamp, so the cached file is deleted and different
        // bytes are served.
        File.AppendAllText(photo, "edited");
        var after = await Get($"/api/thumb/{Id(photo)}");
        Assert.NotEqual(thumb, await after.Content.ReadAsByteArrayAsync());
        Assert.False(File.Exists(cached));
    }

    [Fact]
    public async Task HomeRailsNameTheirItemsByGalleryId()
    {
        var a = NewMedia("a.mp4");
        var b = NewMedia("b.jpg");
        Server.SetHomeRails(new[]
        {
            new MediaGalleryServer.HomeRail("Library", "library", new[] { a, b }),
            new MediaGalleryServer.HomeRail("Favorites", "favorites", new[] { b, "" }, "\uE734", "#FFFF2D88"),
        });
        Server.Start(FreePort(), new[] { a, b });

        var rows = (JArray)(await Json("/api/home"))["rows"];
        // Rails live on the shared static server, so they are cleared at once so later tests do
        // not see them.
        Server.SetHomeRails(null);

        Assert.Equal(new[] { "library", "favorites" }, rows.Select(r => (string)r["kind"]));
        Assert.Equal(new[] { Id(a), Id(b) }, rows[0]["ids"].Values<string>());
        Assert.Equal(new[] { Id(b) }, rows[1]["ids"].Values<string>());
        Assert.Equal("#FFFF2D88", (string)rows[1]["color"]);
    }

    [Fact]
    public async Task TheMissingFilesTableReadsItsCountsAndPagesOfRows()
    {
        var paths = new[] { "/gallery-gone/1.mp4", "/gallery-gone/2.mp4", "/gallery-gone/3.mp4" };
        // The database is shared with other tests that record missing rows too, so the counts
        // below are checked as lower bounds.
        await DbHelper.RecordMissingMediaAsync("History", paths);
        Server.Start(FreePort(), Array.Empty<string>());

        var summary = await Json("/api/missing/summary");
        Assert.True((int)summary["total"] >= 3);
        Assert.True((int)summary["sections"]["History"] >= 3);

        var page = await Json("/api/missing/rows?section=History&offset=1&limit=1");
        Assert.Equal("History", (string)page["sectionFilter"]);
        Assert.True((int)page["totalCount"] >= 3);
        var row = ((JArray)page["rows"]).Single();
        Assert.Contains((string)row["Path"], paths);
        Assert.Equal(new[] { "History" }, row["SectionsList"].Values<string>());

        // Without a section parameter the filter reads "All".
        Assert.Equal("All", (string)(await Json("/api/missing/rows"))["sectionFilter"]);
        // A limit of 0 falls back to 100, and 100000 is capped at 500.
        Assert.Equal(100, (int)(await Json("/api/missing/rows?limit=0"))["limit"]);
        Assert.Equal(500, (int)(await Json("/api/missing/rows?limit=100000"))["limit"]);
    }

    [Fact]
    public void TheExternalFolderWatcherFollowsOneExistingFolder()
    {
        var first = Directory.CreateDirectory(Path.Combine(_folder, "first")).FullName;
        var second = Directory.CreateDirectory(Path.Combine(_folder, "second")).FullName;
        try
        {
            ExternalFolderWatcher.Start(first);
            Assert.Equal(first, ExternalFolderWatcher.CurrentFolder);
            // Starting on a second folder replaces the first; only one folder is followed at a
            // time.
            ExternalFolderWatcher.Start(second);
            Assert.Equal(second, ExternalFolderWatcher.CurrentFolder);

            // A folder that does not exist stops the watching and clears the current folder.
            ExternalFolderWatcher.Start(Path.Combine(_folder, "not-there"));
            Assert.False(ExternalFolderWatcher.IsWatching);
            Assert.Null(ExternalFolderWatcher.CurrentFolder);
        }
        finally { ExternalFolderWatcher.Stop(); }
    }

    /// <summary>Debian's chromium, headless, loads the pages from the running server (no WebView2 host: no messages).</summary>
    [Fact]
    public async Task ThePagesListTheItemsInAHeadlessBrowser()
    {
        var photo = NewMedia("sunset.jpg");
        var clip = NewMedia("holiday.mp4");
        await DbHelper.RecordMissingMediaAsync("Library", new[] { "/gallery-gone/lost-in-browser.mp4" });
        // These setters overwrite gallery kind and custom-order state that earlier tests left on
        // the shared server.
        Server.SetGalleryKind("library");
        Server.SetGalleryHasCustomOrder(false);
        Server.Start(FreePort(), new[] { photo, clip });

        var gallery = Dom("/gallery.html");
        Assert.Contains($"data-id=\"{Id(photo)}\"", gallery);
        Assert.Contains(">holiday.mp4</div>", gallery);

        var viewer = Dom("/MediaViewer.html");
        Assert.Contains($"src=\"/api/file/{Id(photo)}\"", viewer);
        // The viewer's position text, first of two items.
        Assert.Contains("1 / 2", viewer);

        Assert.Contains("/gallery-gone/lost-in-browser.mp4", Dom("/missing.html"));
    }

    private string Dom(string page) => Browse(Url(page));

    /// <summary>The DOM of <paramref name="url"/> once headless chromium has run its scripts (also the VR page's test).</summary>
    internal static string Browse(string url)
    {
        // Each run gets its own chromium profile directory, deleted afterwards; an IOException on
        // delete is ignored.
        var profile = Directory.CreateTempSubdirectory("prisarix-chromium-").FullName;
        // --virtual-time-budget lets page scripts and timers run for 2000 ms of virtual time, and
        // --dump-dom then prints the resulting DOM to stdout.
        var start = new ProcessStartInfo("chromium",
            $"--headless --no-sandbox --disable-gpu --user-data-dir={profile} --virtual-time-budget=2000 --dump-dom {url}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var browser = Process.Start(start);
        // Both output streams are read asynchronously before waiting, so a full pipe cannot block
        // chromium from exiting.
        var dom = browser.StandardOutput.ReadToEndAsync();
        browser.StandardError.ReadToEndAsync();
        // After 60 s the whole process tree is killed; the assertion comes after the profile
        // cleanup so cleanup still runs on timeout.
        bool done = browser.WaitForExit(60_000);
        if (!done) browser.Kill(entireProcessTree: true);
        try { Directory.Delete(profile, true); } catch (IOException) { }
        Assert.True(done, "chromium did not finish");
        return dom.Result;
    }
}
