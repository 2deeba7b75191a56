using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.Services;
using Xunit;

namespace PrisarixPlayer.Tests;

/// <summary>
/// The VR server as VrConnectDialog starts it (VrServerService.Instance.Start), bound to 127.0.0.1 through its
/// VrBindAddress setting, with media files that the tests write; and the 3D detection below its scan route and the
/// library scan (StereoScanService).
/// </summary>
public sealed class VrServerTests : IDisposable
{
    /// <summary>
    /// One process-wide instance, the same object the dialog starts. Its port, media list and
    /// running state last from one test's Start until Dispose calls Stop.
    /// </summary>
    private static readonly VrServerService Server = VrServerService.Instance;
    /// <summary>
    /// A route that never answers fails the test after ten seconds instead of blocking the run.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public VrServerTests()
    {
        // Runs before any test reads or writes stereo modes or playlists through DbHelper, and
        // before Media asks TestDb for file paths.
        TestDb.Ensure();
        // Written before any StartServer call, so every URL the tests assert carries 127.0.0.1.
        AppSettings.Values[VrServerService.BindAddressKey] = "127.0.0.1";
    }

    public void Dispose()
    {
        // Stopping here means the next test's Start takes the fresh-start path, not the
        // restart-while-running path that the first test checks on purpose.
        Server.Stop();
        _http.Dispose();
        // AppSettings.Values is shared state, so the loopback bind address would otherwise stay in
        // place after these tests end.
        AppSettings.Values.Remove(VrServerService.BindAddressKey);
    }

    /// <summary>A media file of 1000 bytes (byte i is i % 251), or holding <paramref name="text"/>.</summary>
    private static string Media(string folder, string name, string? text = null)
    {
        var path = TestDb.NewFile(folder, name);
        // Range and TLS tests compare slices of this content, so a wrong offset shows up as
        // different bytes. The text form lets detection tests put tags at the start of the file.
        File.WriteAllBytes(path, text != null ? Encoding.UTF8.GetBytes(text) : Enumerable.Range(0, 1000).Select(i => (byte)(i % 251)).ToArray());
        return path;
    }

    private static string StartServer(IList<string>? paths, int initialIndex = 0, bool isDemo = false)
    {
        // Port 0 makes the OS choose a free loopback port. The listener is stopped again before
        // Start, so the server can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // Start returns whether the server came up. The test fails here if it could not take the
        // port.
        Assert.True(Server.Start(port, paths, initialIndex, isDemo));
        return Server.FallbackHttpUrl;
    }

    /// <summary>
    /// GetStringAsync throws HttpRequestException on a non-success status, so a refused JSON route
    /// fails the test at this call.
    /// </summary>
    private async Task<JObject> Json(string url) => JObject.Parse(await _http.GetStringAsync(url));

