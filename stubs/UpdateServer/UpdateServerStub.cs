// Stand-in for the update server (UpdateService.DefaultUpdateUrl), an outside server that cannot be had here: serves the manifest and the installer from a folder, on 127.0.0.1.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace PrisarixPlayer.Stubs;

/// <summary>
/// An HttpListener on 127.0.0.1 (a free port) that answers from <see cref="Folder"/>:
/// <see cref="ManifestPath"/> with <c>updates.json</c> (the update manifest: Version, ReleaseDate, Changelog,
/// DownloadUrl, SizeBytes, Sha256), any other path with the file of that name (the installer),
/// each with its Content-Length; 404 when there is no such file. Counts the requests per path.
/// </summary>
public sealed class UpdateServerStub : IDisposable
{
    public const string ManifestPath = "/api/updates.php";
    public const string ManifestFile = "updates.json";

    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, int> _requests = new();

    public string Folder { get; }
    public string BaseUrl { get; }
    public string ManifestUrl => BaseUrl + ManifestPath.TrimStart('/');

    public UpdateServerStub(string folder)
    {
        Folder = folder;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>How many requests asked for <paramref name="path"/> (e.g. <see cref="ManifestPath"/>).</summary>
    public int Requests(string path) => _requests.TryGetValue(path, out var n) ? n : 0;

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // stopped
            var path = context.Request.Url!.AbsolutePath;
            _requests.AddOrUpdate(path, 1, (_, n) => n + 1);
            var file = Path.Combine(Folder, path == ManifestPath ? ManifestFile : Path.GetFileName(path));
            var response = context.Response;
            try
            {
                if (File.Exists(file))
                {
                    var bytes = await File.ReadAllBytesAsync(file);
                    response.ContentType = path == ManifestPath ? "application/json" : "application/octet-stream";
                    response.ContentLength64 = bytes.Length;
                    await response.OutputStream.WriteAsync(bytes);
                }
                else
                {
                    response.StatusCode = 404;
                }
            }
            catch (Exception) { }
            finally { response.Close(); }
        }
    }

    public void Dispose()
    {
        try { _listener.Stop(); } catch { }
        _listener.Close();
    }
}
