/*
 * Drives a WebView2-hosted table of missing media entries inside the settings page, along with the
 * Spotify account controls and the page constructor. The web page sends messages that
 * OnMissingWebMessage dispatches. Some repair, relocate, delete or clear missing-log rows through
 * DbHelper, and others restore or filter sections in the view model. Several of these end in
 * RefreshMissingWebAsync, which reloads the view-model rows before telling the page to refresh.
 * Only the page's ready command sets _missingWebReady, and only RestoreMissingSectionAsync clears
 * it. Relocating a folder also invalidates thumbnails and reloads the library cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Services;
using VallaTix.ViewModels;
using Newtonsoft.Json;
using Windows.ApplicationModel.DataTransfer;

namespace VallaTix.Views
{
    public sealed partial class SettingsPage : Page
    {
        /// <summary>
        /// Static handle to the most recently constructed page, assigned in the constructor.
        /// </summary>
        public static SettingsPage? Current { get; private set; }
        public void ReloadPlaybackFromSettings() => ViewModel?.ReloadPlaybackFromSettings();
        public SettingsViewModel ViewModel { get; } = new SettingsViewModel();

        /// <summary>
        /// Asks the page to rebuild its section list. It does nothing until the page has reported
        /// ready and CoreWebView2 exists, and any posting exception is swallowed.
        /// </summary>
        private void SendMissingSectionsToWeb()
        {
            try
            {
                if (!_missingWebReady || MissingTableWeb?.CoreWebView2 == null)
                    return;
                MissingTableWeb.CoreWebView2.PostWebMessageAsJson("{\"cmd\":\"sections\"}");
            }
            catch { /* página não pronta */ }
        }

        /// <summary>
        /// Handles every message from the table page. A plain string message shows up in
        /// WebMessageAsJson as a quoted JSON literal, so fix:12 arrives as "fix:12" and is read
        /// back unquoted with TryGetWebMessageAsString. Object messages are dispatched on their cmd
        /// field, and unknown or missing commands fall through the switch. Any exception, including
        /// from a malformed payload, is only logged.
        /// </summary>
        private async void OnMissingWebMessage(Microsoft.Web.WebView2.Core.CoreWebView2 sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs args)
        {
            try
            {
                string msg = args.WebMessageAsJson;
                if (string.IsNullOrEmpty(msg))
                    return;
                // Mensaje de texto "fix:<id>": la tabla pide reparar la fila <id> de la caché de registros.
                if (msg.StartsWith("\"fix:", StringComparison.Ordinal))
                {
                    string fixMsg = args.TryGetWebMessageAsString();
                    // Substring(4) drops the four characters of fix:, so fix:12 yields 12. A
                    // non-numeric remainder ends the handler silently.
                    if (!int.TryParse(fixMsg.Substring(4), out int fixRowId)) return;
                    string fixRowPath = null;
                    // The cached log list is read under _missingLogsLock, and only the
                    // OriginalPath of the row with a matching Id is taken out. If there is no
                    // match or no cache, the result is null and the request is dropped.
                    lock (_missingLogsLock)
                    {
                        fixRowPath = _missingLogsCache?.FirstOrDefault(l => l.Id == fixRowId)?.OriginalPath;
                    }
                    if (string.IsNullOrEmpty(fixRowPath)) return;

                    await FixMissingEntryAsync(fixRowPath, fixRowId);
                    // Returning here skips the button-label rebuild that object messages get at
                    // the end of the handler.
                    return;
                }
                // The payload is parsed once and used two ways: as dynamic for the cmd, path and
                // px reads, and as a JObject for the typed Value<T> reads. If the payload is not
                // an object, the as cast gives null and cmd becomes empty.
                dynamic? data = JsonConvert.DeserializeObject(msg);
                var json = data as Newtonsoft.Json.Linq.JObject;
                string cmd = data?.cmd?.ToString() ?? "";
                switch (cmd)
                {
                    case "ready":
                        _missingWebReady = true;
                        SettingsViewModel.SetMissingWebActive(true); // modo silencioso: sem devolver linhas ao VM
                        // Enqueued on the current thread's dispatcher, so the initial section
                        // list, filter, flyout update and metadata prefetch run after this handler
                        // returns.
                        Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().TryEnqueue(() =>
                        {
                            SendMissingSectionsToWeb();
                            SendMissingFilterToWeb(ViewModel.SelectedMissingFilesSection);
                            UpdateMissingFilesSectionsFlyout();
                            _ = ViewModel.PrefetchMissingMetadataAsync();
                        });
                        break;
                    case "filter":
                        Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().TryEnqueue(() =>
                        {
                            // A message without a value sets the active filter to null.
                            ViewModel.ActiveMissingFilesFilter = data?.value?.ToString();
                            ViewModel.FilterMissingDetails();
                            _ = UpdateMissingSummaryFromWebAsync();
                        });
                        break;
                    case "refresh":
                        Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().TryEnqueue(async () =>
                        {
                            await RefreshMissingWebAsync();
                            SendMissingCountsToWeb();
                            await UpdateMissingSummaryFromWebAsync();
                        });
                        break;
                    case "fix":
                        string path = data?.path?.ToString();
                        string id = data?.id?.ToString();
                        // The id arrives as text and must parse as an int, and a blank path or id
                        // ignores the request. This repair runs unawaited, unlike fixEntry below,
                        // which awaits.
                        if (!string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(id) &&
                            int.TryParse(id, out int dbId))
                        {
                            _ = FixMissingEntryAsync(dbId, path);
                        }
                        break;
                    case "add-download":
                        path = data?.path?.ToString();
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            _ = AddMissingToDownloadsAsync(path);
                        }
                        break;
                    case "show-folder":
                        path = data?.path?.ToString();
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            _ = ShowFolderForMissingAsync(path);
                        }
                        break;
                    case "height":
                        string pxText = data?.px?.ToString();
                        if (pxText != null && double.TryParse(pxText, out double pxHeight))
                        {
                            // A px field is preferred and applied through the dispatcher.
                            // Otherwise a numeric height property is applied immediately, and
                            // non-numeric values are ignored.
                            Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().TryEnqueue(() => OnMissingWebHeightReported(pxHeight));
                        }
                        else if (json?.Value<double?>("height") is double h)
                        {
                            OnMissingWebHeightReported(h);
                        }
                        break;
                    case "fixEntry":
                        // A missing or non-integer id becomes 0 and is passed on unchanged.
                        var fixId = json?.Value<int?>("id") ?? 0;
                        var fixPath = json?.Value<string>("path");
                        await FixMissingEntryAsync(fixId, fixPath);
                        break;
                    case "restoreSection":
                        await RestoreMissingSectionAsync(json?.Value<string>("section"));
                        break;
                    case "restoreAll":
                        await RestoreMissingSectionAsync(null);
                        break;
                    case "clearSection":
                        await ClearMissingSectionAsync(json?.Value<string>("section"));
                        break;
                    case "deleteEntry":
                        var deleteId = json?.Value<int?>("id") ?? 0;
                        // Deletes the log row by id (0 if absent), then reloads the table whether
                        // or not a row was removed.
                        var removed = await DbHelper.DeleteMissingMediaLogAsync(deleteId);
                        await RefreshMissingWebAsync();
                        PerfLog.Mark($"Settings: missing entry deleted id={deleteId}");
                        break;
                    case "copyPath":
                        var copyPath = json?.Value<string>("path");
                        if (!string.IsNullOrEmpty(copyPath))
                        {
                            ViewModel.CopyMissingFilePath(copyPath);
                            ShowToast(ResourceExtensions.GetLocalized("Settings_MissingFiles_PathCopied", "Ruta copiada al portapapeles"), "\uE8C8");
                        }
                        break;
                    case "debug":
                        string webLog = data?.msg?.ToString() ?? "empty";
                        PerfLog.Mark("[WEB-TABLE] " + webLog);
                        System.Diagnostics.Debug.WriteLine("[WEB-TABLE] " + webLog);
                        break;
                    case "resize":
                        // The width is only logged; nothing is resized on the native side.
                        string widthText = data?.width?.ToString();
                        if (widthText != null && double.TryParse(widthText, out double width))
                        {
                            System.Diagnostics.Debug.WriteLine($"[MissingTableWeb] Resized to {width}px");
                        }
                        break;
                    case "close":
                        Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().TryEnqueue(async () =>
                        {
                            await CloseMissingFilesDialogAsync();
                        });
                        break;
                }
                // Garantia de tradução: os botões da grade (Baixar/Converter/Abrir/Remover)
                // são injetados pelo web-table.js via envelope `buttons`; depois de
                // qualquer ação reconstruímos esse envelope para a grade nunca
                // voltar a mostrar chaves brutas como "DownloadMedia_Vlc".
                SendMissingButtonLabelsToWeb();
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("SettingsPage.OnMissingWebMessage failed", ex);
            }
        }

        /// <summary>
        /// Stores the reported content height only when it changes by at least one pixel. With 300
        /// stored, 300.4 is ignored, while 301.5 replaces it and is logged rounded to 302.
        /// </summary>
        private void OnMissingWebHeightReported(double contentHeight)
        {
            if (Math.Abs(_missingWebContentHeight - contentHeight) < 1)
                return;

            _missingWebContentHeight = contentHeight;
            PerfLog.Mark($"Settings: missing table content height={Math.Round(contentHeight)}px");
        }

        /// <summary>
        /// Reset before EnsureLoadedAsync forces a fresh load instead of reusing what is already
        /// loaded, and then the view model's folder list is refreshed. Failures are logged and not
        /// rethrown, so the caller still goes on to refresh the table.
        /// </summary>
        private async Task RefreshAfterRelocateAsync()
        {
            try
            {
                LibraryCache? cache = LibraryCache.Current;
                if (cache != null)
                {
                    cache.Reset();
                    await cache.EnsureLoadedAsync();
                }

                if (ViewModel != null)
                    await ViewModel.RefreshFoldersAsync();

                PerfLog.Mark("Settings: library reloaded after relocate");
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("Settings.RefreshAfterRelocateAsync failed", ex);
            }
        }

        /// <summary>
        /// Each path is invalidated on its own, so one failing entry does not stop the rest.
        /// </summary>
        private static void InvalidateThumbsAfterRelocate(IEnumerable<string> oldPaths)
        {
            foreach (string p in oldPaths)
            {
                try { MediaGalleryServer.Instance.InvalidateThumb(p); }
                catch { /* melhor esforço */ }
            }
        }

        /// <summary>
        /// Branches on File.Exists. A path that is not an existing file, which includes any
        /// directory path, goes to relocation, where the user picks a new folder. An existing file
        /// is classified, registered as a media folder if not already present, and removed from the
        /// missing log, and then the table is reloaded.
        /// </summary>
        private async Task FixMissingEntryAsync(int id, string path)
        {
            if (!File.Exists(path))
            {
                await RelocateMissingFolderAsync(id, path);
                return;
            }
            string type = MediaPathClassifier.ClassifyPathForDb(path);
            await DbHelper.AddMediaFolderIfNotExistsAsync(path, type);
            await DbHelper.RemoveMissingMediaLogAsync(path);
            await RefreshMissingWebAsync();
        }

        /// <summary>
        /// Returns without changes if the picker is cancelled. The media paths under the old folder
        /// are collected before UpdateMediaFolderPathAsync, so they still name the old locations.
        /// If the update reports failure, only the table is reloaded. On success, the thumbnails of
        /// the old folder and of each of those files are invalidated, then the library and the
        /// table are reloaded in that order.
        /// </summary>
        private async Task RelocateMissingFolderAsync(int id, string path)
        {
            string? picked = await PickFolderAsync("FixResolvediPath_RelocateFolder", "*");
            if (string.IsNullOrWhiteSpace(picked))
            {
                return;
            }

            List<string> oldPaths = (await DbHelper.GetMediaPathsByFolderAsync(path)).ToList();

            bool updated = await DbHelper.UpdateMediaFolderPathAsync(id, path, picked);
            if (!updated)
            {
                await RefreshMissingWebAsync();
                return;
            }

            InvalidateThumbsAfterRelocate(new[] { path }.Concat(oldPaths));
            await RefreshAfterRelocateAsync();
            await RefreshMissingWebAsync();
        }

        /// <summary>
        /// Leaves web mode. It clears the ready flag so SendMissingSectionsToWeb posts nothing
        /// until the page sends ready again, marks the web table inactive and blocked, and reloads
        /// rows for the section (null when called for restoreAll). Finally it blanks the WebView
        /// with an empty document.
        /// </summary>
        private async Task RestoreMissingSectionAsync(string section)
        {
            _missingWebReady = false;
            SettingsViewModel.SetMissingWebActive(false);
            ViewModel.IsMissingWebBlocked = true;
            await ViewModel.LoadMissingFilesAsync(section);
            UpdateMissingFilesSectionsFlyout();
            MissingTableWeb?.CoreWebView2?.NavigateToString("<html><body></body></html>");
        }

        private async Task ClearMissingSectionAsync(string section)
        {
            // An empty section or All in any casing becomes null, and any other name is passed
            // through. The table and the flyout are then reloaded.
            await DbHelper.ClearMissingMediaLogsAsync(string.IsNullOrEmpty(section) || string.Equals(section, "All", StringComparison.OrdinalIgnoreCase) ? null : section);
            await RefreshMissingWebAsync();
            UpdateMissingFilesSectionsFlyout();
        }

        /// <summary>
        /// View-model rows and the sections flyout are reloaded first, even when the WebView is not
        /// initialized. Only then is the page told to refresh and given the current section filter.
        /// Exceptions are swallowed.
        /// </summary>
        private async Task RefreshMissingWebAsync()
        {
            try
            {
                await ViewModel.LoadMissingFilesAsync(ViewModel.SelectedMissingFilesSection);
                UpdateMissingFilesSectionsFlyout();
                if (MissingTableWeb?.CoreWebView2 == null) 
                    return;

                MissingTableWeb.CoreWebView2.PostWebMessageAsJson("{\"cmd\":\"refresh\"}");
                SendMissingFilterToWeb(ViewModel.SelectedMissingFilesSection);
            }
            catch { /* página ainda não pronta */ }
        }

        /// <summary>
        /// Sets the status text and shows exactly one of the sign-in and sign-out buttons, based on
        /// SpotifyAuthHelper.IsSignedIn. Each control is null-checked, and any failure is ignored.
        /// </summary>
        private void UpdateSpotifyAccountUi()
        {
            try
            {
                bool signedIn = SpotifyAuthHelper.IsSignedIn;
                if (SpotifyAccountStatusText != null)
                {
                    SpotifyAccountStatusText.Text = signedIn
                        ? "Settings_SpotifySignedIn".GetLocalized("Signed in on this PC. Spotify plays full tracks.")
                        : "Settings_SpotifySignedOut".GetLocalized("Not signed in: Spotify only plays short excerpts.");
                }
                if (SpotifySignOutButton != null)
                    SpotifySignOutButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
                if (SpotifySignInButton != null)
                    SpotifySignInButton.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
            }
            catch { /* UI não pronta */ }
        }

        private async void SpotifySignInButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // On success, a web URL already held by WebPlaybackEngine is loaded again, and
                // that load is not awaited.
                bool ok = await SpotifyAuthHelper.SignInAsync(XamlRoot);
                if (ok)
                {
                    // Reabre a faixa Spotify já carregada para tocar a faixa completa.
                    string current = WebPlaybackEngine.CurrentUrl;
                    if (!string.IsNullOrEmpty(current) && WebMediaResolver.IsWebUrl(current))
                        WebPlaybackEngine.LoadTrackAsync(current);
                }
                // Also runs when sign-in returns false, so the buttons match the current state
                // either way.
                UpdateSpotifyAccountUi();
            }
            catch { /* ignora falhas de navegador */ }
        }

        private async void SpotifySignOutButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await SpotifyAuthHelper.SignOutAsync();
                UpdateSpotifyAccountUi();
            }
            catch { /* ignora */ }
        }

        /// <summary>
        /// Both handlers only ask the shell, if one exists, to update its sidebar bar.
        /// </summary>
        private void ToggleAutoplay_Toggled(object sender, RoutedEventArgs e)
        {
            ShellPage.Current?.UpdateSidebarBar();
        }

        private void ComboMediaScope_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShellPage.Current?.UpdateSidebarBar();
        }

        public SettingsPage()
        {
            // Required caching keeps this instance across navigations, so Current and ViewModel
            // remain the same objects.
            NavigationCacheMode = NavigationCacheMode.Required;
            Current = this;
            SetValue(SettingsPagePrivateProperty, this);
            InitializeComponent();
            // The inherited DataContext must be captured as ShellVm before it is replaced with
            // ViewModel. If these two lines were swapped, the as cast would see the
            // SettingsViewModel and yield null.
            ViewModel.ShellVm = DataContext as ShellViewModel;
            DataContext = ViewModel;
            BindViewModel();
            // Localization and the license check wait until Loaded, and the license check runs
            // unawaited.
            Loaded += (s, e) =>
            {
                ApplyLocalization();
                _ = LicenseService.CheckLicenseStatusAsync(null);
            };
        }
    }
}
