using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;

namespace VallaTix.Helpers;

/// <summary>
/// Manages connection to Spotify via the embedded web player.
///
/// SHARED PROBE WEBVIEW:
///   On first use, a hidden 4×4 WebView2 called _probe is created and attached to a
///   dedicated host layer in the main window's visual tree. Its core is reused to read
///   the sp_dc cookie.
///
/// CHECK:
///   RefreshStateAsync / EnsureVerifiedAsync read the sp_dc cookie from the probe.
///   If sp_dc exists → signed in, no login window shown.
///
/// LOGIN:
///   A login dialog is shown; on success the saved state is set to signed in.
///
/// SIGN OUT:
///   Deletes the Spotify cookies from the probe's cookie manager and resets the saved state.
/// </summary>
internal static class SpotifyAuthHelper
{
    private const string SignedInKey = "SpotifySignedIn";
    private const string AuthCookieName = "sp_dc";
    private const string SpotifyOrigin = "https://open.spotify.com";

    /// <summary>
    /// Login URL that continues to open.spotify.com once the login completes.
    /// </summary>
    private const string LoginUrl = "https://accounts.spotify.com/en/login?continue=https%3A%2F%2Fopen.spotify.com%2F";

    private static WebView2? _probe;
    private static bool _verified;

    /// <summary>True when the user has successfully signed in at least once.</summary>
    public static bool IsSignedIn
    {
        // Only the stored string "1" means signed in; a missing key, a null value or any other
        // value reads as false.
        get => AppSettings.Values.TryGetValue(SignedInKey, out var v) && v?.ToString() == "1";
        private set
        {
            // A failed save is ignored, so the persisted flag can keep its previous value.
            try { AppSettings.Values.SaveString(SignedInKey, value ? "1" : "0"); AppSettings.Save(); } catch { }
        }
    }

    /// <summary>
    /// Re-reads the sp_dc cookie from the shared probe and refreshes the saved flags.
    /// Safe to call when no probe is attached — the probe is created and attached automatically.
    /// </summary>
    public static async Task<bool> RefreshStateAsync()
    {
        // HasAuthCookieAsync returns false for a null core, so when the probe cannot be created
        // this records signed out, unlike EnsureVerifiedAsync, which reports null in that case.
        bool signedIn = await HasAuthCookieAsync(await GetProbeCoreAsync());
        IsSignedIn = signedIn;
        return signedIn;
    }

    /// <summary>
    /// Verifies that the user is genuinely logged in right now, using the shared probe
    /// (created + attached to the visual tree if needed).
    ///
    /// Returns:
    ///   - true  → logged in confirmed (was already verified, or probe is ready and cookie exists)
    ///   - false → probe ready but no sp_dc cookie (definitely logged out, stale saved flag)
    ///   - null  → couldn't determine (probe not ready within timeout); caller can fall back
    /// </summary>
    public static async Task<bool?> EnsureVerifiedAsync()
    {
        // Once set, _verified short-circuits every later check for the life of the process. Only
        // SignOutAsync clears it, so a cookie lost afterwards goes unnoticed here.
        if (_verified) return true;

        var first = await TryReadCookieAsync();
        if (first == true)
        {
            _verified = true;
            IsSignedIn = true;
            return true;
        }

        // definite "no cookie" — clear stale saved flag and report logged out
        if (first == false)
        {
            IsSignedIn = false;
            return false;
        }

        // An undetermined read leaves both the saved flag and _verified unchanged.
        return null;
    }

