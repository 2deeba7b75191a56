/*
 * Code-behind for a multi-tab settings page. It covers a language picker, localized toggle labels,
 * search filters for library folders and shortcuts, an exclusions layout that reflows with width,
 * a missing-files tab whose table is shown in a web view, a reusable toast, custom Home playlist
 * rails and file-type associations. OnNavigatedTo initializes the view model, wires the two search
 * boxes and may switch tabs based on the navigation parameter; OnNavigatedFrom unhooks those
 * handlers and disposes the view model. Missing-files loading is driven by the pivot: selecting
 * tab 5 loads either a pending or the current section, then rebuilds the section flyout and the
 * web table. The pending-section field carries a section requested during navigation over to that
 * tab change.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using VallaTix.Helpers;
using VallaTix.Services;
using System;
using System.Linq;
using VallaTix.Models;

namespace VallaTix.Views
{
    public sealed partial class SettingsPage : Page
    {
        /// <summary>
        /// Fills the language box on the first call; later calls only refresh the first item's text
        /// and the selection. Item 0 is the system default, followed by one item per entry of
        /// AvailableLanguages in order, so a saved index n above 0 means the n-th language. For
        /// example, with three languages the box holds four items, and a saved index outside 0..3
        /// falls back to 0.
        /// </summary>
        void PopulateLanguageComboBox()
        {
            if (LanguageComboBox == null) return;
            // Read before building so the stored choice can be selected without going through the
            // change handler.
            int currentIndex = ViewModels.SettingsViewModel.GetLanguageIndex();
            if (LanguageComboBox.Items.Count == 0)
            {
                // The handler is detached while items are added and selected, so filling the box
                // neither writes the index back to the view model nor triggers the restart prompt.
                // It is reattached at the end.
                this.LanguageComboBox.SelectionChanged -= this.LanguageComboBox_SelectionChanged;
                this.LanguageComboBox.Items.Clear();
                var systemDefaultItem = new ComboBoxItem { Content = ResourceExtensions.GetLocalized("Settings_Language_Default", "System default"), Tag = "default" };
                this.LanguageComboBox.Items.Add(systemDefaultItem);
                foreach (var lang in ResourceExtensions.AvailableLanguages)
                {
                    var item = new ComboBoxItem { Content = lang.NativeName, Tag = lang.Code };
                    this.LanguageComboBox.Items.Add(item);
                }
                if (currentIndex >= 0 && currentIndex < this.LanguageComboBox.Items.Count)
                {
                    this.LanguageComboBox.SelectedIndex = currentIndex;
                }
                else
                {
                    this.LanguageComboBox.SelectedIndex = 0;
                }
                this.LanguageComboBox.SelectionChanged += this.LanguageComboBox_SelectionChanged;
            }
            else if (LanguageComboBox.Items[0] is ComboBoxItem systemModeItem)
            {
                // On later calls only the default item is re-localized; the language items keep
                // the text they were created with.
                systemModeItem.Content = ResourceExtensions.GetLocalized("Settings_Language_Default", "System default");
                // The selection is changed only when it differs from the stored index, with the
                // handler detached for the same reason as on the first fill.
                if (currentIndex >= 0 && currentIndex < this.LanguageComboBox.Items.Count && this.LanguageComboBox.SelectedIndex != currentIndex)
                {
                    this.LanguageComboBox.SelectionChanged -= this.LanguageComboBox_SelectionChanged;
                    this.LanguageComboBox.SelectedIndex = currentIndex;
                    this.LanguageComboBox.SelectionChanged += this.LanguageComboBox_SelectionChanged;
                }
            }
        }
        void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips -1 (no selection), a missing view model and a selection equal to the stored
            // index, so a programmatic sync to the stored value does not prompt again.
            if (LanguageComboBox.SelectedIndex >= 0 && ViewModel != null && ViewModel.LanguageIndex != LanguageComboBox.SelectedIndex)
            {
                ViewModel.LanguageIndex = LanguageComboBox.SelectedIndex;
                ChangeLanguage(); // the restart prompt
            }
        }
        /// <summary>
        /// Sets a toggle's header and on/off labels from resource keys built from key. Lookups use
        /// a null fallback, and a result counts as missing when it is empty or equals the key it
        /// was asked for. For key "X", the header comes from "X.Header", else "X", else stays as
        /// set in markup. The on and off labels come from "X.OnContent" and "X.OffContent", else
        /// from the shared on/off strings.
        /// </summary>
        static void SetToggle(ToggleSwitch toggle, string key)
        {
            // A null toggle is skipped without error.
            if (toggle == null) return;
            // Header: prefer "{key}.Header", fall back to "{key}"
            string headerKey = key + ".Header";
            string header = ResourceExtensions.GetLocalized(headerKey, null);
            if (header != headerKey && !string.IsNullOrEmpty(header))
                toggle.Header = header;
            else
            {
                string plain = ResourceExtensions.GetLocalized(key, null);
                if (plain != key && !string.IsNullOrEmpty(plain))
                    toggle.Header = plain;
            }

            // OnContent: prefer "{key}.OnContent", fall back to Settings_Toggle_On
            string onContentKey = key + ".OnContent";
            string onContent = ResourceExtensions.GetLocalized(onContentKey, null);
            if (onContent != onContentKey && !string.IsNullOrEmpty(onContent))
                toggle.OnContent = onContent;
            else
                toggle.OnContent = ResourceExtensions.GetLocalized("Settings_Toggle_On", "On");

            // OffContent: prefer "{key}.OffContent", fall back to Settings_Toggle_Off
            string offContentKey = key + ".OffContent";
            string offContent = ResourceExtensions.GetLocalized(offContentKey, null);
            if (offContent != offContentKey && !string.IsNullOrEmpty(offContent))
                toggle.OffContent = offContent;
            else
                toggle.OffContent = ResourceExtensions.GetLocalized("Settings_Toggle_Off", "Off");
        }
        void ChangePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is started through the shell's view model and not awaited; when no shell
            // page is current, the click does nothing.
            ShellPage.Current?.ViewModel.ShowChangePasswordDialogAsync();
        }
        void ResetZoneButton_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as the password button: the confirmation and reset run from the shell
            // view model without being awaited.
            ShellPage.Current?.ViewModel.ConfirmResetPrivateZoneAsync();
        }
        void HistoryMaxEntriesApply_Click(object sender, RoutedEventArgs e)
        {
            // The number box holds a double, which is rounded before being applied; Math.Round's
            // default rounds halves to even, so 12.5 becomes 12 and 13.5 becomes 14.
            ViewModel.ApplyHistoryMaxEntries((int)Math.Round(HistoryMaxEntriesBox.Value));
            HistoryMaxEntriesApply.Focus(FocusState.Programmatic);
        }

        void SettingsPanel_PointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            var src = e.OriginalSource;
            // Presses that land on an interactive control are left alone. A press on empty panel
            // space moves focus to the panel itself.
            if (src is Microsoft.UI.Xaml.Controls.Primitives.ButtonBase || src is TextBox || src is NumberBox || src is ToggleSwitch || src is ComboBox)
                return;
            (sender as UIElement)?.Focus(FocusState.Programmatic);
        }

        public void NavigateToMissingFiles()
        {
            // Index 5 is the missing-files tab; changing to it raises
            // SettingsPivot_SelectionChanged, which loads the list.
            SettingsPivot.SelectedIndex = 5;
        }
        /// <summary>
        /// This is async void, so Initialize finishes before the association status, the exclusion
        /// subscription and the search handlers are set up, but navigation does not wait for it.
        /// The parameter picks the starting tab: "video" opens tab 1, while a MissingFilesNavParam
        /// or "missing" opens tab 5.
        /// </summary>
        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            ViewState.CurrentContext = "Settings";
            await ViewModel.Initialize();
            UpdateAssocStatus();
            ViewModel.SubscribeExclusions();
            // Both subscriptions are removed again in OnNavigatedFrom.
            MyFluentGridView.SearchBox.TextChanged += AutoSuggestBox_TextChanged;
            MyShortCutGridView.SearchBox.TextChanged += ShortCut_TextChanged;
            if (e.Parameter as string == "video")
            {
                SettingsPivot.SelectedIndex = 1;
            }
            else if (e.Parameter is MissingFilesNavParam missingParam && missingParam != null)
            {
                // Stored first so that, if the pivot has to change tab,
                // SettingsPivot_SelectionChanged picks the section up and clears it.
                _pendingMissingFilterSection = missingParam.Section;
                // When tab 5 is already selected, setting the same index raises no change event,
                // so the load is started here directly and the pending value cleared.
                if (SettingsPivot.SelectedIndex == 5)
                {
                    LoadMissingFilesAndPopulateFlyoutAsync(missingParam.Section);
                    _pendingMissingFilterSection = null;
                }
                else
                    SettingsPivot.SelectedIndex = 5;
            }
            else if (e.Parameter as string == "missing")
            {
                // The plain "missing" parameter drops any earlier pending section, so the tab
                // change loads the view model's currently selected section.
                _pendingMissingFilterSection = null;
                if (SettingsPivot.SelectedIndex == 5)
                {
                    LoadMissingFilesAndPopulateFlyoutAsync(null);
                }
                else
                    SettingsPivot.SelectedIndex = 5;
            }
        }

        /// <summary>
        /// Loads rows for the given section (which may be null), then rebuilds the flyout, then
        /// ensures the web table is ready. The flyout step comes after the load so it is built from
        /// the state the load leaves behind.
        /// </summary>
        async System.Threading.Tasks.Task LoadMissingFilesAndPopulateFlyoutAsync(string section = null)
        {
            await ViewModel.LoadMissingFilesAsync(section);
            UpdateMissingFilesSectionsFlyout();
            await EnsureMissingWebAsync();
        }

        /// <summary>
        /// Rebuilds the radio items from scratch on every call, so repeated loads do not duplicate
        /// entries. The checked item is the one matching SelectedMissingFilesSection, ignoring
        /// case, and the label then shows that same value.
        /// </summary>
        public void UpdateMissingFilesSectionsFlyout()
        {
            if (MissingFilesSectionsFlyout == null)
                return;
            MissingFilesSectionsFlyout.Items.Clear();
            foreach (var section in ViewModel.MissingFilesSections)
            {
                var item = new RadioMenuFlyoutItem
                {
                    Text = section,
                    GroupName = "MissingFilesSectionGroup",
                    IsChecked = string.Equals(section, ViewModel.SelectedMissingFilesSection, StringComparison.OrdinalIgnoreCase)
                };
                // Each item's click handler captures its own section text.
                var sectionValue = section;
                // A click updates the view model and the label, and re-checks the items by
                // comparing their text. It then posts the filter to the web table and refreshes
                // the summary without awaiting it.
                item.Click += (s, e) =>
                {
                    ViewModel.SelectedMissingFilesSection = sectionValue;
                    if (MissingFilesSelectedSectionText != null)
                        MissingFilesSelectedSectionText.Text = sectionValue;
                    foreach (var fi in MissingFilesSectionsFlyout.Items.OfType<RadioMenuFlyoutItem>())
                        fi.IsChecked = string.Equals(fi.Text, sectionValue, StringComparison.OrdinalIgnoreCase);
                    SendMissingFilterToWeb(sectionValue);
                    _ = UpdateMissingSummaryFromWebAsync(); // the rows a "fix:<id>" is looked up in: this section's
                };
                MissingFilesSectionsFlyout.Items.Add(item);
            }
            if (MissingFilesSelectedSectionText != null)
                MissingFilesSelectedSectionText.Text = ViewModel.SelectedMissingFilesSection;
        }

        /// <summary>
        /// Posts a message of the form {"cmd":"filter","section":"..."} to the web view. A null or
        /// empty section, the localized "All" label and the literal "All" are all sent as an empty
        /// section string.
        /// </summary>
        void SendMissingFilterToWeb(string section)
        {
            try
            {
                var allLabel = ResourceExtensions.GetLocalized("Settings_MissingFiles_FilterAll", "All");
                bool is_all = string.IsNullOrEmpty(section)
                              || string.Equals(section, allLabel, StringComparison.OrdinalIgnoreCase)
                              || string.Equals(section, "All", StringComparison.OrdinalIgnoreCase);
                var core = MissingTableWeb?.CoreWebView2;
                // With no CoreWebView2 yet, nothing is posted; any exception while building or
                // posting the message is swallowed as well.
                if (core == null) return;

                var msg = new Newtonsoft.Json.Linq.JObject
                {
                    ["cmd"]     = "filter",
                    ["section"] = is_all ? "" : section,
                };
                core.PostWebMessageAsJson(msg.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch { }
        }
        /// <summary>
        /// Reflows the two exclusion cards by width. At 920 or more they sit side by side in row 0,
        /// using columns 0 and 1 with 10-unit inner margins. At a width of 700, for example, column
        /// 1 gets 0 stars and row 1 gets 1 star, so the files card drops below the folders card
        /// with a 16-unit gap.
        /// </summary>
        void ExclusionsGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            bool wide = e.NewSize.Width >= 920;
            ExclusionCol0.Width = new GridLength(1, GridUnitType.Star);
            ExclusionCol1.Width = new GridLength(wide ? 1 : 0, GridUnitType.Star);
            // When wide, row 1 is set to zero stars so the unused row takes no space; this
            // requires the grid to define at least two rows.
            ExclusionsGrid.RowDefinitions[1].Height = new GridLength(wide ? 0 : 1, GridUnitType.Star);
            Grid.SetColumn(ExcludedFoldersCard, 0);
            Grid.SetRow(ExcludedFoldersCard, 0);
            if (wide)
            {
                Grid.SetColumn(ExcludedFilesCard, 1);
                Grid.SetRow(ExcludedFilesCard, 0);
                ExcludedFoldersCard.Margin = new Thickness(0, 0, 10, 0);
                ExcludedFilesCard.Margin = new Thickness(10, 0, 0, 0);
            }
            else
            {
                Grid.SetColumn(ExcludedFilesCard, 0);
                Grid.SetRow(ExcludedFilesCard, 1);
                ExcludedFoldersCard.Margin = new Thickness(0, 0, 0, 16);
                ExcludedFilesCard.Margin = new Thickness(0);
            }
        }
        void SettingsPivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SettingsPivot.SelectedIndex == 1)
            {
                // Tab 1 queues a layout refresh of the folder grid at low priority, so it runs
                // after pending higher-priority UI work, then reloads folders without awaiting.
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => MyFluentGridView.MyGridView.RefreshLayout());
                ViewModel.RefreshFoldersAsync();
            }
            else if (SettingsPivot.SelectedIndex == 5)
            {
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    // The same low-priority deferral is used for the missing-files grid's layout
                    // update.
                    MissingFilesRootGrid?.UpdateLayout();
                });
                // If a filter was pending, apply it when the user navigates here by tab click.
                if (_pendingMissingFilterSection != null)
                {
                    // Copied and cleared before the load starts, so a later tab change does not
                    // reapply the same section.
                    var pending = _pendingMissingFilterSection;
                    _pendingMissingFilterSection = null;
                    LoadMissingFilesAndPopulateFlyoutAsync(pending);
                }
                else
                    LoadMissingFilesAndPopulateFlyoutAsync(ViewModel.SelectedMissingFilesSection);
            }
        }
        /// <summary>
        /// Looks for a XamlRoot on the page or its parent. If neither has one, the handler re-runs
        /// itself on the dispatcher after a 50 ms delay, repeating until a root exists. After
        /// confirmation it rescans each stored library folder recursively for media files and
        /// passes each folder's list to RestoreDetectedMissingFiles. Finally it reloads the list,
        /// flyout and web table for the selected section.
        /// </summary>
        async void BtnRestoreDetected_Click(object sender, RoutedEventArgs e)
        {
            var page = this;
            var root = page.XamlRoot;
            if (root == null && page.Parent is FrameworkElement parentFe)
                root = parentFe.XamlRoot;
            if (root == null)
            {
                DispatcherQueue?.TryEnqueue(async () =>
                {
                    await System.Threading.Tasks.Task.Delay(50);
                    BtnRestoreDetected_Click(sender, e);
                });
                return;
            }

            var confirmMessage = ResourceExtensions.GetLocalized("Settings_MissingFiles_RestoreDialog_Message", "This will remove your manual removals and rebuild the list from the last detection for every folder. This cannot be undone. Continue?");
            var confirmed = await ConfirmationDialogHelper.ShowConfirmationDialogAsync(root, confirmMessage);
            if (!confirmed)
                return;

            var libraryFolders = await Database.DbHelper.GetAllLibraryFoldersAsync();
            foreach (var folder in libraryFolders)
            {
                var folderPath = folder.Path;
                // Blank paths and folders absent from disk are skipped, so no scan result is
                // passed for them.
                if (string.IsNullOrWhiteSpace(folderPath) || !System.IO.Directory.Exists(folderPath))
                    continue;
                try
                {
                    // Walks every file below the folder and keeps those IsMediaFile accepts. An
                    // exception anywhere in the walk ends that folder's scan through the catch
                    // below, and the next folder continues.
                    var discoveredFiles = System.IO.Directory.EnumerateFiles(folderPath, "*", System.IO.SearchOption.AllDirectories)
                        .Where(Helpers.FileHelper.IsMediaFile)
                        .Select(p => new System.IO.FileInfo(p))
                        .ToList();
                    MissingFilesHelper.RestoreDetectedMissingFiles(folderPath, discoveredFiles);
                }
                catch { }
            }

            await ViewModel.LoadMissingFilesAsync(ViewModel.SelectedMissingFilesSection);
            UpdateMissingFilesSectionsFlyout();
            await EnsureMissingWebAsync();
        }

        /// <summary>
        /// Uses the same XamlRoot lookup and retry as the restore handler. After confirmation it
        /// clears the list and reloads with no section argument, unlike the restore handler, which
        /// reloads the selected section.
        /// </summary>
        async void BtnClearMissingFiles_Click(object sender, RoutedEventArgs e)
        {
            var page = this;
            var root = page.XamlRoot;
            if (root == null && page.Parent is FrameworkElement parentFe)
                root = parentFe.XamlRoot;
            if (root == null)
            {
                DispatcherQueue?.TryEnqueue(async () =>
                {
                    await System.Threading.Tasks.Task.Delay(50);
                    BtnClearMissingFiles_Click(sender, e);
                });
                return;
            }

            var confirmMessage = ResourceExtensions.GetLocalized("Settings_MissingFiles_ClearDialog_Message", "Do you want to clear the missing files list now? It will rebuild automatically (within 30 seconds) from any active scans.");
            var confirmed = await ConfirmationDialogHelper.ShowConfirmationDialogAsync(root, confirmMessage);
            if (!confirmed)
                return;

            MissingFilesHelper.ClearMissingFilesList();
            await ViewModel.LoadMissingFilesAsync();
            UpdateMissingFilesSectionsFlyout();
            await EnsureMissingWebAsync();
        }
        /// <summary>
        /// Filters the keyboard shortcut view: an item matches when the search text appears in its
        /// description, shortcut or context, ignoring case. The predicate reads the box's text each
        /// time it runs rather than a copy taken now.
        /// </summary>
        void ShortCut_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
        {
            ViewModel.KeyboardShortCuts.Filter = x => true;

            if (string.IsNullOrWhiteSpace(MyShortCutGridView.SearchBox.Text))
            {
                ViewModel.KeyboardShortCuts.Filter = x => true;
            }
            else
            {
                ViewModel.KeyboardShortCuts.Filter = x =>
                  ((KeyboardShortCut)x).Description.Contains(MyShortCutGridView.SearchBox.Text, StringComparison.OrdinalIgnoreCase) ||
                  ((KeyboardShortCut)x).ShortCut.Contains(MyShortCutGridView.SearchBox.Text, StringComparison.OrdinalIgnoreCase) ||
                  ((KeyboardShortCut)x).Context.Contains(MyShortCutGridView.SearchBox.Text, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Removes the two search handlers added in OnNavigatedTo and disposes the view model. Any
        /// exception here is swallowed, so leaving the page goes ahead regardless.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            try
            {
                MyFluentGridView.SearchBox.TextChanged -= AutoSuggestBox_TextChanged;
                MyShortCutGridView.SearchBox.TextChanged -= ShortCut_TextChanged;
                ViewModel.Dispose();
            }
            catch { }
        }
        void AutoSuggestBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
        {
            ApplyFilter();
        }

        /// <summary>
        /// Matches the search text, ignoring case, against DisplayPath, or Title when DisplayPath
        /// is null. When both are null, the folder is compared as an empty string and never matches
        /// a non-blank search.
        /// </summary>
        void ApplyFilter()
        {
            // reset
            ViewModel.LibraryFolders.Filter = x => true;

            if (string.IsNullOrWhiteSpace(MyFluentGridView.SearchBox.Text))
            {
                ViewModel.LibraryFolders.Filter = x => true;
            }
            else
            {
                ViewModel.LibraryFolders.Filter = x => (((Folder)x).DisplayPath ?? ((Folder)x).Title ?? string.Empty).Contains(MyFluentGridView.SearchBox.Text, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Removes the folder from the video library, starts a library cache refresh without
        /// awaiting it, then reloads the folder list. Any exception is swallowed, so a failure
        /// shows nothing to the user.
        /// </summary>
        async void VideoFolderTemplate_LibraryFolderRemoved(object sender, VallaTix.DataTemplates.LibraryFolderRemovedEventArgs e)
        {
            try
            {
                await Helpers.LibraryFolderHelper.RemoveFolderAsync(e.MyFolder, "Video");
                LibraryCache.Current.RefreshAsync();

                await ViewModel.RefreshFoldersAsync();
            }
            catch { }
        }

        /// <summary>
        /// Shows the message for 2000 ms, then fades the toast to opacity 0 over 350 ms. The timer
        /// is created once and reused; a new call stops it and starts it again, so the two-second
        /// window restarts from the latest message. Visibility stays Visible after the fade, which
        /// is why each call resets opacity to 1.
        /// </summary>
        public void ShowToast(string message, string glyph = "\uE8C8")
        {
            if (SettingsToast == null || SettingsToastText == null) return;
            SettingsToastText.Text = message;
            if (SettingsToastIcon != null) SettingsToastIcon.Glyph = glyph;
            _settingsToastTimer?.Stop();
            SettingsToast.Visibility = Visibility.Visible;
            SettingsToast.Opacity = 1;
            if (_settingsToastTimer == null)
            {
                _settingsToastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2000) };
                _settingsToastTimer.Tick += (s, e) =>
                {
                    _settingsToastTimer?.Stop();
                    new Helpers.OpacityAnimation
                    {
                        To       = 0,
                        Duration = TimeSpan.FromMilliseconds(350)
                    }.StartAnimation(SettingsToast);
                };
            }
            _settingsToastTimer.Start();
        }
        /// <summary>
        /// Users without the Pro license get the upgrade dialog. Otherwise it lists playlists that
        /// are neither defaults nor already on Home, comparing names ignoring case and dropping
        /// case-only duplicates, and shows them in a menu anchored to the button. Choosing one adds
        /// it as a Home rail, reloads the rails and shows a toast. When none are available only a
        /// toast appears, and errors are logged.
        /// </summary>
        async void AddHomePlaylistButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!LicenseService.IsPro)
                {
                    await ProFeatureDialog.ShowAsync(this.XamlRoot, ResourceExtensions.GetLocalized("Settings_ProFeature_CustomRails_Title", "Custom Home Rails"));
                    return;
                }
                var details = await Database.DbHelper.GetPlaylistsWithDetails();
                var existingCustom = HomeSections.GetCustomPlaylists();
                var available = details
                    .Where(p => !PlaylistDefaults.IsDefault(p.Playlist) &&
                                !existingCustom.Contains(p.Playlist, StringComparer.OrdinalIgnoreCase))
                    .Select(p => p.Playlist)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (available.Count == 0)
                {
                    ShowToast(ResourceExtensions.GetLocalized("NoPlaylistsAvailableForHome", "No personal playlists available to add"), "\uE783");
                    return;
                }

                var flyout = new MenuFlyout();
                foreach (var name in available)
                {
                    var capturedName = name;
                    var item = new MenuFlyoutItem
                    {
                        Text = capturedName,
                        Icon = new FontIcon { Glyph = "\uE8FD", FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons"), FontSize = 14 }
                    };
                    item.Click += (s, ev) =>
                    {
                        HomeSections.AddCustomPlaylist(capturedName);
                        ViewModel.LoadHomeRails();
                        ShowToast(string.Format(ResourceExtensions.GetLocalized("PlaylistAddedToHomeToast", "Playlist '{0}' added to Home"), capturedName), "\uE73E");
                    };
                    flyout.Items.Add(item);
                }

                if (sender is FrameworkElement fe)
                    flyout.ShowAt(fe);
            }
            catch (Exception ex) { StartupDiagnostics.Log("AddHomePlaylistButton_Click failed", ex); }
        }

        /// <summary>
        /// The four association buttons differ only in the extension list, category and label they
        /// pass; the cast requires the handler to be attached to a Button.
        /// </summary>
        async void BtnAssocAll_Click(object sender, RoutedEventArgs e)
            => await RunAssocAsync(FileHelper.AllMediaFileTypes, "all media", (Button)sender, BtnAssocAllText);

        async void BtnAssocVideo_Click(object sender, RoutedEventArgs e)
            => await RunAssocAsync(FileHelper.VideoFileTypes, "video", (Button)sender, BtnAssocVideoText);

        async void BtnAssocAudio_Click(object sender, RoutedEventArgs e)
            => await RunAssocAsync(FileHelper.AudioFileTypes, "audio", (Button)sender, BtnAssocAudioText);

        async void BtnAssocImage_Click(object sender, RoutedEventArgs e)
            => await RunAssocAsync(FileHelper.ImageFileTypes, "image", (Button)sender, BtnAssocImageText);

        /// <summary>
        /// Disables the button and shows a progress status, then registers associations on a
        /// thread-pool thread so the UI thread stays free. Registration fills a list of extensions
        /// that still need a manual step. The finally block restores the button and its label even
        /// if registration throws, recomputes the status, and falls back to the earlier status text
        /// if the recomputed one is empty.
        /// </summary>
        async System.Threading.Tasks.Task RunAssocAsync(System.Collections.Generic.IEnumerable<string> extensions, string category, Microsoft.UI.Xaml.Controls.Button button, Microsoft.UI.Xaml.Controls.TextBlock buttonText)
        {
            var originalButtonText = buttonText.Text;
            var originalStatus = AssocStatusText.Text;

            button.IsEnabled = false;
            AssocStatusText.Text = ResourceExtensions.GetLocalized("AssociatingFileTypesStatus", "Associating file types...");
            try
            {
                var (success, pending) = await System.Threading.Tasks.Task.Run(() =>
                {
                    var p = new System.Collections.Generic.List<string>();
                    bool s = FileAssociationHelper.RegisterFileAssociations(extensions, category, p, silentOpen: false);
                    return (s, p);
                });
                await ShowAssocResultAsync(success, pending);
            }
            finally
            {
                button.IsEnabled = true;
                buttonText.Text = originalButtonText;
                UpdateAssocStatus();
                if (AssocStatusText.Text == string.Empty)
                    AssocStatusText.Text = originalStatus;
            }
        }

        /// <summary>
        /// Counts the media extensions the ownership check reports as owned, normalizing each to a
        /// lowercase dotted form first, so "MKV" and ".mkv" are checked as the same key. For
        /// example, 30 types with 12 owned produce "12 of 30" in the status format. Any exception
        /// leaves the status empty, which RunAssocAsync then replaces with its saved text.
        /// </summary>
        void UpdateAssocStatus()
        {
            try
            {
                int total = 0, owned = 0;
                foreach (var ext in FileHelper.AllMediaFileTypes)
                {
                    var normalized = ext.StartsWith(".") ? ext.ToLowerInvariant() : "." + ext.ToLowerInvariant();
                    total++;
                    if (FileAssociationHelper.IsOwnedByPrisarix(normalized)) owned++;
                }
                var fmt = ResourceExtensions.GetLocalized("AssocStatusFormat", "{0} of {1} file types open with Prisarix");
                AssocStatusText.Text = string.Format(fmt, owned, total);
            }
            catch
            {
                AssocStatusText.Text = string.Empty;
            }
        }

        /// <summary>
        /// Picks one of three toasts: failure, full success when nothing is pending, or a count of
        /// types needing a manual step. For example, 3 pending extensions produce the pending
        /// message formatted with 3.
        /// </summary>
        async System.Threading.Tasks.Task ShowAssocResultAsync(bool success, System.Collections.Generic.List<string> pending)
        {
            if (!success)
            {
                ShowToast(ResourceExtensions.GetLocalized("AssocFailToast", "Failed to register file associations"), "\uE783");
                return;
            }

            if (pending.Count == 0)
            {
                ShowToast(ResourceExtensions.GetLocalized("AssocAllSuccessToast", "All supported media types registered for Prisarix Player"), "\uE73E");
                return;
            }

            var fmt = ResourceExtensions.GetLocalized("AssocPendingToast", "{0} type(s) need one manual step: in the opened Settings page, click each type and choose Prisarix Player");
            ShowToast(string.Format(fmt, pending.Count), "\uE88F");
            await System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
