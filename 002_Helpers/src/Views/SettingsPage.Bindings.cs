/*
 * Connects the code-built controls of the settings page to its view model by hand. BindViewModel
 * subscribes once to the view model's PropertyChanged. Through OnViewModel it then registers
 * per-property update actions in a shared dictionary, and each action runs once immediately so the
 * control starts with the current value. ViewModel_PropertyChanged later replays the actions for
 * the changed name, or every action when the name is empty. BindToggle and BindSelectedIndex add
 * the control-to-view-model direction through dependency-property callbacks, with equality checks
 * so a write in one direction does not echo back. The section binders create extra rows, lists and
 * text blocks, place them into cards, and rebuild lists wholesale whenever the view model's
 * observable collections change.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using VallaTix.Controls;
using VallaTix.DataTemplates;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.ViewModels;

namespace VallaTix.Views
{
    /// <summary>
    /// Joins the controls that <c>InitializeComponent()</c> builds in code to <see cref="SettingsViewModel"/>:
    /// what the lost SettingsPage.xaml did with x:Bind (two-way for the settings, one-way for the states),
    /// and the bound content of the cards that the code builds empty (home rails, exclusions, VR scan progress).
    /// </summary>
    // Reached only from code (Frame.Navigate, XamlReader templates): the attribute gives it XAML type info.
    [Microsoft.UI.Xaml.Data.Bindable]
    public sealed partial class SettingsPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Maps a view-model property name to the update actions that push it into controls; one
        /// name can hold several actions, e.g. HistoryEnabled drives both its toggle and the
        /// enabled state of the entries box and apply button.
        /// </summary>
        private readonly Dictionary<string, List<Action>> _viewModelBindings = new();
        /// <summary>
        /// The controls below are created in this file rather than by InitializeComponent, and they
        /// are kept so that later updates and rebuilds can reach them.
        /// </summary>
        private StackPanel _homeRailsPanel;
        private StackPanel _excludedFoldersList;
        private GridView _excludedFilesGrid;
        private TextBlock _excludedFoldersTitle;
        private TextBlock _excludedFoldersEmpty;
        private TextBlock _excludedFilesTitle;
        private TextBlock _excludedFilesEmpty;
        private ProgressBar _vrScanProgressBar;
        private TextBlock _vrScanStatusLine;
        private TextBlock _licenseTierText;
        private TextBlock _licenseKeyText;
        private TextBlock _versionText;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The page itself, as a dependency property (set once in the constructor).</summary>
        public SettingsPage SettingsPagePrivate
        {
            get => (SettingsPage)GetValue(SettingsPagePrivateProperty);
            set => SetValue(SettingsPagePrivateProperty, value);
        }

        /// <summary>Tells bindings on the page that one of its own properties changed.</summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Wires every control of the page to the view model; called once, after <c>InitializeComponent()</c>.
        /// </summary>
        private void BindViewModel()
        {
            // Subscribed before any OnViewModel call; each registration also runs its update at
            // once, so controls are correct even before the first change event.
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;

            // General: interface
            BindSelectedIndex(ComboUiScale, nameof(SettingsViewModel.UiScaleIndex), () => ViewModel.UiScaleIndex, v => ViewModel.UiScaleIndex = v);
            BindToggle(ToggleInvertWheelActions, nameof(SettingsViewModel.InvertWheelActions), () => ViewModel.InvertWheelActions, v => ViewModel.InvertWheelActions = v);
            BindSelectedIndex(ComboContentBarPosition, nameof(SettingsViewModel.ContentBarPositionIndex), () => ViewModel.ContentBarPositionIndex, v => ViewModel.ContentBarPositionIndex = v);
            BindToggle(ToggleRememberViewStates, nameof(SettingsViewModel.RememberViewStates), () => ViewModel.RememberViewStates, v => ViewModel.RememberViewStates = v);
            BindToggle(TogglePrioritizeCustomOrder, nameof(SettingsViewModel.PrioritizeCustomOrder), () => ViewModel.PrioritizeCustomOrder, v => ViewModel.PrioritizeCustomOrder = v);
            // One-way: the toggle's enabled state follows the view model, while its IsOn stays
            // two-way through BindToggle above.
            OnViewModel(nameof(SettingsViewModel.IsPrioritizeCustomOrderEnabled), () => TogglePrioritizeCustomOrder.IsEnabled = ViewModel.IsPrioritizeCustomOrderEnabled);
            BindToggle(ToggleTrackingListIndicator, nameof(SettingsViewModel.ShowTrackingListIndicator), () => ViewModel.ShowTrackingListIndicator, v => ViewModel.ShowTrackingListIndicator = v);
            BindToggle(ToggleTrackingListTint, nameof(SettingsViewModel.ShowTrackingListTint), () => ViewModel.ShowTrackingListTint, v => ViewModel.ShowTrackingListTint = v);

            // General: playback
            BindToggle(ToggleAutoplay, nameof(SettingsViewModel.Autoplay), () => ViewModel.Autoplay, v => ViewModel.Autoplay = v);
            BindSelectedIndex(ComboImageSlideshow, nameof(SettingsViewModel.ImageSlideshowIndex), () => ViewModel.ImageSlideshowIndex, v => ViewModel.ImageSlideshowIndex = v);
            BindSelectedIndex(ComboMediaScope, nameof(SettingsViewModel.MediaScopeIndex), () => ViewModel.MediaScopeIndex, v => ViewModel.MediaScopeIndex = v);
            BindSelectedIndex(ComboExternalOpenLayout, nameof(SettingsViewModel.ExternalOpenLayoutIndex), () => ViewModel.ExternalOpenLayoutIndex, v => ViewModel.ExternalOpenLayoutIndex = v);
            BindToggle(ToggleOpenExternalFullScreen, nameof(SettingsViewModel.OpenExternalMediaInFullScreen), () => ViewModel.OpenExternalMediaInFullScreen, v => ViewModel.OpenExternalMediaInFullScreen = v);
            BindToggle(ToggleShowNavigationLoopOsd, nameof(SettingsViewModel.ShowNavigationLoopOsd), () => ViewModel.ShowNavigationLoopOsd, v => ViewModel.ShowNavigationLoopOsd = v);
            BindToggle(ToggleCloseOnEscape, nameof(SettingsViewModel.CloseOnEscape), () => ViewModel.CloseOnEscape, v => ViewModel.CloseOnEscape = v);

            // General: system
            BindToggle(ToggleMinimizeToTray, nameof(SettingsViewModel.MinimizeToTrayOnClose), () => ViewModel.MinimizeToTrayOnClose, v => ViewModel.MinimizeToTrayOnClose = v);
            BindToggle(ToggleStartWithWindows, nameof(SettingsViewModel.StartWithWindows), () => ViewModel.StartWithWindows, v => ViewModel.StartWithWindows = v);

            // General: history
            BindToggle(ToggleHistoryEnabled, nameof(SettingsViewModel.HistoryEnabled), () => ViewModel.HistoryEnabled, v => ViewModel.HistoryEnabled = v);
            // The range is set in code because the box arrives unconfigured; the value itself is
            // pushed one-way from HistoryMaxEntries, and nothing here writes the box back to the
            // view model.
            HistoryMaxEntriesBox.Minimum = 1;
            HistoryMaxEntriesBox.Maximum = 100;
            HistoryMaxEntriesBox.SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline;
            OnViewModel(nameof(SettingsViewModel.HistoryMaxEntries), () => HistoryMaxEntriesBox.Value = ViewModel.HistoryMaxEntries);
            OnViewModel(nameof(SettingsViewModel.HistoryEnabled), () =>
            {
                HistoryMaxEntriesBox.IsEnabled = ViewModel.HistoryEnabled;
                HistoryMaxEntriesApply.IsEnabled = ViewModel.HistoryEnabled;
            });

            // Private mode card: shown only in private mode
            if (CardOf(PrivateModeCardTitle) is { } privateModeCard)
                OnViewModel(nameof(SettingsViewModel.IsPrivateMode), () => privateModeCard.Visibility = Show(ViewModel.IsPrivateMode));

            // Each section binder reads its own named controls and view-model members; together
            // they finish wiring the page, so the whole chain must run after the controls exist.
            BindHomeRails();
            BindLibrary();
            BindMissingFiles();
            BindExclusions();
            BindVr();
            BindShortcuts();
            BindAbout();
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // An empty or null name is the INotifyPropertyChanged convention for "all properties
            // changed", so every registered update is replayed.
            if (string.IsNullOrEmpty(e.PropertyName))
            {
                // ToList takes a snapshot, so an update that registers another binding through
                // OnViewModel cannot modify a list while it is being enumerated.
                foreach (var update in _viewModelBindings.Values.SelectMany(u => u).ToList())
                    update();
                return;
            }
            // Names with no registered updates are ignored.
            if (_viewModelBindings.TryGetValue(e.PropertyName, out var updates))
            {
                foreach (var update in updates.ToList())
                    update();
            }
        }

        /// <summary>Runs <paramref name="update"/> now and each time the view model's <paramref name="property"/> changes.</summary>
        private void OnViewModel(string property, Action update)
        {
            // The first registration for a name creates its list, and later ones append to it, so
            // duplicates are allowed and all of them run in registration order.
            if (!_viewModelBindings.TryGetValue(property, out var updates))
                _viewModelBindings[property] = updates = new List<Action>();
            updates.Add(update);
            // The immediate call makes the control reflect the view model at bind time without
            // waiting for a change event.
            update();
        }

        private void BindToggle(ToggleSwitch toggle, string property, Func<bool> get, Action<bool> set)
        {
            // A missing control makes the binding a no-op instead of throwing.
            if (toggle == null) return;
            OnViewModel(property, () =>
            {
                // The inequality guard stops the loop. When the view model sets true, the update
                // writes IsOn = true, and the callback below then sees get() == IsOn and does not
                // call set again.
                if (toggle.IsOn != get()) toggle.IsOn = get();
            });
            // The control-to-view-model direction uses a dependency-property callback, because it
            // fires for user flips as well as code writes; the view-model check keeps code writes
            // from being sent back.
            toggle.RegisterPropertyChangedCallback(ToggleSwitch.IsOnProperty, (s, dp) =>
            {
                if (get() != toggle.IsOn) set(toggle.IsOn);
            });
        }

        /// <summary>Two-way on SelectedIndex; -1 (the list being refreshed) is not written back.</summary>
        private void BindSelectedIndex(Selector selector, string property, Func<int> get, Action<int> set)
        {
            if (selector == null) return;
            OnViewModel(property, () =>
            {
                // Same guard as for toggles. With the view model at 2, the box is set to 2 only if
                // it shows something else.
                if (selector.SelectedIndex != get()) selector.SelectedIndex = get();
            });
            selector.RegisterPropertyChangedCallback(Selector.SelectedIndexProperty, (s, dp) =>
            {
                // If the user picks 3 while the view model holds 2, set(3) runs, the view model
                // raises its change, and the update above finds 3 == 3 and leaves the box alone.
                if (selector.SelectedIndex >= 0 && get() != selector.SelectedIndex) set(selector.SelectedIndex);
            });
        }

        private static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>The card (Border) whose panel holds <paramref name="element"/>.</summary>
        private static Border CardOf(FrameworkElement element) => (element?.Parent as FrameworkElement)?.Parent as Border;

        /// <summary>Inserts <paramref name="added"/> into the panel that holds <paramref name="anchor"/>, right after it.</summary>
        private static void InsertAfter(FrameworkElement anchor, UIElement added)
        {
            // If the anchor is not directly inside a Panel, nothing is inserted. Inserting at
            // IndexOf + 1 means that two calls with the same anchor leave the later element first.
            if (anchor?.Parent is Panel panel)
                panel.Children.Insert(panel.Children.IndexOf(anchor) + 1, added);
        }

        // ---- Home sections: one row per rail (icon, title, remove for custom playlists, on/off) ----

        private void BindHomeRails()
        {
            // The rows panel sits directly under the section title; it is filled and refilled only
            // by RebuildHomeRails.
            _homeRailsPanel = new StackPanel { Spacing = 6 };
            InsertAfter(HomeSectionsCardTitle, _homeRailsPanel);
            // Any change to the rail collection (add, remove, move, reset) rebuilds every row,
            // rather than patching the one that changed.
            ViewModel.AllHomeRails.CollectionChanged += (s, e) => RebuildHomeRails();
            RebuildHomeRails();
            OnViewModel(nameof(SettingsViewModel.CanAddCustomPlaylistToHome), () => AddHomePlaylistButton.IsEnabled = ViewModel.CanAddCustomPlaylistToHome);
        }

        private void RebuildHomeRails()
        {
            // Clearing first keeps the panel in the same order as AllHomeRails, one row per rail.
            _homeRailsPanel.Children.Clear();
            foreach (var rail in ViewModel.AllHomeRails)
                _homeRailsPanel.Children.Add(NewHomeRailRow(rail));
        }

        /// <summary>
        /// Builds one self-contained row whose toggle is bound two-way to the rail's IsOn and
        /// one-way to its IsEnabled, independent of the page's binding dictionary.
        /// </summary>
        private static Border NewHomeRailRow(HomeRailItemViewModel rail)
        {
            // Null glyph or title text falls back to empty text rather than failing.
            var icon = new FontIcon { Glyph = rail.IconGlyph ?? string.Empty, FontSize = 16, VerticalAlignment = VerticalAlignment.Center };
            var title = new TextBlock { Text = rail.Title ?? string.Empty, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            // The remove button runs the rail's own command and is visible only for custom rails;
            // its visibility is set once here, not tracked afterwards.
            var remove = new Button
            {
                Content = new FontIcon { Glyph = "\uE711", FontSize = 12 },
                Command = rail.RemoveCommand,
                Visibility = Show(rail.IsCustom),
                VerticalAlignment = VerticalAlignment.Center
            };
            ToolTipService.SetToolTip(remove, ResourceExtensions.GetLocalized("RemoveFromHome", "Remove from Home"));
            var toggle = new ToggleSwitch { IsOn = rail.IsOn, IsEnabled = rail.IsEnabled, MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
            // User flips are written to the rail only when they differ, so a write that comes from
            // the rail handler below is not sent back.
            toggle.RegisterPropertyChangedCallback(ToggleSwitch.IsOnProperty, (s, dp) =>
            {
                if (rail.IsOn != toggle.IsOn) rail.IsOn = toggle.IsOn;
            });
            rail.PropertyChanged += (s, e) =>
            {
                // Only IsOn and IsEnabled are followed; other rail property changes leave the row
                // as built.
                if (e.PropertyName == nameof(HomeRailItemViewModel.IsOn) && toggle.IsOn != rail.IsOn) toggle.IsOn = rail.IsOn;
                else if (e.PropertyName == nameof(HomeRailItemViewModel.IsEnabled)) toggle.IsEnabled = rail.IsEnabled;
            };

            // The columns are icon, stretching title, remove button and toggle. The icon stays in
            // the default column 0, and the star column takes the slack so long titles trim with
            // an ellipsis.
            var row = new Grid { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(title, 1);
            Grid.SetColumn(remove, 2);
            Grid.SetColumn(toggle, 3);
            row.Children.Add(icon);
            row.Children.Add(title);
            row.Children.Add(remove);
            row.Children.Add(toggle);
            return new Border { Padding = new Thickness(8, 4, 8, 4), CornerRadius = new CornerRadius(6), Child = row };
        }

        // ---- Library: the folders' grid and the add button ----

        private void BindLibrary()
        {
            // The folder tile template is parsed from a XAML string at bind time, since the grid
            // has no template of its own.
            MyFluentGridView.MyItemTemplate = (DataTemplate)XamlReader.Load(VideoFolderItemTemplateXaml);
            MyFluentGridView.MyGridView.ContainerContentChanging += MyFluentGridView_ContainerContentChanging;
            // A second ContainerContentChanging handler fills each tile's data, after the one
            // already attached above.
            MyFluentGridView.MyGridView.ContainerContentChanging += FolderContainer_ContainerContentChanging;
            OnViewModel(nameof(SettingsViewModel.LibraryLoading), () => MyFluentGridView.IsLoading = ViewModel.LibraryLoading);
            // Loading state, items source and title are each pushed one-way whenever the matching
            // view-model property is raised.
            OnViewModel(nameof(SettingsViewModel.LibraryFolders), () => MyFluentGridView.MyItemsSource = ViewModel.LibraryFolders);
            OnViewModel(nameof(SettingsViewModel.VideoFoldersTitle), () => MyFluentGridView.MyTitle = ViewModel.VideoFoldersTitle);
            // The count comes from LibraryFoldersPrivate and is kept current on every collection
            // change, separately from the LibraryFolders items source.
            ViewModel.LibraryFoldersPrivate.CollectionChanged += (s, e) => MyFluentGridView.ItemsCount = ViewModel.LibraryFoldersPrivate.Count;
            MyFluentGridView.ItemsCount = ViewModel.LibraryFoldersPrivate.Count;
            BtnAddFolders.Icon = new SymbolIcon(Symbol.Add);
            // The add button runs the view model's command directly.
            BtnAddFolders.Command = ViewModel.AddFoldersCommand;
        }

        /// <summary>Gives each folder tile its folder and the page's folder list (the template's x:Bind in the XAML).</summary>
        private void FolderContainer_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
        {
            // Recycled containers and containers whose root is not a folder tile are skipped; only
            // live tiles get data.
            if (args.InRecycleQueue || args.ItemContainer?.ContentTemplateRoot is not VideoFolderTemplate template)
                return;
            // A non-Folder item gives the tile a null folder instead of throwing.
            template.MyFolder = args.Item as Folder;
            template.LibraryFoldersPrivate = ViewModel.LibraryFoldersPrivate;
        }

        // ---- Exclusions: excluded folders (include again) and excluded files ----

        private void BindExclusions()
        {
            // Each exclusions card is rebuilt from scratch: a title, a dimmed empty-state message,
            // then the list, all inside a ScrollViewer that replaces the card's existing child.
            _excludedFoldersTitle = new TextBlock { Style = CardTitleStyle() };
            _excludedFoldersEmpty = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.7 };
            _excludedFoldersList = new StackPanel { Spacing = 6 };
            var foldersPanel = new StackPanel { Spacing = 8 };
            foldersPanel.Children.Add(_excludedFoldersTitle);
            foldersPanel.Children.Add(_excludedFoldersEmpty);
            foldersPanel.Children.Add(_excludedFoldersList);
            ExcludedFoldersCard.Child = new ScrollViewer { Content = foldersPanel };

            _excludedFilesTitle = new TextBlock { Style = CardTitleStyle() };
            _excludedFilesEmpty = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.7 };
            _excludedFilesGrid = new GridView { SelectionMode = ListViewSelectionMode.None };
            var filesPanel = new StackPanel { Spacing = 8 };
            filesPanel.Children.Add(_excludedFilesTitle);
            filesPanel.Children.Add(_excludedFilesEmpty);
            filesPanel.Children.Add(_excludedFilesGrid);
            ExcludedFilesCard.Child = new ScrollViewer { Content = filesPanel };

            OnViewModel(nameof(SettingsViewModel.ExcludedFoldersTitle), () => _excludedFoldersTitle.Text = ViewModel.ExcludedFoldersTitle);
            OnViewModel(nameof(SettingsViewModel.ExcludedFoldersEmpty), () => _excludedFoldersEmpty.Text = ViewModel.ExcludedFoldersEmpty);
            // The empty message's text and its visibility are separate properties, so the text can
            // change while the message stays hidden.
            OnViewModel(nameof(SettingsViewModel.NoExcludedFolders), () => _excludedFoldersEmpty.Visibility = Show(ViewModel.NoExcludedFolders));
            OnViewModel(nameof(SettingsViewModel.ExcludedFilesTitle), () => _excludedFilesTitle.Text = ViewModel.ExcludedFilesTitle);
            OnViewModel(nameof(SettingsViewModel.ExcludedFilesEmpty), () => _excludedFilesEmpty.Text = ViewModel.ExcludedFilesEmpty);
            OnViewModel(nameof(SettingsViewModel.NoExcludedFiles), () => _excludedFilesEmpty.Visibility = Show(ViewModel.NoExcludedFiles));

            // Each collection change rebuilds its whole list; the two initial calls below fill the
            // lists before any change arrives.
            ViewModel.ExcludedFolders.CollectionChanged += (s, e) => RebuildExcludedFolders();
            ViewModel.ExcludedFiles.CollectionChanged += (s, e) => RebuildExcludedFiles();
            RebuildExcludedFolders();
            RebuildExcludedFiles();
        }

        /// <summary>
        /// Looks up SubtitleTextBlockStyle in the application resources; with no current
        /// application, a missing key or a value that is not a Style, it returns null and the title
        /// keeps its default look.
        /// </summary>
        private static Style CardTitleStyle() =>
            Application.Current?.Resources.TryGetValue("SubtitleTextBlockStyle", out var style) == true ? style as Style : null;

        private void RebuildExcludedFolders()
        {
            // Rows are cleared and re-created in collection order, one per excluded folder, keyed
            // only by its path.
            _excludedFoldersList.Children.Clear();
            foreach (var item in ViewModel.ExcludedFolders)
                _excludedFoldersList.Children.Add(NewExcludedFolderRow(item.Path));
        }

        private Grid NewExcludedFolderRow(string path)
        {
            var text = new TextBlock { Text = path ?? string.Empty, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            // The text trims with an ellipsis, so the tooltip carries the full path.
            ToolTipService.SetToolTip(text, path);
            var include = new Button { Content = new FontIcon { Glyph = "\uE711", FontSize = 12 }, VerticalAlignment = VerticalAlignment.Center };
            ToolTipService.SetToolTip(include, ResourceExtensions.GetLocalized("UnExcludeFolder", "Include this folder again"));
            include.Click += async (s, e) =>
            {
                // The button is disabled while the async call runs, so repeated clicks cannot send
                // the same path twice. On success it stays disabled; only a failure re-enables it.
                include.IsEnabled = false;
                try
                {
                    await MediaContextMenu.UnExcludePathAsync(path, isDirectory: true);
                }
                catch (Exception ex)
                {
                    // The failure is logged rather than rethrown, because an exception escaping an
                    // async void click handler would go unobserved by this code.
                    Services.StartupDiagnostics.Log("Settings: including the folder again failed", ex);
                    include.IsEnabled = true;
                }
            };

            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(include, 1);
            row.Children.Add(text);
            row.Children.Add(include);
            return row;
        }

        private void RebuildExcludedFiles()
        {
            // Tiles are added straight to Items, not through ItemsSource, each a fixed 160 by 130
            // control holding one excluded video.
            _excludedFilesGrid.Items.Clear();
            foreach (var video in ViewModel.ExcludedFiles)
                _excludedFilesGrid.Items.Add(new ExcludedFileTemplate { MyVideo = video, Width = 160, Height = 130 });
        }

        // ---- VR: scan with progress and cancel, curvature, initial mode ----

        private void BindVr()
        {
            // The progress bar runs from 0 to 100, so VrScanProgress is read as a percentage.
            _vrScanProgressBar = new ProgressBar { Minimum = 0, Maximum = 100 };
            _vrScanStatusLine = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
            // The scan button's parent row is the anchor. The status line is inserted first and
            // the bar second, both right after the row, so the bar ends up above the status line.
            var scanRow = BtnVrScanLibrary.Parent as FrameworkElement;
            InsertAfter(scanRow, _vrScanStatusLine);
            InsertAfter(scanRow, _vrScanProgressBar);

            BtnCancelVrScan.Content = ResourceExtensions.GetLocalized("ContentDialogCancelText", "Cancel");
            BtnCancelVrScan.Command = ViewModel.CancelVrScanCommand;
            // Enabling the scan button and showing the cancel button and the bar are driven by two
            // separate view-model properties, IsNotVrScanning and IsVrScanning.
            OnViewModel(nameof(SettingsViewModel.IsNotVrScanning), () => BtnVrScanLibrary.IsEnabled = ViewModel.IsNotVrScanning);
            OnViewModel(nameof(SettingsViewModel.IsVrScanning), () =>
            {
                BtnCancelVrScan.Visibility = Show(ViewModel.IsVrScanning);
                _vrScanProgressBar.Visibility = Show(ViewModel.IsVrScanning);
            });
            OnViewModel(nameof(SettingsViewModel.VrScanProgress), () => _vrScanProgressBar.Value = ViewModel.VrScanProgress);
            OnViewModel(nameof(SettingsViewModel.VrScanStatusText), () =>
            {
                // A null or empty status hides the line entirely instead of leaving a blank gap.
                _vrScanStatusLine.Text = ViewModel.VrScanStatusText ?? string.Empty;
                _vrScanStatusLine.Visibility = Show(!string.IsNullOrEmpty(ViewModel.VrScanStatusText));
            });

            // The slider covers 0 to 1 in steps of 0.05, so it offers 21 positions.
            SliderVrCurvature.Minimum = 0;
            SliderVrCurvature.Maximum = 1;
            SliderVrCurvature.StepFrequency = 0.05;
            BindToggle(ToggleVrCurvature, nameof(SettingsViewModel.VrCurvatureEnabled), () => ViewModel.VrCurvatureEnabled, v => ViewModel.VrCurvatureEnabled = v);
            OnViewModel(nameof(SettingsViewModel.VrCurvatureAmount), () =>
            {
                // The 0.001 tolerance ignores tiny floating-point differences. A view-model value
                // of 0.35 against a slider at 0.35 causes no write, which breaks the loop with
                // ValueChanged below.
                if (Math.Abs(SliderVrCurvature.Value - ViewModel.VrCurvatureAmount) > 0.001) SliderVrCurvature.Value = ViewModel.VrCurvatureAmount;
            });
            SliderVrCurvature.ValueChanged += (s, e) =>
            {
                // A slider move to 0.40 while the view model holds 0.35 writes 0.40. The view
                // model's change event then finds the slider already within tolerance and stops.
                if (Math.Abs(ViewModel.VrCurvatureAmount - e.NewValue) > 0.001) ViewModel.VrCurvatureAmount = e.NewValue;
            };
            BindSelectedIndex(ComboVrInitialMode, nameof(SettingsViewModel.VrInitialModeIndex), () => ViewModel.VrInitialModeIndex, v => ViewModel.VrInitialModeIndex = v);
        }

        /// <summary>The scan button: asks, then scans the library for 3D content (<see cref="OnVrScanClick"/>).</summary>
        private void BtnVrScanLibrary_Click(object sender, RoutedEventArgs e) => OnVrScanClick(sender, e);

        // ---- Keyboard shortcuts ----

        private void BindShortcuts()
        {
            // Same pattern as the library grid: template parsed from XAML, one-way loading, source
            // and title, and a count kept from the Private collection; there is no per-container
            // handler here.
            MyShortCutGridView.MyItemTemplate = (DataTemplate)XamlReader.Load(KeyboardShortCutItemTemplateXaml);
            OnViewModel(nameof(SettingsViewModel.ShortcutLoading), () => MyShortCutGridView.IsLoading = ViewModel.ShortcutLoading);
            OnViewModel(nameof(SettingsViewModel.KeyboardShortCuts), () => MyShortCutGridView.MyItemsSource = ViewModel.KeyboardShortCuts);
            OnViewModel(nameof(SettingsViewModel.KeyboardShortCutsTitle), () => MyShortCutGridView.MyTitle = ViewModel.KeyboardShortCutsTitle);
            ViewModel.KeyboardShortCutsPrivate.CollectionChanged += (s, e) => MyShortCutGridView.ItemsCount = ViewModel.KeyboardShortCutsPrivate.Count;
            MyShortCutGridView.ItemsCount = ViewModel.KeyboardShortCutsPrivate.Count;
        }

        // ---- About: version, licence state (free or Pro) ----

        private void BindAbout()
        {
            _versionText = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
            // The version line sits directly under the media description text and shows empty text
            // when VersionDescription is null.
            InsertAfter(PrisarixMediaDescriptionText, _versionText);
            OnViewModel(nameof(SettingsViewModel.VersionDescription), () => _versionText.Text = ViewModel.VersionDescription ?? string.Empty);

            _licenseTierText = new TextBlock { FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
            InsertAfter(LicenseCardTitle, _licenseTierText);
            // The key text is selectable so it can be copied.
            _licenseKeyText = new TextBlock { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
            InsertAfter(LicenseKeyLabelText, _licenseKeyText);
            OnViewModel(nameof(SettingsViewModel.LicenseTierText), () => _licenseTierText.Text = ViewModel.LicenseTierText ?? string.Empty);
            // One method is registered under both key properties, so a change to either recomposes
            // the combined text.
            OnViewModel(nameof(SettingsViewModel.LicenseKeyMasked), UpdateLicenseKeyText);
            OnViewModel(nameof(SettingsViewModel.LicenseIssuedText), UpdateLicenseKeyText);
            OnViewModel(nameof(SettingsViewModel.IsPro), () =>
            {
                // Free and Pro elements are mutually exclusive; each flip of IsPro swaps the whole
                // set in one update.
                var free = Show(!ViewModel.IsPro);
                var pro = Show(ViewModel.IsPro);
                LicenseFreeDescriptionText.Visibility = free;
                BtnActivateLicense.Visibility = free;
                BtnBuyLicense.Visibility = free;
                LicenseProActiveDescriptionText.Visibility = pro;
                LicenseKeyLabelText.Visibility = pro;
                _licenseKeyText.Visibility = pro;
                BtnDeactivateLicense.Visibility = pro;
            });
        }

        private void UpdateLicenseKeyText()
        {
            var key = ViewModel.LicenseKeyMasked ?? string.Empty;
            var issued = ViewModel.LicenseIssuedText ?? string.Empty;
            // With no issued text only the masked key is shown; otherwise the key and issued text
            // are joined by a line break, giving two lines.
            _licenseKeyText.Text = string.IsNullOrEmpty(issued) ? key : $"{key}\n{issued}";
        }
    }
}