    /// <summary>
    /// Waits up to 4 seconds for the shared probe's core and checks whether an sp_dc cookie exists.
    /// Returns null when the core isn't available in time or on any error.
    /// </summary>
    private static async Task<bool?> TryReadCookieAsync()
    {
        try
        {
            var coreTask = GetProbeCoreAsync();
            // If the core is not ready within 4 seconds the result is null, but the pending
            // GetProbeCoreAsync keeps running and may still assign _probe afterwards.
            var done = await Task.WhenAny(coreTask, Task.Delay(TimeSpan.FromSeconds(4)));
            if (done != coreTask) return null;
            var core = await coreTask;
            if (core == null) return null;

            var cookies = await core.CookieManager.GetCookiesAsync(SpotifyOrigin);
            // The cookie name match ignores case, and an sp_dc cookie with an empty value counts
            // as absent.
            return cookies.Any(c =>
                string.Equals(c.Name, AuthCookieName, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(c.Value));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the cookie jar of the provided core and checks whether an sp_dc cookie exists.
    /// Returns false when the core is null or on any error.
    /// </summary>
    public static async Task<bool> HasAuthCookieAsync(CoreWebView2? core)
    {
        if (core == null) return false;
        try
        {
            var cookies = await core.CookieManager.GetCookiesAsync(SpotifyOrigin);
            return cookies.Any(c =>
                string.Equals(c.Name, AuthCookieName, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(c.Value));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Shows the login dialog and waits for the user to complete sign-in.
    /// Returns true if the user successfully logged in, false if cancelled.
    /// </summary>
    public static async Task<bool> SignInAsync(XamlRoot xamlRoot)
    {
        bool result = await SpotifyLoginDialog.ShowAsync(xamlRoot);
        if (result)
        {
            IsSignedIn = true;
            // A successful dialog marks the session verified without reading the cookie.
            _verified = true;
        }
        return result;
    }

    /// <summary>Canonical login URL. Exposed so SpotifyLoginDialog can build the login WebView.</summary>
    public static string SignInUrl => LoginUrl;

    /// <summary>
    /// Signs out by deleting the probe's Spotify cookies and resetting state.
    /// </summary>
    public static async Task SignOutAsync()
    {
        try
        {
            var core = await GetProbeCoreAsync();
            if (core != null)
            {
                // enumerate spotify cookies and delete each one explicitly via DeleteCookie.
                var cookies = await core.CookieManager.GetCookiesAsync(SpotifyOrigin);
                foreach (var c in cookies)
                {
                    // Each deletion is guarded separately so one failure does not stop the rest.
                    try { core.CookieManager.DeleteCookie(c); } catch { }
                }
            }
        }
        catch { }

        // Local state is reset even if reading or deleting the cookies failed.
        IsSignedIn = false;
        _verified = false;
    }

    /// <summary>
    /// Returns the shared probe's CoreWebView2, creating + attaching the probe if needed.
    /// </summary>
    private static async Task<CoreWebView2?> GetProbeCoreAsync()
    {
        try
        {
            // The probe is reused only once its core exists.
            if (_probe?.CoreWebView2 != null) return _probe.CoreWebView2;

            var env = await WebView2EnvironmentProvider.GetOrCreateAsync();
            if (env == null) return null;

            // host the probe (4×4) in a dedicated container inside the main window's visual tree.
            var hostContainer = ResolveHostContainer();
            if (hostContainer == null) return null;

            // The probe joins the visual tree first, then its core is initialized against the
            // shared environment.
            _probe = new WebView2 { Width = 4, Height = 4 };
            hostContainer.Children.Add(_probe);

            await _probe.EnsureCoreWebView2Async(env);
            return _probe.CoreWebView2;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the dedicated host container for the shared probe inside the main window's
    /// visual tree: a non-hit-testable grid inserted at index 0 of the root panel.
    /// </summary>
    private static Panel? ResolveHostContainer()
    {
        try
        {
            var root = FindRootGrid(WindowHelper.MainWindow?.Content as FrameworkElement);
            if (root != null)
            {
                var host = new Grid
                {
                    Name = "SpotifyAuthHostLayer",
                    IsHitTestVisible = false,
                    Background = null
                };
                // Index 0 places the layer first among the root's children, so it is drawn beneath
                // its siblings. Because it is not hit-testable, input passes through to the rest
                // of the window.
                root.Children.Insert(0, host);
                return host;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Walks down the first-child chain of the visual tree and returns the first
    /// <see cref="Panel"/> encountered.
    /// </summary>
    private static Panel? FindRootGrid(DependencyObject? current)
    {
        while (current != null)
        {
            if (current is Panel grid) return grid;
            // Only the first child is followed at each level, so a Panel reachable only through a
            // later sibling is never found.
            current = VisualTreeHelper.GetChild(current, 0);
        }
        return null;
    }
}
