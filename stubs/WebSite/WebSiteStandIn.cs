// Stand-in for the web sites that web media lives on (outside servers that cannot be had here): on 127.0.0.1 it answers as such a site's page or media file would, for the paths a test gives it.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PrisarixPlayer.Stubs;

/// <summary>
/// An HttpListener on 127.0.0.1 (a free port) that answers each path given to <see cref="Serve(string, string, byte[])"/>
/// with that content type and body, any other path from the answer given to the constructor, else with 404.
/// Counts the requests per path.
/// </summary>
public sealed class WebSiteStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, (string Type, byte[] Body)> _pages = new();
    private readonly ConcurrentDictionary<string, int> _requests = new();
    private readonly Func<string, (string Type, byte[] Body)?> _answer;

    /// <summary>"http://127.0.0.1:PORT/".</summary>
    public string BaseUrl { get; }

    public WebSiteStandIn(Func<string, (string Type, byte[] Body)?> answer = null)
    {
        _answer = answer;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Answers <paramref name="path"/> (e.g. "/watch/song") with this body; returns its full URL.</summary>
    public string Serve(string path, string contentType, byte[] body)
    {
        _pages[path] = (contentType, body);
        return BaseUrl + path.TrimStart('/');
    }

    public string Serve(string path, string contentType, string body) => Serve(path, contentType, Encoding.UTF8.GetBytes(body));

    /// <summary>How many requests asked for <paramref name="path"/>.</summary>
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
            var response = context.Response;
            try
            {
                if ((_pages.TryGetValue(path, out var stored) ? stored : _answer?.Invoke(path)) is { } page)
                {
                    response.ContentType = page.Type;
                    response.ContentLength64 = page.Body.Length;
                    await response.OutputStream.WriteAsync(page.Body);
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