    private Task<HttpResponseMessage> Post(string url, string body) =>
        _http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));

    private Task<HttpResponseMessage> Get(string url, string? range = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Takes forms such as "bytes=100-199" or "bytes=900-". With no range the request asks for
        // the whole file.
        if (range != null) request.Headers.Range = RangeHeaderValue.Parse(range);
        return _http.SendAsync(request);
    }

    [Fact]
    public async Task StartServesTheChosenMediaAndTheHeadsetAppUntilStopped()
    {
        var film = Media("vr-start", "film.mp4");
        var photo = Media("vr-start", "photo.jpg");
        var notes = Media("vr-start", "notes.txt");
        // Holds the last value VisorConnectionChanged raised. Null means the event has not fired.
        bool? visor = null;
        Action<bool> onVisor = connected => visor = connected;
        Server.VisorConnectionChanged += onVisor;
        try
        {
            // The list mixes in a .txt file and a path that is never written. The count of 2 below
            // shows both are dropped, while the initial index comes back as 1.
            var url = StartServer(new[] { film, notes, photo, Path.Combine(TestDb.Folder, "vr-start", "gone.mp4") }, initialIndex: 1);

            Assert.True(Server.IsRunning);
            Assert.Equal($"http://127.0.0.1:{Server.Port}", url);
            // The query carries a 16-hex-digit key. The delete route in
            // UnknownItemsRoutesAndMethodsAreRefused needs this same key.
            Assert.Matches($"^https://127\\.0\\.0\\.1:{Server.Port}/\\?key=[0-9a-f]{{16}}$", Server.PrimaryUrl);
            var status = await Json(url + "/api/status");
            Assert.Equal("ok", (string?)status["status"]);
            Assert.Equal(2, (int)status["count"]!);     // the text file and the missing file are left out
            Assert.Equal(1, (int)status["initialIndex"]!);
            Assert.False((bool)status["isDemo"]!);

            var page = await Get(url + "/");
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
            var html = await page.Content.ReadAsStringAsync();
            Assert.Contains("/api/media", html);
            Assert.Contains("/api/stream", html);

            Assert.Equal(0, (int)status["connectedClients"]!);
            // One heartbeat is enough to raise VisorConnectionChanged(true) and make the status
            // report one connected client.
            await _http.GetAsync(url + "/api/heartbeat");
            Assert.True(visor);
            Assert.Equal(1, (int)(await Json(url + "/api/status"))["connectedClients"]!);

            // Started again while running: the new list on the same port; an index past its end starts at 0.
            int port = Server.Port;
            // A second Start on port+7 still returns true, but the port stays the same and the
            // list is replaced. With a one-item list, index 5 comes back as 0.
            Assert.True(Server.Start(port + 7, new[] { photo }, initialIndex: 5));
            Assert.Equal(port, Server.Port);
            status = await Json(url + "/api/status");
            Assert.Equal(1, (int)status["count"]!);
            Assert.Equal(0, (int)status["initialIndex"]!);

            Server.Stop();
            Assert.False(Server.IsRunning);
            // Stop raises VisorConnectionChanged(false) for the client that sent the heartbeat.
            Assert.False(visor);
            // A new HttpClient has no pooled connection from _http, so the request must open a new
            // connection to the stopped listener and fails.
            await Assert.ThrowsAsync<HttpRequestException>(() => new HttpClient().GetAsync(url + "/api/status"));
        }
        finally
        {
            // Server is static, so the handler has to come off even when an assert throws.
            // Otherwise it would keep writing to this test's local after the test ends.
            Server.VisorConnectionChanged -= onVisor;
        }
    }

    /// <summary>The headset app in Debian's headless chromium: it lists the items, and without a headset Enter VR stays hidden.</summary>
    [Fact]
    public void TheHeadsetAppListsTheItemsInAHeadlessBrowser()
    {
        var url = StartServer(new[] { Media("vr-browser", "trip_sbs.mp4"), Media("vr-browser", "photo.jpg") });

        // Browse returns the DOM text that a headless browser produced for the served page.
        var dom = GalleryServerTests.Browse(url + "/");
        // The "[3D]" label comes from the _sbs in the file name. The photo with a plain name gets
        // no label.
        Assert.Contains(">[3D] trip_sbs.mp4</div>", dom);
        Assert.Contains(">photo.jpg</div>", dom);
        Assert.Contains("id=\"vrButton\" style=\"display:none\"", dom);
    }

    [Fact]
    public async Task MediaListPagesAndGivesEachItemItsTypeStereoModeAndLinks()
    {
        var sbs = Media("vr-list", "trip_sbs.mp4");
        var stored = Media("vr-list", "stored.jpg");
        var plain = Media("vr-list", "plain.mp4");
        // Stored before Start. stored.jpg has no tag in its name, so its TB_OU in the list can
        // only come from the database, while the _sbs name gives SBS_LR and plain.mp4 gives 2D.
        await DbHelper.SetMediaStereoModeAsync(stored, StereoModes.TbOu);
        var url = StartServer(new[] { sbs, stored, plain });

        var all = await Json(url + "/api/media");
        Assert.Equal(3, (int)all["count"]!);
        var items = (JArray)all["items"]!;
        // Items keep the order of the list passed to Start, and names are file names without
        // folders.
        Assert.Equal(new[] { "trip_sbs.mp4", "stored.jpg", "plain.mp4" }, items.Select(i => (string)i["name"]!));
        Assert.Equal(new[] { "video", "image", "video" }, items.Select(i => (string)i["type"]!));
        Assert.Equal(new[] { "SBS_LR", "TB_OU", "2D" }, items.Select(i => (string)i["stereoMode"]!));

        // Offset 1 with limit 1 returns only the second item. Its index is still its place in the
        // full list.
        var page = await Json(url + "/api/media?offset=1&limit=1");
        var one = Assert.Single((JArray)page["items"]!);
        Assert.Equal(1, (int)one["index"]!);
        // The id is GenerateStableMediaId of the path. Routes accept it wherever they accept an
        // index.
        Assert.Equal(VrServerService.GenerateStableMediaId(stored), (string)one["id"]!);
        Assert.StartsWith($"/api/stream/{one["id"]}?v=", (string)one["videoSrc"]!);
        var thumb = await _http.GetAsync(url + (string)one["thumb"]!);
        Assert.Equal(HttpStatusCode.OK, thumb.StatusCode);

        // Paging values out of range are brought back into it.
        page = await Json(url + "/api/media?offset=-4&limit=0");
        Assert.Equal(0, (int)page["offset"]!);
        Assert.Equal(1, (int)page["limit"]!);
        // An offset equal to the count of 3 gives an empty page, not an error.
        Assert.Empty((JArray)(await Json(url + "/api/media?offset=3"))["items"]!);
    }

    [Fact]
    public async Task StreamAnswersRangeRequestsOverHttp()
    {
        var film = Media("vr-stream", "film.mp4");
        var expected = File.ReadAllBytes(film);
        var url = StartServer(new[] { film });
        var id = VrServerService.GenerateStableMediaId(film);

        // The stream route takes a plain index (0) as well as a stable id. Without a Range header
        // it answers 200 with the whole 1000 bytes.
        var whole = await Get(url + "/api/stream/0");
        Assert.Equal(HttpStatusCode.OK, whole.StatusCode);
        Assert.Equal("video/mp4", whole.Content.Headers.ContentType?.MediaType);
        Assert.Contains("bytes", whole.Headers.AcceptRanges);
        Assert.Equal(expected, await whole.Content.ReadAsByteArrayAsync());

        // HTTP ranges include both ends, so bytes=100-199 is 100 bytes. The C# slice therefore
        // uses the exclusive end 200.
        var part = await Get(url + $"/api/stream/{id}?v=1", "bytes=100-199");
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal("bytes 100-199/1000", part.Content.Headers.ContentRange?.ToString());
        Assert.Equal(expected[100..200], await part.Content.ReadAsByteArrayAsync());

        // An open range from 900 runs to the last byte, 999, giving 100 bytes.
        var tail = await Get(url + "/api/stream/0", "bytes=900-");
        Assert.Equal(HttpStatusCode.PartialContent, tail.StatusCode);
        Assert.Equal(expected[900..], await tail.Content.ReadAsByteArrayAsync());

        var beyond = await Get(url + "/api/stream/0", "bytes=1000-1100");
        Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, beyond.StatusCode);
        Assert.Equal("bytes */1000", beyond.Content.Headers.ContentRange?.ToString());
        Assert.Empty(await beyond.Content.ReadAsByteArrayAsync());

        // Index 1 is past the one-item list, and "abc" is neither an index nor a known id, so both
        // give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Get(url + "/api/stream/1")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Get(url + "/api/stream/abc")).StatusCode);
    }

    [Fact]
    public async Task StreamAnswersOverTlsWithTheSelfSignedCertificateForTheBoundAddress()
    {
        var film = Media("vr-tls", "film.mp4");
        StartServer(new[] { film });
        SslPolicyErrors? errors = null;
        string? subject = null;
        // The callback records the subject and policy errors for the asserts. It accepts the
        // certificate only by subject, since the chain does not validate.
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, e) =>
            {
                (subject, errors) = (cert?.Subject, e);
                return cert?.Subject == "CN=PrisarixPlayer-VR";
            },
        };
        using var https = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };

        // A relative URI with an absolute path replaces both path and query, so the key in
        // PrimaryUrl is not sent. Streaming over TLS works without it.
        var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(Server.PrimaryUrl), "/api/stream/0"));
        // RangeHeaderValue(10, 19) is bytes=10-19, which is ten bytes and matches the slice
        // [10..20].
        request.Headers.Range = new RangeHeaderValue(10, 19);
        var part = await https.SendAsync(request);

        Assert.Equal("CN=PrisarixPlayer-VR", subject);
        Assert.Equal(SslPolicyErrors.RemoteCertificateChainErrors, errors);   // self-signed, but it names 127.0.0.1
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal(File.ReadAllBytes(film)[10..20], await part.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task RatingFromTheHeadsetGoesToTheStarListsAndBackToTheList()
    {
        var film = Media("vr-rate", "rated.mp4");
        var url = StartServer(new[] { film });
        var id = VrServerService.GenerateStableMediaId(film);

        // Posts a stars body for the film's stable id and returns the stars value the server
        // answers with.
        async Task<int> Rate(string body)
        {
            var response = await Post(url + $"/api/media/{id}/rate", body);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return (int)JObject.Parse(await response.Content.ReadAsStringAsync())["stars"]!;
        }
        // Reads the names of the playlists that hold the film.
        async Task<string[]> Lists() => (await DbHelper.GetPlaylistsForVideo(film)).ToArray();

        Assert.Equal(4, await Rate("{\"stars\":4}"));
        // Four stars puts the film in StarNames[3]. The list index is stars minus one.
        Assert.Equal(new[] { PlaylistDefaults.StarNames[3] }, await Lists());
        Assert.Equal(4, (int)(await Json(url + "/api/media"))["items"]![0]!["rating"]!);

        // Nine is brought down to 5 and lands in StarNames[4]. The four-star list no longer holds
        // the film, so it sits in one star list at a time.
        Assert.Equal(5, await Rate("{\"stars\":9}"));
        Assert.Equal(new[] { PlaylistDefaults.StarNames[4] }, await Lists());

        // Zero stars takes the film out of every star list.
        Assert.Equal(0, await Rate("{\"stars\":0}"));
        Assert.Empty(await Lists());
    }

    [Fact]
    public async Task StereoModeFromTheHeadsetIsStoredAndListed()
    {
        var photo = Media("vr-stereo", "holiday.jpg");
        var url = StartServer(new[] { photo });

        // The route takes index 0 here, and the value is written to the database for the file's
        // path.
        var response = await Post(url + "/api/media/0/stereo-mode", "{\"stereoMode\":\"SBS_RL\"}");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(StereoModes.SbsRl, await DbHelper.GetMediaStereoModeAsync(photo));
        Assert.Equal("SBS_RL", (string)(await Json(url + "/api/media"))["items"]![0]!["stereoMode"]!);

        // A body that is not JSON gives 400 and leaves the stored SBS_RL as it was.
        var bad = await Post(url + $"/api/media/{VrServerService.GenerateStableMediaId(photo)}/stereo-mode", "not json");
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Equal(StereoModes.SbsRl, await DbHelper.GetMediaStereoModeAsync(photo));
    }

    [Fact]
    public async Task VrSettingsAndStringsAreServedToTheHeadset()
    {
        // A null list still starts the server. The settings and string routes need no media.
        var url = StartServer(null);
        try
        {
            // The POST writes through to AppSettings, which the next assert reads directly, and
            // the GET then reads the same values back.
            var saved = await Post(url + "/api/settings/vr", "{\"initialMode\":\"SBS_LR\",\"curvatureEnabled\":true,\"curvatureAmount\":0.5}");
            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
            Assert.Equal("SBS_LR", AppSettings.VrInitialMode);
            var settings = await Json(url + "/api/settings/vr");
            Assert.Equal("SBS_LR", (string)settings["initialMode"]!);
            Assert.True((bool)settings["curvatureEnabled"]!);
            Assert.Equal(0.5, (double)settings["curvatureAmount"]!);
            // A truncated JSON body gives 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await Post(url + "/api/settings/vr", "{")).StatusCode);

            var strings = await Json(url + "/api/i18n?lang=zz");     // no such language: the English strings
            Assert.Equal("Add to favorites", (string)strings["AddToFavorites"]!);
        }
        finally
        {
            // All three VR keys written by the POST are removed even if an assert fails, so they
            // do not reach other tests.
            AppSettings.Values.Remove(AppSettings.VrInitialModeKey);
            AppSettings.Values.Remove(AppSettings.VrCurvatureEnabledKey);
            AppSettings.Values.Remove(AppSettings.VrCurvatureAmountKey);
        }
    }

    [Fact]
    public async Task UnknownItemsRoutesAndMethodsAreRefused()
    {
        var film = Media("vr-errors", "film.mp4");
        var url = StartServer(new[] { film });

        // Each action, with an unknown 12-hex-digit id and with the out-of-range index 5, gives
        // 404 for the body {}.
        foreach (var action in new[] { "favorite", "rate", "delete", "stereo-mode" })
        {
            Assert.Equal(HttpStatusCode.NotFound, (await Post(url + $"/api/media/ffffffffffff/{action}", "{}")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await Post(url + $"/api/media/5/{action}", "{}")).StatusCode);
        }
        // A delete needs the key of the address that the dialog shows: without it the file stays.
        Assert.Equal(HttpStatusCode.NotFound, (await Post(url + "/api/media/0/delete?key=0", "")).StatusCode);
        Assert.True(File.Exists(film));
        // Query is "?key=…" from PrimaryUrl, so the same delete that failed with key=0 now answers
        // 200.
        Assert.Equal(HttpStatusCode.OK, (await Post(url + "/api/media/0/delete" + new Uri(Server.PrimaryUrl).Query, "")).StatusCode);
        // A GET on a POST-only route gives 404 rather than 405.
        Assert.Equal(HttpStatusCode.NotFound, (await Get(url + "/api/media/0/rate")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Get(url + "/api/thumb/9")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Get(url + "/missing.html")).StatusCode);
        // The favorite posts above were all for unknown items, so the film is in no playlist.
        Assert.Empty(await DbHelper.GetPlaylistsForVideo(film));

        // An OPTIONS preflight gets 204 with a wildcard origin, before any route lookup.
        var preflight = await _http.SendAsync(new HttpRequestMessage(HttpMethod.Options, url + "/api/media"));
        Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
        Assert.Equal("*", preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
    }

    [Fact]
    public async Task DemoModeServesOnlyAuthorisedDemoFilesToAFreeUser()
    {
        // One file in the demo folder makes HasDemoMedia true, which the first assert checks.
        Directory.CreateDirectory(VrDemoDownloader.DemoMediaFolder);
        File.WriteAllBytes(Path.Combine(VrDemoDownloader.DemoMediaFolder, "sample_sbs.jpg"), new byte[500]);
        try
        {
            Assert.True(VrDemoDownloader.HasDemoMedia());
            // Demo mode with no list. The test expects a free user to see an empty list and get
            // 404 for index 0, even though a demo file exists.
            var url = StartServer(null, isDemo: true);

            var status = await Json(url + "/api/status");
            Assert.True((bool)status["isDemo"]!);
            Assert.Equal(0, (int)status["count"]!);
            Assert.Empty((JArray)(await Json(url + "/api/media"))["items"]!);
            Assert.Equal(HttpStatusCode.NotFound, (await Get(url + "/api/stream/0")).StatusCode);
        }
        finally
        {
            // Removed with its contents, so later calls to HasDemoMedia see no demo media.
            Directory.Delete(VrDemoDownloader.DemoMediaFolder, recursive: true);
        }
    }

    [Fact]
    public async Task ScanFor3DDetectsByNameAndFileHeaderAndStoresTheModes()
    {
        var named = Media("vr-scan", "beach_sbs.mp4");
        // The tag sits in the first bytes of the file, and the 64 dots make it longer. The bare
        // tag in tiny.mp4 below is found too short and read as 2D.
        var tagged = Media("vr-scan", "tagged.mp4", text: "ftypisom....{\"spherical\":\"side-by-side\"}" + new string('.', 64));
        var plain = Media("vr-scan", "plain.mp4");
        var url = StartServer(new[] { named, tagged, plain });

        // The scan POST answers with totalScanned, found3D and one item for each path with its
        // mode.
        var result = JObject.Parse(await (await Post(url + "/api/media/scan-3d", "")).Content.ReadAsStringAsync());

        Assert.Equal(3, (int)result["totalScanned"]!);
        // Two are 3D: one by the _sbs name and one by the header tag. plain.mp4 is stored as 2D
        // and not counted.
        Assert.Equal(2, (int)result["found3D"]!);
        Assert.Equal(new[] { "SBS_LR", "SBS_LR", "2D" }, ((JArray)result["items"]!).Select(i => (string)i["stereoMode"]!));
        Assert.Equal(StereoModes.SbsLr, await DbHelper.GetMediaStereoModeAsync(tagged));
        Assert.Equal(StereoModes.TwoD, await DbHelper.GetMediaStereoModeAsync(plain));
    }

    [Fact]
    public async Task LibraryScanReportsProgressAndStoresAndShowsTheChangedModes()
    {
        var named = new Video(Media("vr-library", "named_sbs.jpg"));
        var tagged = new Video(Media("vr-library", "tagged.mp4", text: "moov....\"top-bottom\"" + new string('.', 64)));
        var plain = new Video(Media("vr-library", "plain.mp4"));
        var known = new Video(Media("vr-library", "known.mp4"));
        await DbHelper.SetMediaStereoModeAsync(known.Path, StereoModes.TwoD);
        var progress = new List<(int, int)>();

        // The lock keeps the progress list consistent in case the callback is called from more
        // than one thread at once.
        var (detected, total) = await StereoScanService.ScanCoreAsync(new List<Video> { named, tagged, plain, known }, 2, (done, all) => { lock (progress) progress.Add((done, all)); }, CancellationToken.None);

        // Two of four are detected: named_sbs.jpg by name and tagged.mp4 by its "top-bottom"
        // header. plain.mp4 becomes 2D, and known.mp4 keeps its stored 2D.
        Assert.Equal((2, 4), (detected, total));
        // Only one report, (4, 4), is made for four items.
        Assert.Equal(new[] { (4, 4) }, progress);
        // StereoMode is set on the Video objects whose mode changed.
        Assert.Equal(new[] { "TB_OU", "2D" }, new[] { tagged, plain }.Select(v => v.StereoMode));
        Assert.Null(known.StereoMode);     // its stored mode did not change: the item is left as it was
        Assert.Equal(StereoModes.TbOu, await DbHelper.GetMediaStereoModeAsync(tagged.Path));
        Assert.Equal(StereoModes.TwoD, await DbHelper.GetMediaStereoModeAsync(plain.Path));

        // A token that is already cancelled makes the scan throw. ThrowsAnyAsync also accepts
        // derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            StereoScanService.ScanCoreAsync(new List<Video> { plain }, 1, null, new CancellationToken(true)));
    }

    [Fact]
    public async Task DetectionTrustsTheNameThenTheStoredModeThenTheFileHeader()
    {
        // The name wins over a stored mode, and is stored.
        var named = Media("vr-detect", "clip_top-bottom.mp4");
        // A stored TwoD is written first, then overwritten by the TbOu that the "top-bottom" in
        // the name gives.
        await DbHelper.SetMediaStereoModeAsync(named, StereoModes.TwoD);
        Assert.Equal(StereoModes.TbOu, await StereoDetectionHelper.DetectStereoModeAsync(named));
        Assert.Equal(StereoModes.TbOu, await DbHelper.GetMediaStereoModeAsync(named));

        // A stored mode is trusted over the header; forced re-analysis keeps a stored 3D mode but re-reads a stored 2D.
        var tagged = Media("vr-detect", "tagged.mp4", text: "moov....top_bottom" + new string('.', 64));
        await DbHelper.SetMediaStereoModeAsync(tagged, StereoModes.TwoD);
        // Without forcing, the stored TwoD is returned even though the header says top_bottom.
        Assert.Equal(StereoModes.TwoD, await StereoDetectionHelper.DetectStereoModeAsync(tagged));
        // Forcing re-reads the header because the stored mode is 2D, and stores the TbOu it finds.
        Assert.Equal(StereoModes.TbOu, await StereoDetectionHelper.DetectStereoModeAsync(tagged, forceReanalysis: true));
        Assert.Equal(StereoModes.TbOu, await DbHelper.GetMediaStereoModeAsync(tagged));
        await DbHelper.SetMediaStereoModeAsync(tagged, StereoModes.SbsRl);
        // A stored 3D mode such as SbsRl survives a forced call even though the header says
        // top-bottom.
        Assert.Equal(StereoModes.SbsRl, await StereoDetectionHelper.DetectStereoModeAsync(tagged, forceReanalysis: true));

        // A header too short to scan, and a missing file, are 2D.
        var tiny = Media("vr-detect", "tiny.mp4", text: "side-by-side");
        Assert.Equal(StereoModes.TwoD, await StereoDetectionHelper.DetectStereoModeAsync(tiny));
        Assert.Equal(StereoModes.TwoD, await DbHelper.GetMediaStereoModeAsync(tiny));
        // The _sbs name would mean SBS, but the file does not exist, so the result is 2D.
        Assert.Equal(StereoModes.TwoD, await StereoDetectionHelper.DetectStereoModeAsync(Path.Combine(TestDb.Folder, "vr-detect", "gone_sbs.mp4")));
    }

    [Fact]
    public async Task AStereoModeHeaderTagSayingTopBottomIsTopBottom()
    {
        // A stereo_mode key with the value top_bottom in the header is read as TbOu and stored.
        var tagged = Media("vr-header", "header.mp4", text: "ftypisom....{\"stereo_mode\":\"top_bottom\"}" + new string('.', 64));
        Assert.Equal(StereoModes.TbOu, await StereoDetectionHelper.DetectStereoModeAsync(tagged));
        Assert.Equal(StereoModes.TbOu, await DbHelper.GetMediaStereoModeAsync(tagged));
    }
}
