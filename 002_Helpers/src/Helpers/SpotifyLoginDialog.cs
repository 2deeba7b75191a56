/*
 * Shows a modal dialog with an embedded web view on the Spotify sign-in page and reports whether a
 * sign-in cookie exists when it ends. The dialog and web view are built, the view is initialised
 * and navigated, and then a repeating two-second timer polls for the cookie while the dialog is
 * open. When the cookie appears, the shared signedIn flag is set, the timer stops and the dialog
 * hides itself. If the user closes the dialog instead, one last cookie check runs.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using VallaTix;

namespace VallaTix.Helpers;

internal static class SpotifyLoginDialog
{
    /// <summary>
    /// Returns false without showing anything when no web view environment is available or the
    /// dialog has no XamlRoot. Any later exception is swallowed, and the flag's current value is
    /// returned.
    /// </summary>
    public static async Task<bool> ShowAsync(XamlRoot xamlRoot)
    {
        CoreWebView2Environment? env = await WebView2EnvironmentProvider.GetOrCreateAsync();
        if (env == null)
        {
            return false;
        }

        WebView2 web = new()
        {
            Width = 440,
            Height = 620,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        TextBlock status = new()
        {
            FontSize = 12,
            Opacity = 0.85,
            TextWrapping = TextWrapping.Wrap,
            Text = ResourceExtensions.GetLocalized(
                "SpotifyLoginHint",
                "Sign in with your Spotify account. The session is stored on this PC only.")
        };

        StackPanel panel = new()
        {
            Spacing = 10
        };

        panel.Children.Add(status);
        panel.Children.Add(web);

        ContentDialog dialog = new()
        {
            Title = ResourceExtensions.GetLocalized("SpotifyLoginTitle", "Sign in to Spotify"),
            Content = panel,
            CloseButtonText = ResourceExtensions.GetLocalized("SpotifyLoginClose", "Close"),
            XamlRoot = xamlRoot
        };

        DialogHelper.Apply(dialog, true);

        if (dialog.XamlRoot == null)
        {
            return false;
        }

        // Set by the timer callback once the cookie appears, so the check after the dialog closes
        // is skipped.
        bool signedIn = false;
        Microsoft.UI.Dispatching.DispatcherQueueTimer? timer = null;

        try
        {
            await web.EnsureCoreWebView2Async(env);

            CoreWebView2? core = web.CoreWebView2;
            if (core != null)
            {
                try
                {
                    // Presents a mobile Android browser user agent. If setting it fails, the
                    // default agent stays and sign-in continues.
                    core.Settings.UserAgent =
                        "Mozilla/5.0 (Linux; Android 13; Pixel 7) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.0.0 Mobile Safari/537.36";
                }
                catch
                {
                    // ignore
                }

                // Pop-up windows opened by the page are cancelled and loaded in this same web
                // view, so the whole flow stays inside the dialog.
                core.NewWindowRequested += (s, args) =>
                {
                    try
                    {
                        args.Handled = true;
                        core.Navigate(args.Uri);
                    }
                    catch
                    {
                        // ignore
                    }
                };

                core.Navigate(SpotifyAuthHelper.SignInUrl);

                // With no dispatcher queue no timer is created, and sign-in is then found only by
                // the check after the dialog closes.
                timer = dialog.DispatcherQueue?.CreateTimer();
                if (timer != null)
                {
                    timer.Interval = TimeSpan.FromSeconds(2);
                    timer.IsRepeating = true;
                    timer.Tick += async (s, e) =>
                    {
                        try
                        {
                            // A new tick can start while an earlier awaited cookie check is still
                            // running, so the flag keeps a later tick from running the success
                            // steps again.
                            if (signedIn || web.CoreWebView2 == null)
                            {
                                return;
                            }

                            if (await SpotifyAuthHelper.HasAuthCookieAsync(web.CoreWebView2))
                            {
                                signedIn = true;
                                timer.Stop();
                                status.Text = ResourceExtensions.GetLocalized(
                                    "SpotifyLoginDone",
                                    "You are signed in. Spotify will now play full tracks.");
                                // The 900 ms pause keeps the success text visible before Hide
                                // completes the ShowAsync call below.
                                await Task.Delay(900);
                                try
                                {
                                    dialog.Hide();
                                }
                                catch
                                {
                                    // ignore
                                }
                            }
                        }
                        catch
                        {
                            // ignore
                        }
                    };
                    timer.Start();
                }
            }

            await dialog.ShowAsync();

            // Covers a sign-in that finished after the last tick and before the user closed the
            // dialog, or a run without a timer.
            if (!signedIn)
            {
                signedIn = await SpotifyAuthHelper.HasAuthCookieAsync(web.CoreWebView2);
            }
        }
        catch
        {
            // ignore
        }
        finally
        {
            // Runs on every exit path, so the timer cannot keep ticking against a closed web view.
            try
            {
                timer?.Stop();
            }
            catch
            {
                // ignore
            }

            try
            {
                web.Close();
            }
            catch
            {
                // ignore
            }
        }

        return signedIn;
    }
}
