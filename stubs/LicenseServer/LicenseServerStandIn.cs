// Stands in for the outside licence server (DefaultActivationUrl), which cannot be had here: it always refuses.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrisarixPlayer.Stubs;

/// <summary>
/// An HTTP server on 127.0.0.1 (a free port) that refuses every licence request in the shape LicenseService
/// parses: activation and deactivation get <c>{"success":false,"code":…,"error":…}</c> (HTTP 403); a status
/// check (<c>action=verify_status</c>) gets <c>{"success":true,"valid":false}</c>. It never sends a certificate.
/// Every request is recorded with its action and the fields of its JSON body.
/// </summary>
public sealed class LicenseServerStandIn : IDisposable
{
    public sealed record Request(string Action, IReadOnlyDictionary<string, string> Fields);

    private static readonly JsonSerializerOptions Options = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly ConcurrentQueue<Request> _requests = new();
    private readonly HttpListener _listener;

    /// <summary>The refusal's <c>code</c> and <c>error</c> (left out of the answer when null).</summary>
    public string Code { get; set; } = "INVALID_CREDENTIALS";
    public string Error { get; set; } = "No licence matches this e-mail and key.";

    public int Port { get; }
    public IReadOnlyList<Request> Requests => _requests.ToArray();

    /// <summary>The server's URL for an action, as LicenseService's <c>serverUrl</c> argument takes it.</summary>
    public string Url(string action) => $"http://127.0.0.1:{Port}/api/license.php?action={action}";

    public LicenseServerStandIn()
    {
        for (int attempt = 1; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            try { _listener.Start(); break; }
            catch (HttpListenerException) when (attempt < 5) { }
        }
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            string action = context.Request.QueryString["action"] ?? string.Empty;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                _requests.Enqueue(new Request(action, Fields(await reader.ReadToEndAsync())));

            bool status = action == "verify_status";
            object answer = status ? new { success = true, valid = false } : new { success = false, code = Code, error = Error };
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(answer, Options);
            context.Response.StatusCode = status ? 200 : 403;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    private static Dictionary<string, string> Fields(string json)
    {
        var fields = new Dictionary<string, string>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            foreach (var p in doc.RootElement.EnumerateObject())
                fields[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
        }
        catch (JsonException) { }
        return fields;
    }

    public void Dispose() => _listener.Close();
}
