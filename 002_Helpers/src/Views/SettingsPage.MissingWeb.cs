using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Newtonsoft.Json.Linq;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Services;
using VallaTix.ViewModels;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace VallaTix.Views
{
    /// <summary>
    /// The page's side of the missing-files web table (missing.html in <c>MissingTableWeb</c>): the messages it
    /// sends back (counts, button labels), the row actions it asks for and the cache of its rows.
    /// </summary>
    public sealed partial class SettingsPage : Page
    {
        /// <summary>One row of the missing-media log: its id and the path the file had.</summary>
        private sealed record MissingLogRow(int Id, string OriginalPath);

        private readonly object _missingLogsLock = new();
        private List<MissingLogRow> _missingLogsCache;
        private TextBlock _missingSummaryText;

        /// <summary>Keeps the rows' cache and the summary line in step with the view model's missing-media rows.</summary>
        private void BindMissingFiles()
        {
            _missingSummaryText = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
            InsertAfter(MissingFilesFilterLabel?.Parent as FrameworkElement, _missingSummaryText);
            OnViewModel(nameof(SettingsViewModel.MissingDetails), () =>
            {
                lock (_missingLogsLock)
                {
                    _missingLogsCache = ViewModel.MissingDetails
                        .Select(d => new MissingLogRow(d.Id, d.Path))
                        .ToList();
                }
            });
        }

        /// <summary>The section to ask the database for: null for "All" (in any language) or none.</summary>
        private static string MissingSectionOrNull(string section)
        {
            if (string.IsNullOrWhiteSpace(section)) return null;
            var allLabel = ResourceExtensions.GetLocalized("Settings_MissingFiles_FilterAll", "All");
            return string.Equals(section, "All", StringComparison.OrdinalIgnoreCase)
                || string.Equals(section, allLabel, StringComparison.OrdinalIgnoreCase) ? null : section;
        }

        private void PostToMissingWeb(JObject message)
        {
            try
            {
                var core = MissingTableWeb?.CoreWebView2;
                if (!_missingWebReady || core == null) return;
                core.PostWebMessageAsJson(message.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch { /* the table is not ready */ }
        }

        /// <summary>
        /// Sends the table the texts of its row buttons, keyed by the resource names the table shows when it has
        /// none (e.g. "DownloadMedia_Vlc").
        /// </summary>
        private void SendMissingButtonLabelsToWeb()
        {
            var labels = new JObject
            {
                ["DownloadMedia_Vlc"] = ResourceExtensions.GetLocalized("DownloadMedia_Vlc", "Download"),
                ["ConvertMedia_Vlc"] = ResourceExtensions.GetLocalized("ConvertMedia_Vlc", "Convert"),
                ["OpenInExplorer"] = ResourceExtensions.GetLocalized("OpenInExplorer", "Open in File Explorer"),
                ["RemoveButton"] = ResourceExtensions.GetLocalized("RemoveButton", "Remove"),
                ["Settings_MissingFiles_Fix"] = ResourceExtensions.GetLocalized("Settings_MissingFiles_Fix", "Restore or relocate"),
                ["Settings_MissingFiles_CopyPath"] = ResourceExtensions.GetLocalized("Settings_MissingFiles_CopyPath", "Copy path"),
                ["Settings_MissingFiles_FilterAll"] = ResourceExtensions.GetLocalized("Settings_MissingFiles_FilterAll", "All"),
            };
            PostToMissingWeb(new JObject { ["cmd"] = "buttons", ["labels"] = labels });
        }

        /// <summary>Sends the table the number of missing files, in all and per section.</summary>
        private void SendMissingCountsToWeb() => _ = SendMissingCountsToWebAsync();

        private async Task SendMissingCountsToWebAsync()
        {
            try
            {
                var counts = await DbHelper.GetMissingMediaCountsAsync();
                int total = await DbHelper.GetMissingMediaTotalCountAsync();
                var sections = new JObject();
                foreach (var pair in counts)
                    sections[pair.Key] = pair.Value;
                PostToMissingWeb(new JObject { ["cmd"] = "counts", ["total"] = total, ["sections"] = sections });
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("Settings.SendMissingCountsToWeb failed", ex);
            }
        }

        /// <summary>
        /// After the table filtered or refreshed: reloads the rows of the selected section (and the text filter
        /// the table applies), then shows how many are missing and how many the filter keeps.
        /// </summary>
        private async Task UpdateMissingSummaryFromWebAsync()
        {
            try
            {
                await ViewModel.PrefetchMissingMetadataAsync();
                string section = MissingSectionOrNull(ViewModel.SelectedMissingFilesSection);
                int total = await DbHelper.GetMissingMediaTotalCountAsync();
                int inSection = section == null ? total : await DbHelper.GetMissingMediaCountAsync(section);
                int shown = ViewModel.MissingDetails.Count;
                ViewModel.HasNoMissingFiles = total == 0;

                if (_missingSummaryText == null) return;
                _missingSummaryText.Text = total == 0
                    ? ResourceExtensions.GetLocalized("Settings_MissingFiles_SummaryNone", "No missing files.")
                    : shown == inSection
                        ? string.Format(ResourceExtensions.GetLocalized("Settings_MissingFiles_SummaryFormat", "{0} missing file(s)."), inSection)
                        : string.Format(ResourceExtensions.GetLocalized("Settings_MissingFiles_SummaryFilteredFormat", "{0} of {1} missing file(s) shown."), shown, inSection);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("Settings.UpdateMissingSummaryFromWebAsync failed", ex);
            }
        }

        /// <summary>Lets the user pick a folder; its path, or null when cancelled.</summary>
        /// <param name="titleKey">Resource key of the picker's title (its commit button).</param>
        /// <param name="fileTypeFilter">File types the picker shows ("*" for all).</param>
        private async Task<string> PickFolderAsync(string titleKey, string fileTypeFilter)
        {
            var window = WindowHelper.MainWindow;
            if (window == null) return null;
            var hwnd = WindowNative.GetWindowHandle(window);
            string title = ResourceExtensions.GetLocalized(titleKey, "Choose the folder");
            try
            {
                var picker = new FolderPicker
                {
                    SuggestedStartLocation = PickerLocationId.Desktop,
                    CommitButtonText = title
                };
                picker.FileTypeFilter.Add(string.IsNullOrEmpty(fileTypeFilter) ? "*" : fileTypeFilter);
                InitializeWithWindow.Initialize(picker, hwnd);
                var folder = await picker.PickSingleFolderAsync();
                return folder?.Path;
            }
            catch
            {
                // The WinRT picker does not run in an elevated process: the shell's dialog does.
                return FolderDialogHelper.PickFolder(hwnd, title);
            }
        }

        /// <summary>
        /// The table's download button: a missing web item is looked up again at its provider (title, artist,
        /// thumbnail into the web-media cache) and leaves the list; a local file cannot be downloaded.
        /// </summary>
        private async Task AddMissingToDownloadsAsync(string path)
        {
            try
            {
                if (!WebMediaResolver.IsWebUrl(path))
                {
                    ShowToast(ResourceExtensions.GetLocalized("Settings_MissingFiles_DownloadOnlyWeb", "Only web media can be downloaded again; relocate a local file instead."), "\uE783");
                    return;
                }

                ShowToast(ResourceExtensions.GetLocalized("Settings_MissingFiles_Downloading", "Fetching the web item again..."), "\uE896");
                var resolved = await WebMediaResolver.ResolveAsync(path);
                if (resolved == null)
                {
                    WebMediaCache.MarkUnavailable(path);
                    ShowToast(ResourceExtensions.GetLocalized("Settings_MissingFiles_DownloadFailed", "The web item could not be fetched."), "\uE783");
                    return;
                }

                WebMediaCache.Put(path, resolved);
                await DbHelper.RemoveMissingMediaLogAsync(path);
                await RefreshMissingWebAsync();
                SendMissingCountsToWeb();
                ShowToast(ResourceExtensions.GetLocalized("Settings_MissingFiles_Downloaded", "Web item fetched again."), "\uE73E");
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("Settings.AddMissingToDownloadsAsync failed", ex);
            }
        }

        /// <summary>Opens, in File Explorer, the folder the missing file was in (or the nearest one that still exists).</summary>
        private async Task ShowFolderForMissingAsync(string path)
        {
            try
            {
                string folder = Path.GetDirectoryName(path);
                while (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                    folder = Path.GetDirectoryName(folder);

                if (string.IsNullOrEmpty(folder) || !await Launcher.LaunchFolderPathAsync(folder))
                    ShowToast(ResourceExtensions.GetLocalized("Settings_MissingFiles_FolderGone", "The file's folder no longer exists."), "\uE783");
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("Settings.ShowFolderForMissingAsync failed", ex);
            }
        }

        /// <summary>The table's close button: stops the table, brings the list and its sections up to date and leaves the missing-files tab.</summary>
        private async Task CloseMissingFilesDialogAsync()
        {
            _missingWebReady = false;
            SettingsViewModel.SetMissingWebActive(false);
            await ViewModel.RefreshMissingFilesListAsync();
            UpdateMissingFilesSectionsFlyout();
            if (SettingsPivot != null && SettingsPivot.SelectedIndex == 5)
                SettingsPivot.SelectedIndex = 0;
        }
    }
}
