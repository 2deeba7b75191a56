/*
 * Checks a JSON manifest on the update server for a newer app version, offers it in a dialog,
 * downloads and verifies the installer, launches it, and shows a changelog dialog on the first
 * launch after an update. Automatic checks go through ShouldCheck and MarkChecked, which share a
 * UTC timestamp in AppSettings, and record the offered version so the same version is not offered
 * twice. Manual checks skip both. Both dialogs build the same header and call BuildChangelogCards,
 * which sorts each changelog line into a category with ClassifyChangelogItem and renders the
 * groups in CategoryOrder. Choosing to download runs DownloadAndRunInstallerAsync, which shows a
 * cancellable progress dialog while DownloadInstallerAsync streams the file into the local updates
 * folder, and CleanupOldInstallerDownloads later prunes that folder by file age and by the version
 * in each file name.
 */
using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using VallaTix.Helpers;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace VallaTix.Services;

/// <summary>
/// Holds no state of its own apart from the shared HttpClient; all persistent state lives in
/// AppSettings under the keys below.
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// Fallback manifest endpoint, used by FetchManifestAsync whenever the UpdateUrlKey setting is
    /// missing, null or whitespace.
    /// </summary>
    public const string DefaultUpdateUrl = "https://updates.example/api/updates.php";
    /// <summary>Settings key of the update server's URL; <see cref="DefaultUpdateUrl"/> when unset.</summary>
    public const string UpdateUrlKey = "UpdateUrl";
    /// <summary>
    /// Minimum gap between automatic checks; ShouldCheck compares it with the time MarkChecked last
    /// stored, and manual checks ignore it.
    /// </summary>
    private static readonly TimeSpan MinCheckInterval = TimeSpan.FromDays(1);
    /// <summary>
    /// One client is shared by the manifest fetch and the installer download; a manifest request
    /// that exceeds the 25-second timeout throws and ends in FetchManifestAsync's catch, which
    /// returns null.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(25) };

    /// <summary>
    /// Holds the last automatic check time as an ISO 8601 round-trip string written by MarkChecked.
    /// </summary>
    private const string LastCheckKey = "UpdateLastCheckDate";
    /// <summary>
    /// Holds the version string of the last update dialog that the automatic check actually showed;
    /// it is compared by exact string equality.
    /// </summary>
    private const string LastOfferedKey = "UpdateLastOfferedVersion";
    /// <summary>
    /// Version recorded at the last launch; CheckFirstRunAfterUpdateAsync compares it with the
    /// running version to decide whether to show the changelog.
    /// </summary>
    private const string LastInstalledVersionKey = "LastInstalledAppVersion";

    /// <summary>
    /// Both version properties only forward to AppInfoHelper, so the running version has a single
    /// source.
    /// </summary>
    public static Version CurrentVersion => AppInfoHelper.CurrentVersion;
    public static string VersionString => AppInfoHelper.VersionString;

    /// <summary>
    /// Automatic check (on startup). Respects rate limiting and won't offer
    /// the same version multiple times, so the user isn't pestered too much
    /// if they've already seen (and dismissed) the dialog before.
    /// </summary>
    public static async Task CheckForUpdatesAsync()
    {
        // Always clean up old offline installer downloads, bypassing the ShouldCheck()
        // throttle, in a background task so we never block the main check flow.
        _ = Task.Run(() => CleanupOldInstallerDownloads(TimeSpan.FromDays(7)));

        // Every failure below is logged and not rethrown, so a failing check never reaches the
        // caller.
        try
        {
            // Returns without contacting the server while the last recorded check is less than one
            // day old.
            if (!ShouldCheck()) return;

            var manifest = await FetchManifestAsync();
            // A null manifest or missing version means the fetch failed; a version that
            // AppInfoHelper.IsNewer does not report as newer means there is nothing to offer.
            if (manifest == null || string.IsNullOrEmpty(manifest.Version) || !AppInfoHelper.IsNewer(manifest.Version))
            {
                // The timestamp is stored only when the server answered with a version, so after a
                // failed fetch ShouldCheck keeps returning true and the next automatic check tries
                // again instead of waiting a day.
                if (manifest != null && !string.IsNullOrEmpty(manifest.Version))
                    MarkChecked();
                return;
            }

            // Marked before the dialog, so the one-day throttle starts even if the dialog below
            // cannot be shown.
            MarkChecked();

            // Example: stored "1.2.0" and manifest "1.2.0" returns silently, while manifest
            // "1.2.1" differs and is offered. The comparison is ordinal string equality, so "1.2"
            // and "1.2.0" count as different.
            if (AppSettings.Values.TryGetValue(LastOfferedKey, out var lastOffered) &&
                lastOffered?.ToString() == manifest.Version)
                return; // Already offered this version

            // The dialog is built and shown on the UI thread. The flag is false when no XamlRoot
            // was available or when building or showing the dialog threw. The await also covers
            // any download the user starts from the dialog.
            var shown = await DispatcherHelper.ExecuteOnUIThreadAsync(() => ShowUpdateDialogAsync(manifest));
            if (shown)
            {
                // Mark as "offered" ONLY once the dialog was actually presented.
                // If it failed (e.g. XamlRoot/window not ready at the time), don't
                // mark it — so a later retry (the 30-min timer, or the next launch)
                // can still show it instead of silently dropping it for good.
                AppSettings.Values.SaveString(LastOfferedKey, manifest.Version);
            }
            else
            {
                StartupDiagnostics.Log("CheckForUpdatesAsync: update dialog not shown, will offer again next launch");
            }
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("CheckForUpdatesAsync error", ex);
        }
    }

    /// <summary>
    /// Offline Sweeper: Cleans up downloaded installers older than maxAge (7 days) 
    /// or explicitly outdated versions, including unfinished downloads.
    /// </summary>
    internal static void CleanupOldInstallerDownloads(TimeSpan maxAge)
    {
        // Every exception is swallowed; the method is started with Task.Run and its task is
        // discarded, so nothing would observe an error anyway.
        try
        {
            // This is the same folder DownloadInstallerAsync writes into.
            var updatesDir = Path.Combine(AppSettings.LocalDataFolder, "updates");
            if (!Directory.Exists(updatesDir)) return;

            // Example: with a maxAge of 7 days, a file last written more than 168 hours ago is
            // deleted, whatever its name.
            var cutoff = DateTime.UtcNow - maxAge;
            // GetFiles lists only top-level files; subfolders are not visited.
            var files = Directory.GetFiles(updatesDir);

            // Each file has its own try, so one locked or undeletable file does not stop the rest
            // from being processed.
            foreach (var file in files)
            {
                try
                {
                    // Rule 1: 7-day threshold (or unfinished / temporary stream chunks)
                    if (File.GetLastWriteTimeUtc(file) < cutoff)
                    {
                        File.Delete(file);
                        continue;
                    }

                    // Rule 2: Any installer version older than or equal to current application version
                    var verMatch = TryParseVersionFromFileName(file);
                    // A name that holds no version parses as null, and that file is kept until it
                    // ages out; otherwise the first three numbers in the name are compared with
                    // the running version.
                    if (verMatch != null && verMatch <= CurrentVersion)
                    {
                        File.Delete(file);
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Helper to parse version from file name pattern (e.g. PrisarixPlayer_Setup_v1.1.1.6.exe)
    /// </summary>
    private static Version? TryParseVersionFromFileName(string filePath)
    {
        // Any parse failure, such as a number group too large for int, returns null instead of
        // throwing.
        try
        {
            var name = Path.GetFileNameWithoutExtension(filePath);
            var m = Regex.Match(name, @"(\d+)\.(\d+)\.(\d+)");
            return m.Success ? new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value)) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Manual check (from the "Check for updates" button). Force-fetches and always
    /// gives immediate feedback, returning the result message.
    /// </summary>
    public static async Task<(bool HasUpdate, string Message, UpdateManifest? Manifest)> CheckForUpdatesManuallyAsync(XamlRoot? xamlRoot = null)
    {
        try
        {
            // Unlike the automatic path, there is no ShouldCheck throttle here and neither the
            // check time nor the offered version is saved, so repeated clicks always query the
            // server and can offer the same version again.
            var manifest = await FetchManifestAsync();
            // A failed fetch and a manifest without a version get the same message, and no
            // manifest is returned.
            if (manifest == null || string.IsNullOrEmpty(manifest.Version))
                return (false, "Update_FetchError".GetLocalized("Could not retrieve version information from the server."), null);

            // When no update is found, the manifest is still returned so the caller can read it,
            // and the message shows the running version.
            if (!AppInfoHelper.IsNewer(manifest.Version))
                return (false, string.Format("Update_LatestVersion".GetLocalized("You have the latest version installed (v{0})."), VersionString), manifest);

            // The dialog is awaited here, including any download the user starts from it, before
            // the success tuple is returned; the dialog's shown flag is not used.
            await DispatcherHelper.ExecuteOnUIThreadAsync(async () => await ShowUpdateDialogAsync(manifest, xamlRoot));
            return (true, string.Format("Update_NewVersionAvailable".GetLocalized("New version v{0} available."), manifest.Version), manifest);
        }
        catch (Exception ex)
        {
            // The exception message becomes part of the user-visible text; the other tuple fields
            // report no update.
            return (false, string.Format("Update_CheckError".GetLocalized("Error checking for updates: {0}"), ex.Message), null);
        }
    }

    /// <summary>
    /// If this is the first launch after a real update, shows a "What's new" dialog
    /// with the version's changelog (fetched from the manifest).
    /// </summary>
    public static async Task CheckFirstRunAfterUpdateAsync(XamlRoot? xamlRoot = null)
    {
        try
        {
            var currentVerStr = VersionString;

            // With no stored value (a first launch), control falls through and only records the
            // version, without a dialog.
            if (AppSettings.Values.TryGetValue(LastInstalledVersionKey, out var lastInstalled) && lastInstalled != null)
            {
                var lastVerStr = lastInstalled.ToString()!;
                // When AppInfoHelper.IsNewer reports the running version as newer than the stored
                // one (for example 1.2.1 over 1.2.0), the changelog dialog is shown; otherwise
                // control falls through and the stored value is overwritten.
                if (AppInfoHelper.IsNewer(currentVerStr, lastVerStr))
                {
                    var shown = await DispatcherHelper.ExecuteOnUIThreadAsync(() => ShowWhatsNewDialogAsync(xamlRoot));
                    if (shown)
                    {
                        // Mark as "seen" ONLY once the dialog was actually presented.
                        // If it failed (e.g. XamlRoot/window not ready at the time), don't
                        // mark it — so the next launch can still show "What's new" instead
                        // of it being skipped forever.
                        AppSettings.Values.SaveString(LastInstalledVersionKey, currentVerStr);
                    }
                    else
                    {
                        StartupDiagnostics.Log("CheckFirstRunAfterUpdateAsync: what's new dialog not shown, will retry next launch");
                    }
                    // Returns in both branches so the save below does not run, which would
                    // otherwise record the version even when the dialog failed.
                    return;
                }
            }

            // First launch or no version change — just save the current version
            AppSettings.Values.SaveString(LastInstalledVersionKey, currentVerStr);
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("CheckFirstRunAfterUpdateAsync error", ex);
        }
    }

    private static async Task<UpdateManifest?> FetchManifestAsync()
    {
        try
        {
            // A stored URL that is null, empty or whitespace falls back to DefaultUpdateUrl.
            var url = AppSettings.Values.TryGetValue(UpdateUrlKey, out var u) && !string.IsNullOrWhiteSpace(u?.ToString()) ? u.ToString() : DefaultUpdateUrl;
            // A non-success status code throws from GetStringAsync and, like a timeout or invalid
            // JSON, ends in the catch with null.
            var json = await _http.GetStringAsync(url);
            // Maps the JSON body onto UpdateManifest; a body consisting of JSON null also yields
            // null.
            return JsonConvert.DeserializeObject<UpdateManifest>(json);
        }
        catch (Exception ex) { StartupDiagnostics.Log("FetchManifestAsync error", ex); return null; }
    }

    private static bool ShouldCheck()
    {
        // Accepts either a stored DateTime or the round-trip string that MarkChecked writes; a
        // missing or unparseable value means a check is due now.
        if (!AppSettings.Values.TryGetValue(LastCheckKey, out var raw) ||
            !(raw is DateTime last || DateTime.TryParse(raw?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out last)))
            return true;
        // Example: a last check stored at 08:00 UTC and a current time of 07:30 UTC the next day
        // give 23.5 hours, which is under one day, so no check runs.
        return DateTime.UtcNow - last.ToUniversalTime() >= MinCheckInterval;
    }

    /// <summary>
    /// The "o" format keeps the UTC kind, which RoundtripKind parsing in ShouldCheck restores.
    /// </summary>
    private static void MarkChecked() =>
        AppSettings.Values.SaveString(LastCheckKey, DateTime.UtcNow.ToString("o"));

    // ── Modern Changelog Builder ──────────────────────────────────────────
    // Parses the changelog text and renders it as color-coded cards with
    // emoji category icons, well-padded rows, and a professional feel.

    /// <summary>
    /// Shows the update manifest info, download button, and close button.
    /// </summary>
    public static async Task<bool> ShowUpdateDialogAsync(UpdateManifest manifest, XamlRoot? xamlRoot = null)
    {
        try
        {
            // An explicit root wins; otherwise the main window's content root is used, which is
            // null when the window or its content does not exist yet.
            var root = xamlRoot ?? WindowHelper.MainWindow?.Content?.XamlRoot;
            if (root is null)
            {
                StartupDiagnostics.Log("ShowUpdateDialog: XamlRoot is null, cannot show dialog");
                return false;
            }

            // ── Root panel ──
            var panel = new StackPanel { Spacing = 14, MinWidth = 500, MaxWidth = 548 };

            // ── Header: icon + app name + version badge ──
            var headerGrid = new Grid { ColumnSpacing = 12 };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var iconBorder = CreateAppIcon();
            Grid.SetColumn(iconBorder, 0);
            headerGrid.Children.Add(iconBorder);

            var titleStack = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            var nameVerRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            nameVerRow.Children.Add(new TextBlock
            {
                Text = "Update_AvailableTitle".GetLocalized("New update available"),
                FontSize = 17, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 
                236, 238, 248)) // Text
            });
            // The badge text is "v" plus the manifest version, with the release date appended in
            // parentheses only when the manifest has one, e.g. just "v1.2.0" when it is empty.
            var verBadge = new Border
            {
                Background = new SolidColorBrush(ColorHelper.FromArgb(255, 
                34, 43, 68)), // BorderLight
                BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 
                63, 80, 120)), // Border
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(7, 2, 7, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "v" + manifest.Version + (string.IsNullOrEmpty(manifest.ReleaseDate) ? "" : $" ({manifest.ReleaseDate})"),
                    FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 
                180, 160, 242)) // Primary
                }
            };
            nameVerRow.Children.Add(verBadge);
            titleStack.Children.Add(nameVerRow);

            titleStack.Children.Add(new TextBlock
            {
                Text = "Update_WhatsNewSubtitle".GetLocalized("Here's what's new and improved in this update:"),
                FontSize = 12.5,
                Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 
                169, 177, 203)) // TextDim
            });

            Grid.SetColumn(titleStack, 1);
            headerGrid.Children.Add(titleStack);

            panel.Children.Add(headerGrid);

            // Thin divider
            panel.Children.Add(new Border
            {
                Height = 1,
                Background = new SolidColorBrush(ColorHelper.FromArgb(255, 
                36, 48, 74)) // BorderSub
            });

            // ── Scrollable changelog cards ──
            var scroll = new ScrollViewer
            {
                MaxHeight = 280,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 0, 12, 0),
                Content = BuildChangelogCards(manifest.Changelog),
            };
            // The changelog area is capped at 280 pixels high and scrolls beyond that; the right
            // padding keeps the text clear of the scrollbar.
            panel.Children.Add(scroll);

            var dlg = new ContentDialog
            {
                Content = panel,
                IsPrimaryButtonEnabled = true,
                IsSecondaryButtonEnabled = true,
                PrimaryButtonText = "Update_DownloadAndInstall".GetLocalized("Download and install"),
                SecondaryButtonText = "Update_Later".GetLocalized("Later"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = root,
            };
            DialogHelper.Apply(dlg);

            // Primary is download and install; any other result, including Later or dismissing the
            // dialog, just closes it.
            var result = await dlg.ShowAsync();
            if (result == ContentDialogResult.Primary)
                await DownloadAndRunInstallerAsync(manifest, root);

            // True means the dialog was presented, whatever the user chose and whether or not the
            // download succeeded; callers use it to decide whether to record the offer.
            return true;
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log($"ShowUpdateDialog error: {ex}");
            return false;
        }
    }

    // ── "What's new" dialog shown after a real update ─────────────────────

    /// <summary>
    /// Shows a "What's new" dialog with the changelog of the version the user just
    /// updated to. Returns true only if the dialog was actually presented.
    /// </summary>
    public static async Task<bool> ShowWhatsNewDialogAsync(XamlRoot? xamlRoot = null)
    {
        try
        {
            var root = xamlRoot ?? WindowHelper.MainWindow?.Content?.XamlRoot;
            if (root is null)
            {
                StartupDiagnostics.Log("ShowWhatsNewDialog: XamlRoot is null, cannot show dialog");
                return false;
            }

            // Stays null unless the server's changelog belongs to the running version;
            // BuildChangelogCards then shows its generic localized message instead.
            string? changelog = null;
            try
            {
                var manifest = await FetchManifestAsync();
                // Only use the fetched changelog when it actually belongs to the version
                // the user is running now (exact match, whitespace-trimmed).
                if (manifest != null && !string.IsNullOrWhiteSpace(manifest.Changelog) &&
                    string.Equals(manifest.Version?.Trim(), VersionString?.Trim(), System.StringComparison.OrdinalIgnoreCase))
                    changelog = manifest.Changelog;
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("ShowWhatsNewDialog: manifest unavailable", ex);
            }

            // ── Root panel ──
            var panel = new StackPanel { Spacing = 14, MinWidth = 500, MaxWidth = 548 };

            // ── Header: icon + title + version badge ──
            var headerGrid = new Grid { ColumnSpacing = 12 };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var iconBorder = CreateAppIcon();
            Grid.SetColumn(iconBorder, 0);
            headerGrid.Children.Add(iconBorder);

            var titleStack = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            var nameVerRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            nameVerRow.Children.Add(new TextBlock
            {
                Text = "Update_WelcomeHeader".GetLocalized("Prisarix Player"),
                FontSize = 18, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 236, 238, 248))
            });
            // Built from the running version, so the badge is correct even when the manifest fetch
            // failed or returned another version.
            var verBadge = new Border
            {
                Background = new SolidColorBrush(ColorHelper.FromArgb(255, 34, 43, 68)),
                BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(255, 63, 80, 120)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(7, 2, 7, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "v" + VersionString,
                    FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 180, 160, 242))
                }
            };
            nameVerRow.Children.Add(verBadge);
            titleStack.Children.Add(nameVerRow);
            titleStack.Children.Add(new TextBlock
            {
                Text = "Update_WhatsNewSubtitle".GetLocalized("Here's what's new and improved in this update:"),
                FontSize = 12.5,
                Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 169, 177, 203))
            });

            Grid.SetColumn(titleStack, 1);
            headerGrid.Children.Add(titleStack);
            panel.Children.Add(headerGrid);

            // Thin divider
            panel.Children.Add(new Border
            {
                Height = 1,
                Background = new SolidColorBrush(ColorHelper.FromArgb(255, 36, 48, 74))
            });

            // ── Scrollable changelog cards ──
            var scroll = new ScrollViewer
            {
                MaxHeight = 360,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(0, 0, 12, 0),
                Content = BuildChangelogCards(changelog),
            };
            // This dialog allows 360 pixels of changelog before scrolling, against 280 in the
            // update dialog.
            panel.Children.Add(scroll);

            // There is a single button and the result is ignored, so any way of closing the dialog
            // counts as presented.
            var dlg = new ContentDialog
            {
                Content = panel,
                PrimaryButtonText = "Update_GotIt".GetLocalized("Got it"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = root,
            };
            DialogHelper.Apply(dlg);

            await dlg.ShowAsync();
            return true;
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("ShowWhatsNewDialog error", ex);
            return false;
        }
    }

    /// <summary>
    /// Turns free-form changelog text into category header pills, each followed by dotted rows, one
    /// per line.
    /// </summary>
    private static UIElement BuildChangelogCards(string? rawText)
    {
        var container = new StackPanel { Spacing = 0 };

        // Null or blank text, including the What's new case when no matching changelog was
        // fetched, is replaced by a generic localized message, which is then classified like any
        // other line.
        if (string.IsNullOrWhiteSpace(rawText))
        {
            rawText = "Update_WelcomeContent".GetLocalized("The application was successfully updated with new features, performance improvements, and stability fixes.");
        }

        // Keyed by category key. The tuple holds a List reference, so the copy returned by
        // TryGetValue still adds to the same shared list and the dictionary needs no write-back.
        var classified = new Dictionary<string, (string KeyOrTitle, string Emoji, Windows.UI.Color Bg, Windows.UI.Color Border, Windows.UI.Color Fg, List<string> Items)>();

        // Splitting on all three line-ending styles with RemoveEmptyEntries drops empty lines;
        // lines holding only whitespace are skipped below.
        var lines = rawText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var rawLine in lines)
        {
            var trimmed = rawLine.Trim();
            if (string.IsNullOrWhiteSpace(trimmed)) continue;

            // Strip leading bullet/dash/star and any leading "1. " number prefix
            trimmed = trimmed.TrimStart('•', '-', '*', ' ', '\t');
            // Example: "  - 2. Faster engine startup" becomes "2. Faster engine startup" after the
            // trim, then "Faster engine startup" once the number prefix is removed.
            trimmed = Regex.Replace(trimmed, @"^\d+\.\s*", "").Trim();
            // A line that was only a bullet or a number, such as "-" or "3.", is dropped here.
            if (string.IsNullOrWhiteSpace(trimmed)) continue;

            var cls = ClassifyChangelogItem(trimmed);

            // The first item seen in a category creates its group with the title, emoji and colors
            // the classifier returned.
            if (!classified.TryGetValue(cls.Key, out var group))
            {
                group = (cls.DefaultTitle, cls.EmojiCard, cls.Bg, cls.Border, cls.Fg, new List<string>());
                classified[cls.Key] = group;
            }
            // The stored text is the cleaned line, and items keep the order they had in the
            // changelog.
            group.Items.Add(trimmed);
        }

        // Render in priority display order
        bool firstCategory = true;
        // Groups are emitted in CategoryOrder, not in the order they appear, e.g. a Fix line
        // written first still renders after any New, Perf, UI and VR groups.
        foreach (var key in CategoryOrder)
        {
            // Categories with no items produce no header.
            if (!classified.TryGetValue(key, out var group) || group.Items.Count == 0) continue;

            // Category header pill
            container.Children.Add(BuildCategoryHeader(key, group.KeyOrTitle, group.Emoji, group.Bg, group.Border, group.Fg, firstCategory));

            foreach (var item in group.Items)
            {
                container.Children.Add(BuildChangelogRow(item, group.Fg));
            }
            // Cleared only after a header has been added, so only the first rendered header drops
            // its top margin.
            firstCategory = false;
        }

        return container;
    }

    /// <summary>Category header: emoji badge + category name, colored per group.</summary>
    private static UIElement BuildCategoryHeader(string key, string fallbackTitle, string emoji, Windows.UI.Color bgColor, Windows.UI.Color borderColor, Windows.UI.Color accentColor, bool isFirst)
    {
        // Left alignment makes the pill only as wide as its text; the top margin is 0 for the
        // first header and 16 otherwise, with 8 below before the rows.
        var header = new Border
        {
            Background = new SolidColorBrush(bgColor),
            BorderBrush = new SolidColorBrush(borderColor),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(7, 3, 9, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, isFirst ? 0 : 16, 0, 8),
        };

        var headerStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };

        var titleText = new TextBlock
        {
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(accentColor),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The emoji and the title are separate runs in one TextBlock so the emoji can be slightly
        // larger (12 against 11.5).
        titleText.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = emoji + "  ", FontSize = 12 });
        // The category key doubles as the resource key, with the classifier's default title passed
        // as the fallback.
        titleText.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = key.GetLocalized(fallbackTitle) });

        headerStack.Children.Add(titleText);
        header.Child = headerStack;
        return header;
    }

    /// <summary>A single change row. Dot color passed separately so it can differ from header color.</summary>
    private static UIElement BuildChangelogRow(string text, Windows.UI.Color dotColor)
    {
        // Two columns: the dot sized to its content, and a wrapping text column taking the rest;
        // the bottom margin of 7 separates consecutive rows.
        var grid = new Grid
        {
            ColumnSpacing = 10,
            Margin = new Thickness(1, 0, 2, 7),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The dot takes the category's accent color, the same one used for the header text.
        var dot = new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = 6, Height = 6,
            Fill = new SolidColorBrush(dotColor),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(3, 0, 0, 0),
        };
        Grid.SetColumn(dot, 0);
        grid.Children.Add(dot);

        var textBlock = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 236, 238, 248)),
            LineHeight = 19,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(textBlock, 1);
        grid.Children.Add(textBlock);

        return grid;
    }

    /// <summary>Shared 44×44 app icon element (10px rounded corners).</summary>
    private static Border CreateAppIcon()
    {
        var iconBorder = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(10),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The 40-pixel image sits inside the 44-pixel border, leaving 2 pixels on each side.
        var icon = new Image { Width = 40, Height = 40, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        try
        {
            // If creating the image source throws, the error is logged and the icon stays empty
            // instead of failing the dialog.
            icon.Source = new BitmapImage(new Uri("ms-appx:///Assets/Logo.png"));
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("CreateAppIcon: logo asset failed to load", ex);
        }
        iconBorder.Child = icon;
        return iconBorder;
    }

    // ── Category display order ──
    private static readonly string[] CategoryOrder =
    [
        "Update_Category_New", "Update_Category_Perf", "Update_Category_UI",
        "Update_Category_VR", "Update_Category_Fix", "Update_Category_General",
    ];

    /// <summary>Classifies a single changelog line into a display category.</summary>
    private static (string Key, string DefaultTitle, string EmojiCard, Windows.UI.Color Bg, Windows.UI.Color Border, Windows.UI.Color Fg)
        ClassifyChangelogItem(string text)
    {
        // Matching is by substring on the invariant-lowercased text, and the first block that
        // matches wins, in the order Perf, VR, Fix, UI, New, General. Example: "Fixed slow menu"
        // has no Perf or VR word and contains "fix", so it is Fix even though "menu" would match
        // UI.
        var lower = text.ToLowerInvariant();

        // Performance / Speed
        if (lower.Contains("engine") || lower.Contains("speed") || lower.Contains("faster") || lower.Contains("50x") || lower.Contains("85x") ||
            lower.Contains("rendimiento") || lower.Contains("rápido") || lower.Contains("optimiz") || lower.Contains("lightweight") || lower.Contains("ligero"))
        {
            // Each return gives the category key, a fallback title, an emoji, and the background,
            // border and accent colors used by the header and the row dots.
            return ("Update_Category_Perf", "Rendimiento", "⚡",
                ColorHelper.FromArgb(255,  22,  46,  34),
                ColorHelper.FromArgb(255,  39,  94,  68),
                ColorHelper.FromArgb(255, 110, 231, 183));
        }

        // VR / 3D / WebXR
        if (lower.Contains("vr") || lower.Contains("webxr") || lower.Contains("3d") || lower.Contains("stereo") || lower.Contains("quest") || lower.Contains("headset") || lower.Contains("visor") || lower.Contains("spatial"))
        {
            return ("Update_Category_VR", "VR y 3D", "🥽",
                ColorHelper.FromArgb(255,  40,  27,  63),
                ColorHelper.FromArgb(255,  85,  50, 133),
                ColorHelper.FromArgb(255, 192, 132, 252));
        }

        // Fix / Bug
        if (lower.Contains("fix") || lower.Contains("fixed") || lower.Contains("corregid") || lower.Contains("solucionad") ||
            lower.Contains("crash") || lower.Contains("bug") || lower.Contains("fallo") || lower.Contains("error") || lower.Contains("arregl"))
        {
            return ("Update_Category_Fix", "Corrección", "🛠️",
                ColorHelper.FromArgb(255,  51,  27,  35),
                ColorHelper.FromArgb(255, 110,  42,  59),
                ColorHelper.FromArgb(255, 253, 164, 175));
        }

        // UI / Menu / Thumbnail / Color
        if (lower.Contains("color") || lower.Contains("menu") || lower.Contains("thumbnail") || lower.Contains("miniatura") ||
            lower.Contains("picker") || lower.Contains("interfaz") || lower.Contains("ui") || lower.Contains("drag") ||
            lower.Contains("sorting") || lower.Contains("playlist") || lower.Contains("rating") || lower.Contains("filter") || lower.Contains("filtro"))
        {
            return ("Update_Category_UI", "Interfaz", "🎨",
                ColorHelper.FromArgb(255,  23,  39,  68),
                ColorHelper.FromArgb(255,  41,  72, 122),
                ColorHelper.FromArgb(255, 147, 197, 253));
        }

        // New Features
        if (lower.StartsWith("new") || lower.StartsWith("nuevo") || lower.StartsWith("nueva") || lower.StartsWith("added") || lower.StartsWith("añadid") || lower.StartsWith("incorporad"))
        {
            // Only the New category is decided by how the line starts: "Added a dark theme"
            // matches none of the earlier keywords and starts with "added", so it lands here.
            return ("Update_Category_New", "Novedad", "✨",
                ColorHelper.FromArgb(255,  51,  40,  20),
                ColorHelper.FromArgb(255, 110,  83,  27),
                ColorHelper.FromArgb(255, 252, 211,  77));
        }

        // Default: General / Improvement
        return ("Update_Category_General", "Mejora", "🚀",
            ColorHelper.FromArgb(255,  51,  40,  20),
            ColorHelper.FromArgb(255, 110,  83,  27),
            ColorHelper.FromArgb(255, 252, 211,  77));
    }

    // ── Download & Install ────────────────────────────────────────────────

    private static async Task DownloadAndRunInstallerAsync(UpdateManifest manifest, XamlRoot? xamlRoot = null)
    {
        // Without a download URL, choosing to download does nothing and the dialog simply closes.
        if (string.IsNullOrEmpty(manifest.DownloadUrl)) return;

        var root = xamlRoot ?? WindowHelper.MainWindow?.Content?.XamlRoot;
        // The progress UI stays null when no XamlRoot exists; the download still runs, and the
        // null checks turn every UI update into a no-op.
        ContentDialog? progressDialog = null;
        TextBlock? statusText = null;
        ProgressBar? progressBar = null;
        // Cancelled by the progress dialog's Cancel button; the token is passed into the request
        // and into every read and write of the download.
        var cts = new CancellationTokenSource();

        if (root != null)
        {
            var panel = new StackPanel { Spacing = 14, MinWidth = 360, MaxWidth = 460 };
            // Example: a SizeBytes of 52428800 shows 50.0 MB; when the size is unknown, a fixed
            // fallback figure is shown and the bar is indeterminate.
            double totalMb = manifest.SizeBytes > 0 ? manifest.SizeBytes / 1048576.0 : 106.0;
            statusText = new TextBlock { Text = string.Format("Update_DownloadingProgress".GetLocalized("Downloading Prisarix Player v{0} ({1:F1} of {2:F1} MB)…"), manifest.Version, 0.0, totalMb), FontSize = 13.5, TextWrapping = TextWrapping.Wrap };
            progressBar = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Height = 8, CornerRadius = new CornerRadius(4), IsIndeterminate = manifest.SizeBytes <= 0 };
            
            panel.Children.Add(statusText);
            panel.Children.Add(progressBar);
            
            progressDialog = new ContentDialog
            {
                Title = "Update_DownloadingTitle".GetLocalized("Downloading update…"),
                Content = panel,
                CloseButtonText = "Update_Cancel".GetLocalized("Cancel"),
                XamlRoot = root
            };
            DialogHelper.Apply(progressDialog);
            progressDialog.CloseButtonClick += (s, e) => cts.Cancel();
            // Not awaited, so the download below starts while the dialog is open; ShowAsync would
            // only complete when the dialog closes.
            _ = progressDialog.ShowAsync();
        }

        try
        {
            // Null means the size or SHA-256 check failed, and the file has already been deleted.
            var filePath = await DownloadInstallerAsync(manifest, statusText, progressBar, cts.Token);
            if (filePath == null)
            {
                _ = DispatcherHelper.ExecuteOnUIThreadAsync(() =>
                {
                    if (statusText != null)
                    {
                        statusText.Text = "Update_HashMismatch".GetLocalized("Integrity check failed. Download may be corrupted.");
                    }
                });
                // Keeps the message on screen for two seconds before the finally block hides the
                // dialog.
                await Task.Delay(2000);
                return;
            }

            // Close progress dialog before showing the installer
            _ = DispatcherHelper.ExecuteOnUIThreadAsync(() => { try { progressDialog?.Hide(); } catch { } });

            // UseShellExecute lets the shell open the downloaded file by its type, so the
            // installer runs as a separate process and this method returns without waiting for it.
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
        }
        catch (OperationCanceledException)
        {
            // Cancel closes the dialog and cancels the token; the partial file stays in the
            // updates folder until CleanupOldInstallerDownloads removes it by age or version.
            StartupDiagnostics.Log("Update download cancelled by user");
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("DownloadAndRunInstallerAsync error", ex);
            // The failure text is shown in the progress dialog, if there is one, for 2.5 seconds
            // before the dialog is hidden.
            _ = DispatcherHelper.ExecuteOnUIThreadAsync(() =>
            {
                if (statusText != null) statusText.Text = string.Format("Update_DownloadFailed".GetLocalized("Failed to download update: {0}"), ex.Message);
            });
            await Task.Delay(2500);
        }
        finally
        {
            // Runs on every path, including success, where the dialog was already hidden; errors
            // from Hide are ignored.
            _ = DispatcherHelper.ExecuteOnUIThreadAsync(() => { try { progressDialog?.Hide(); } catch { } });
        }
    }

    /// <summary>
    /// Downloads the manifest's installer into the updates folder and checks its size and SHA-256.
    /// Returns the verified file (what <see cref="DownloadAndRunInstallerAsync"/> starts), or null
    /// when it does not match (the file is deleted).
    /// </summary>
    internal static async Task<string?> DownloadInstallerAsync(UpdateManifest manifest, TextBlock? statusText, ProgressBar? progressBar, CancellationToken ct)
    {
        var tempDir = Path.Combine(AppSettings.LocalDataFolder, "updates");
        // Creates the folder if needed and leaves an existing one as it is.
        Directory.CreateDirectory(tempDir);

        var uri = new Uri(manifest.DownloadUrl);
        // The name comes from the last segment of the URL path, so a query string is ignored, e.g.
        // a path ending in /files/Setup_v2.0.5.exe gives "Setup_v2.0.5.exe"; a path ending in a
        // slash falls back to a fixed name, and File.Create below overwrites any earlier file with
        // the same name.
        var fileName = Path.GetFileName(uri.LocalPath);
        if (string.IsNullOrEmpty(fileName)) fileName = "PrisarixPlayer_Setup.exe";
        var filePath = Path.Combine(tempDir, fileName);

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed with
        // progress instead of buffered whole; a non-success status throws into the caller's catch.
        using var response = await _http.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // The total size prefers the Content-Length header, then the manifest's SizeBytes, and
        // otherwise is -1, meaning unknown, in which case no progress is reported.
        var totalBytes = response.Content.Headers.ContentLength ?? (manifest.SizeBytes > 0 ? manifest.SizeBytes : -1L);
        double totalMb = totalBytes > 0 ? totalBytes / 1048576.0 : 0.0;

        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var fs = File.Create(filePath);
        
        var buffer = new byte[81920];
        long totalRead = 0;
        int bytesRead;
        var lastUiUpdate = DateTime.UtcNow;

        while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
        {
            await fs.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
            totalRead += bytesRead;

            // UI updates are limited to one every 80 ms and need a known total; e.g. 26214400 of
            // 52428800 bytes gives 50% and "25.0 of 50.0 MB".
            if ((DateTime.UtcNow - lastUiUpdate).TotalMilliseconds > 80 && totalBytes > 0)
            {
                lastUiUpdate = DateTime.UtcNow;
                double currentMb = totalRead / 1048576.0;
                double pct = Math.Min(100.0, (totalRead / (double)totalBytes) * 100.0);
                // The percentage and megabytes are per-iteration locals, so the queued UI update
                // shows this chunk's figures while reading continues.
                _ = DispatcherHelper.ExecuteOnUIThreadAsync(() =>
                {
                    if (progressBar != null)
                    {
                        progressBar.IsIndeterminate = false;
                        progressBar.Value = pct;
                    }
                    if (statusText != null)
                    {
                        statusText.Text = string.Format("Update_DownloadingProgress".GetLocalized("Downloading Prisarix Player v{0} ({1:F1} of {2:F1} MB)…"), manifest.Version, currentMb, totalMb);
                    }
                });
            }
        }
        // Closed explicitly before the checks, because File.Delete and the re-open for hashing
        // need the handle released; the using then disposes an already closed stream, which does
        // nothing.
        fs.Close();

        // Enforced only when the manifest gives a size; e.g. expecting 52428800 but reading
        // 52000000 deletes the file and returns null.
        if (manifest.SizeBytes > 0 && totalRead != manifest.SizeBytes)
        {
            StartupDiagnostics.Log($"Download size mismatch: expected={manifest.SizeBytes} actual={totalRead}");
            File.Delete(filePath);
            return null;
        }

        // Verify file integrity using SHA-256 hash
        if (!string.IsNullOrEmpty(manifest.Sha256))
        {
            _ = DispatcherHelper.ExecuteOnUIThreadAsync(() =>
            {
                if (statusText != null)
                {
                    statusText.Text = "Update_VerifyingHash".GetLocalized("Verifying download integrity (SHA-256)…");
                }
                if (progressBar != null)
                {
                    progressBar.IsIndeterminate = true;
                }
            });

            string actualHash;
            // The file is re-read from disk and hashed as a whole, then converted to lowercase
            // hex.
            using (var verifyFs = File.OpenRead(filePath))
                actualHash = Convert.ToHexString(SHA256.HashData(verifyFs)).ToLowerInvariant();

            // The comparison ignores case, so an uppercase hash in the manifest also matches; an
            // empty Sha256 skips this check entirely.
            if (!string.Equals(actualHash, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                StartupDiagnostics.Log($"Download hash mismatch: expected={manifest.Sha256} actual={actualHash}");
                File.Delete(filePath);
                return null;
            }
        }
        // Reached when every check the manifest supplies has passed, or when the manifest gives
        // neither a size nor a hash.
        return filePath;
    }
}
