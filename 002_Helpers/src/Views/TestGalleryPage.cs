using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Services;
using VallaTix.ViewModels;

namespace VallaTix.Views;

/// <summary>
/// Web media gallery: a WebView2 showing the local gallery page (<c>/gallery.html</c> of
/// <see cref="MediaGalleryServer"/>) for one gallery, named by the navigation parameter:
/// null or <c>__prisarix_library__</c> the library, <c>__prisarix_home__</c> the home rails,
/// <c>__prisarix_history__</c> the play history, any other string a playlist.
/// Built in code (no XAML). Messages are JSON objects with a <c>cmd</c>: the page sends
/// <c>ready</c>, <c>refresh</c>, <c>open</c> {id}, <c>contextMenu</c> {id, x, y} and
/// <c>reorder</c> {ids}; the host sends <c>reload</c> and <c>scrollPage</c> {down}.
/// </summary>
// Reached only from code (Frame.Navigate, XamlReader templates): the attribute gives it XAML type info.
[Microsoft.UI.Xaml.Data.Bindable]
public sealed partial class TestGalleryPage : Page
{
    private const string HomeGallery = "__prisarix_home__";
    private const string HistoryGallery = "__prisarix_history__";
    private const string LibraryGallery = "__prisarix_library__";
    private const int PreferredPort = 8453;

    private static WeakReference<TestGalleryPage> _instance;

    private WebView2 GalleryWeb;
    private CoreWebView2 _core;
    private int _loadedPort;      // port the web view was pointed at; 0 = not loaded
    private bool _webReady;       // the page posted "ready" since its last navigation
    private bool _reloadPending;  // the data changed while the page was still loading
    private bool _shown;
    private bool _isPlaylist;
    private int _loadVersion;
    private List<string> _paths;  // the gallery's items as handed to the server; null = none yet
    private string _title;        // the gallery's title as handed to the server

    /// <summary>The page while it is shown, else null.</summary>
    public static WeakReference<TestGalleryPage> CurrentPageReference { get; private set; }

    /// <summary>Name of the gallery shown (see the class summary).</summary>
    public string CurrentGalleryName { get; private set; } = LibraryGallery;

    public TestGalleryPage()
    {
        InitializeComponent();
        NavigationCacheMode = NavigationCacheMode.Required;
        _instance = new WeakReference<TestGalleryPage>(this);

        // The WebView2 is set up once it is in the visual tree (earlier it paints black).
        GalleryWeb.Loaded += (_, _) => _ = EnsureWebAsync();

        MediaContextMenu.PlaylistItemsChanged += _ => ReloadIfShownOnUi();
        MediaContextMenu.ExclusionsChanged += ReloadIfShownOnUi;
        MediaContextMenu.MediaDeleted += _ => ReloadIfShownOnUi();
        HistoryStore.Changed += () => { if (CurrentGalleryName == HistoryGallery) ReloadIfShownOnUi(); };
    }

    private void InitializeComponent()
    {
        GalleryWeb = new WebView2 { DefaultBackgroundColor = Windows.UI.Color.FromArgb(255, 13, 16, 34) };
        Content = new Grid { Children = { GalleryWeb } };
    }

    /// <summary>Starts creating the shared WebView2 environment at app start so the first gallery opens fast.</summary>
    public static void WarmUp() => _ = WebView2EnvironmentProvider.GetOrCreateAsync();

    /// <summary>Tells the page that items changed elsewhere (stereo scan, …): a shown gallery reloads its data.</summary>
    public static void NotifyItemsChangedExternally()
    {
        if (_instance != null && _instance.TryGetTarget(out var page)) page.ReloadIfShownOnUi();
    }

    /// <summary>
    /// Drops what belongs to the previous database (the server's items and home rails, the
    /// page's item list) on a privacy mode switch; a shown gallery other than Home (which
    /// <see cref="HomeViewModel"/> reloads) is rebuilt from the new database.
    /// </summary>
    public static void ResetForModeSwitch()
    {
        var server = MediaGalleryServer.Instance;
        server.UpdateMediaList(Array.Empty<string>());
        server.SetHomeRails(null);
        server.TrimCaches();
        if (_instance == null || !_instance.TryGetTarget(out var page)) return;
        page.DispatcherQueue?.TryEnqueue(() =>
        {
            page._paths = null;
            page._loadVersion++;
            if (page._shown && page.CurrentGalleryName != HomeGallery) _ = page.ReloadCurrentGalleryDataPublicAsync();
        });
    }

