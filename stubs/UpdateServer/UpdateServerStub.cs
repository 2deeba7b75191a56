// Stand-in for the update server (UpdateService.DefaultUpdateUrl), an outside server that cannot be had here: serves the manifest and the installer from a folder, on 127.0.0.1.
namespace PrisarixPlayer.Stubs;

/// <summary>
/// A web site on 127.0.0.1 (<see cref="WebSiteStandIn"/>) that answers from <see cref="Folder"/>:
/// <see cref="ManifestPath"/> with <c>updates.json</c> (the update manifest: Version, ReleaseDate, Changelog,
/// DownloadUrl, SizeBytes, Sha256), any other path with the file of that name (the installer),
/// each with its Content-Length; 404 when there is no such file. Counts the requests per path.
/// </summary>
public sealed class UpdateServerStub : IDisposable
{
    public const string ManifestPath = "/api/updates.php";
    public const string ManifestFile = "updates.json";

    private readonly WebSiteStandIn _site;

    public string Folder { get; }
    public string BaseUrl => _site.BaseUrl;
    public string ManifestUrl => BaseUrl + ManifestPath.TrimStart('/');

    public UpdateServerStub(string folder)
    {
        Folder = folder;
        _site = new WebSiteStandIn(AnswerFromFolder);
    }

    /// <summary>How many requests asked for <paramref name="path"/> (e.g. <see cref="ManifestPath"/>).</summary>
    public int Requests(string path) => _site.Requests(path);

    private (string Type, byte[] Body)? AnswerFromFolder(string path)
    {
        var file = Path.Combine(Folder, path == ManifestPath ? ManifestFile : Path.GetFileName(path));
        if (!File.Exists(file)) return null;
        return (path == ManifestPath ? "application/json" : "application/octet-stream", File.ReadAllBytes(file));
    }

    public void Dispose() => _site.Dispose();
}
