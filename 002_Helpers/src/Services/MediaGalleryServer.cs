/*
 * Runs a small HTTP/1.1 server on the loopback interface that feeds a browser page with a media
 * list, localized strings, missing-media rows, thumbnails and byte-range file streams. Callers
 * push the current list and per-gallery settings through Start, UpdateMediaList and the Set
 * methods, all guarded by one state lock. Each accepted connection reads requests in a loop,
 * DispatchGalleryRequestAsync routes them, and answers go back on the same kept-alive socket.
 * Items are addressed by a short hash id of their path, which ResolveGalleryId maps back.
 * Thumbnails come from an in-memory cache, then a disk cache, then a generator for each media
 * kind, and concurrent requests for one file share a single generation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace VallaTix.Services;

/// <summary>
/// Lightweight locally-hosted HTTP gallery server for browser-based thumbnail preview of Include Folder items.
/// </summary>
public sealed class MediaGalleryServer
{
    /// <summary>
    /// Single shared instance. The constructor is private, so Instance is the only way to reach it.
    /// </summary>
    private static readonly MediaGalleryServer _instance = new();
    
    // Listener state
    private TcpListener _listener;
    /// <summary>
    /// Stop cancels it, and the accept loop and every client loop watch its token.
    /// </summary>
    private CancellationTokenSource _cts;
    
    // Concurrency & caching for gallery thumbnails
    private const int MaxCachedThumbs = 3000;
    /// <summary>
    /// Short side, in pixels, that every generated thumbnail is scaled down to. Sources already at
    /// or below it keep their size.
    /// </summary>
    private const int ThumbTargetShortSide = 480;

    /// <summary>
    /// Metadata the caller supplies for each path. A non-empty Duration skips the shell property
    /// lookup, Title replaces the file name in the listing, and Pending marks a web item whose
    /// stream is not ready yet.
    /// </summary>
    public sealed record MediaMeta(string Duration, bool IsFavorite, string? Title = null, string? ProviderName = null, bool Pending = false);

    /// <summary>
    /// Guards the media list, the id map, the metadata map and all gallery settings below. Every
    /// Set and Get pair takes it.
    /// </summary>
    private readonly object _stateLock = new object();
    /// <summary>
    /// Media paths in display order. The list index becomes each item's index in /api/media.
    /// </summary>
    private readonly List<string> _mediaPaths = new List<string>();
    /// <summary>
    /// Maps path to id, case-insensitively, so paths differing only by letter case count as one
    /// item.
    /// </summary>
    private readonly Dictionary<string, string> _pathById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MediaMeta> _metaByPath = new Dictionary<string, MediaMeta>(StringComparer.OrdinalIgnoreCase);

    // Store per-item data populated when the gallery opens, returned in /api/media.
    private string _galleryKind = "library";   // library | includeFolder | addedFolder | trackingList
    private bool _galleryCanReorder = true;
    private string? _galleryTrackingPath;       // non-null for a Smart Playlist tracking-list gallery
    private bool _galleryTrackingExists = true; // false when the followed folder is missing → missing-folder banner
    private bool _galleryHasCustomOrder;
    /// <summary>
    /// SetGalleryCustomOrderIndex replaces it wholesale. Lookups give null for paths without an
    /// entry.
    /// </summary>
    private ConcurrentDictionary<string, int> _customOrderIndex = new(StringComparer.OrdinalIgnoreCase); // path → index
    private int _galleryRatedStar;
    private string _galleryRatedFilter;
    private bool _galleryHasAudioOrVideo;
    private string _galleryAppearanceColor;
    private string _galleryAppearanceIcon;
    private string _galleryTitle;
    /// <summary>
    /// Rows served by /api/home. The list is stored as a copy and read as a copy.
    /// </summary>
    private List<HomeRail> _homeRails = new();

    /// <summary>
    /// A home dashboard row. Its Paths are turned into gallery ids when /api/home is served.
    /// </summary>
    public sealed record HomeRail(string Title, string Kind, IReadOnlyList<string> Paths, string? Icon = null, string? Color = null);
    
    // Sockets and idle shutdown timer
    private DateTime _lastActivityUtc = DateTime.UtcNow;
    /// <summary>
    /// The first successful Start creates it, and it ticks every 60 seconds. It calls Stop once 20
    /// minutes pass without a request.
    /// </summary>
    private System.Timers.Timer _idleTimer;

    // Caches should be trimmed when the web view is disposed (see TrimCaches).
    private readonly ConcurrentDictionary<string, byte[]> _thumbCache = new();
    /// <summary>
    /// Keyed by path. Null durations are cached as well, so a failed lookup is not retried until
    /// TrimCaches.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _durationCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Width over height for each path. 1.0 is stored when the size cannot be read.
    /// </summary>
    private readonly ConcurrentDictionary<string, double> _thumbAspectCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _cacheOrder together with inserts into _thumbCache, so the queue and the dictionary
    /// change in step.
    /// </summary>
    private readonly object _cacheLock = new();
    /// <summary>
    /// Paths in the order they were first inserted into _thumbCache. Once more than MaxCachedThumbs
    /// are held, paths are evicted from the front.
    /// </summary>
    private readonly Queue<string> _cacheOrder = new();

    // Serialises video thumbnail extraction through the shell (see GenerateVideoThumbAsync).
    private readonly SemaphoreSlim _videoThumbGate = new(1, 1);
    // Image originals are multi-MB and decoded at full size — bounded so a large library folder
    // cannot decode dozens at once on pool threads.
    private readonly SemaphoreSlim _imageThumbGate = new(Math.Max(2, Environment.ProcessorCount / 2), Math.Max(2, Environment.ProcessorCount / 2));
    // Audio cover reads go through the cover art pipeline, which must not run concurrently —
    // serialise them per server instance.
    private readonly SemaphoreSlim _audioCoverGate = new(1, 1);
    
    /// <summary>
    /// Directory of the file, or an empty string when the path has no directory part. Local items
    /// report it as their providerName.
    /// </summary>
    private static string GetGalleryFolder(string filePath) => Path.GetDirectoryName(filePath) ?? string.Empty;
    
    public static MediaGalleryServer Instance => _instance;
    
    public bool IsRunning { get; private set; }
    /// <summary>
    /// Preferred default. Start overwrites it with the port it actually binds.
    /// </summary>
    public int Port { get; private set; } = 8453;
    
    private MediaGalleryServer() { }
    
    /// <summary>
    /// Starts the HTTP gallery server, hooking up to any available port starting from the preferred one.
    /// </summary>
    public bool Start(int preferredPort, IList<string> mediaPaths, IReadOnlyDictionary<string, MediaMeta>? mediaMeta = null)
    {
        lock (_stateLock)
        {
            if (IsRunning)
            {
                UpdateMediaList(mediaPaths, mediaMeta);
                return true;
            }
        }
        
        try
        {
            // The list is loaded before the socket opens, so the very first request already sees
            // it.
            UpdateMediaList(mediaPaths, mediaMeta);
            
            int actualPort = preferredPort;
            // Tries up to 50 consecutive ports. A failed bind throws, and the catch moves on to
            // the next port.
            for (int port = preferredPort; port < preferredPort + 50; port++)
            {
                try
                {
                    var listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    _listener = listener;
                    actualPort = port;
                    break;
                }
                catch
                {
                    // Port in use, try next one
                }
            }
            
            if (_listener == null)
            {
                StartupDiagnostics.Log($"MediaGalleryServer: failed to bind any port in range {preferredPort}-{preferredPort + 50}");
                return false;
            }
            
            Port = actualPort;
            StartupDiagnostics.Log($"MediaGalleryServer: listening on 127.0.0.1:{Port}");
            
            // Each start gets a new token source. A token cancelled by an earlier Stop would end
            // the new accept loop at once.
            _cts = new CancellationTokenSource();
            IsRunning = true;
            _lastActivityUtc = DateTime.UtcNow;
            
            // Not awaited. The accept loop runs in the background until the token is cancelled.
            _ = AcceptLoopAsync(_cts.Token);
            
            // The timer is reused across restarts, so this branch creates it at most once.
            if (_idleTimer == null)
            {
                _idleTimer = new System.Timers.Timer(60000);
                _idleTimer.Elapsed += (s, e) =>
                {
                    // Example: if the last request came at minute 0, the first tick after minute
                    // 20 stops the server. A later Start resets _lastActivityUtc.
                    if (DateTime.UtcNow - _lastActivityUtc > TimeSpan.FromMinutes(20))
                    {
                        Stop();
                    }
                };
                _idleTimer.Start();
            }
            return true;
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("MediaGalleryServer.Start failed", ex);
            return false;
        }
    }
    
    /// <summary>
    /// Stops the gallery server accepting new connections.
    /// </summary>
    public void Stop()
    {
        // Flipping IsRunning under the lock turns a second Stop, such as one from the idle timer,
        // into a no-op.
        lock (_stateLock)
        {
            if (!IsRunning) return;
            IsRunning = false;
        }
        
        try
        {
            // Cancelling before stopping the listener means the accept loop exits on whichever
            // exception the stop raises. Open connections finish their current request and then
            // see the cancelled token.
            _cts?.Cancel();
            _listener?.Stop();
        }
        catch { }
    }

    /// <summary>
    /// Replaces the whole list: ids, metadata and the audio/video flag are rebuilt from scratch.
    /// Metadata is stored even when mediaPaths is null. Paths are de-duplicated case-insensitively,
    /// keeping the first spelling, so "C:\A.jpg" followed by "c:\a.jpg" yields one item. A
    /// SetGalleryHasAudioOrVideo call made before this one is overwritten.
    /// </summary>
    public void UpdateMediaList(IList<string> mediaPaths, IReadOnlyDictionary<string, MediaMeta>? mediaMeta = null)
    {
        lock (_stateLock)
        {
            _mediaPaths.Clear();
            _pathById.Clear();
            _metaByPath.Clear();
            _galleryHasAudioOrVideo = false;
            if (mediaMeta is not null)
            {
                foreach (var kvp in mediaMeta)
                {
                    if (!string.IsNullOrEmpty(kvp.Key))
                    {
                        _metaByPath[kvp.Key] = kvp.Value;
                    }
                }
            }

            if (mediaPaths is null) return;
            foreach (var path in mediaPaths)
            {
                if (string.IsNullOrEmpty(path) || _pathById.ContainsKey(path)) continue;
                
                string id = ComputeGalleryMediaId(path);
                _pathById[path] = id;
                _mediaPaths.Add(path);

                // After the first video or audio path is found, the extension checks stop for the
                // rest of the list.
                if (!_galleryHasAudioOrVideo)
                {
                    if (Helpers.FileHelper.IsVideoPath(path) || Helpers.FileHelper.IsAudioPath(path))
                    {
                        _galleryHasAudioOrVideo = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Overrides the flag that UpdateMediaList computes. Call it after UpdateMediaList for the
    /// value to stick.
    /// </summary>
    public void SetGalleryHasAudioOrVideo(bool value)
    {
        lock (_stateLock)
        {
            _galleryHasAudioOrVideo = value;
        }
    }

    private bool GetGalleryHasAudioOrVideo()
    {
        lock (_stateLock)
        {
            return _galleryHasAudioOrVideo;
        }
    }

    public void SetGalleryTitle(string title)
    {
        lock (_stateLock)
        {
            _galleryTitle = title;
        }
    }

    private string GetGalleryTitle()
    {
        lock (_stateLock)
        {
            return _galleryTitle;
        }
    }

    public void SetGalleryKind(string kind)
    {
        lock (_stateLock) { _galleryKind = kind; }
    }

    private string GetGalleryKind()
    {
        lock (_stateLock) { return _galleryKind; }
    }

    public void SetGalleryHasCustomOrder(bool value)
    {
        lock (_stateLock) { _galleryHasCustomOrder = value; }
    }

    private bool GetGalleryHasCustomOrder()
    {
        lock (_stateLock) { return _galleryHasCustomOrder; }
    }

    public void SetGalleryCanReorder(bool value)
    {
        lock (_stateLock) { _galleryCanReorder = value; }
    }

    private bool GetGalleryCanReorder()
    {
        lock (_stateLock) { return _galleryCanReorder; }
    }

    public void SetGalleryRatedState(int star, string filter)
    {
        lock (_stateLock)
        {
            _galleryRatedStar = star;
            _galleryRatedFilter = filter;
        }
    }

    private (int Star, string Filter) GetGalleryRatedState()
    {
        lock (_stateLock) { return (_galleryRatedStar, _galleryRatedFilter); }
    }

    public void SetGalleryAppearance(string color, string icon)
    {
        lock (_stateLock)
        {
            _galleryAppearanceColor = color;
            _galleryAppearanceIcon = icon;
        }
    }

    private (string Color, string Icon) GetGalleryAppearance()
    {
        lock (_stateLock) { return (_galleryAppearanceColor, _galleryAppearanceIcon); }
    }

    /// <summary>
    /// Blank or whitespace folder paths are stored as null, which /api/media reports as no tracking
    /// folder.
    /// </summary>
    public void SetGalleryTrackingState(string folderPath, bool folderExists)
    {
        lock (_stateLock)
        {
            _galleryTrackingPath = string.IsNullOrWhiteSpace(folderPath) ? null : folderPath;
            _galleryTrackingExists = folderExists;
        }
    }

    private (string Path, bool Exists) GetGalleryTrackingState()
    {
        lock (_stateLock) { return (_galleryTrackingPath, _galleryTrackingExists); }
    }

    /// <summary>
    /// Copies the given index, so later changes by the caller are not seen. Keys match
    /// case-insensitively.
    /// </summary>
    public void SetGalleryCustomOrderIndex(IReadOnlyDictionary<string, int> index)
    {
        lock (_stateLock) { _customOrderIndex = new ConcurrentDictionary<string, int>(index, StringComparer.OrdinalIgnoreCase); }
    }

    private int? GetCustomOrderIndexFor(string path)
    {
        lock (_stateLock) { return _customOrderIndex.TryGetValue(path, out int v) ? v : null; }
    }

    /// <summary>
    /// A null list clears the rails.
    /// </summary>
    public void SetHomeRails(IReadOnlyList<HomeRail> rails)
    {
        lock (_stateLock) { _homeRails = rails == null ? new List<HomeRail>() : new List<HomeRail>(rails); }
    }

    private IReadOnlyList<HomeRail> GetHomeRails()
    {
        // Returns a copy so /api/home can enumerate it outside the lock.
        lock (_stateLock) { return new List<HomeRail>(_homeRails); }
    }

    // Derive the stable gallery id from the lowercased, trimmed full path.
    public static string ComputeGalleryMediaId(string filePath)
    {
        // Empty input gives "0". Otherwise the path is trimmed and lowercased before hashing, so "
        // C:\Pics\A.JPG" and "c:\pics\a.jpg" share one id. The id is the first 12 hex digits (6 of
        // the 16 MD5 bytes), lowercased. The same id names the disk thumbnail file, so changing
        // this scheme leaves existing cache files unmatched.
        if (string.IsNullOrEmpty(filePath)) return "0";
        using (var md5 = System.Security.Cryptography.MD5.Create())
        {
            var hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(filePath.Trim().ToLowerInvariant()));
            return Convert.ToHexString(hash)[..12].ToLowerInvariant();
        }
    }
    
    private static string GetGalleryWebRootPath()
    {
        // Static pages are read from Assets\MediaGallery beside the app binaries.
        return Path.Combine(AppContext.BaseDirectory, "Assets", "MediaGallery");
    }

    #region TCP Listener Loop
    
    /// <summary>
    /// Each accepted client is handled without awaiting, so connections are served concurrently.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var client = await _listener.AcceptTcpClientAsync(ct);
                _ = HandleGalleryClientAsync(client, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception)
            {
                // Any accept failure (EMFILE, ephemeral port exhaustion, …) must not strand
                // the gallery on a dead port. Keep listening.
                if (ct.IsCancellationRequested) break;
                // A short pause keeps a persistent accept error from spinning the CPU.
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
        }
    }

    private async Task HandleGalleryClientAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            // NoDelay sends small header and JSON writes at once rather than holding them back to
            // coalesce.
            client.NoDelay = true;
            client.ReceiveTimeout = 30000;
            client.SendTimeout = 30000;
            
            try
            {
                using (var stream = client.GetStream())
                {
                    // Loop to handle persistent HTTP/1.1 keep-alive connections
                    while (!ct.IsCancellationRequested)
                    {
                        // Null means the peer closed or the header block did not fit in 8192
                        // bytes. In either case the connection ends.
                        var req = await ReadGalleryRequestAsync(stream, ct);
                        if (req == null) break;
                        
                        // Every request, of any kind, postpones the idle shutdown.
                        _lastActivityUtc = DateTime.UtcNow;
                        
                        // Every route in the dispatcher returns true. The connection therefore
                        // stays open until the peer closes it, a read yields null, or an exception
                        // ends the loop.
                        if (!await DispatchGalleryRequestAsync(stream, req, ct))
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // suppress individual client errors
            }
        }
    }
    
    /// <summary>
    /// Holds the parsed request line and headers. No request body is read.
    /// </summary>
    private sealed class GalleryRequestContext
    {
        public string Method { get; set; }
        public string Path { get; set; }
        public Dictionary<string, string> QueryParams { get; set; }
        public Dictionary<string, string> Headers { get; set; }
    }

    /// <summary>
    /// Reads until the blank line that ends the headers, then splits the request line into method
    /// and target. Query pairs and the path are percent-decoded. Header names match
    /// case-insensitively, so "Range" and "range" both reach the range handler. Bytes past the
    /// header end, such as a body, are not kept for the next call.
    /// </summary>
    private async Task<GalleryRequestContext> ReadGalleryRequestAsync(Stream stream, CancellationToken ct)
    {
        byte[] buffer = new byte[8192];
        int totalRead = 0;
        int scanned = 0;
        int headerEnd = -1;
        
        while (totalRead < buffer.Length)
        {
            int bytesRead = await stream.ReadAsync(buffer.AsMemory(totalRead, buffer.Length - totalRead), ct);
            if (bytesRead <= 0) return null;
            totalRead += bytesRead;
            
            // Restarting three bytes back catches a CRLFCRLF split across two reads. If one read
            // ends with "\r\n\r" and the next starts with "\n", the scan resumes at that first
            // "\r" and finds the terminator.
            for (int i = Math.Max(0, scanned - 3); i + 3 < totalRead; i++)
            {
                if (buffer[i] == 13 && buffer[i + 1] == 10 && buffer[i + 2] == 13 && buffer[i + 3] == 10)
                {
                    headerEnd = i + 4;
                    break;
                }
            }
            if (headerEnd != -1) break;
            scanned = totalRead;
        }
        
        // A full 8192-byte buffer with no terminator is rejected.
        if (headerEnd == -1) return null;
        
        string request = System.Text.Encoding.ASCII.GetString(buffer, 0, headerEnd);
        // RemoveEmptyEntries drops the empty lines left by the final CRLFCRLF.
        var lines = request.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return null;
        
        var parts = lines[0].Split(' ');
        if (parts.Length < 2) return null;
        
        string method = parts[0];
        string rawTarget = parts[1];
        string path = rawTarget;
        var queryParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        
        int qIdx = rawTarget.IndexOf('?');
        if (qIdx >= 0)
        {
            path = rawTarget.Substring(0, qIdx);
            string qStr = rawTarget.Substring(qIdx + 1);
            foreach (var pair in qStr.Split('&'))
            {
                // Only pairs with exactly one '=' are kept: "a=1" is stored, while "flag" and
                // "a=1=2" are skipped. A repeated key keeps its last value.
                var kv = pair.Split('=');
                if (kv.Length == 2)
                {
                    queryParams[Uri.UnescapeDataString(kv[0])] = Uri.UnescapeDataString(kv[1]);
                }
            }
        }
        // The path is decoded after the query is split off, so an encoded "%3F" in the path is not
        // read as a query separator.
        path = Uri.UnescapeDataString(path);
        
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < lines.Length; i++)
        {
            int colon = lines[i].IndexOf(':');
            // colon > 0 skips lines with no name before the colon. A repeated header keeps its
            // last value.
            if (colon > 0)
            {
                string key = lines[i].Substring(0, colon).Trim();
                string val = lines[i].Substring(colon + 1).Trim();
                headers[key] = val;
            }
        }
        
        return new GalleryRequestContext
        {
            Method = method,
            Path = path,
            QueryParams = queryParams,
            Headers = headers
        };
    }

    /// <summary>
    /// Routes by exact path, case-insensitively, or by the /api/thumb/ and /api/file/ prefixes, and
    /// anything else gets a 404. The result tells the caller whether to keep the connection, and
    /// every branch returns true.
    /// </summary>
    private async Task<bool> DispatchGalleryRequestAsync(Stream stream, GalleryRequestContext req, CancellationToken ct)
    {
        // Replies to a CORS preflight. A 204 carries no body, so it needs no Content-Length.
        // Max-Age 86400 lets the browser reuse the answer for a day.
        if (req.Method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
        {
            await WriteGalleryHeadersAsync(stream, 204, "No Content", new Dictionary<string, string>
            {
                ["Access-Control-Allow-Origin"] = "*",
                ["Access-Control-Allow-Methods"] = "GET, OPTIONS",
                ["Access-Control-Allow-Headers"] = "Content-Type, Range",
                ["Access-Control-Max-Age"] = "86400"
            }, ct);
            return true;
        }
        
        string p = req.Path;
        
        // Static HTML Gallery Renderer
        if (p.Equals("/gallery.html", StringComparison.OrdinalIgnoreCase) || p.Equals("/", StringComparison.OrdinalIgnoreCase))
        {
            string htmlPath = Path.Combine(GetGalleryWebRootPath(), "gallery.html");
            if (File.Exists(htmlPath))
            {
                await ServeGalleryFileWithRangeAsync(stream, htmlPath, req, ct);
            }
            else
            {
                await WriteGalleryNotFoundAsync(stream, ct);
            }
            return true;
        }

        // Missing File Manager page
        if (p.Equals("/missing.html", StringComparison.OrdinalIgnoreCase))
        {
            string htmlPath = Path.Combine(GetGalleryWebRootPath(), "missing.html");
            if (File.Exists(htmlPath))
            {
                await ServeGalleryFileWithRangeAsync(stream, htmlPath, req, ct);
            }
            else
            {
                await WriteGalleryNotFoundAsync(stream, ct);
            }
            return true;
        }
        
        // Media Viewer Gallery renderer
        if (p.Equals("/MediaViewer.html", StringComparison.OrdinalIgnoreCase))
        {
            string htmlPath = Path.Combine(GetGalleryWebRootPath(), "MediaViewer.html");
            if (File.Exists(htmlPath))
            {
                await ServeGalleryFileWithRangeAsync(stream, htmlPath, req, ct);
            }
            else
            {
                await WriteGalleryNotFoundAsync(stream, ct);
            }
            return true;
        }
        
        // Localized strings handler
        if (p.Equals("/api/strings", StringComparison.OrdinalIgnoreCase))
        {
            // The dictionary is serialized as is, so the page looks up strings by the dictionary's
            // own keys.
            var dict = Helpers.ResourceExtensions.GetLanguageDictionary();
            await WriteGalleryJsonAsync(stream, 200, dict, ct);
            return true;
        }
        
        // Static generated placeholder for missing cover art
        if (p.Equals("/api/nocover", StringComparison.OrdinalIgnoreCase))
        {
            await WriteNoCoverImageAsync(stream, ct);
            return true;
        }
        if (p.Equals("/api/missing/summary", StringComparison.OrdinalIgnoreCase))
        {
            var counts = await Database.DbHelper.GetMissingMediaCountsAsync();
            int total = await Database.DbHelper.GetMissingMediaTotalCountAsync();
            // Returns the overall total next to the per-section counts.
            await WriteGalleryJsonAsync(stream, 200, new { total, sections = counts }, ct);
            return true;
        }
        if (p.Equals("/api/missing/rows", StringComparison.OrdinalIgnoreCase))
        {
            string? secFilter = null;
            int offset = 0;
            int limit = 100;
            if (req.QueryParams.TryGetValue("section", out var secParam) && !string.IsNullOrEmpty(secParam))
            {
                secFilter = secParam;
            }
            if (req.QueryParams.TryGetValue("offset", out var offParam) && int.TryParse(offParam, out int offVal)) offset = offVal;
            if (req.QueryParams.TryGetValue("limit", out var limParam) && int.TryParse(limParam, out int limVal)) limit = limVal;
            // Limits of 0 or below fall back to 100, and limits above 500 become 500. The offset
            // is passed on as parsed.
            if (limit <= 0) limit = 100;
            if (limit > 500) limit = 500;
            var rows = await Database.DbHelper.GetMissingMediaPageAsync(secFilter, offset, limit);
            int filteredCount = await Database.DbHelper.GetMissingMediaCountAsync(secFilter);
            var list = rows.Select(r => new
            {
                Id = r.Id,
                Section = r.Section ?? string.Empty,
                SectionsList = Database.DbHelper.GetMissingSections(r),
                Path = r.Path ?? string.Empty,
                DetectedDate = r.DetectedDate,
                TargetPlaylist = Database.DbHelper.ResolveTargetPlaylist(r)
            }).ToList();
            // sectionFilter reports "All" when no section was given. totalCount counts the whole
            // filtered set, not just this page.
            await WriteGalleryJsonAsync(stream, 200, new { sectionFilter = secFilter ?? "All", offset, limit, totalCount = filteredCount, rows = list }, ct);
            return true;
        }

        // Media List payload
        if (p.Equals("/api/media", StringComparison.OrdinalIgnoreCase))
        {
            // offset is clamped to 0 or more. limit defaults to the whole list and ignores
            // non-positive values.
            int offset = 0;
            int limit = int.MaxValue;
            if (req.QueryParams.TryGetValue("offset", out var offParam) && int.TryParse(offParam, out int offVal)) offset = Math.Max(0, offVal);
            if (req.QueryParams.TryGetValue("limit", out var limParam) && int.TryParse(limParam, out int limVal) && limVal > 0) limit = limVal;
            
            var list = new List<object>();
            List<string> paths;
            lock (_stateLock) 
            { 
                // Takes a snapshot so the loop below runs without holding the lock.
                paths = new List<string>(_mediaPaths);
            }
            
            // The sum is done in long because offset 10 plus the default int.MaxValue limit would
            // overflow int. Example: 250 paths, offset 200, limit 100 gives end 250, so 50 items.
            // An offset past the end leaves the loop empty.
            int end = (int)Math.Min(paths.Count, (long)offset + limit);
            for (int i = offset; i < end; i++)
            {
                string rawPath = paths[i];
                // Web items are recognised by their scheme and are never checked as local video or
                // audio files.
                bool isUrl = rawPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                             rawPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

                // When a path is missing from the map, its id is computed instead. The hash is
                // deterministic, so the result is the same value the map would hold.
                string id = _pathById.TryGetValue(rawPath, out var existingId)
                    ? existingId
                    : ComputeGalleryMediaId(rawPath);

                bool isVideo = !isUrl && Helpers.FileHelper.IsVideoPath(rawPath);
                bool isAudio = !isUrl && Helpers.FileHelper.IsAudioPath(rawPath);
                
                // Determine stereo mode
                string stereoMode = Database.DbHelper.GetMediaStereoModeCached(rawPath) ?? "2D";
                
                // Fast duration lookup (cached)
                MediaMeta meta;
                _metaByPath.TryGetValue(rawPath, out meta);
                // A duration supplied by the caller wins. Otherwise only video and audio get a
                // shell lookup, and the result is cached for each path.
                string duration = !string.IsNullOrEmpty(meta?.Duration)
                    ? meta.Duration
                    : GetCachedDuration(rawPath, isVideo || isAudio);
                
                // Web media extracts run through the resolver, which reports the resolved kind
                // (audio yields a .mp3) independently of the source URL.
                bool isWebAudio = Helpers.WebMediaResolver.IsWebAudio(rawPath);
                // The field names here are the JSON property names the page reads. index is the
                // position in the whole list, not in the page. url and thumb both route by id. For
                // local items name is the file name and providerName the folder. For web items
                // streamUrl is the raw URL, and kind follows the resolver's audio answer.
                list.Add(new
                {
                    id,
                    index = i,
                    customOrderIndex = GetCustomOrderIndexFor(rawPath),
                    name = meta?.Title ?? (isUrl ? rawPath : Path.GetFileName(rawPath)),
                    providerName = isUrl ? (meta?.ProviderName ?? "") : GetGalleryFolder(rawPath),
                    kind = isUrl ? (isWebAudio ? "audio" : "video") : (isVideo ? "video" : (isAudio ? "audio" : "image")),
                    url = $"/api/file/{id}",
                    thumb = $"/api/thumb/{id}",
                    streamUrl = isUrl ? rawPath : null,
                    streamAudioOnly = isUrl ? (bool?)isWebAudio : null,
                    streamFailed = meta?.Pending ?? false,
                    // Version 0 marks a web item that is still pending.
                    version = isUrl
                        ? (meta?.Pending == true ? 0 : 1 + Helpers.CoverArtResolver.GetVersion(rawPath))
                        : 1 + Helpers.CoverArtResolver.GetVersion(rawPath),
                    stereo = stereoMode,
                    duration = string.IsNullOrEmpty(duration) ? null : duration,
                    favorite = meta?.IsFavorite ?? false,
                    aspect = GetCachedThumbAspect(rawPath, isVideo || isAudio)
                });
            }

            var (themeColor, themeIcon) = GetGalleryAppearance();
            var (ratedStar, ratedFilter) = GetGalleryRatedState();
            var (trackingPath, trackingExists) = GetGalleryTrackingState();
            // trackingFolderExists is true only when a tracking path is set and exists. The
            // missing-folder message is built only when a path is set but missing, from a
            // localized format that takes the path as {0}.
            await WriteGalleryJsonAsync(stream, 200, new
            {
                total = paths.Count,
                offset,
                limit,
                title = GetGalleryTitle(),
                kind = GetGalleryKind(),
                trackingFolderPath = trackingPath,
                trackingFolderExists = trackingPath is not null && trackingExists,
                trackingFolderMissingMessage = (trackingPath is not null && !trackingExists)
                    ? string.Format(Helpers.ResourceExtensions.GetLocalized("TrackingListFolderMissing", "The followed folder does not exist: {0}"), trackingPath)
                    : null,
                hasCustomOrder = GetGalleryHasCustomOrder(),
                canReorder = GetGalleryCanReorder(),
                ratedStar,
                ratedFilter,
                hasAudioOrVideo = GetGalleryHasAudioOrVideo(),
                themeColor,
                themeIcon,
                items = list
            }, ct);
            return true;
        }

        // Home dashboard rows
        if (p.Equals("/api/home", StringComparison.OrdinalIgnoreCase))
        {
            // Each rail's paths become ids by the same hash scheme as /api/media. Empty paths are
            // skipped, and a null Paths list yields a row with no ids.
            var rows = new List<object>();
            foreach (var rail in GetHomeRails())
            {
                var ids = new List<string>();
                foreach (var rawPath in rail.Paths ?? Array.Empty<string>())
                {
                    if (string.IsNullOrEmpty(rawPath)) continue;
                    string id = _pathById.TryGetValue(rawPath, out var existing) ? existing : ComputeGalleryMediaId(rawPath);
                    ids.Add(id);
                }
                rows.Add(new { title = rail.Title, kind = rail.Kind, ids, icon = rail.Icon, color = rail.Color });
            }
            await WriteGalleryJsonAsync(stream, 200, new { rows }, ct);
            return true;
        }
        
        // Small Thumbnail Asset Handler
        if (p.StartsWith("/api/thumb/", StringComparison.OrdinalIgnoreCase))
        {
            // The text after the prefix is the id. ResolveGalleryId returns null for an unknown id
            // or for a local file that no longer exists.
            string idStr = p.Substring("/api/thumb/".Length);
            string targetFile = ResolveGalleryId(idStr);
            
            // Web items try a custom cover sidecar first, then the web cache thumbnail, then the
            // placeholder image.
            if (targetFile != null && targetFile.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // A sidecar an editor saved into the permanent cache is the item's true
                // cover, above any embedded content thumbnail.
                var customWebCover = Helpers.CoverArtResolver.GetCustomCoverPath(targetFile);
                if (!string.IsNullOrEmpty(customWebCover))
                {
                    // The file read runs on the thread pool, so the connection's async flow does
                    // not block on disk.
                    byte[] customWebBytes = await System.Threading.Tasks.Task.Run(() => File.ReadAllBytes(customWebCover));
                    await WriteGalleryImageAsync(stream, "image/jpeg", customWebBytes, ct);
                    return true;
                }
                // Check if we have a local cached thumbnail for this web media
                var webItemInfo = Helpers.WebMediaCache.GetLocal(targetFile);
                string webThumbPath = webItemInfo?.ThumbnailPath;
                
                if (!string.IsNullOrEmpty(webThumbPath) && File.Exists(webThumbPath))
                {
                    byte[] webThumbBytes = await System.Threading.Tasks.Task.Run(() => File.ReadAllBytes(webThumbPath));
                    await WriteGalleryImageAsync(stream, "image/jpeg", webThumbBytes, ct);
                }
                else
                {
                    await WriteNoCoverImageAsync(stream, ct);
                }
                return true;
            }
            
            // Local files go through the memory cache, the disk cache or fresh generation. A null
            // or empty result falls back to the no-cover image rather than an error status.
            if (targetFile != null)
            {
                byte[] thumb = await GetOrGenerateGalleryThumbAsync(targetFile);
                if (thumb != null && thumb.Length > 0)
                {
                    await WriteGalleryImageAsync(stream, "image/jpeg", thumb, ct);
                }
                else
                {
                    await WriteNoCoverImageAsync(stream, ct);
                }
                return true;
            }
            
            // Reached only for an id that does not resolve.
            await WriteGalleryNotFoundAsync(stream, ct);
            return true;
        }
        
        // Streaming local media items (video in viewer and audio player)
        if (p.StartsWith("/api/file/", StringComparison.OrdinalIgnoreCase))
        {
            string idStr = p.Substring("/api/file/".Length);
            string targetFile = ResolveGalleryId(idStr);
            
            // Web items have no local file to stream, so a fixed inline byte array is returned as
            // image/jpeg instead.
            if (targetFile != null && targetFile.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                byte[] placeholder = new byte[]
                {
                    0xFF, 0xD8, 0xFF, 0xDB, 0x00, 0x43, 0x00, 0x08, 0x06, 0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 0x01, 0x00, 0x01, 0x00, 0x80, 0xFF, 0x00, 0xFF, 0xFF, 0xFF, 0x00, 0x00, 0x00, 0x2C, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x01, 0x00, 0x00, 0x02, 0x02, 0x44, 0x01, 0x00, 0x3B
                };
                await WriteGalleryImageAsync(stream, "image/jpeg", placeholder, ct);
                return true;
            }

            if (targetFile != null)
            {
                // Local files honour Range headers, which the browser's video and audio elements
                // use for seeking.
                await ServeGalleryFileWithRangeAsync(stream, targetFile, req, ct);
                return true;
            }
            
            await WriteGalleryNotFoundAsync(stream, ct);
            return true;
        }
        
        await WriteGalleryNotFoundAsync(stream, ct);
        return true;
    }

    /// <summary>
    /// Scans every id linearly under the state lock. A match is returned only if it is a web URL or
    /// a file that exists right now; otherwise the scan goes on and can end with null.
    /// </summary>
    private string ResolveGalleryId(string idStr)
    {
        lock (_stateLock)
        {
            foreach (var kvp in _pathById)
            {
                if (kvp.Value.Equals(idStr, StringComparison.OrdinalIgnoreCase))
                {
                    string p = kvp.Key;
                    if (p.StartsWith("http", StringComparison.OrdinalIgnoreCase) || File.Exists(p)) return p;
                }
            }
        }
        return null;
    }
    
    #endregion

    #region Placeholder & Duration Generation
    
    /// <summary>
    /// Serves Assets\no_cover.png as PNG, or a 404 when that asset is absent.
    /// </summary>
    private async Task WriteNoCoverImageAsync(Stream stream, CancellationToken ct)
    {
        string noCoverPath = Path.Combine(AppContext.BaseDirectory, "Assets", "no_cover.png");
        if (!File.Exists(noCoverPath))
        {
            await WriteGalleryNotFoundAsync(stream, ct);
            return;
        }
        
        byte[] bytes = await Task.Run(() => File.ReadAllBytes(noCoverPath));
        await WriteGalleryImageAsync(stream, "image/png", bytes, ct);
    }

    private string GetCachedDuration(string filePath, bool hasDuration)
    {
        // Images have no duration, so they skip the lookup.
        if (!hasDuration) return null;
        return _durationCache.GetOrAdd(filePath, p =>
        {
            try
            {
                // Blocks the calling thread on the WinRT calls. Under contention GetOrAdd may run
                // this factory more than once for the same path, but only one result is kept.
                var file = Windows.Storage.StorageFile.GetFileFromPathAsync(p).AsTask().GetAwaiter().GetResult();
                var props = file.Properties.RetrievePropertiesAsync(new[] { "System.Media.Duration" }).AsTask().GetAwaiter().GetResult();
                if (props.TryGetValue("System.Media.Duration", out var durObj) && durObj != null)
                {
                    long dur = Convert.ToInt64(durObj);
                    // System.Media.Duration is counted in 100-ns ticks, matching
                    // TimeSpan.FromTicks, so 600,000,000 ticks is 60 seconds. A zero duration
                    // gives null.
                    return dur > 0 ? Helpers.FileHelper.FormatDurationText(TimeSpan.FromTicks(dur)) : null;
                }
            }
            catch { }
            return null;
        });
    }

    private double GetCachedThumbAspect(string filePath, bool isMedia)
    {
        // Only video and audio are looked up. Images are reported as 1.0 with no property read.
        if (!isMedia) return 1.0;
        return _thumbAspectCache.GetOrAdd(filePath, p =>
        {
            try
            {
                var file = Windows.Storage.StorageFile.GetFileFromPathAsync(p).AsTask().GetAwaiter().GetResult();
                var props = file.Properties.RetrievePropertiesAsync(new[] { "System.Image.HorizontalSize", "System.Image.VerticalSize" }).AsTask().GetAwaiter().GetResult();
                if (props.TryGetValue("System.Image.HorizontalSize", out var wObj) &&
                    props.TryGetValue("System.Image.VerticalSize", out var hObj) &&
                    wObj != null && hObj != null)
                {
                    uint w = Convert.ToUInt32(wObj);
                    uint h = Convert.ToUInt32(hObj);
                    if (w > 0 && h > 0)
                    {
                        // Example: 1920 by 1080 gives 1.777…. Zero sizes, missing properties or
                        // any exception leave 1.0, and that value is cached too.
                        return (double)w / h;
                    }
                }
            }
            catch { }
            return 1.0;
        });
    }

    #endregion

    #region Gallery Thumbnail Worker
    
    /// <summary>
    /// Drops both the memory thumbnail and the disk entry for the file's id, so the next request
    /// generates the thumbnail again.
    /// </summary>
    public void InvalidateThumb(string filePath)
    {
        if (string.IsNullOrEmpty(filePath)) return;
        _thumbCache.TryRemove(filePath, out _);
        string id = _pathById.TryGetValue(filePath, out var existingId)
            ? existingId
            : ComputeGalleryMediaId(filePath);
        Helpers.ThumbnailCache.Invalidate(id);
    }

    /// <summary>
    /// Bounds memory by dropping derived (thumbnail/duration) caches. Called when the web
    /// viewer is opened and disposed, so each session starts small and reloads on demand.
    /// </summary>
    public void TrimCaches()
    {
        // Clears only the derived caches. The media list, ids and metadata are left untouched.
        _thumbCache.Clear();
        _durationCache.Clear();
        _thumbAspectCache.Clear();
    }

    private async Task<byte[]?> GetOrGenerateGalleryThumbAsync(string targetFile)
    {
        // A path that does not exist locally yields null, which the caller turns into the no-cover
        // image.
        if (string.IsNullOrEmpty(targetFile) || !File.Exists(targetFile)) return null;

        // In-memory cache. Sources can change image in place (autosave, external editors);
        // a cached thumbnail that is no longer current for this path is dropped rather than
        // served, otherwise an edited cover shows as the old image until restart.
        if (_thumbCache.TryGetValue(targetFile, out var cached))
        {
            // IsCurrent checks the stamp carried inside the cached bytes against the source file.
            if (Helpers.ThumbnailCache.IsCurrent(cached, targetFile))
            {
                return cached;
            }
            _thumbCache.TryRemove(targetFile, out _);
            PerfLog.Mark("MediaGallery: thumb STALE (memory, source changed) " + Path.GetFileName(targetFile));
        }

        // The id also names the disk cache file.
        string id = _pathById.TryGetValue(targetFile, out var existingId)
            ? existingId
            : ComputeGalleryMediaId(targetFile);

        // Disk cache (app-scoped, persists across runs; combines with the bounded in-memory layer)
        string diskPath = Helpers.ThumbnailCache.FileFor(id, ".jpg");
        try
        {
            if (File.Exists(diskPath))
            {
                // A disk entry is checked by id against its source. A stale one is invalidated,
                // and generation follows below.
                if (!Helpers.ThumbnailCache.IsCurrent(id, targetFile))
                {
                    // The image changed since this thumbnail was written; regenerate.
                    Helpers.ThumbnailCache.Invalidate(id);
                    PerfLog.Mark("MediaGallery: thumb STALE (disk, source changed) " + Path.GetFileName(targetFile));
                }
                else
                {
                    byte[] fromDisk = await Task.Run(() => File.ReadAllBytes(diskPath));
                    if (fromDisk != null && fromDisk.Length > 0)
                    {
                        // A disk hit is promoted into the memory cache.
                        StoreGalleryThumb(targetFile, fromDisk);
                        return fromDisk;
                    }
                }
            }
        }
        catch (Exception readEx)
        {
            // A failed disk read is only logged, and the method falls through to generation.
            PerfLog.Mark($"MediaGallery: disk thumb read failed for {Path.GetFileName(targetFile)}: {readEx.GetType().Name} {readEx.Message}");
        }

        // Collapse concurrent requests for the same media into one extraction (the page loads
        // every card's thumb at once).
        byte[]? thumb;
        // The first caller starts the generation. Callers arriving before it finishes await the
        // same task.
        var inFlight = _thumbInFlight.GetOrAdd(targetFile, k => GenerateGalleryThumbAsync(k));
        try
        {
            thumb = await inFlight;
        }
        finally
        {
            // Every awaiter removes the entry, and removals after the first do nothing. A request
            // after removal either hits the memory cache or starts a new generation.
            _thumbInFlight.TryRemove(targetFile, out _);
        }

        if (thumb != null)
        {
            // The sidecar is derived output, stamped against its source so a later change
            // of the source is detected.
            thumb = Helpers.ThumbnailCache.Stamp(thumb, targetFile);
            StoreGalleryThumb(targetFile, thumb);
            PerfLog.Mark("MediaGallery: thumb WRITE id=" + id + " " + Path.GetFileName(targetFile));
            // The disk write is fire-and-forget. If it fails, the thumbnail is generated again
            // when the disk cache next misses.
            _ = Task.Run(() =>
            {
                try { Directory.CreateDirectory(Path.GetDirectoryName(diskPath)!); File.WriteAllBytes(diskPath, thumb); }
                catch { }
            });
        }
        return thumb;
    }

    // Concurrent callers for the same media share one extraction task instead of one each — the page
    // loads every card's thumbnail at once. See GetOrGenerateGalleryThumbAsync.
    private readonly ConcurrentDictionary<string, Task<byte[]?>> _thumbInFlight = new();

    /// <summary>
    /// Picks the generator from the file's kind: video first, then audio, else image. Stereo mode
    /// SBS_LR or SBS_RL marks a side-by-side frame and TB_OU a top-and-bottom one, and any other
    /// mode is treated as flat. Any exception is logged and yields null.
    /// </summary>
    private async Task<byte[]?> GenerateGalleryThumbAsync(string targetFile)
    {
        try
        {
            bool isVideo = Helpers.FileHelper.IsVideoPath(targetFile);
            string stereoMode = Database.DbHelper.GetMediaStereoModeCached(targetFile) ?? "2D";
            bool is3DSbs = string.Equals(stereoMode, "SBS_LR", StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(stereoMode, "SBS_RL", StringComparison.OrdinalIgnoreCase);
            bool is3DTb = string.Equals(stereoMode, "TB_OU", StringComparison.OrdinalIgnoreCase);

            if (isVideo)
            {
                return await GenerateVideoThumbAsync(targetFile, stereoMode, is3DSbs, is3DTb);
            }

            if (Helpers.FileHelper.IsAudioPath(targetFile))
            {
                return await GenerateAudioThumbAsync(targetFile);
            }

            // Image decodes take the bounded image gate here. The video and audio generators take
            // their own gates inside.
            await _imageThumbGate.WaitAsync();
            try
            {
                // The right half is kept only for SBS_RL.
                return await GenerateImageThumbAsync(targetFile, is3DSbs, is3DTb, is3DSbs && string.Equals(stereoMode, "SBS_RL", StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                _imageThumbGate.Release();
            }
        }
        catch (Exception ex)
        {
            PerfLog.Mark($"MediaGallery: thumb generation failed for {Path.GetFileName(targetFile)}: {ex.GetType().Name} {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Scale factor that brings the source down to the 480-short-side
    /// target, accounting for container packings that store two eyes side by side or
    /// stacked (their per-eye part must itself reach the target). Width and height scale
    /// together, so the source geometry is preserved within integer rounding.
    /// </summary>
    private static double ComputeThumbScale(uint pixelWidth, uint pixelHeight, bool is3DSbs, bool is3DTb)
    {
        // The scale is chosen from one eye's size but applied to the whole frame. Example: a
        // 1920x1080 SBS frame has 960x1080 eyes, min 960, scale 0.5, so 960x540 and a 480x540 eye
        // after cropping. Scaling by the full frame's 1080 short side would leave the eye only 426
        // wide. When the eye's short side is 480 or less the scale is 1.0, so nothing is upscaled.
        double eyeW = pixelWidth * (is3DSbs ? 0.5 : 1.0);
        double eyeH = pixelHeight * (is3DTb ? 0.5 : 1.0);
        double minSide = Math.Min(eyeW, eyeH);
        if (minSide <= 0) return 1.0;
        return minSide > ThumbTargetShortSide ? ThumbTargetShortSide / minSide : 1.0;
    }

    /// <summary>Bilinear resample of a packed BGRA8 buffer.</summary>
    private static byte[] ResizeBgra(byte[] src, int srcW, int srcH, int dstW, int dstH)
    {
        // The output holds dstW*dstH*4 bytes. Both sizes must be at least 1.
        byte[] dst = new byte[dstW * dstH * 4];
        for (int dy = 0; dy < dstH; dy++)
        {
            // Maps destination pixel centres to source coordinates. Example: going from 960 to
            // 480, dx 0 gives sxF 0.5, so sx0 0, sx1 1 and wx 0.5, an even blend of the first two
            // source pixels. Negative positions, which occur when enlarging, are clamped to the
            // first row or column with zero weight.
            double syF = (dy + 0.5) * srcH / dstH - 0.5;
            int sy0 = (int)Math.Floor(syF);
            if (sy0 < 0) sy0 = 0;
            // The +1 neighbour is clamped to the last row, so the bottom edge never reads past the
            // buffer.
            int sy1 = Math.Min(sy0 + 1, srcH - 1);
            double wy = syF - sy0; if (wy < 0) wy = 0;
            for (int dx = 0; dx < dstW; dx++)
            {
                double sxF = (dx + 0.5) * srcW / dstW - 0.5;
                int sx0 = (int)Math.Floor(sxF);
                if (sx0 < 0) sx0 = 0;
                int sx1 = Math.Min(sx0 + 1, srcW - 1);
                double wx = sxF - sx0; if (wx < 0) wx = 0;
                int p00 = (sy0 * srcW + sx0) * 4, p10 = (sy0 * srcW + sx1) * 4, p01 = (sy1 * srcW + sx0) * 4, p11 = (sy1 * srcW + sx1) * 4;
                int o = (dy * dstW + dx) * 4;
                // All four channels, alpha included, are blended with the same weights.
                for (int c = 0; c < 4; c++)
                {
                    double v = src[p00 + c] * (1 - wx) * (1 - wy) + src[p10 + c] * wx * (1 - wy)
                             + src[p01 + c] * (1 - wx) * wy + src[p11 + c] * wx * wy;
                    // The clamp keeps the byte conversion safe from rounding just outside 0..255.
                    dst[o + c] = (byte)Math.Clamp(v, 0, 255);
                }
            }
        }
        return dst;
    }

    /// <summary>Bilinear-downscale the BGRA buffer so its short side is <see cref="ThumbTargetShortSide"/>;
    /// same-or-smaller sources pass through untouched.</summary>
    private static byte[] SizeToTargetShortSide(byte[] pixels, ref int width, ref int height)
    {
        // Example: a 960x540 frame gets scale 480/540 and becomes 853x480, while a 640x360 frame
        // is returned as is. width and height are updated to the new size.
        int shortSide = Math.Min(width, height);
        if (shortSide <= 0 || shortSide <= ThumbTargetShortSide) return pixels;
        double scale = (double)ThumbTargetShortSide / shortSide;
        int dstW = Math.Max(1, (int)Math.Round(width * scale)), dstH = Math.Max(1, (int)Math.Round(height * scale));
        var dst = ResizeBgra(pixels, width, height, dstW, dstH);
        width = dstW; height = dstH;
        return dst;
    }

    /// <summary>Decodes a still image and emits a 480-short-side JPEG (3D containers honoured).</summary>
    private static async Task<byte[]> GenerateImageThumbAsync(string targetFile, bool is3DSbs, bool is3DTb, bool cropRightEye)
    {
        // The file is opened directly and wrapped for the WinRT decoder, and both streams are
        // disposed when the method returns.
        using var fileStream = File.OpenRead(targetFile);
        using var inputStream = System.IO.WindowsRuntimeStreamExtensions.AsRandomAccessStream(fileStream);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(inputStream);

        var transform = new Windows.Graphics.Imaging.BitmapTransform();
        transform.InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Fant;
        // Scaling happens inside the decoder, before the crop, so the cropped eye lands near the
        // 480 target.
        double scale = ComputeThumbScale(decoder.PixelWidth, decoder.PixelHeight, is3DSbs, is3DTb);
        if (scale < 1.0)
        {
            transform.ScaledWidth = Math.Max(1u, (uint)Math.Round(decoder.PixelWidth * scale));
            transform.ScaledHeight = Math.Max(1u, (uint)Math.Round(decoder.PixelHeight * scale));
        }

        // Pixels come out as premultiplied BGRA8 in sRGB. EXIF orientation is ignored here, unlike
        // the cover and video paths, which respect it.
        var pixelData = await decoder.GetPixelDataAsync(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            transform,
            Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
            Windows.Graphics.Imaging.ColorManagementMode.ColorManageToSRgb);

        // The code treats a zero ScaledWidth or ScaledHeight as no scaling and falls back to the
        // decoder's size.
        int width = (int)(transform.ScaledWidth > 0 ? transform.ScaledWidth : decoder.PixelWidth);
        int height = (int)(transform.ScaledHeight > 0 ? transform.ScaledHeight : decoder.PixelHeight);
        var pixels = pixelData.DetachPixelData();

        int cropX = 0, cropY = 0, cropW = width, cropH = height;
        // Halves are taken by integer division: a 1707-wide frame gives an 853-wide eye, and the
        // right eye starts at column 853. Top-and-bottom frames keep the top half. Flat images are
        // copied whole.
        if (is3DSbs)
        {
            cropW = width / 2;
            cropX = cropRightEye ? cropW : 0;
        }
        else if (is3DTb)
        {
            cropH = height / 2;
            cropY = 0;
        }
        pixels = CropGalleryRows(pixels, width, height, cropX, cropY, cropW, cropH);
        return await EncodeGalleryJpegAsync(pixels, cropW, cropH);
    }

    /// <summary>
    /// Normalizes a cover (raw, usually downloaded PNG/JPEG bytes) to the grid thumbnail size:
    /// 480-short-side JPEG. Null or empty input is returned as is; undecodable bytes (data sniffed
    /// wrongly: an HTML interstitial saved under an image filename) pass through untouched.
    /// </summary>
    private static async Task<byte[]?> NormalizeCoverAsync(byte[] raw)
    {
        // Null and empty input come back unchanged.
        if (raw == null || raw.Length == 0) return raw;
        try
        {
            // The bytes are copied into an in-memory WinRT stream. DetachStream stops the writer's
            // disposal from closing that stream, and Seek(0) rewinds it for the decoder.
            using var inputStream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(inputStream.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(raw);
                await writer.StoreAsync();
                await writer.FlushAsync();
                writer.DetachStream();
            }
            inputStream.Seek(0);

            var decoder = await BitmapDecoder.CreateAsync(inputStream);
            var transform = new BitmapTransform { InterpolationMode = BitmapInterpolationMode.Fant };
            // Covers get no stereo crop, only the short-side rule.
            double scale = ComputeThumbScale(decoder.PixelWidth, decoder.PixelHeight, false, false);
            if (scale < 1.0)
            {
                transform.ScaledWidth = Math.Max(1u, (uint)Math.Round(decoder.PixelWidth * scale));
                transform.ScaledHeight = Math.Max(1u, (uint)Math.Round(decoder.PixelHeight * scale));
            }
            // The encode size is the scaled size when scaling was set, else the original size.
            uint encW = transform.ScaledWidth > 0 ? transform.ScaledWidth : decoder.PixelWidth;
            uint encH = transform.ScaledHeight > 0 ? transform.ScaledHeight : decoder.PixelHeight;
            var pixelData = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
            return await EncodeGalleryJpegAsync(pixelData.DetachPixelData(), (int)encW, (int)encH);
        }
        catch
        {
            // Anything the decoder cannot read is passed through as the original bytes.
            return raw;
        }
    }

    // Cover reads cross the cover-art pipeline, which must be serialised.
    private async Task<byte[]?> GenerateAudioThumbAsync(string targetFile)
    {
        // Only one audio cover read runs at a time on this server.
        await _audioCoverGate.WaitAsync();
        try
        {
            var cover = await Helpers.CoverArtResolver.GetCoverBytesAsync(targetFile);
            // A missing cover yields null, which ends up as the no-cover image.
            return cover == null ? null : await NormalizeCoverAsync(cover);
        }
        catch (Exception ex)
        {
            PerfLog.Mark($"MediaGallery: audio cover failed for {Path.GetFileName(targetFile)}: {ex.GetType().Name} {ex.Message}");
            return null;
        }
        finally
        {
            _audioCoverGate.Release();
        }
    }

    /// <summary>
    /// Bounded FIFO: a new path is queued, then the oldest queued paths are removed until at most
    /// MaxCachedThumbs remain. Replacing the bytes of a path already held does not move it in the
    /// queue, so eviction follows first insertion, not last use. Example: with 3000 held, a 3001st
    /// distinct path evicts the earliest one.
    /// </summary>
    private void StoreGalleryThumb(string targetFile, byte[] thumb)
    {
        lock (_cacheLock)
        {
            if (!_thumbCache.ContainsKey(targetFile))
            {
                _cacheOrder.Enqueue(targetFile);
                while (_cacheOrder.Count > MaxCachedThumbs)
                {
                    var old = _cacheOrder.Dequeue();
                    _thumbCache.TryRemove(old, out _);
                }
            }
            _thumbCache[targetFile] = thumb;
        }
    }
    
    /// <summary>
    /// Asks the shell for a scaled video thumbnail and normalizes its geometry: SBS/TB 3D
    /// containers are cropped to a single eye and the frame is bilinearly downscaled to the
    /// 480-short-side grid target, then JPEG-encoded with the gallery's quality setting.
    /// When the frame is too small or the crop fails, the shell's image is normalized as it is.
    /// </summary>
    private async Task<byte[]> GenerateVideoThumbAsync(string targetFile, string stereoMode, bool is3DSbs, bool is3DTb)
    {
        // Only one shell extraction runs at a time. The finally below releases the gate on every
        // path out.
        await _videoThumbGate.WaitAsync();
        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(targetFile);
            // Asks the shell for a 960 px thumbnail, so the later downscale to 480 has detail to
            // work from.
            uint desiredSize = 960;
            var thumbnail = await file.GetScaledImageAsThumbnailAsync(
                Windows.Storage.FileProperties.ThumbnailMode.VideosView,
                desiredSize,
                Windows.Storage.FileProperties.ThumbnailOptions.UseCurrentScale);

            using (thumbnail)
            {
                // No shell thumbnail means null, and the caller serves the no-cover image.
                if (thumbnail == null || thumbnail.Size == 0)
                {
                    return null;
                }

                try
                {
                    var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(thumbnail);

                    uint width = decoder.PixelWidth;
                    uint height = decoder.PixelHeight;
                    // Frames under 32 px on either side skip cropping and go to the plain
                    // normalization below.
                    if (width >= 32 && height >= 32)
                    {
                        uint cropX = 0, cropY = 0, cropW = width, cropH = height;
                        if (is3DSbs)
                        {
                            cropW = width / 2;
                            // Only SBS_RL takes the right half. SBS_LR keeps the left.
                            if (string.Equals(stereoMode, "SBS_RL", StringComparison.OrdinalIgnoreCase)) cropX = cropW;
                        }
                        else if (is3DTb)
                        {
                            cropH = height / 2;
                            cropY = 0;
                        }

                        // The decoder does the crop through Bounds, so only the chosen eye's
                        // pixels are produced.
                        var crop = new Windows.Graphics.Imaging.BitmapTransform
                        {
                            Bounds = new Windows.Graphics.Imaging.BitmapBounds { X = cropX, Y = cropY, Width = cropW, Height = cropH },
                            InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Fant
                        };
                        var pixelData = await decoder.GetPixelDataAsync(
                            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
                            crop,
                            Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation,
                            Windows.Graphics.Imaging.ColorManagementMode.ColorManageToSRgb);

                        using var jpegStream = new InMemoryRandomAccessStream();
                        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, jpegStream, BuildThumbEncodingProperties());
                        var pixels = pixelData.DetachPixelData();
                        int cw = (int)cropW, ch = (int)cropH;
                        // The shell frame may exceed 480 on its short side. This step brings it
                        // down and updates cw and ch to match the pixel buffer.
                        pixels = SizeToTargetShortSide(pixels, ref cw, ref ch);
                        // Encodes at the decoder's DPI, unlike EncodeGalleryJpegAsync, which uses
                        // 96.
                        encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, (uint)cw, (uint)ch, decoder.DpiX, decoder.DpiY, pixels);
                        await encoder.FlushAsync();

                        byte[] output = new byte[jpegStream.Size];
                        using (var reader = new DataReader(jpegStream.GetInputStreamAt(0)))
                        {
                            await reader.LoadAsync((uint)jpegStream.Size);
                            reader.ReadBytes(output);
                        }
                        return output;
                    }
                }
                catch (Exception ex)
                {
                    PerfLog.Mark($"MediaGallery: video thumb crop failed for {Path.GetFileName(targetFile)}: {ex.GetType().Name} {ex.Message}");
                }

                // Rewound because the decoder above may have read from the stream. The shell bytes
                // are then normalized without a 3D crop.
                thumbnail.Seek(0);
                byte[] raw = new byte[thumbnail.Size];
                using (var reader = new DataReader(thumbnail.GetInputStreamAt(0)))
                {
                    await reader.LoadAsync((uint)thumbnail.Size);
                    reader.ReadBytes(raw);
                }
                return await NormalizeCoverAsync(raw);
            }
        }
        finally { _videoThumbGate.Release(); }
    }

    /// <summary>Copies the crop sub-rect out of a packed BGRA8 buffer.</summary>
    private static byte[] CropGalleryRows(byte[] src, int srcW, int srcH, int cropX, int cropY, int cropW, int cropH)
    {
        // Copies one row of cropW pixels per line. Example: width 960, cropX 480, cropW 480 copies
        // bytes 1920 to 3839 of each 3840-byte row. The rectangle must lie inside the source.
        var output = new byte[cropW * cropH * 4];
        int srcRow = srcW * 4;
        for (int y = 0; y < cropH; y++)
        {
            System.Buffer.BlockCopy(src, (cropY + y) * srcRow + cropX * 4, output, y * cropW * 4, cropW * 4);
        }
        return output;
    }

    /// <summary>
    /// Encodes premultiplied BGRA8 at 96 DPI with the shared quality setting, then reads the
    /// encoded stream back into an array.
    /// </summary>
    private static async Task<byte[]> EncodeGalleryJpegAsync(byte[] pixels, int width, int height)
    {
        using var jpegStream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, jpegStream, BuildThumbEncodingProperties());
        encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, (uint)width, (uint)height, 96, 96, pixels);
        await encoder.FlushAsync();

        byte[] output = new byte[jpegStream.Size];
        using (var reader = new DataReader(jpegStream.GetInputStreamAt(0)))
        {
            await reader.LoadAsync((uint)jpegStream.Size);
            reader.ReadBytes(output);
        }
        return output;
    }

    // Gallery encodes run on the hot image/audio/video thumbnail paths; 480px grid tiles
    // don't need a higher quality.
    private const double ThumbJpegQuality = 0.8;

    /// <summary>
    /// Passed as a Single, the type the JPEG encoder's ImageQuality property takes, on its 0 to 1
    /// scale.
    /// </summary>
    private static Windows.Graphics.Imaging.BitmapPropertySet BuildThumbEncodingProperties() =>
        new() { { "ImageQuality", new Windows.Graphics.Imaging.BitmapTypedValue(ThumbJpegQuality, Windows.Foundation.PropertyType.Single) } };
    #endregion

    #region Stream Handlers & Formatting
    
    /// <summary>
    /// Sends the file as one 200 response, or as a 206 for a single "bytes=start-end" range.
    /// Example: "bytes=0-1023" on a 5000-byte file returns 1024 bytes with Content-Range "bytes
    /// 0-1023/5000", and "bytes=4000-" runs to byte 4999. A range that starts or ends at or past
    /// the file size, or starts after it ends, gets 416.
    /// </summary>
    private async Task ServeGalleryFileWithRangeAsync(Stream stream, string filePath, GalleryRequestContext req, CancellationToken ct)
    {
        var fileInfo = new FileInfo(filePath);
        long fileSize = fileInfo.Length;
        string contentType = GetGalleryMimeType(fileInfo.Extension.ToLowerInvariant());
        
        long start = 0;
        long end = fileSize - 1;
        bool isRangeRequest = false;
        
        // The lookup is case-insensitive because the request's header dictionary uses
        // OrdinalIgnoreCase.
        if (req.Headers.TryGetValue("range", out var rng) && rng.StartsWith("bytes="))
        {
            string rangeSpec = rng.Substring(6).Trim();
            var parts = rangeSpec.Split('-');
            if (long.TryParse(parts[0], out long s)) start = s;
            if (parts.Length > 1 && long.TryParse(parts[1], out long e)) end = e;
            
            if (start >= fileSize || end >= fileSize || start > end)
            {
                await WriteGalleryHeadersAsync(stream, 416, "Range Not Satisfiable", new Dictionary<string, string>
                {
                    ["Content-Range"] = $"bytes */{fileSize}",
                    ["Content-Length"] = "0", // no body: without it the connection stays open and the client waits for one
                    ["Access-Control-Allow-Origin"] = "*"
                }, ct);
                return;
            }
            isRangeRequest = true;
        }
        
        // For a zero-byte file with no Range header this is 0, so only headers are sent.
        long contentLength = end - start + 1;
        int statusCode = isRangeRequest ? 206 : 200;
        string statusDesc = isRangeRequest ? "Partial Content" : "OK";
        
        // Always true, so every served file carries no-store headers and the public max-age branch
        // is never taken.
        bool disableCache = true;
        
        var headers = new Dictionary<string, string>
        {
            ["Content-Type"] = contentType,
            ["Accept-Ranges"] = "bytes",
            ["Content-Length"] = contentLength.ToString(),
            ["Cache-Control"] = disableCache ? "no-cache, no-store, must-revalidate" : "public, max-age=3600"
        };
        
        if (disableCache)
        {
            headers["Pragma"] = "no-cache";
            headers["Expires"] = "0";
        }
        
        if (isRangeRequest)
        {
            headers["Content-Range"] = $"bytes {start}-{end}/{fileSize}";
        }
        
        await WriteGalleryHeadersAsync(stream, statusCode, statusDesc, headers, ct);

        // FileShare.ReadWrite lets the file be served while another process still has it open for
        // writing.
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, true);
        if (start > 0) fs.Seek(start, SeekOrigin.Begin);
        
        var buffer = new byte[65536];
        long remaining = contentLength;
        
        // Copies in 64 KB chunks and stops at end of file or once the promised length has been
        // sent.
        while (remaining > 0)
        {
            int toRead = (int)Math.Min(buffer.Length, remaining);
            int read = await fs.ReadAsync(buffer.AsMemory(0, toRead), ct);
            if (read <= 0) break;
            
            await stream.WriteAsync(buffer.AsMemory(0, read), ct);
            remaining -= read;
        }
    }

    /// <summary>
    /// Serialized with Newtonsoft defaults, so anonymous-object property names appear exactly as
    /// written in the code. The status text is "OK" for 200 and "Error" for anything else.
    /// </summary>
    private async Task WriteGalleryJsonAsync(Stream stream, int statusCode, object data, CancellationToken ct)
    {
        string json = Newtonsoft.Json.JsonConvert.SerializeObject(data);
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json);
        
        var headers = new Dictionary<string, string>
        {
            ["Content-Type"] = "application/json; charset=UTF-8",
            ["Content-Length"] = bytes.Length.ToString(),
            ["Cache-Control"] = "no-cache, no-store, must-revalidate",
            ["Pragma"] = "no-cache",
            ["Expires"] = "0"
        };
        
        await WriteGalleryHeadersAsync(stream, statusCode, statusCode == 200 ? "OK" : "Error", headers, ct);
        await stream.WriteAsync(bytes, ct);
    }
    
    /// <summary>
    /// No Connection header is written, so HTTP/1.1 keep-alive stays in force. Each response
    /// therefore needs a Content-Length, or must be a 204, for the client to find its end. The
    /// header block is ASCII-encoded, so any non-ASCII character in a header value becomes '?'.
    /// </summary>
    private async Task WriteGalleryHeadersAsync(Stream stream, int statusCode, string statusDesc, Dictionary<string, string> headers, CancellationToken ct)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append($"HTTP/1.1 {statusCode} {statusDesc}\r\n");
        foreach (var h in headers)
        {
            sb.Append($"{h.Key}: {h.Value}\r\n");
        }
        sb.Append("\r\n");
        
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes(sb.ToString());
        await stream.WriteAsync(bytes, ct);
    }
    
    /// <summary>
    /// Uses the same no-store headers as JSON, so an edited thumbnail is fetched again rather than
    /// taken from the browser cache.
    /// </summary>
    private async Task WriteGalleryImageAsync(Stream stream, string contentType, byte[] data, CancellationToken ct)
    {
        var headers = new Dictionary<string, string>
        {
            ["Content-Type"] = contentType,
            ["Content-Length"] = data.Length.ToString(),
            ["Cache-Control"] = "no-cache, no-store, must-revalidate",
            ["Pragma"] = "no-cache",
            ["Expires"] = "0"
        };
        
        await WriteGalleryHeadersAsync(stream, 200, "OK", headers, ct);
        await stream.WriteAsync(data, ct);
    }
    
    /// <summary>
    /// A plain-text 404 with a length, so the same connection can carry the next request.
    /// </summary>
    private async Task WriteGalleryNotFoundAsync(Stream stream, CancellationToken ct)
    {
        byte[] body = System.Text.Encoding.UTF8.GetBytes("404 Not Found");
        var headers = new Dictionary<string, string>
        {
            ["Content-Type"] = "text/plain",
            ["Content-Length"] = body.Length.ToString(),
            ["Access-Control-Allow-Origin"] = "*"
        };
        
        await WriteGalleryHeadersAsync(stream, 404, "Not Found", headers, ct);
        await stream.WriteAsync(body, ct);
    }
    
    /// <summary>
    /// Expects a lowercased extension with its dot, as the caller passes, so ".MP4" arrives as
    /// ".mp4". Anything unlisted, including audio formats, is sent as application/octet-stream.
    /// </summary>
    private static string GetGalleryMimeType(string ext) => ext switch
    {
        ".html" => "text/html; charset=UTF-8",
        ".js" => "application/javascript",
        ".css" => "text/css",
        ".json" => "application/json",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".mp4" => "video/mp4",
        ".mkv" => "video/x-matroska",
        ".webm" => "video/webm",
        _ => "application/octet-stream"
    };
    
    #endregion
}