    /// <summary>
    /// While the app idles in the tray, hides and suspends the page's WebView2 with a low memory
    /// target (true); shows and resumes it on wake (false).
    /// </summary>
    public static void SetIdleWebview(bool idle)
    {
        if (_instance != null && _instance.TryGetTarget(out var page)) _ = page.SetIdleAsync(idle);
    }

    private async Task SetIdleAsync(bool idle)
    {
        if (_core is not { } core) return;
        try
        {
            if (idle)
            {
                GalleryWeb.Visibility = Visibility.Collapsed; // suspension needs a hidden web view
                core.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Low;
                await core.TrySuspendAsync();
            }
            else
            {
                if (core.IsSuspended) core.Resume();
                core.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Normal;
                GalleryWeb.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("TestGalleryPage: idle " + idle + " failed", ex);
        }
    }

    /// <summary>Asks the web page to scroll one page (PageUp/PageDown); false while it is not loaded.</summary>
    public bool TryScrollWebByPage(bool down)
    {
        if (_core == null || !_webReady) return false;
        PostToWeb(new JObject { ["cmd"] = "scrollPage", ["down"] = down });
        return true;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _shown = true;
        CurrentPageReference = _instance;
        CurrentGalleryName = e.Parameter is string { Length: > 0 } name ? name : LibraryGallery;
        _isPlaylist = CurrentGalleryName is not (HomeGallery or HistoryGallery or LibraryGallery);
        ViewState.CurrentContext = CurrentGalleryName switch
        {
            HomeGallery => "Home",
            HistoryGallery => "History",
            LibraryGallery => "Library",
            _ => "Playlist:" + CurrentGalleryName,
        };
        _ = ReloadCurrentGalleryDataPublicAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        _shown = false;
        TrackingFolderWatcher.Stop();
        if (CurrentPageReference == _instance) CurrentPageReference = null;
    }

    /// <summary>
    /// Rebuilds the current gallery's items (and the home rails for Home), hands them to the
    /// gallery server and has the web page load them.
    /// </summary>
    public async Task ReloadCurrentGalleryDataPublicAsync()
    {
        int version = ++_loadVersion;
        string name = CurrentGalleryName;
        try
        {
            var exclusions = await DbHelper.GetExcludedPaths();
            var favorites = new HashSet<string>(await DbHelper.GetVideosForPlaylist(PlaylistDefaults.FavoritesDbName), StringComparer.OrdinalIgnoreCase);
            List<string> paths;
            List<MediaGalleryServer.HomeRail> rails = null;
            PlaylistData playlist = null, tracking = null;
            List<string> customOrder = null;
            string kind, title;

            switch (name)
            {
                case HomeGallery:
                    rails = (await HomeViewModel.Current.GetRailsForWebAsync())
                        .Select(r => new MediaGalleryServer.HomeRail(RailTitle(r.Key, r.Kind), r.Kind, r.MediaPaths, r.Icon, r.Color))
                        .ToList();
                    paths = rails.SelectMany(r => r.Paths).ToList();
                    kind = "home";
                    title = "Shell_Home.Content".GetLocalized("Home");
                    break;
                case HistoryGallery:
                    paths = HistoryStore.GetPaths().ToList();
                    kind = "history";
                    title = "Shell_History.Content".GetLocalized("History");
                    break;
                case LibraryGallery:
                    await LibraryCache.Current.EnsureLoadedAsync();
                    paths = LibraryCache.Current.Videos.Select(v => v.Path).ToList();
                    kind = "library";
                    title = "Shell_Library.Content".GetLocalized("Library");
                    break;
                default:
                    paths = await PlaylistPathsAsync(name);
                    playlist = await DbHelper.GetPlaylistData(name);
                    tracking = await DbHelper.GetTrackingPlaylistAsync(name);
                    if (tracking != null) paths = (await TrackingFolderHelper.ScanAsync(tracking.SourcePath)).paths; // a tracking list shows its folder's media
                    if (await DbHelper.HasPlaylistCustomOrder(name)) customOrder = await DbHelper.GetPlaylistCustomOrder(name);
                    kind = tracking != null ? "trackingList" : "playlist";
                    title = PlaylistDefaults.IsFavorites(name) ? PlaylistDefaults.FavoritesName : name;
                    break;
            }

            paths = paths.Where(p => !string.IsNullOrEmpty(p) && !ExclusionFilter.IsPathExcluded(p, exclusions))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var meta = new Dictionary<string, MediaGalleryServer.MediaMeta>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in paths)
            {
                bool favorite = favorites.Contains(p);
                var web = p.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? WebMediaCache.GetLocal(p) : null;
                if (favorite || web != null) meta[p] = new MediaGalleryServer.MediaMeta(null, favorite, web?.Title, web?.ProviderName);
            }
            var orderIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; customOrder != null && i < customOrder.Count; i++) orderIndex.TryAdd(customOrder[i], i);

            if (version != _loadVersion) return; // a newer load (or a mode switch) took over
            if (tracking?.SourcePath is { } followed) TrackingFolderWatcher.Start(followed, _ => ReloadIfShownOnUi());
            else TrackingFolderWatcher.Stop();

            var server = MediaGalleryServer.Instance;
            server.SetGalleryKind(kind);
            server.SetGalleryTitle(title);
            _title = title;
            server.SetHomeRails(rails);
            server.SetGalleryCanReorder(_isPlaylist);
            server.SetGalleryHasCustomOrder(orderIndex.Count > 0);
            server.SetGalleryCustomOrderIndex(orderIndex);
            server.SetGalleryRatedState(_isPlaylist ? PlaylistDefaults.StarRatingOf(name) : 0, null);
            server.SetGalleryAppearance(playlist?.Color, playlist?.Icon);
            server.SetGalleryTrackingState(tracking?.SourcePath, tracking?.SourcePath is { } src && Directory.Exists(src));
            if (!server.Start(PreferredPort, paths, meta)) return; // updates the items when already running
            _paths = paths;
            ShowData();
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("TestGalleryPage: loading gallery " + name + " failed", ex);
        }
    }

    /// <summary>A playlist gallery's items; the Rated item (no single star) shows the star lists, newest first.</summary>
    internal static Task<List<string>> PlaylistPathsAsync(string name) =>
        PlaylistViewModel.IsRated(name) && PlaylistDefaults.StarRatingOf(name) == 0
            ? DbHelper.GetVideosForPlaylistsNewestFirst(PlaylistDefaults.StarNames)
            : DbHelper.GetVideosForPlaylist(name);

    private static string RailTitle(string key, string kind) => kind switch
    {
        "library" => "Shell_Library.Content".GetLocalized("Library"),
        "history" => "Shell_History.Content".GetLocalized("History"),
        "favorites" => "Shell_Favorites.Content".GetLocalized("Favorites"),
        "rated" => "Shell_Rated.Content".GetLocalized("Rated"),
        _ => key,
    };

    private void ReloadIfShownOnUi()
    {
        DispatcherQueue?.TryEnqueue(() =>
        {
            if (_shown) _ = ReloadCurrentGalleryDataPublicAsync();
        });
    }

    private async Task EnsureWebAsync()
    {
        try
        {
            var env = await WebView2EnvironmentProvider.GetOrCreateAsync();
            await GalleryWeb.EnsureCoreWebView2Async(env);
            var core = GalleryWeb.CoreWebView2;
            if (core == null || ReferenceEquals(core, _core)) return;

            _core = core;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.WebMessageReceived += OnWebMessage;
            core.NavigationStarting += (_, _) => _webReady = false;
            core.NavigationCompleted += (_, a) =>
            {
                if (a.IsSuccess) GalleryWeb.Focus(FocusState.Programmatic);
                else StartupDiagnostics.Log("TestGalleryPage: gallery page failed to load: " + a.WebErrorStatus);
            };
            _loadedPort = 0;
            ShowData();
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("TestGalleryPage.EnsureWebAsync failed", ex);
        }
    }

    /// <summary>Points the web view at the gallery page, or has the loaded page fetch the new data.</summary>
    private void ShowData()
    {
        if (_core == null || _paths == null) return;
        int port = MediaGalleryServer.Instance.Port;
        if (port != _loadedPort)
        {
            _loadedPort = port;
            _webReady = _reloadPending = false;
            _core.Navigate($"http://127.0.0.1:{port}/gallery.html?v={DateTime.UtcNow.Ticks}");
        }
        else if (_webReady) PostToWeb(new JObject { ["cmd"] = "reload" });
        else _reloadPending = true;
    }

    private void PostToWeb(JObject message)
    {
        try { _core?.PostWebMessageAsJson(message.ToString(Newtonsoft.Json.Formatting.None)); }
        catch { }
    }

    private void OnWebMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        try
        {
            var json = JObject.Parse(args.WebMessageAsJson);
            switch (json.Value<string>("cmd"))
            {
                case "ready":
                    _webReady = true;
                    if (_reloadPending)
                    {
                        _reloadPending = false;
                        PostToWeb(new JObject { ["cmd"] = "reload" });
                    }
                    break;
                case "refresh":
                    _ = ReloadCurrentGalleryDataPublicAsync();
                    break;
                case "open":
                    _ = OpenAsync(PathOf(json.Value<string>("id")), _paths, _title);
                    break;
                case "contextMenu":
                    _ = ShowContextMenuAsync(PathOf(json.Value<string>("id")), json.Value<double?>("x") ?? 0, json.Value<double?>("y") ?? 0);
                    break;
                case "reorder":
                    _ = SaveOrderAsync(json["ids"]?.Values<string>().Select(PathOf).Where(p => p != null).ToList());
                    break;
            }
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("TestGalleryPage.OnWebMessage failed", ex);
        }
    }

    private string PathOf(string id) => string.IsNullOrEmpty(id)
        ? null
        : _paths?.FirstOrDefault(p => MediaGalleryServer.ComputeGalleryMediaId(p) == id);

    /// <summary>
    /// Opens an item as the Library and Home do (<see cref="Controls.TrainView.OpenVideoAsync"/>, the gallery's items as
    /// its list); images open in the web media viewer, which steps through the gallery's items.
    /// </summary>
    internal static async Task OpenAsync(string path, List<string> galleryPaths, string title)
    {
        if (path == null) return;
        try
        {
            if (FileHelper.IsImagePath(path))
            {
                WebMediaViewerPage.PendingPayload = new JObject { ["media"] = new JObject { ["id"] = MediaGalleryServer.ComputeGalleryMediaId(path), ["path"] = path } }
                    .ToString(Newtonsoft.Json.Formatting.None);
                NavigationService.Navigate(typeof(WebMediaViewerPage), null, new SuppressNavigationTransitionInfo());
                return;
            }
            var videos = galleryPaths.Select(p => LibraryCache.Current.GetVideoByPath(p) ?? new Models.Video(p)).ToList();
            await Controls.TrainView.OpenVideoAsync(videos.Find(v => string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase)), () => videos, title);
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("TestGalleryPage: opening " + path + " failed", ex);
        }
    }

    private async Task ShowContextMenuAsync(string path, double x, double y)
    {
        if (path == null) return;
        var video = LibraryCache.Current.GetVideoByPath(path) ?? new Models.Video(path);
        var menu = await MediaContextMenu.BuildVideoMenuAsync(video, currentPlaylist: _isPlaylist ? CurrentGalleryName : null);
        menu?.ShowAt(GalleryWeb, new Windows.Foundation.Point(x, y));
    }

    /// <summary>Saves a playlist order dragged in the page as the playlist's custom order.</summary>
    private async Task SaveOrderAsync(List<string> paths)
    {
        if (!_isPlaylist || paths == null || paths.Count == 0) return;
        await DbHelper.SavePlaylistCustomOrder(CurrentGalleryName, paths);
        await ReloadCurrentGalleryDataPublicAsync();
    }
}
