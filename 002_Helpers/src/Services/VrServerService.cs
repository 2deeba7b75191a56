/*
 * Runs a small HTTP and HTTPS server on one TCP port so a headset browser page can list, stream
 * and thumbnail local media, change favorites, ratings and stereo modes, and read or write VR
 * settings. Start picks the address, loads the media lists, gets a certificate and binds the first
 * free port, then starts the accept loop; Stop cancels it and tears the listener and idle timer
 * down. Each connection's first five bytes decide whether it goes through SslStream or stays
 * plain, and PrefixedStream replays those bytes to the reader. ReadHttpRequestAsync parses one
 * request at a time on a keep-alive loop, and DispatchHttpRequestAsync routes it by path, ending
 * with static files. Media ids come from an MD5 of the path, and _serverDataVersion changes on
 * each list change so the media URLs change too.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace VallaTix.Services
{
    /// <summary>
    /// Process-wide singleton: the constructor is private, so Instance is the only object, and its
    /// state is shared by every connection task, the idle timer and the UI that calls Start, Stop
    /// and UpdateMediaList.
    /// </summary>
    public sealed class VrServerService
    {
        /// <summary>
        /// Created eagerly, the first time the class is touched.
        /// </summary>
        public static VrServerService Instance { get; } = new VrServerService();

        /// <summary>
        /// Non-null only while a port is bound; Start leaves it null if every port attempt fails.
        /// </summary>
        private TcpListener? _listener;
        /// <summary>
        /// Cancelled by Stop, which ends the accept loop and the reads of any open connection.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Not cleared by Stop, so a later Start reuses the certificate from the earlier run and
        /// skips both loading and generation.
        /// </summary>
        private X509Certificate2? _serverCert;
        private System.Timers.Timer? _idleTimer;
        /// <summary>
        /// The code here only ever sets this to 0 or 1: 1 on the first heartbeat or diag call and 0
        /// on Start and Stop.
        /// </summary>
        private int _connectedClients;

        // Cloudflare & Official Wildcard TLS credentials
        private const string CF_TOKEN = "<CLOUDFLARE_API_TOKEN>";
        /// <summary>
        /// Zone id placed into every DNS record URL built by EnsureCloudflareDnsRecordAsync.
        /// </summary>
        private const string CF_ZONE_ID = "<CLOUDFLARE_ZONE_ID>";
        private const string VR_LAN_BASE_DOMAIN = "lan.vrhost.example";
        /// <summary>
        /// Password passed to LoadPkcs12 when the wildcard PKCS#12 file is opened.
        /// </summary>
        private const string VR_CERT_PASS = "<VR_CERTIFICATE_PASSWORD>";

        /// <summary>
        /// Gets the id by trimming and lower-casing the path, hashing its UTF-8 bytes with MD5 and
        /// keeping the first 12 hex digits in lower case, which is 48 bits. Paths that differ only
        /// in case or outer spaces, such as "C:\A.mp4" and " c:\a.mp4 ", get the same id, and so do
        /// two paths whose hashes share those 12 digits. A null or empty path gives "0".
        /// </summary>
        public static string GenerateStableMediaId(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return "0";
            using var md5 = MD5.Create();
            var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(filePath.Trim().ToLowerInvariant()));
            var hex = Convert.ToHexString(hash);
            return hex.Substring(0, 12).ToLowerInvariant();
        }

        /// <summary>
        /// Upper-case SHA-256 digests of the files allowed in the demo folder without a Pro
        /// license, matched case-insensitively against ComputeFileSha256.
        /// </summary>
        private static readonly HashSet<string> AuthorizedDemoHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "7ABF2AFB51A2E795F0B72428E8E26DD11C6A84B28858C152925AC5F0431847D2",
            "E6FD2C22825BF4CB5AE8C8BE6BC06BBED87973ECAC542A9895F144954674D626",
            "A70201F6D95F0CCCE0E317DFF08E7CF439438F42D069A1852FEBD7589F8B1B7A",
            "494285E0123AE4D733B9401ABCBF88E110EE91066DAAE9E8D1AAA7544C9D636B",
            "1169D082CDD3929C3F3500CFD44C34272F9FA84C8842232DC598876FC0C5E68E",
            "136C12BB5B765CC63728B5C2FA443A0BE7767EF6E869AF96CF877DC3082A99EE",
            "5B78C71E64806261CA82CC9ED3FD008F8E6030422E2BE11799DD0D94CBF844E8",
            "F324981CA86A7A2E4723DF4A8585DD07CACC6D87E287FF0AC4386F543EEF7CE5",
            "7F4FAED44F9FF42ADF9365072BC2A4D433156636C0EAA0777E297414D700099D",
            "39B224184B7D58E0CF751E7E1BD5C318005C0A8DA25CCA7D717A7A2D148C2ED3",
            "C07937A912DEE032C178098CE84F7396923C3ED9E3C969AC6427586C3B701752",
            "171CA733C0D93E03178AF947C7C682C6146891FA6C14866AF99AB916F29B79AB",
            "EE5D71A914B2B7173E304523B26A3200826150F92E62E83605DCFA6DCF92174A",
            "96C13F502D3AD018870D27985229A46990B531528153F315B14DA2FBA519371F",
            "EB8EA141FD4673CEE1BE92DC68035AC0F36500224652684643D503B0E648502A",
            "8101A4A496D542C71F7C9375CF094DBDDF42257FAEA310865E257ABB7F0A77E6",
            "750D14BD3AF3D677DB77E641F3B718792C3329409B8079F918CC0BEC40038D7A",
            "51E77CB53314065DE17CD3A1ED3FB190B75FE4BD5B2172C3BDCA22CCAE0A1E31",
            "D664411D05E97F8CDB48FF23E1BFDEDD9720F9881A761D1C9FBD415D61E2D2C0",
            "03F6D370D6C7D3EE80D54CB7842E80ACA46B8AD8B3B021F400BC73F135A297D3",
            "B95511F2EB45FF6190C63049D5C043DC3EDCDC5E475A875115F4D72E52A9402B",
            "AC2CEE4625A14E70D07DF06EE996DAB169C8E7D1BD90FA4EFA5FFB53ACBF4C36",
            "2CCB9DFB73CFA094A3FFF576F45EC41CECBCDA559414DD901C563CB40DFB1969",
            "F889693E09C1B0B9A75CC7C64EDBA16EB837AAF3A770A975F306B985BF43B1BF",
            "D6F91894B9BA505DFC0371687751E1865861BFC67D34A9B373FA3824217B3E35",
            "1C6972A14C2BE21EB33566622763D0335FD4722BD117FB6B08F9BF51236C8FE8",
            "E565B70D2CD08D1AC92EB899825973F0507C1484E2A4D6AD9CC8E21C0ED92CC9",
            "09300EED92E3C0FDF42254AA444D5AA4B59E645CE394A1C0FDB3A7405B9FD12F",
            "A59CA44BFE6E642FE6ABEB3C4E085CA5D701AE9DFF05C6F2AFE184B471A4A873"
        };

        // Thumbnail cache for API /api/thumb/{id}
        private static readonly ConcurrentDictionary<string, byte[]> _vrThumbCache = new ConcurrentDictionary<string, byte[]>();

        // Media lists and path mapping
        private readonly object _stateLock = new object();
        /// <summary>
        /// Library files for normal mode, in the order the caller passed them; a list index is the
        /// numeric id the routes fall back to.
        /// </summary>
        private readonly List<string> _activeMediaPaths = new List<string>();
        /// <summary>
        /// Demo folder files in sorted order, filtered by IsAuthorizedDemoFile unless the license
        /// is Pro.
        /// </summary>
        private readonly List<string> _demoMediaPaths = new List<string>();
        /// <summary>
        /// Maps the 12-digit id to the path, for the list that is current only; it is rebuilt by
        /// LoadMediaLists and trimmed by the delete route.
        /// </summary>
        private readonly Dictionary<string, string> _mediaPathById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reverse of _mediaPathById, used to put ids into /api/media and scan results without
        /// hashing again.
        /// </summary>
        private readonly Dictionary<string, string> _mediaIdByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Settings key of the one address the server binds and announces, with its self-signed certificate (as the
        /// tests do on 127.0.0.1); unset: every interface, announced at the LAN address, official certificate when present.</summary>
        public const string BindAddressKey = "VrBindAddress";

        /// <summary>
        /// Set true only after a port is bound, and set false at the start of Stop.
        /// </summary>
        public bool IsRunning { get; private set; }
        /// <summary>
        /// Starts as the preferred port and becomes the port that actually bound, which can be up
        /// to 49 higher.
        /// </summary>
        public int Port { get; private set; } = 8443;
        public string PrimaryIp { get; private set; } = "localhost";
        /// <summary>
        /// A dashed-IP hostname when the wildcard certificate loaded, so the browser's name check
        /// matches it; otherwise the same as PrimaryIp.
        /// </summary>
        public string PrimaryHostname { get; private set; } = "localhost";
        // The key that the dialog's address carries and the delete route asks for: others on the network don't have it.
        private readonly string _accessKey = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        /// <summary>
        /// The only URL that carries the access key. With 8 random bytes the key is 16 lower-case
        /// hex digits, for example "...:8443/?key=" followed by those 16 digits.
        /// </summary>
        public string PrimaryUrl => $"https://{PrimaryHostname}:{Port}/?key={_accessKey}";
        /// <summary>
        /// Plain http on the same port works because each connection is sniffed: a first byte other
        /// than 0x16 is treated as HTTP without TLS.
        /// </summary>
        public string FallbackHttpUrl => $"http://{PrimaryIp}:{Port}";
        public bool IsOfficialCertificate { get; private set; }
        public bool IsDemoMode { get; private set; }
        public int InitialIndex { get; private set; }
        /// <summary>
        /// Counts the list the current mode serves, which is also the count that /api/status and
        /// /api/media report.
        /// </summary>
        public int TotalMediaCount => IsDemoMode ? _demoMediaPaths.Count : _activeMediaPaths.Count;

        // Refreshed each time the media lists change so browser cache keys do not collide with a previous session
        private long _serverDataVersion = DateTime.UtcNow.Ticks;

        /// <summary>
        /// Private so Instance is the only way in.
        /// </summary>
        private VrServerService() { }

        /// <summary>
        /// Raised after Start, Stop and UpdateMediaList, outside the lock, on the caller's thread,
        /// or on a timer thread when the idle stop fires.
        /// </summary>
        public event Action? StateChanged;
        /// <summary>
        /// True once, on the first heartbeat or diag request after a start; false on every Stop.
        /// </summary>
        public event Action<bool>? VisorConnectionChanged;

        /// <summary>
        /// Written by each connection when its first bytes arrive and before each request, and read
        /// by the idle timer.
        /// </summary>
        private DateTime _lastActivityUtc = DateTime.UtcNow;

        /// <summary>
        /// Synchronous underneath; the Task only wraps Start's result.
        /// </summary>
        public Task<bool> StartAsync(int preferredPort = 8443, IList<string>? mediaPaths = null, int initialIndex = 0, bool isDemo = false)
        {
            return Task.FromResult(Start(preferredPort, mediaPaths, initialIndex, isDemo));
        }

        /// <summary>
        /// Returns true when the server is already running or has just started, and false when
        /// startup threw. Nothing is bound until the certificate is ready, because the TLS
        /// handshake of the first client needs _serverCert.
        /// </summary>
        public bool Start(int preferredPort = 8443, IList<string>? mediaPaths = null, int initialIndex = 0, bool isDemo = false)
        {
            // Only this check runs under the lock; a second Start while the server runs just swaps
            // the media list and keeps the port and certificate.
            lock (_stateLock)
            {
                if (IsRunning)
                {
                    UpdateMediaList(mediaPaths, initialIndex, isDemo);
                    return true;
                }
            }

            try
            {
                IsDemoMode = isDemo;
                InitialIndex = initialIndex;

                // Detect primary IP for TLS SAN
                var bindAddress = AppSettings.Values.TryGetValue(BindAddressKey, out var bind) && IPAddress.TryParse(bind?.ToString(), out var parsed) ? parsed : null;
                // With a bind address only that address goes into the certificate; otherwise every
                // up, non-loopback IPv4 address does, LAN ranges first.
                var localIps = bindAddress != null ? new List<IPAddress> { bindAddress } : GetLocalIPv4Addresses();
                // The first address after the sort becomes the announced one; with no address
                // found, loopback is announced.
                PrimaryIp = localIps.FirstOrDefault()?.ToString() ?? "127.0.0.1";
                // Reset here so no hostname left from an earlier run survives when no wildcard
                // certificate is loaded in this one.
                PrimaryHostname = PrimaryIp;

                // Load media list
                LoadMediaLists(mediaPaths, isDemo);
                var effectiveMediaList = isDemo ? _demoMediaPaths : _activeMediaPaths;
                // An out-of-range index falls back to 0: with 5 items, initialIndex 7 or -1 gives
                // 0, and with an empty list any value gives 0.
                InitialIndex = (initialIndex >= 0 && initialIndex < effectiveMediaList.Count) ? initialIndex : 0;

                // Load official wildcard certificate before creating listener
                if (bindAddress == null) TrySetupOfficialWildcardCertificate(PrimaryIp);
                // TrySetupOfficialWildcardCertificate sets the dashed hostname even when no
                // certificate file was found, so this resets it to the bare IP that the
                // self-signed SAN list covers.
                if (!IsOfficialCertificate) PrimaryHostname = PrimaryIp;
                // Reached only when no certificate exists yet from this run or an earlier one.
                if (_serverCert == null)
                {
                    IsOfficialCertificate = false;
                    // Self-signed, with localhost, loopback and each address in localIps as SANs.
                    _serverCert = GenerateSelfSignedCertificate(localIps);
                }

                // Tries up to 50 ports in order: a preferred port of 8443 allows 8443 through
                // 8492. Bind errors are swallowed so the next port is tried.
                int resolvedPort = preferredPort;
                for (int port = preferredPort; port < preferredPort + 50; port++)
                {
                    try
                    {
                        // IPAddress.Any listens on every interface; a configured bind address
                        // limits the listener to that one.
                        var l = new TcpListener(bindAddress ?? IPAddress.Any, port);
                        l.Start();
                        _listener = l;
                        resolvedPort = port;
                        break;
                    }
                    catch { }
                }

                // Thrown when all 50 ports failed; the catch below logs it and Start returns
                // false.
                if (_listener == null)
                    throw new InvalidOperationException("No se pudo enlazar ningún puerto TCP para el servidor VR.");

                // Published only after binding, so the URLs use the port that is really open.
                Port = resolvedPort;
                // A fresh source for each run, because Stop disposes the old one.
                _cts = new CancellationTokenSource();
                IsRunning = true;

                _lastActivityUtc = DateTime.UtcNow;
                // Cleared so a new session raises VisorConnectionChanged(true) again on its first
                // heartbeat.
                _connectedClients = 0;

                // Auto-shutdown timer every 60 seconds
                _idleTimer = new System.Timers.Timer(60000);
                // Checks once a minute on a thread-pool thread and stops the server after more
                // than 20 minutes with no connection or request; at worst that is about 21 minutes
                // after the last activity.
                _idleTimer.Elapsed += (s, e) =>
                {
                    if (IsRunning)
                    {
                        var idleTime = DateTime.UtcNow - _lastActivityUtc;
                        if (idleTime.TotalMinutes > 20)
                        {
                            Stop();
                        }
                    }
                };
                // Keeps firing every 60 s until Stop disposes the timer.
                _idleTimer.AutoReset = true;
                _idleTimer.Start();

                // Start accept loop
                _ = AcceptConnectionsLoopAsync(_listener, _cts.Token);

                // Raised after IsRunning and Port are set, so handlers see the final URLs.
                StateChanged?.Invoke();
                return true;
            }
            catch (Exception ex)
            {
                // Logs the failure and reports false to the caller; Stop changes nothing unless
                // IsRunning was already set.
                Stop();
                StartupDiagnostics.Log("VrServerService.Start failed", ex);
                return false;
            }
        }

        /// <summary>
        /// Cancelling the token ends the accept loop and the open connections' reads; the
        /// certificate, media lists and thumbnail cache are kept for the next Start. Events are
        /// raised outside the lock so handlers can call back into the service.
        /// </summary>
        public void Stop()
        {
            lock (_stateLock)
            {
                if (!IsRunning) return;
                IsRunning = false;

                // Each teardown step has its own try, so a failure in one does not skip the rest.
                try { _cts?.Cancel(); _cts?.Dispose(); _cts = null; } catch { }
                try { _listener?.Stop(); _listener = null; } catch { }
                try { _idleTimer?.Stop(); _idleTimer?.Dispose(); _idleTimer = null; } catch { }
                _connectedClients = 0;
            }
            StateChanged?.Invoke();
            VisorConnectionChanged?.Invoke(false);
        }

        /// <summary>
        /// Swaps the served list without touching the listener; open browsers see the change
        /// through the new serverVersion and ids.
        /// </summary>
        public void UpdateMediaList(IList<string>? mediaPaths, int initialIndex = 0, bool isDemo = false)
        {
            lock (_stateLock)
            {
                IsDemoMode = isDemo;
                LoadMediaLists(mediaPaths, isDemo);
                var effectiveMediaList = isDemo ? _demoMediaPaths : _activeMediaPaths;
                // Same clamp as in Start: an index outside the new list becomes 0.
                InitialIndex = (initialIndex >= 0 && initialIndex < effectiveMediaList.Count) ? initialIndex : 0;
            }
            StateChanged?.Invoke();
        }

        /// <summary>
        /// Returns the 64-digit upper-case hex digest of the file's contents, or an empty string
        /// when the file can't be opened or read; the empty string is not in the allowed set.
        /// </summary>
        private static string ComputeFileSha256(string path)
        {
            try
            {
                using var sha256 = SHA256.Create();
                using var stream = File.OpenRead(path);
                var hash = sha256.ComputeHash(stream);
                return Convert.ToHexString(hash);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A Pro license allows any file without reading it; otherwise a missing file is rejected
        /// and the file's digest must be in AuthorizedDemoHashes.
        /// </summary>
        private static bool IsAuthorizedDemoFile(string path)
        {
            if (LicenseService.IsPro) return true;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            var hash = ComputeFileSha256(path);
            return AuthorizedDemoHashes.Contains(hash);
        }

        /// <summary>
        /// Both lists are cleared, but the demo list is refilled from the demo folder in every mode
        /// while the library list is filled only outside demo mode. Ids are then built only for the
        /// list the mode serves, and the new data version changes every media and thumbnail URL.
        /// </summary>
        private void LoadMediaLists(IList<string>? mediaPaths, bool isDemo)
        {
            _activeMediaPaths.Clear();
            _demoMediaPaths.Clear();

            // Load local VR Demo Folder if available
            var demoFolder = VrDemoDownloader.GetActiveDemoFolder();
            // With no demo folder, or a folder that no longer exists, the demo list stays empty.
            if (!string.IsNullOrEmpty(demoFolder) && Directory.Exists(demoFolder))
            {
                // Only image and video files are kept, sorted by full path, which fixes their
                // numeric indexes.
                var files = Directory.GetFiles(demoFolder)
                    .Where(f => FileHelper.IsImagePath(f) || FileHelper.IsVideoPath(f))
                    .OrderBy(f => f)
                    .ToList();
                bool isPro = LicenseService.IsPro;
                foreach (var f in files)
                {
                    // Each file is hashed in full when the license isn't Pro, so a large demo
                    // folder slows startup and every list update.
                    if (isPro || IsAuthorizedDemoFile(f)) _demoMediaPaths.Add(f);
                }
            }

            if (!isDemo && mediaPaths != null)
            {
                foreach (var path in mediaPaths)
                {
                    // Blank entries, missing files and types that are not media are dropped, so
                    // list indexes can differ from the caller's indexes; duplicate paths are kept.
                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    {
                        if (FileHelper.IsImagePath(path) || FileHelper.IsVideoPath(path))
                        {
                            _activeMediaPaths.Add(path);
                        }
                    }
                }
            }

            // Map stable path-based IDs to full file paths
            _mediaPathById.Clear();
            _mediaIdByPath.Clear();
            // Stamped even when the list is the same, so URLs differ after every reload.
            _serverDataVersion = DateTime.UtcNow.Ticks;
            var currentList = isDemo ? _demoMediaPaths : _activeMediaPaths;
            // A path listed twice gets the same id both times, so each map keeps one entry per
            // path.
            for (int i = 0; i < currentList.Count; i++)
            {
                var p = currentList[i];
                var id = GenerateStableMediaId(p);
                _mediaPathById[id] = p;
                _mediaIdByPath[p] = id;
            }
        }

        /// <summary>
        /// Each accepted client runs as its own task that is not awaited, so one slow client does
        /// not block the next accept. Other accept errors wait 100 ms before retrying, and a
        /// cancellation during that wait ends the loop through the thrown exception.
        /// </summary>
        private async Task AcceptConnectionsLoopAsync(TcpListener listener, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var client = await listener.AcceptTcpClientAsync(ct);
                    _ = ProcessTcpClientAsync(client, ct);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    _ = ex;
                    if (ct.IsCancellationRequested) break;
                    await Task.Delay(100, ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// The using closes the socket when the request loop ends or throws.
        /// </summary>
        private async Task ProcessTcpClientAsync(TcpClient client, CancellationToken ct)
        {
            using (client)
            {
                client.NoDelay = true;
                // 30 s timeouts for receive and send.
                client.ReceiveTimeout = 30000;
                client.SendTimeout = 30000;

                try
                {
                    var networkStream = client.GetStream();

                    // Peek first byte to detect TLS handshake
                    var headerBuf = new byte[5];
                    // Reads exactly five bytes, the size of a TLS record header; a client that
                    // closes sooner is dropped without a reply.
                    int read = 0;
                    while (read < 5)
                    {
                        int r = await networkStream.ReadAsync(headerBuf.AsMemory(read, 5 - read), ct);
                        if (r <= 0) return;
                        read += r;
                    }

                    // A connection counts as activity only once it has sent bytes.
                    _lastActivityUtc = DateTime.UtcNow;

                    // 0x16 is the TLS handshake record type, so every other first byte, such as
                    // the 'G' of GET, is taken as plain HTTP.
                    if (headerBuf[0] == 0x16)
                    {
                        // HTTPS / TLS handshake
                        var prefixedStream = new PrefixedStream(networkStream, headerBuf, 0, read);
                        // Disposing the SslStream disposes the PrefixedStream, which disposes the
                        // network stream.
                        using var sslStream = new SslStream(prefixedStream, false);

                        // Allows TLS 1.2 and 1.3 only and asks for no client certificate; a failed
                        // handshake throws into the catch below and the socket closes.
                        await sslStream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                        {
                            ServerCertificate = _serverCert!,
                            ClientCertificateRequired = false,
                            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
                        }, ct);

                        // HTTP runs inside the TLS stream; the five sniffed bytes reach the
                        // handshake through the PrefixedStream.
                        await HandleHttpLoopAsync(sslStream, ct);
                    }
                    else
                    {
                        // Insecure HTTP
                        var prefixedStream = new PrefixedStream(networkStream, headerBuf, 0, read);
                        // The five sniffed bytes are the start of the request line and are
                        // replayed to the parser.
                        await HandleHttpLoopAsync(prefixedStream, ct);
                    }
                }
                catch (Exception ex)
                {
                    // Errors from every client are discarded, and the using then closes the
                    // socket.
                    _ = ex;
                }
            }
        }

        /// <summary>
        /// Serves requests one after another on one connection. Every branch of
        /// DispatchHttpRequestAsync returns true, so in practice the loop ends when a read gives no
        /// request or the token is cancelled.
        /// </summary>
        private async Task HandleHttpLoopAsync(Stream stream, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                var req = await ReadHttpRequestAsync(stream, ct);
                if (req == null) break;
                // Each request pushes back the idle stop.
                _lastActivityUtc = DateTime.UtcNow;
                if (!await DispatchHttpRequestAsync(stream, req, ct))
                    break;
            }
        }

        /// <summary>
        /// Checks run in order and the first match answers. Exact /api/media comes before the
        /// /api/media/ routes, and anything not matched, including settings calls that are neither
        /// GET nor POST, falls through to /media/ and then to the static web root.
        /// </summary>
        private async Task<bool> DispatchHttpRequestAsync(Stream stream, HttpRequestContext req, CancellationToken ct)
        {
            // Answers a CORS preflight for any path with 204 and lets the browser cache the answer
            // for 86400 s, one day.
            if (req.Method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                var optionsHeaders = new Dictionary<string, string>
                {
                    ["Access-Control-Allow-Origin"] = "*",
                    ["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS",
                    ["Access-Control-Allow-Headers"] = "Content-Type, Range",
                    ["Access-Control-Max-Age"] = "86400"
                };
                await WriteHeadersAsync(stream, 204, "No Content", optionsHeaders, ct);
                return true;
            }

            var path = req.Path;

            // /api/status
            if (path.Equals("/api/status", StringComparison.OrdinalIgnoreCase))
            {
                // Reports the mode, the count of the served list, the start index, the data
                // version for cache keys and the 0 or 1 connected flag.
                var status = new { status = "ok", version = "1.0", isDemo = IsDemoMode, count = TotalMediaCount, initialIndex = InitialIndex, serverVersion = _serverDataVersion, connectedClients = _connectedClients, language = ResourceExtensions.ResolveEffectiveLanguageCode() };
                await WriteJsonResponseAsync(stream, 200, status, ct);
                return true;
            }

            // /api/i18n?lang=es
            if (path.Equals("/api/i18n", StringComparison.OrdinalIgnoreCase))
            {
                // A missing lang leaves queryLang null, and that null is passed to
                // GetLanguageDictionary as is.
                req.QueryParams.TryGetValue("lang", out var queryLang);
                var dict = ResourceExtensions.GetLanguageDictionary(queryLang);
                await WriteJsonResponseAsync(stream, 200, dict, ct);
                return true;
            }

            // /api/media?offset=0&limit=100
            if (path.Equals("/api/media", StringComparison.OrdinalIgnoreCase))
            {
                // Paging: offset defaults to 0 and negative values become 0; limit defaults to
                // 1000 and is clamped to 1..5000, so limit=0 gives 1 and limit=9000 gives 5000.
                // Text that does not parse keeps the default.
                int offset = 0;
                int limit = 1000;
                if (req.QueryParams.TryGetValue("offset", out var o) && int.TryParse(o, out int parsedOffset)) offset = Math.Max(0, parsedOffset);
                if (req.QueryParams.TryGetValue("limit", out var l) && int.TryParse(l, out int parsedLimit)) limit = Math.Clamp(parsedLimit, 1, 5000);

                var items = new List<object>();
                if (IsDemoMode)
                {
                    // With 30 items, offset=20 and limit=100 gives available=30 and items 20..29;
                    // an offset at or past the count returns an empty page.
                    int available = Math.Min(_demoMediaPaths.Count, offset + limit);
                    for (int i = offset; i < available; i++)
                    {
                        var f = _demoMediaPaths[i];
                        var name = Path.GetFileName(f);
                        var isVid = FileHelper.IsVideoPath(f);
                        // Demo items use the list index in their URLs with no version, and the
                        // stream and thumb routes resolve them by the numeric fallback.
                        items.Add(new
                        {
                            index = i,
                            name = name,
                            type = isVid ? "video" : "image",
                            videoSrc = $"/api/stream/{i}",
                            thumb = $"/api/thumb/{i}",
                            stereoMode = "SBS_LR",
                            isFavorite = false
                        });
                    }
                }
                else
                {
                    // Favorites and ratings are collected once per page rather than per item; any
                    // error leaves the sets partly filled and the items still go out.
                    var favSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var ratingMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        if (LibraryCache.Current.Videos != null)
                        {
                            foreach (var v in LibraryCache.Current.Videos)
                            {
                                if (v.IsFavorite && !string.IsNullOrEmpty(v.Path)) favSet.Add(v.Path);
                            }
                        }
                        // Star playlist i gives rating i+1, so StarNames[0] is 1 star. A path in
                        // more than one star playlist ends up with the highest one, because later
                        // loops overwrite.
                        for (int star = 0; star < PlaylistDefaults.StarNames.Length; star++)
                        {
                            var list = await DbHelper.GetVideosForPlaylist(PlaylistDefaults.StarNames[star]);
                            if (list != null)
                            {
                                foreach (var p in list) ratingMap[p] = star + 1;
                            }
                        }
                    }
                    catch { }

                    int available = Math.Min(_activeMediaPaths.Count, offset + limit);
                    for (int i = offset; i < available; i++)
                    {
                        var f = _activeMediaPaths[i];
                        var name = Path.GetFileName(f);
                        var isVid = FileHelper.IsVideoPath(f);
                        
                        // The cached stereo mode from the database wins, then detection from the
                        // file name, then 2D.
                        var stereoMode = DbHelper.GetMediaStereoModeCached(f);
                        if (string.IsNullOrEmpty(stereoMode))
                        {
                            stereoMode = StereoDetectionHelper.DetectStereoModeFromFileName(f) ?? "2D";
                        }

                        bool isFav = favSet.Contains(f);
                        int rating = ratingMap.TryGetValue(f, out var r) ? r : 0;

                        // A path missing from the map, such as one listed twice in a state that
                        // changed, still gets the same id, because the hash depends only on the
                        // path.
                        var id = _mediaIdByPath.TryGetValue(f, out var cachedId) ? cachedId : GenerateStableMediaId(f);

                        items.Add(new
                        {
                            id = id,
                            index = i,
                            name = name,
                            type = isVid ? "video" : "image",
                            videoSrc = $"/api/stream/{id}?v={_serverDataVersion}",
                            thumb = $"/api/thumb/{id}?v={_serverDataVersion}",
                            stereoMode = stereoMode,
                            isFavorite = isFav,
                            rating = rating
                        });
                    }
                }

                // count is the whole list and not the page size, so the client can page until
                // offset reaches it.
                var resp = new { count = TotalMediaCount, offset = offset, limit = limit, initialIndex = InitialIndex, serverVersion = _serverDataVersion, isDemo = IsDemoMode, items = items };
                await WriteJsonResponseAsync(stream, 200, resp, ct);
                return true;
            }

            // /api/stream/{idx}
            if (path.StartsWith("/api/stream/", StringComparison.OrdinalIgnoreCase))
            {
                // The request reader already splits off the query before unescaping, so a '?' here
                // can only come from an escaped %3F in the path.
                string id = path.Substring("/api/stream/".Length);
                int queryIndex = id.IndexOf('?');
                if (queryIndex >= 0) id = id.Substring(0, queryIndex);

                string? targetFile = null;
                // The 12-digit id is tried first, then a numeric list index in the current mode;
                // in demo mode the index is the only form the listing hands out.
                if (_mediaPathById.TryGetValue(id, out var mapped) && File.Exists(mapped))
                {
                    targetFile = mapped;
                }
                else if (int.TryParse(id, out int idx))
                {
                    var list = IsDemoMode ? _demoMediaPaths : _activeMediaPaths;
                    if (idx >= 0 && idx < list.Count)
                        targetFile = list[idx];
                }

                // Checked again because the index branch does not test whether the file exists.
                if (!string.IsNullOrEmpty(targetFile) && File.Exists(targetFile))
                {
                    await ServeFileWithRangeAsync(stream, targetFile, req, ct);
                    return true;
                }
                await WriteNotFoundAsync(stream, ct);
                return true;
            }

            // /api/thumb/{idx}
            if (path.StartsWith("/api/thumb/", StringComparison.OrdinalIgnoreCase))
            {
                string id = path.Substring("/api/thumb/".Length);
                int queryIndex = id.IndexOf('?');
                if (queryIndex >= 0) id = id.Substring(0, queryIndex);

                string? targetFile = null;
                // Same lookup as the stream route, so a thumbnail URL and a stream URL with the
                // same id name the same file.
                if (_mediaPathById.TryGetValue(id, out var mapped) && File.Exists(mapped))
                {
                    targetFile = mapped;
                }
                else if (int.TryParse(id, out int idx))
                {
                    var list = IsDemoMode ? _demoMediaPaths : _activeMediaPaths;
                    if (idx >= 0 && idx < list.Count)
                        targetFile = list[idx];
                }

                if (!string.IsNullOrEmpty(targetFile) && File.Exists(targetFile))
                {
                    // Return the Windows Shell thumbnail
                    var thumbData = await GetOrGenerateThumbnailAsync(targetFile);
                    // With no thumbnail bytes the route sends the whole file with range support,
                    // which for a video means the full video.
                    if (thumbData != null && thumbData.Length > 0)
                    {
                        await WriteImageResponseAsync(stream, "image/jpeg", thumbData, ct);
                        return true;
                    }
                    // Fallback - serve original file
                    await ServeFileWithRangeAsync(stream, targetFile, req, ct);
                    return true;
                }
                await WriteNotFoundAsync(stream, ct);
                return true;
            }

            // /api/media/{id}/favorite
            if (path.StartsWith("/api/media/", StringComparison.OrdinalIgnoreCase) &&
                path.EndsWith("/favorite", StringComparison.OrdinalIgnoreCase) &&
                req.Method.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                // "/api/media/ab12cd34ef56/favorite" gives "ab12cd34ef56": the prefix and then the
                // suffix are cut off.
                string idPart = path.Substring("/api/media/".Length);
                idPart = idPart.Substring(0, idPart.Length - "/favorite".Length);
                int queryIndex = idPart.IndexOf('?');
                if (queryIndex >= 0) idPart = idPart.Substring(0, queryIndex);

                string? filePath = null;
                // The id or the index in the library list picks the file; this route does not
                // check that the file exists.
                if (_mediaPathById.TryGetValue(idPart, out var mapped))
                {
                    filePath = mapped;
                }
                else if (int.TryParse(idPart, out int idx) && idx >= 0 && idx < _activeMediaPaths.Count)
                {
                    filePath = _activeMediaPaths[idx];
                }

                if (!string.IsNullOrEmpty(filePath))
                {
                    bool isFav = false;
                    try
                    {
                        // Only files that are in the library cache are toggled; for any other file
                        // the reply reports isFavorite false.
                        var video = LibraryCache.Current.Videos?.FirstOrDefault(v => string.Equals(v.Path, filePath, StringComparison.OrdinalIgnoreCase));
                        if (video != null)
                        {
                            // The toggle runs on the main window's dispatcher queue, and the
                            // request waits for it through the completion source, which carries
                            // the new favorite state or false when the toggle throws.
                            var tcs = new TaskCompletionSource<bool>();
                            WindowHelper.MainWindow?.DispatcherQueue?.TryEnqueue(async () =>
                            {
                                try
                                {
                                    var result = await MediaContextMenu.ToggleFavoriteAsync(video);
                                    tcs.TrySetResult(result);
                                }
                                catch { tcs.TrySetResult(false); }
                            });
                            isFav = await tcs.Task;
                        }
                    }
                    catch { }

                    // success is true for every resolved id; isFavorite carries the real outcome.
                    await WriteJsonResponseAsync(stream, 200, new { success = true, id = idPart, isFavorite = isFav }, ct);
                    return true;
                }
                await WriteNotFoundAsync(stream, ct);
                return true;
            }

            // /api/media/{id}/rate
            if (path.StartsWith("/api/media/", StringComparison.OrdinalIgnoreCase) &&
                path.EndsWith("/rate", StringComparison.OrdinalIgnoreCase) &&
                req.Method.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                string idPart = path.Substring("/api/media/".Length);
                idPart = idPart.Substring(0, idPart.Length - "/rate".Length);
                int queryIndex = idPart.IndexOf('?');
                if (queryIndex >= 0) idPart = idPart.Substring(0, queryIndex);

                string? filePath = null;
                if (_mediaPathById.TryGetValue(idPart, out var mapped))
                {
                    filePath = mapped;
                }
                else if (int.TryParse(idPart, out int idx) && idx >= 0 && idx < _activeMediaPaths.Count)
                {
                    filePath = _activeMediaPaths[idx];
                }

                if (!string.IsNullOrEmpty(filePath))
                {
                    // stars comes from the JSON body and is clamped to 0..5, so 7 gives 5, -2
                    // gives 0 and a missing field gives 0. A body that fails to parse skips the
                    // update, and the reply still says success.
                    int stars = 0;
                    try
                    {
                        var jsonObj = JObject.Parse(req.Body ?? "{}");
                        stars = (int?)jsonObj["stars"] ?? 0;
                        stars = Math.Max(0, Math.Min(5, stars));

                        var video = LibraryCache.Current.Videos?.FirstOrDefault(v => string.Equals(v.Path, filePath, StringComparison.OrdinalIgnoreCase));
                        // Library items are rated on the UI thread through the context-menu path;
                        // other files are rated by editing the star playlists directly.
                        if (video != null)
                        {
                            var tcs = new TaskCompletionSource<bool>();
                            WindowHelper.MainWindow?.DispatcherQueue?.TryEnqueue(async () =>
                            {
                                try
                                {
                                    await MediaContextMenu.SetRatingAsync(video, stars);
                                    tcs.TrySetResult(true);
                                }
                                catch { tcs.TrySetResult(false); }
                            });
                            await tcs.Task;
                        }
                        else
                        {
                            // The file is removed from every star playlist first so it ends up in
                            // at most one; stars=3 then adds it to StarNames[2], and stars=0
                            // leaves it in none.
                            foreach (var name in PlaylistDefaults.StarNames)
                            {
                                await DbHelper.RemoveFromPlaylist(name, filePath);
                            }
                            if (stars > 0)
                            {
                                await DbHelper.AddToPlaylist(PlaylistDefaults.StarNames[stars - 1], filePath);
                            }
                            // With stars=0 this announces a change to StarNames[0], the list the
                            // file may have just left.
                            MediaContextMenu.NotifyPlaylistItemsChanged(PlaylistDefaults.StarNames[Math.Max(0, stars - 1)]);
                        }
                    }
                    catch { }

                    // Echoes the clamped value, which is 0 when parsing failed.
                    await WriteJsonResponseAsync(stream, 200, new { success = true, id = idPart, stars = stars }, ct);
                    return true;
                }
                await WriteNotFoundAsync(stream, ct);
                return true;
            }

            // /api/media/{id}/delete
            if (path.StartsWith("/api/media/", StringComparison.OrdinalIgnoreCase) &&
                path.EndsWith("/delete", StringComparison.OrdinalIgnoreCase) &&
                req.Method.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                string idPart = path.Substring("/api/media/".Length);
                idPart = idPart.Substring(0, idPart.Length - "/delete".Length);
                int queryIndex = idPart.IndexOf('?');
                if (queryIndex >= 0) idPart = idPart.Substring(0, queryIndex);

                string? filePath = null;
                if (_mediaPathById.TryGetValue(idPart, out var mapped))
                {
                    filePath = mapped;
                }
                else if (int.TryParse(idPart, out int idx) && idx >= 0 && idx < _activeMediaPaths.Count)
                {
                    filePath = _activeMediaPaths[idx];
                }

                // Deleting needs an existing file and a key query parameter equal to _accessKey;
                // without them the reply is 404, the same as for an unknown id.
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath) && req.QueryParams.TryGetValue("key", out var key) && key == _accessKey)
                {
                    bool deleted = false;
                    try
                    {
                        // Read before the file is removed, so the playlists it was in can still be
                        // notified afterward.
                        var affectedPlaylists = await DbHelper.GetPlaylistsForVideo(filePath);
                        // Sends the file to the recycle bin instead of deleting it for good; only
                        // error dialogs are shown.
                        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(filePath,
                            Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);

                        // The database rows, playlists, stereo mode, history and library cache
                        // entries for the path are removed, and each affected view is notified.
                        await DbHelper.RemoveMediaItem(filePath);
                        await DbHelper.RemoveFromAllPlaylists(filePath);
                        await DbHelper.RemoveMediaStereoModeAsync(filePath);
                        HistoryStore.Remove(filePath);
                        LibraryCache.Current.RemoveFromCacheAndNotify(filePath, false);
                        foreach (var pl in affectedPlaylists)
                        {
                            MediaContextMenu.NotifyPlaylistItemsChanged(pl);
                        }
                        MediaContextMenu.NotifyHistoryChanged();
                        MediaContextMenu.NotifyMediaDeleted(filePath);

                        // Under the lock, the in-memory state drops the path and a new data
                        // version makes clients reload. Every later item's numeric index shifts
                        // down by one, while ids stay the same.
                        lock (_stateLock)
                        {
                            _activeMediaPaths.Remove(filePath);
                            _mediaPathById.Remove(idPart);
                            _mediaIdByPath.Remove(filePath);
                            _vrThumbCache.TryRemove(filePath, out _);
                            _serverDataVersion = DateTime.UtcNow.Ticks;
                        }
                        deleted = true;
                    }
                    catch (Exception)
                    {
                    }

                    await WriteJsonResponseAsync(stream, 200, new { success = deleted, id = idPart }, ct);
                    return true;
                }
                await WriteNotFoundAsync(stream, ct);
                return true;
            }

            // /api/media/{id}/stereo-mode
            if (path.StartsWith("/api/media/", StringComparison.OrdinalIgnoreCase) &&
                path.EndsWith("/stereo-mode", StringComparison.OrdinalIgnoreCase) &&
                req.Method.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                string idPart = path.Substring("/api/media/".Length);
                idPart = idPart.Substring(0, idPart.Length - "/stereo-mode".Length);
                int queryIndex = idPart.IndexOf('?');
                if (queryIndex >= 0) idPart = idPart.Substring(0, queryIndex);

                string? filePath = null;
                if (_mediaPathById.TryGetValue(idPart, out var mapped))
                {
                    filePath = mapped;
                }
                else if (int.TryParse(idPart, out int idx) && idx >= 0 && idx < _activeMediaPaths.Count)
                {
                    filePath = _activeMediaPaths[idx];
                }

                if (!string.IsNullOrEmpty(filePath))
                {
                    try
                    {
                        var jsonObj = JObject.Parse(req.Body ?? "{}");
                        // A missing stereoMode field stores 2D; the value is saved as given, with
                        // no check against known modes.
                        string mode = jsonObj["stereoMode"]?.ToString() ?? "2D";
                        await DbHelper.SetMediaStereoModeAsync(filePath, mode);
                        // The cached thumbnail is dropped, because its crop depends on the stereo
                        // mode.
                        _vrThumbCache.TryRemove(filePath, out _);
                        await WriteJsonResponseAsync(stream, 200, new { success = true, id = idPart, stereoMode = mode }, ct);
                        return true;
                    }
                    catch
                    {
                        // A body that is not valid JSON gives 400.
                        await WriteBadRequestAsync(stream, ct);
                        return true;
                    }
                }
                await WriteNotFoundAsync(stream, ct);
                return true;
            }

            // /api/media/scan-3d
            if (path.Equals("/api/media/scan-3d", StringComparison.OrdinalIgnoreCase) &&
                req.Method.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                // Walks the whole library list in order and awaits detection for each file that
                // has no stored mode, so the reply comes only after the last file.
                int changedCount = 0;
                var results = new List<object>();
                for (int i = 0; i < _activeMediaPaths.Count; i++)
                {
                    var filePath = _activeMediaPaths[i];
                    // The in-memory cache is checked first, then the database, then visual
                    // detection.
                    var current = DbHelper.GetMediaStereoModeCached(filePath);
                    if (string.IsNullOrEmpty(current))
                    {
                        current = await DbHelper.GetMediaStereoModeAsync(filePath);
                    }

                    if (string.IsNullOrEmpty(current))
                    {
                        // The detected mode goes into the response only; this route does not write
                        // it to the database.
                        current = await StereoDetectionHelper.DetectStereoModeAsync(filePath, allowVisualParallax: true);
                        if (!string.Equals(current, "2D", StringComparison.OrdinalIgnoreCase))
                            changedCount++;
                    }
                    else if (!string.Equals(current, "2D", StringComparison.OrdinalIgnoreCase))
                    {
                        // found3D counts every item whose mode is not 2D, whether it was already
                        // stored or just detected.
                        changedCount++;
                    }

                    // Ids come from the map when present, with the same hash as a fallback.
                    var id = _mediaIdByPath.TryGetValue(filePath, out var cachedId) ? cachedId : GenerateStableMediaId(filePath);
                    results.Add(new { id = id, index = i, stereoMode = current });
                }
                await WriteJsonResponseAsync(stream, 200, new { success = true, totalScanned = _activeMediaPaths.Count, found3D = changedCount, items = results }, ct);
                return true;
            }

            // /api/settings/vr (GET, POST)
            if (path.Equals("/api/settings/vr", StringComparison.OrdinalIgnoreCase))
            {
                if (req.Method.Equals("GET", StringComparison.OrdinalIgnoreCase))
                {
                    // Current values of the three VR settings the page reads at startup.
                    var respObj = new
                    {
                        initialMode = AppSettings.VrInitialMode,
                        curvatureEnabled = AppSettings.VrCurvatureEnabled,
                        curvatureAmount = AppSettings.VrCurvatureAmount
                    };
                    await WriteJsonResponseAsync(stream, 200, respObj, ct);
                    return true;
                }
                else if (req.Method.Equals("POST", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Only the keys present in the body are written. A value of the wrong
                        // type, such as a string for curvatureEnabled, throws and gives 400, and
                        // settings written before that key keep their new values.
                        var jsonObj = JObject.Parse(req.Body ?? "{}");
                        if (jsonObj["initialMode"] != null)
                            AppSettings.VrInitialMode = jsonObj["initialMode"]?.ToString() ?? "2D";
                        if (jsonObj["curvatureEnabled"] != null)
                            AppSettings.VrCurvatureEnabled = jsonObj["curvatureEnabled"]?.Value<bool>() ?? false;
                        if (jsonObj["curvatureAmount"] != null)
                            AppSettings.VrCurvatureAmount = jsonObj["curvatureAmount"]?.Value<double>() ?? 0.35;

                        await WriteJsonResponseAsync(stream, 200, new { success = true }, ct);
                        return true;
                    }
                    catch
                    {
                        await WriteBadRequestAsync(stream, ct);
                        return true;
                    }
                }
            }

            // /api/diag or /api/heartbeat
            if (path.Equals("/api/diag", StringComparison.OrdinalIgnoreCase) || path.Equals("/api/heartbeat", StringComparison.OrdinalIgnoreCase))
            {
                // The first heartbeat or diag call after a start marks a headset as connected and
                // raises the event once; only Stop clears the flag.
                if (_connectedClients == 0)
                {
                    _connectedClients = 1; // At least one active connection
                    VisorConnectionChanged?.Invoke(true);
                }
                await WriteJsonResponseAsync(stream, 200, new { success = true }, ct);
                return true;
            }

            // Local demo media path serving under /media/
            if (path.StartsWith("/media/", StringComparison.OrdinalIgnoreCase))
            {
                // Serves files under the demo folder: "/media/clip.mp4" maps to the demo folder
                // plus "clip.mp4". GetFullPath resolves any ".." first, and the result must still
                // start with the folder path. A miss falls through to the static files.
                var demoFolder = VrDemoDownloader.GetActiveDemoFolder();
                if (!string.IsNullOrEmpty(demoFolder))
                {
                    var subPath = path.Substring("/media/".Length).TrimStart('/');
                    int qIndex = subPath.IndexOf('?');
                    if (qIndex >= 0) subPath = subPath.Substring(0, qIndex);
                    var candidate = Path.GetFullPath(Path.Combine(demoFolder, subPath));
                    if (candidate.StartsWith(demoFolder, StringComparison.OrdinalIgnoreCase) && File.Exists(candidate))
                    {
                        await ServeFileWithRangeAsync(stream, candidate, req, ct);
                        return true;
                    }
                }
            }

            // Serve static files from WebRoot
            var webRoot = GetVrWebRootPath();
            var reqPath = path.TrimStart('/');
            // "/" serves index.html.
            if (string.IsNullOrEmpty(reqPath)) reqPath = "index.html";

            // The resolved path must start with the web root and exist; otherwise the reply is
            // 404.
            var fullFilePath = Path.GetFullPath(Path.Combine(webRoot, reqPath));
            if (fullFilePath.StartsWith(webRoot, StringComparison.OrdinalIgnoreCase) && File.Exists(fullFilePath))
            {
                await ServeFileWithRangeAsync(stream, fullFilePath, req, ct);
                return true;
            }

            // Last resort for every path that nothing above served.
            await WriteNotFoundAsync(stream, ct);
            return true;
        }

        // Helpers for response generation & static serving
        private static string GetVrWebRootPath()
        {
            // A fixed development folder is checked first, so it wins on a machine where it
            // exists.
            var localDevAssetsPath = Path.GetFullPath(@"F:\.evronex\prisarix_media\vallatix\VallaTix\VallaTix.WinUI3\Assets\VrWeb");
            if (Directory.Exists(localDevAssetsPath)) return localDevAssetsPath;

            // The application base folder is tried next, then AppContext.BaseDirectory.
            var assetsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "VrWeb");
            if (Directory.Exists(assetsPath)) return Path.GetFullPath(assetsPath);

            var appContextPath = Path.Combine(AppContext.BaseDirectory, "Assets", "VrWeb");
            if (Directory.Exists(appContextPath)) return Path.GetFullPath(appContextPath);

            // Returned even when it does not exist, so static lookups then fail their File.Exists
            // check and answer 404.
            return assetsPath;
        }

        /// <summary>
        /// Handles "bytes=start-end" with a single range; a missing end means the last byte. With a
        /// 1000-byte file, "bytes=100-199" gives 206 with 100 bytes and Content-Range "bytes
        /// 100-199/1000", and "bytes=500-" gives bytes 500..999. With no Range header the reply is
        /// 200 with the whole file.
        /// </summary>
        private async Task ServeFileWithRangeAsync(Stream stream, string filePath, HttpRequestContext req, CancellationToken ct)
        {
            var fileInfo = new FileInfo(filePath);
            long length = fileInfo.Length;
            string contentType = GetMimeType(fileInfo.Extension.ToLowerInvariant());

            long start = 0;
            long end = length - 1;
            bool isRange = false;

            if (req.Headers.TryGetValue("range", out var rangeHeader) && rangeHeader.StartsWith("bytes="))
            {
                var parts = rangeHeader.Substring(6).Trim().Split('-');
                if (long.TryParse(parts[0], out var s)) start = s;
                if (parts.Length > 1 && long.TryParse(parts[1], out var e)) end = e;

                // A start or end at or past the length, or a start after the end, gives 416; for a
                // zero-length file any range hits this, because start 0 is not below length 0.
                if (start >= length || end >= length || start > end)
                {
                    await WriteHeadersAsync(stream, 416, "Range Not Satisfiable", new Dictionary<string, string>
                    {
                        ["Content-Range"] = $"bytes */{length}",
                        ["Content-Length"] = "0",
                        ["Access-Control-Allow-Origin"] = "*"
                    }, ct);
                    return;
                }
                isRange = true;
            }

            // For a zero-length file with no Range header, end is -1, so contentLength is 0 and
            // the reply is an empty 200.
            long contentLength = end - start + 1;
            int statusCode = isRange ? 206 : 200;
            string statusDesc = isRange ? "Partial Content" : "OK";

            var cacheControl = "no-cache, no-store, must-revalidate";
            var headers = new Dictionary<string, string>
            {
                ["Content-Type"] = contentType,
                ["Accept-Ranges"] = "bytes",
                ["Content-Length"] = contentLength.ToString(),
                ["Access-Control-Allow-Origin"] = "*",
                ["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS",
                ["Access-Control-Allow-Headers"] = "Content-Type, Range",
                ["Cache-Control"] = cacheControl
            };

            if (cacheControl.StartsWith("no-cache"))
            {
                headers["Pragma"] = "no-cache";
                headers["Expires"] = "0";
            }

            if (isRange)
            {
                headers["Content-Range"] = $"bytes {start}-{end}/{length}";
            }

            await WriteHeadersAsync(stream, statusCode, statusDesc, headers, ct);

            // FileShare.ReadWrite lets the file be read while other programs hold it open for
            // writing.
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536, true);
            if (start > 0)
            {
                fs.Seek(start, SeekOrigin.Begin);
            }

            byte[] buffer = new byte[65536];
            long remaining = contentLength;
            // Copies in 64 KB chunks. If the file got shorter after its length was read, the loop
            // stops early and sends fewer bytes than Content-Length.
            while (remaining > 0)
            {
                int toRead = (int)Math.Min(buffer.Length, remaining);
                int r = await fs.ReadAsync(buffer.AsMemory(0, toRead), ct);
                if (r <= 0) break;
                await stream.WriteAsync(buffer.AsMemory(0, r), ct);
                remaining -= r;
            }
        }

        /// <summary>
        /// The status text is "OK" for 200 and "Error" for anything else; every caller here passes
        /// 200.
        /// </summary>
        private async Task WriteJsonResponseAsync(Stream stream, int statusCode, object data, CancellationToken ct)
        {
            var json = JsonConvert.SerializeObject(data);
            var bytes = Encoding.UTF8.GetBytes(json);

            var headers = new Dictionary<string, string>
            {
                ["Content-Type"] = "application/json; charset=UTF-8",
                ["Content-Length"] = bytes.Length.ToString(),
                ["Access-Control-Allow-Origin"] = "*",
                ["Cache-Control"] = "no-cache, no-store, must-revalidate",
                ["Pragma"] = "no-cache",
                ["Expires"] = "0"
            };

            await WriteHeadersAsync(stream, statusCode, statusCode == 200 ? "OK" : "Error", headers, ct);
            await stream.WriteAsync(bytes, ct);
        }

        /// <summary>
        /// Writes the status line and headers in ASCII, ending with a blank line. No Connection
        /// header is sent, so HTTP/1.1 clients keep the connection open for HandleHttpLoopAsync.
        /// </summary>
        private async Task WriteHeadersAsync(Stream stream, int statusCode, string statusDesc, Dictionary<string, string> headers, CancellationToken ct)
        {
            var sb = new StringBuilder();
            sb.Append($"HTTP/1.1 {statusCode} {statusDesc}\r\n");
            foreach (var kvp in headers)
            {
                sb.Append($"{kvp.Key}: {kvp.Value}\r\n");
            }
            sb.Append($"\r\n");

            var bytes = Encoding.ASCII.GetBytes(sb.ToString());
            await stream.WriteAsync(bytes, ct);
        }

        private async Task WriteImageResponseAsync(Stream stream, string contentType, byte[] data, CancellationToken ct)
        {
            var headers = new Dictionary<string, string>
            {
                ["Content-Type"] = contentType,
                ["Content-Length"] = data.Length.ToString(),
                ["Access-Control-Allow-Origin"] = "*",
                ["Cache-Control"] = "no-cache, no-store, must-revalidate",
                ["Pragma"] = "no-cache",
                ["Expires"] = "0"
            };
            await WriteHeadersAsync(stream, 200, "OK", headers, ct);
            await stream.WriteAsync(data, ct);
        }

        /// <summary>
        /// Returns the crop rectangle of the left-eye view for a given stereo layout.
        /// </summary>
        private static void ComputeThumbCrop(string stereoMode, bool is3DSbs, bool is3DTb,
            uint origW, uint origH, out uint cropX, out uint cropY, out uint cropW, out uint cropH)
        {
            // Keeps the left-eye half of the frame. With 3840x1080 in SBS_LR the crop is x=0 with
            // width 1920; in SBS_RL it is x=1920, the right half of the frame; for a 1920x2160
            // TB_OU frame it is the top 1920x1080. Odd sizes round down, so a width of 1921 gives
            // 960.
            cropX = 0;
            cropY = 0;
            cropW = origW;
            cropH = origH;
            if (is3DSbs)
            {
                cropW = origW / 2;
                cropX = string.Equals(stereoMode, "SBS_RL", StringComparison.OrdinalIgnoreCase) ? cropW : 0;
            }
            else if (is3DTb)
            {
                cropH = origH / 2;
                cropY = 0;
            }
        }

        /// <summary>
        /// Crops the decoded pixels to the given rectangle and encodes them as JPEG.
        /// </summary>
        private static async Task<byte[]?> EncodeThumbJpegAsync(
            Windows.Graphics.Imaging.BitmapDecoder decoder,
            uint cropX, uint cropY, uint cropW, uint cropH, double dpiX, double dpiY)
        {
            // Bounds crop the decoded image without scaling it, so the JPEG has exactly cropW by
            // cropH pixels.
            var t = new BitmapTransform
            {
                Bounds = new BitmapBounds { X = cropX, Y = cropY, Width = cropW, Height = cropH },
                InterpolationMode = BitmapInterpolationMode.Fant
            };
            var pd = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                t,
                ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.ColorManageToSRgb);

            // Encodes into memory, then copies the whole stream into a byte array for the HTTP
            // reply.
            using var encStream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            var enc = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, encStream);
            enc.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                cropW, cropH, dpiX, dpiY, pd.DetachPixelData());
            await enc.FlushAsync();

            var bytes = new byte[encStream.Size];
            using var reader = new Windows.Storage.Streams.DataReader(encStream.GetInputStreamAt(0));
            await reader.LoadAsync((uint)encStream.Size);
            reader.ReadBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Returns JPEG bytes cropped to the left-eye view, raw shell-thumbnail bytes when cropping
        /// fails or the image is under 32 px, or null when nothing usable exists.
        /// </summary>
        private static async Task<byte[]?> GetShellThumbnailAsync(string targetFile, string? stereoMode, bool is3DSbs, bool is3DTb, ThumbnailMode mode)
        {
            var storageFile = await StorageFile.GetFileFromPathAsync(targetFile);
            // Stereo layouts ask for 960 px instead of 320 px, because only half of the image is
            // kept after the crop.
            uint requestSize = (uint)((is3DSbs || is3DTb) ? 960 : 320);

            Windows.Storage.Streams.IRandomAccessStream? thumb = null;
            bool isOriginalFile = false;
            try
            {
                // Any error leaves thumb null, so images move on to the original-file fallback
                // below.
                thumb = await storageFile.GetScaledImageAsThumbnailAsync(
                    mode, requestSize, ThumbnailOptions.UseCurrentScale);
            }
            catch { }

            // Images without a shell thumbnail fall back to the original file
            if ((thumb == null || thumb.Size == 0) && !FileHelper.IsVideoPath(targetFile))
            {
                // Only images fall back to the original file; a video with no shell thumbnail
                // returns null, and the caller then serves the video itself.
                thumb?.Dispose();
                thumb = null;
                try
                {
                    thumb = await storageFile.OpenReadAsync();
                    isOriginalFile = true;
                }
                catch { }
            }

            if (thumb == null || thumb.Size == 0)
            {
                thumb?.Dispose();
                return null;
            }

            using (thumb)
            {
                try
                {
                    var decoder = await BitmapDecoder.CreateAsync(thumb);
                    uint origW = decoder.PixelWidth;
                    uint origH = decoder.PixelHeight;
                    // Frames under 32 px on either side are not cropped; they fall through to the
                    // raw-bytes path.
                    if (origW >= 32 && origH >= 32)
                    {
                        // stereoMode can be null here; the SBS_RL test then fails and the crop
                        // starts at x=0.
                        ComputeThumbCrop(stereoMode!, is3DSbs, is3DTb, origW, origH, out var cropX, out var cropY, out var cropW, out var cropH);
                        return await EncodeThumbJpegAsync(
                            decoder,
                            cropX, cropY, cropW, cropH,
                            decoder.DpiX, decoder.DpiY);
                    }
                }
                catch (Exception ex)
                {
                    PerfLog.Mark($"VrServer: shell thumb crop failed for {Path.GetFileName(targetFile)}: {ex.GetType().Name} {ex.Message}");
                }

                // Raw bytes of an original image are never returned as a thumbnail; null makes the
                // caller serve the file itself.
                if (isOriginalFile) return null;

                // Sends the shell thumbnail uncropped; the caller labels it image/jpeg.
                thumb.Seek(0);
                var bytes = new byte[thumb.Size];
                using var reader = new Windows.Storage.Streams.DataReader(thumb.GetInputStreamAt(0));
                await reader.LoadAsync((uint)thumb.Size);
                reader.ReadBytes(bytes);
                return bytes;
            }
        }

        /// <summary>
        /// Results are cached by full path for the life of the process, and only non-null results,
        /// so a failed thumbnail is tried again on the next request. The stereo-mode route and the
        /// delete route drop entries from this cache.
        /// </summary>
        private async Task<byte[]?> GetOrGenerateThumbnailAsync(string targetFile)
        {
            if (string.IsNullOrEmpty(targetFile) || !File.Exists(targetFile)) return null;

            if (_vrThumbCache.TryGetValue(targetFile, out var cached)) return cached;

            try
            {
                bool isVideo = FileHelper.IsVideoPath(targetFile);
                string? stereoMode = null;
                // Demo files and files under a VrWeb\media folder get their layout from name
                // tokens and are never treated as 2D.
                if (IsDemoMode || _demoMediaPaths.Contains(targetFile) || targetFile.Replace('/', '\\').Contains("\\VrWeb\\media\\"))
                {
                    var fileNameLower = Path.GetFileNameWithoutExtension(targetFile).ToLowerInvariant();
                    // Checked in order: a name containing "tb" or "ou" anywhere gives TB_OU, so
                    // "clip_tb" gives TB_OU; otherwise "rl" gives SBS_RL, as in "scene_rl"; any
                    // other name gives SBS_LR.
                    if (fileNameLower.Contains("tb") || fileNameLower.Contains("ou") || fileNameLower.Contains("topbottom") || fileNameLower.Contains("overunder"))
                        stereoMode = "TB_OU";
                    else if (fileNameLower.Contains("sbs_rl") || fileNameLower.Contains("rl"))
                        stereoMode = "SBS_RL";
                    else
                        stereoMode = "SBS_LR";
                }
                else
                {
                    // Library files use the stored mode when there is one; otherwise the file name
                    // is matched against the separator-prefixed tokens below.
                    stereoMode = DbHelper.GetMediaStereoModeCached(targetFile);
                    if (string.IsNullOrEmpty(stereoMode))
                    {
                        string fileName = Path.GetFileNameWithoutExtension(targetFile).ToLowerInvariant();
                        // SBS tokens are tested first, so a name holding both "_sbs" and "_tb" is
                        // taken as SBS_LR; names without any token are 2D and get no crop.
                        if (fileName.Contains("_sbs") || fileName.Contains("-sbs") || fileName.Contains(".sbs") ||
                            fileName.Contains("_3dh") || fileName.Contains("_3d") || fileName.Contains("-3d") ||
                            fileName.Contains("_lr") || fileName.Contains("-lr") || fileName.Contains("mkx200") ||
                            fileName.Contains("_180x180_3dh") ||
                            fileName.Contains("half-sbs") || fileName.Contains("hsbs") ||
                            fileName.Contains("full-sbs") ||
                            fileName.Contains("3dsbs") || fileName.Contains("3d-sbs"))
                        {
                            stereoMode = "SBS_LR";
                        }
                        else if (fileName.Contains("_ou") || fileName.Contains("-ou") ||
                                 fileName.Contains("_tb") || fileName.Contains("-tb") ||
                                 fileName.Contains("half-ou") ||
                                 fileName.Contains("over-under") || fileName.Contains("top-bottom"))
                        {
                            stereoMode = "TB_OU";
                        }
                        else
                        {
                            stereoMode = "2D";
                        }
                    }
                }

                bool is3DSbs = string.Equals(stereoMode, "SBS_LR", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(stereoMode, "SBS_RL", StringComparison.OrdinalIgnoreCase);
                bool is3DTb = string.Equals(stereoMode, "TB_OU", StringComparison.OrdinalIgnoreCase);

                var mode = isVideo ? ThumbnailMode.VideosView : ThumbnailMode.PicturesView;
                var bytes = await GetShellThumbnailAsync(targetFile, stereoMode, is3DSbs, is3DTb, mode);

                // Only non-null results are cached.
                if (bytes != null)
                {
                    _vrThumbCache[targetFile] = bytes;
                }
                return bytes;
            }
            catch (Exception genEx)
            {
                // Any failure is logged and gives null, and the caller then serves the original
                // file.
                PerfLog.Mark($"VrServer: thumb generation failed for {Path.GetFileName(targetFile)}: {genEx.GetType().Name} {genEx.Message}");
                return null;
            }
        }

        /// <summary>
        /// Plain-text 404 with a Content-Length, so the keep-alive connection stays usable.
        /// </summary>
        private async Task WriteNotFoundAsync(Stream stream, CancellationToken ct)
        {
            var body = Encoding.UTF8.GetBytes("404 Not Found");
            await WriteHeadersAsync(stream, 404, "Not Found", new Dictionary<string, string>
            {
                ["Content-Type"] = "text/plain",
                ["Content-Length"] = body.Length.ToString(),
                ["Access-Control-Allow-Origin"] = "*"
            }, ct);
            await stream.WriteAsync(body, ct);
        }

        /// <summary>
        /// Same shape as the 404 reply, with status 400.
        /// </summary>
        private async Task WriteBadRequestAsync(Stream stream, CancellationToken ct)
        {
            var body = Encoding.UTF8.GetBytes("400 Bad Request");
            await WriteHeadersAsync(stream, 400, "Bad Request", new Dictionary<string, string>
            {
                ["Content-Type"] = "text/plain",
                ["Content-Length"] = body.Length.ToString(),
                ["Access-Control-Allow-Origin"] = "*"
            }, ct);
            await stream.WriteAsync(body, ct);
        }

        /// <summary>
        /// One parsed request. Path is already unescaped and has no query; the request reader fills
        /// QueryParams and Headers with case-insensitive dictionaries, and Body holds the UTF-8
        /// text of a Content-Length body or null.
        /// </summary>
        private sealed class HttpRequestContext
        {
            public string Method { get; set; } = "";
            public string Path { get; set; } = "";
            public Dictionary<string, string> QueryParams { get; set; } = new Dictionary<string, string>();
            public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
            public string? Body { get; set; }
        }

        private async Task<HttpRequestContext?> ReadHttpRequestAsync(Stream stream, CancellationToken ct)
        {
            // Headers must fit in 8192 bytes; a larger head gives null, which ends the connection.
            var buffer = new byte[8192];
            int totalRead = 0;
            int headerEnd = -1;

            while (totalRead < buffer.Length)
            {
                // Reads one byte at a time, so nothing past the blank line is consumed and the
                // body or the next request stays in the stream.
                int r = await stream.ReadAsync(buffer.AsMemory(totalRead, 1), ct);
                if (r <= 0) return null;
                totalRead++;

                // Stops at the first CRLF CRLF, which ends the header block.
                if (totalRead >= 4 && buffer[totalRead - 4] == '\r' && buffer[totalRead - 3] == '\n' &&
                    buffer[totalRead - 2] == '\r' && buffer[totalRead - 1] == '\n')
                {
                    headerEnd = totalRead;
                    break;
                }
            }

            if (headerEnd == -1) return null;

            var headerStr = Encoding.ASCII.GetString(buffer, 0, headerEnd);
            // Empty entries are dropped, so the two trailing CRLFs leave no blank lines.
            var lines = headerStr.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) return null;

            // "GET /api/media?offset=10 HTTP/1.1" gives method GET and full path
            // "/api/media?offset=10"; a line with fewer than two parts gives null.
            var reqLine = lines[0].Split(' ');
            if (reqLine.Length < 2) return null;
            string method = reqLine[0];
            string fullPath = reqLine[1];
            string path = fullPath;
            var queryParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            int qIndex = fullPath.IndexOf('?');
            if (qIndex >= 0)
            {
                path = fullPath.Substring(0, qIndex);
                var qStr = fullPath.Substring(qIndex + 1);
                // "offset=10&limit=5" gives offset=10 and limit=5. Pairs without exactly one '=',
                // such as "flag" or "a=b=c", are dropped, a repeated key keeps its last value, and
                // '+' is not turned into a space.
                foreach (var pair in qStr.Split('&'))
                {
                    var kvp = pair.Split('=');
                    if (kvp.Length == 2)
                        queryParams[Uri.UnescapeDataString(kvp[0])] = Uri.UnescapeDataString(kvp[1]);
                }
            }
            // The path is unescaped only after the query is split off, so an escaped %3F becomes a
            // literal '?' inside Path.
            path = Uri.UnescapeDataString(path);

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int h = 1; h < lines.Length; h++)
            {
                // Text before the first colon is the name and the rest is the value, both trimmed;
                // lines with no name are skipped, and a repeated header keeps its last value.
                int sepIndex = lines[h].IndexOf(':');
                if (sepIndex > 0)
                {
                    string key = lines[h].Substring(0, sepIndex).Trim();
                    string val = lines[h].Substring(sepIndex + 1).Trim();
                    headers[key] = val;
                }
            }

            string? body = null;
            // Only a positive Content-Length makes the reader take a body. If the stream ends
            // early the partial bytes are decoded, and a body sent without the header is read as
            // the start of the next request.
            if (headers.TryGetValue("Content-Length", out var clStr) && int.TryParse(clStr, out var cl) && cl > 0)
            {
                var bodyBuf = new byte[cl];
                int bRead = 0;
                while (bRead < cl)
                {
                    int r = await stream.ReadAsync(bodyBuf.AsMemory(bRead, cl - bRead), ct);
                    if (r <= 0) break;
                    bRead += r;
                }
                body = Encoding.UTF8.GetString(bodyBuf, 0, bRead);
            }

            return new HttpRequestContext
            {
                Method = method,
                Path = path,
                QueryParams = queryParams,
                Headers = headers,
                Body = body
            };
        }

        /// <summary>
        /// Expects a lower-case extension with its dot, which ServeFileWithRangeAsync supplies;
        /// unknown types are served as octet-stream.
        /// </summary>
        private static string GetMimeType(string ext)
        {
            return ext switch
            {
                ".html" => "text/html; charset=UTF-8",
                ".js" => "application/javascript; charset=UTF-8",
                ".css" => "text/css; charset=UTF-8",
                ".json" => "application/json; charset=UTF-8",
                ".png" => "image/png",
                ".jpg" or ".jpeg" or ".jpe" or ".jfif" => "image/jpeg",
                ".webp" => "image/webp",
                ".gif" => "image/gif",
                ".svg" => "image/svg+xml",
                ".mp4" or ".m4v" => "video/mp4",
                ".webm" => "video/webm",
                ".mkv" => "video/x-matroska",
                ".avi" => "video/x-msvideo",
                ".qt" or ".mov" => "video/quicktime",
                ".wmv" => "video/x-ms-wmv",
                _ => "application/octet-stream"
            };
        }

        // Cloudflare & Certificate Utilities
        private void TrySetupOfficialWildcardCertificate(string localIp)
        {
            string dynamicHostname = localIp.Replace('.', '-') + ".lan.vrhost.example";
            try
            {
                // A copy in local application data is preferred; a file found only in the app's
                // Assets folder is copied there, and a failed copy is ignored.
                var appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrisarixPlayer", "Certificates");
                var pfxInAppData = Path.Combine(appDataDir, "vr_direct_cyrilio.pfx");
                var pfxInAssets = Path.Combine(AppContext.BaseDirectory, "Assets", "vr_direct_cyrilio.pfx");

                string? pfxPath = null;
                if (File.Exists(pfxInAppData))
                {
                    pfxPath = pfxInAppData;
                }
                else if (File.Exists(pfxInAssets))
                {
                    pfxPath = pfxInAssets;
                    try { Directory.CreateDirectory(appDataDir); File.Copy(pfxInAssets, pfxInAppData, true); } catch { }
                }

                if (!string.IsNullOrEmpty(pfxPath))
                {
                    var pfxBytes = File.ReadAllBytes(pfxPath);
                    // The key is persisted and exportable, like the key of the self-signed
                    // certificate, so SslStream can use it on the server side.
                    _serverCert = X509CertificateLoader.LoadPkcs12(pfxBytes, VR_CERT_PASS, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                    PrimaryHostname = dynamicHostname;
                    IsOfficialCertificate = true;
                    StartupDiagnostics.Log($"VrServerService: Official wildcard certificate loaded immediately for {PrimaryHostname}", null);

                    // Runs in the background; the server starts without waiting for the DNS
                    // record.
                    EnsureCloudflareDnsRecordAsync(dynamicHostname, localIp);
                    return;
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log($"VrServerService: Could not load local official wildcard certificate", ex);
            }

            // Reached when no file exists or loading threw. The hostname and DNS record are still
            // set, but IsOfficialCertificate stays false, so Start switches the hostname back to
            // the IP.
            PrimaryHostname = dynamicHostname;
            EnsureCloudflareDnsRecordAsync(dynamicHostname, localIp);
        }

        /// <summary>
        /// Does not return a task: the work runs on the thread pool, logs its outcome and can
        /// finish after the server is already running.
        /// </summary>
        private static void EnsureCloudflareDnsRecordAsync(string hostname, string ip)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    using (var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) })
                    {
                        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", CF_TOKEN);

                        // Looks up the A record with this exact name; a failed lookup goes on to
                        // the create step below.
                        var getUrl = $"https://api.cloudflare.com/client/v4/zones/{CF_ZONE_ID}/dns_records?type=A&name={Uri.EscapeDataString(hostname)}";
                        using (var getResp = await client.GetAsync(getUrl).ConfigureAwait(false))
                        {
                            if (getResp.IsSuccessStatusCode)
                            {
                                var getStr = await getResp.Content.ReadAsStringAsync().ConfigureAwait(false);
                                var results = JObject.Parse(getStr)["result"] as JArray;
                                if (results?.FirstOrDefault() is JObject first)
                                {
                                    string? existingIp = (string?)first["content"];
                                    bool isProxied = (bool?)first["proxied"] ?? false;

                                    // An existing record that already points to this IP and is not
                                    // proxied is left alone.
                                    if (existingIp == ip && !isProxied)
                                    {
                                        StartupDiagnostics.Log($"VrServerService: Cloudflare DNS {hostname} -> {ip} already verified", null);
                                        return;
                                    }

                                    // Any other first record is overwritten through PUT with this
                                    // IP, TTL 300 and no proxy, which leaves DNS-only resolution
                                    // to the LAN address.
                                    string? recordId = (string?)first["id"];
                                    var updateUrl = $"https://api.cloudflare.com/client/v4/zones/{CF_ZONE_ID}/dns_records/{recordId}";
                                    var updateBody = new JObject { ["type"] = "A", ["name"] = hostname, ["content"] = ip, ["ttl"] = 300, ["proxied"] = false };
                                    using (var updateContent = new System.Net.Http.StringContent(updateBody.ToString(Newtonsoft.Json.Formatting.None), System.Text.Encoding.UTF8, "application/json"))
                                    {
                                        await client.PutAsync(updateUrl, updateContent).ConfigureAwait(false);
                                        StartupDiagnostics.Log($"VrServerService: Cloudflare DNS {hostname} updated to {ip}", null);
                                        return;
                                    }
                                }
                            }

                            // Create record
                            var createUrl = $"https://api.cloudflare.com/client/v4/zones/{CF_ZONE_ID}/dns_records";
                            // Reached when the lookup failed or found no record; creates the
                            // record with the same settings as the update.
                            var createBody = new JObject { ["type"] = "A", ["name"] = hostname, ["content"] = ip, ["ttl"] = 300, ["proxied"] = false };
                            using (var createContent = new System.Net.Http.StringContent(createBody.ToString(Newtonsoft.Json.Formatting.None), System.Text.Encoding.UTF8, "application/json"))
                            {
                                await client.PostAsync(createUrl, createContent).ConfigureAwait(false);
                                StartupDiagnostics.Log($"VrServerService: Cloudflare DNS {hostname} created pointing to {ip}", null);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    StartupDiagnostics.Log("VrServerService: Cloudflare DNS direct sync error", ex);
                }
            });
        }

        private static X509Certificate2 GenerateSelfSignedCertificate(IEnumerable<IPAddress> localIps)
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=PrisarixPlayer-VR", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            var sanBuilder = new SubjectAlternativeNameBuilder();
            sanBuilder.AddDnsName("localhost");
            sanBuilder.AddIpAddress(IPAddress.Loopback);
            foreach (var ip in localIps)
            {
                sanBuilder.AddIpAddress(ip);
            }
            request.CertificateExtensions.Add(sanBuilder.Build());
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, false));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));

            var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            var pfxBytes = certificate.Export(X509ContentType.Pfx);

            return X509CertificateLoader.LoadPkcs12(pfxBytes, null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }

        /// <summary>
        /// Collects the IPv4 addresses of interfaces that are up and not loopback; any error
        /// returns what was found so far, possibly an empty list.
        /// </summary>
        private static List<IPAddress> GetLocalIPv4Addresses()
        {
            var list = new List<IPAddress>();
            try
            {
                var interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                foreach (var ni in interfaces)
                {
                    if (ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                        ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    {
                        var props = ni.GetIPProperties();
                        foreach (var addr in props.UnicastAddresses)
                        {
                            if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                list.Add(addr.Address);
                            }
                        }
                    }
                }
            }
            catch { }

            list.Sort((a, b) =>
            {
                bool aIsLan = a.ToString().StartsWith("192.168.") || a.ToString().StartsWith("10.");
                bool bIsLan = b.ToString().StartsWith("192.168.") || b.ToString().StartsWith("10.");
                if (aIsLan && !bIsLan) return -1;
                if (!aIsLan && bIsLan) return 1;
                return 0;
            });
            return list;
        }

        /// <summary>
        /// Read-only wrapper that replays bytes already taken from the inner stream before reading
        /// more from it; writes, flushes and disposal go straight through to the inner stream.
        /// </summary>
        private sealed class PrefixedStream : Stream
        {
            private readonly Stream _inner;
            private readonly byte[] _prefix;
            private int _prefixOffset;
            private int _prefixCount;

            public PrefixedStream(Stream inner, byte[] prefix, int offset, int count)
            {
                _inner = inner;
                _prefix = prefix;
                _prefixOffset = offset;
                _prefixCount = count;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => _inner.CanWrite;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public override void Flush() => _inner.Flush();
            public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (_prefixCount > 0)
                {
                    // A read never mixes prefix and inner bytes: with 5 prefix bytes, a read of 3
                    // returns 3, the next returns 2, and only the read after that reaches the
                    // inner stream.
                    int toCopy = Math.Min(_prefixCount, count);
                    Buffer.BlockCopy(_prefix, _prefixOffset, buffer, offset, toCopy);
                    _prefixOffset += toCopy;
                    _prefixCount -= toCopy;
                    return toCopy;
                }
                return _inner.Read(buffer, offset, count);
            }

            public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            {
                // The same replay for async reads; SslStream and the request parser both read
                // through this overload.
                if (_prefixCount > 0)
                {
                    int toCopy = Math.Min(_prefixCount, buffer.Length);
                    _prefix.AsMemory(_prefixOffset, toCopy).CopyTo(buffer);
                    _prefixOffset += toCopy;
                    _prefixCount -= toCopy;
                    return toCopy;
                }
                return await _inner.ReadAsync(buffer, cancellationToken);
            }

            public override void Write(byte[] buffer, int offset, int count) => _inner.Write(buffer, offset, count);
            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => _inner.WriteAsync(buffer, offset, count, cancellationToken);
            public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) => _inner.WriteAsync(buffer, cancellationToken);

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            protected override void Dispose(bool disposing)
            {
                // Disposing the wrapper closes the network stream, so the using on SslStream ends
                // the connection.
                if (disposing) _inner.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}
