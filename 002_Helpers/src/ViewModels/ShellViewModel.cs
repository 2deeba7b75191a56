/*
 * Drives the shell's NavigationView and the Frame behind it. Initialize hooks the frame into
 * NavigationService and wires up the view's events, then OnLoaded adds keyboard accelerators and
 * opens the first page. After every navigation, SyncSelection picks the pane item that matches the
 * page and its parameter, normalised so different spellings of one gallery find the same item. The
 * PLAYLISTS section is rebuilt by LoadPlaylists from the tree GetPaneTreeAsync reads, and each
 * built item is mapped to its PaneNode in _paneNodes, which the context menus and drag-and-drop
 * read. Changes to playlists or groups go to DbHelper and then reload the pane; a version counter
 * lets only the newest load write it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Services;
using VallaTix.Views;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace VallaTix.ViewModels
{
    /// <summary>
    /// The shell's navigation pane: which page each pane item opens, back navigation, the
    /// pane's display mode, the playlists and playlist groups listed under PLAYLISTS
    /// (create, rename, recolour, reorder, group, delete) and the private zone footer.
    /// </summary>
    public partial class ShellViewModel : ObservableObject
    {
        /// <summary>Tag of the pane items that are playlist groups (playlists carry <see cref="Constants.PlaylistTag"/>).</summary>
        public const string GroupTag = "PlaylistGroup";

        /// <summary>Navigation parameters of <see cref="TestGalleryPage"/> (any other string opens that playlist).</summary>
        public const string HomeGallery = "__prisarix_home__";
        /// <summary>
        /// Reserved gallery keys: ValidatePlaylistNameAsync refuses any name with their common
        /// prefix, so a user playlist cannot clash with them.
        /// </summary>
        public const string HistoryGallery = "__prisarix_history__";
        public const string LibraryGallery = "__prisarix_library__";

        /// <summary>How many of the user's playlists the free version lists (as the playlist menus do).</summary>
        public const int FreePlaylistLimit = 5;

        /// <summary>
        /// Settings key under which the chosen pane mode is stored as the enum member's name.
        /// </summary>
        private const string DisplayModeKey = "ShellDisplayMode";
        private const string TrackingGlyph = "\uE8A7";
        private const string GroupGlyph = "\uE8B7";

        /// <summary>
        /// Set by Initialize. _keyboardAccelerators is the shell page's accelerator collection, and
        /// _accelerators holds only the ones this class added, so OnUnLoaded removes exactly those.
        /// </summary>
        private ShellPage _shellPage;
        private IList<KeyboardAccelerator> _keyboardAccelerators;
        private readonly List<KeyboardAccelerator> _accelerators = new();
        /// <summary>
        /// Maps each playlist or group item made by BuildPaneItem to its node. LoadPlaylists clears
        /// and refills it, and the menus and drag handlers read nodes only from here, so an item
        /// missing from the map gets no menu and cannot be dragged.
        /// </summary>
        private readonly Dictionary<NavigationViewItem, PaneNode> _paneNodes = new();
        /// <summary>
        /// Raised by each LoadPlaylists call; a load that finds a higher value after its await
        /// drops its result.
        /// </summary>
        private int _playlistsVersion;
        /// <summary>
        /// True while LoadPlaylists removes and inserts items, so expand and collapse events raised
        /// while a tree is being built are not written back to the database.
        /// </summary>
        private bool _buildingPane;
        /// <summary>
        /// The node being dragged within the pane; null for drags that began elsewhere, which the
        /// drag handlers then ignore.
        /// </summary>
        private PaneNode _dragged;

        /// <summary>Keeps the pane closed (set at start-up when a file opens in a full layout) until the user opens it.</summary>
        public static bool KeepPaneFolded { get; set; }

        [ObservableProperty]
        private bool isBackVisible = true;

        /// <summary>
        /// Follows NavigationService.CanGoBack after each navigation and after the back stack is
        /// edited.
        /// </summary>
        [ObservableProperty]
        private bool isBackEnabled;

        [ObservableProperty]
        private bool isPaneButtonVisible = true;

        [ObservableProperty]
        private double appNameHeight = 52;

        public NavigationView NavigationView { get; private set; }

        /// <summary>
        /// Reads NavigationService.Frame on every access, so it is null until Initialize has set
        /// it.
        /// </summary>
        private Frame Frame => NavigationService.Frame;

        /// <summary>
        /// Dialogs need a XamlRoot: the shell page's root is preferred, and the main window
        /// content's root is used when there is no page yet.
        /// </summary>
        private XamlRoot DialogRoot => _shellPage?.XamlRoot ?? WindowHelper.MainWindow?.Content?.XamlRoot;

        // ───────────────────────────── Navigation ─────────────────────────────

        /// <summary>
        /// Hooks the shell's frame and pane: the frame becomes <see cref="NavigationService.Frame"/>,
        /// the pane follows the frame, and the playlists are listed.
        /// </summary>
        public void Initialize(ShellPage shellPage, Frame frame, NavigationView navigationView, IList<KeyboardAccelerator> keyboardAccelerators)
        {
            _shellPage = shellPage;
            _keyboardAccelerators = keyboardAccelerators;
            NavigationView = navigationView;

            NavigationService.Frame = frame;
            // Removing before adding leaves a single handler even when Initialize runs more than
            // once.
            NavigationService.Navigated -= Frame_Navigated;
            NavigationService.Navigated += Frame_Navigated;
            NavigationService.NavigationFailed -= Frame_NavigationFailed;
            NavigationService.NavigationFailed += Frame_NavigationFailed;

            if (navigationView != null)
            {
                // The pane's back button uses the same GoBack as the accelerators.
                navigationView.BackRequested += (s, e) => NavigationService.GoBack();
                navigationView.Expanding += NavigationView_Expanding;
                navigationView.Collapsed += NavigationView_Collapsed;
                // Any opening of the pane ends the folded start-up state for the rest of the
                // session.
                navigationView.PaneOpening += (s, e) => KeepPaneFolded = false;
            }

            // Subscribed again in OnLoaded as well, because OnUnLoaded removes these handlers and
            // the page can be loaded again later.
            SubscribeAppEvents();
            CheckDisplayMode();
            // Not awaited: the playlists appear in the pane once the database read finishes.
            _ = LoadPlaylists();
        }

        /// <summary>Keyboard shortcuts, the first page (Home, unless a file opens) and the selected pane item.</summary>
        [RelayCommand]
        private void OnLoaded()
        {
            SubscribeAppEvents();
            // Built once per load: OnUnLoaded clears _accelerators, so the next load creates new
            // ones and adds them again.
            if (_keyboardAccelerators != null && _accelerators.Count == 0)
            {
                _accelerators.Add(NewAccelerator(VirtualKey.Left, VirtualKeyModifiers.Menu, () => NavigationService.GoBack()));
                _accelerators.Add(NewAccelerator(VirtualKey.GoBack, VirtualKeyModifiers.None, () => NavigationService.GoBack()));
                // Forward reports the key as handled only when there was a forward entry, so
                // otherwise Alt+Right goes on to other handlers; the back accelerators pass on
                // GoBack's own result.
                _accelerators.Add(NewAccelerator(VirtualKey.Right, VirtualKeyModifiers.Menu, () => { bool can = NavigationService.CanGoForward; NavigationService.GoForward(); return can; }));
                foreach (var accelerator in _accelerators)
                    _keyboardAccelerators.Add(accelerator);
            }

            // Home opens only into an empty frame and only when the program was not launched with
            // a file; a frame already showing a page just gets its pane item selected.
            if (Frame != null && Frame.Content == null && !App.LaunchingWithFile)
                NavigationService.Navigate(typeof(HomePage));
            else if (Frame?.Content != null)
                SyncSelection(Frame.Content.GetType(), NavigationService.LastParameterUsed);
        }

        [RelayCommand]
        private void OnUnLoaded()
        {
            PrivacyManager.ModeChanged -= OnModeChanged;
            LicenseService.LicenseStateChanged -= OnLicenseStateChanged;
            if (_keyboardAccelerators != null)
            {
                foreach (var accelerator in _accelerators)
                    _keyboardAccelerators.Remove(accelerator);
            }
            _accelerators.Clear();
        }

        [RelayCommand]
        private void OnItemInvoked(NavigationViewItemInvokedEventArgs args)
        {
            if (args == null) return;
            if (args.IsSettingsInvoked)
            {
                NavigationService.Navigate(typeof(SettingsPage), null, args.RecommendedNavigationTransitionInfo);
                return;
            }
            // Footer items are handled by name before the general lookup, and invoking the
            // PLAYLISTS header does nothing.
            if (args.InvokedItemContainer is not NavigationViewItem item) return;

            switch (item.Name)
            {
                case "DisplayModeFooterItem":
                    ToggleDisplayMode();
                    return;
                case "PrivacyFooterItem":
                    _ = TogglePrivateModeAsync();
                    return;
                case "PlaylistsHeaderItem":
                    return;
            }

            OpenPaneItem(item, args.RecommendedNavigationTransitionInfo);
        }

        /// <summary>Opens the page of a pane item as invoking it does: a playlist's gallery, or a fixed item's page.</summary>
        internal static void OpenPaneItem(NavigationViewItem item, Microsoft.UI.Xaml.Media.Animation.NavigationTransitionInfo transition = null)
        {
            var tag = item.Tag as string;
            if (tag == GroupTag) return; // invoking a group only opens or closes it
            // A playlist item carries its playlist name in DataContext, and that name becomes the
            // gallery's navigation parameter.
            if (tag == Constants.PlaylistTag)
            {
                if (item.DataContext is string playlist && !string.IsNullOrEmpty(playlist))
                    NavigationService.Navigate(typeof(TestGalleryPage), playlist, transition);
                return;
            }

            // Fixed items are looked up by their Name; an unknown name yields (null, null) and no
            // navigation happens.
            var (pageType, parameter) = NavigationTarget(item.Name);
            if (pageType != null)
                NavigationService.Navigate(pageType, parameter, transition);
        }

        [RelayCommand]
        private void OnDisplayModeChanged(NavigationViewDisplayModeChangedEventArgs args)
        {
            // Expanded mode opens the pane by itself; a folded launch keeps it closed.
            if (KeepPaneFolded && NavigationView != null && NavigationView.IsPaneOpen
                && NavigationView.PaneDisplayMode != NavigationViewPaneDisplayMode.Top)
                NavigationView.IsPaneOpen = false;
        }

        /// <summary>The page (and its navigation parameter) that a fixed pane item opens.</summary>
        internal static (Type PageType, object Parameter) NavigationTarget(string itemName) => itemName switch
        {
            "NavHome" => (typeof(HomePage), null),
            "NavHomeWeb" => (typeof(TestGalleryPage), HomeGallery),
            "NavLibrary" => (typeof(LibraryPage), null),
            "NavTestGallery" => (typeof(TestGalleryPage), LibraryGallery),
            "NavFavorites" => (typeof(TestGalleryPage), PlaylistDefaults.FavoritesDbName),
            "NavRated" => (typeof(TestGalleryPage), PlaylistViewModel.RatedTitle),
            "NavHistory" or "NavHistoryWeb" => (typeof(TestGalleryPage), HistoryGallery),
            "NavPlayer" => (typeof(PlayerPage), null),
            "NavMusicPlayer" => (typeof(MusicPage), null),
            "NavVrPlayer" => (typeof(VrCinemaPage), null),
            "NavSettings" => (typeof(SettingsPage), null),
            _ => (null, null),
        };

        /// <summary>
        /// Maps the several spellings of one gallery to the single value the pane items are
        /// compared with. A null or empty parameter becomes LibraryGallery, any Favorites name
        /// becomes PlaylistDefaults.FavoritesDbName, and the Rated view's English or key name
        /// becomes RatedTitle. A single star playlist keeps its own name, because its star rating
        /// is above 0, so it does not match the Rated item. Parameters of every other page pass
        /// through unchanged.
        /// </summary>
        internal static object NormalizeParameter(Type pageType, object parameter)
        {
            if (pageType == typeof(TestGalleryPage))
            {
                var name = parameter as string;
                if (string.IsNullOrEmpty(name)) return LibraryGallery;
                if (PlaylistDefaults.IsFavorites(name)) return PlaylistDefaults.FavoritesDbName;
                if (PlaylistViewModel.IsRated(name) && PlaylistDefaults.StarRatingOf(name) == 0) return PlaylistViewModel.RatedTitle;
                return name;
            }
            return parameter;
        }

        private void Frame_Navigated(object sender, NavigationEventArgs e)
        {
            IsBackEnabled = NavigationService.CanGoBack;
            // Runs after every successful navigation, including back and forward, so the pane
            // follows the page whichever way it was reached.
            SyncSelection(e.SourcePageType, e.Parameter);
        }

        private void Frame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            StartupDiagnostics.Log("ShellViewModel: navigation to " + e.SourcePageType?.Name + " failed", e.Exception);
        }

        /// <summary>Selects the pane item of the page shown (none when the page has no item).</summary>
        private void SyncSelection(Type pageType, object parameter)
        {
            if (NavigationView == null || pageType == null) return;
            var wanted = NormalizeParameter(pageType, parameter);
            // A selected item that already matches is kept, so that of two items opening the same
            // page (NavHistory and NavHistoryWeb both open HistoryGallery) the one the user
            // clicked stays selected.
            if (NavigationView.SelectedItem is NavigationViewItem selected && ItemShows(selected, pageType, wanted)) return;
            // When nothing matches, SelectedItem becomes null, which clears the selection for
            // pages without a pane item.
            NavigationView.SelectedItem = AllPaneItems().FirstOrDefault(i => ItemShows(i, pageType, wanted));
        }

        private static bool ItemShows(NavigationViewItem item, Type pageType, object parameter)
        {
            // Playlist items match by name, ignoring case; fixed items match when their
            // NavigationTarget, normalised the same way, gives the same page and parameter.
            if (item.Tag as string == Constants.PlaylistTag)
                return pageType == typeof(TestGalleryPage)
                    && string.Equals(item.DataContext as string, parameter as string, StringComparison.OrdinalIgnoreCase);
            var (type, param) = NavigationTarget(item.Name);
            return type != null && type == pageType && Equals(NormalizeParameter(type, param), parameter);
        }

        private IEnumerable<NavigationViewItem> AllPaneItems()
        {
            if (NavigationView == null) yield break;
            // Lists menu items first, then footer items, each depth-first with a group's children
            // right after the group itself.
            foreach (var item in Flatten(NavigationView.MenuItems.OfType<NavigationViewItem>()))
                yield return item;
            foreach (var item in Flatten(NavigationView.FooterMenuItems.OfType<NavigationViewItem>()))
                yield return item;
        }

        /// <summary>
        /// Depth-first with the parent before its children; the recursion goes as deep as the
        /// groups are nested.
        /// </summary>
        private static IEnumerable<NavigationViewItem> Flatten(IEnumerable<NavigationViewItem> items)
        {
            foreach (var item in items)
            {
                yield return item;
                foreach (var child in Flatten(item.MenuItems.OfType<NavigationViewItem>()))
                    yield return child;
            }
        }

        private static KeyboardAccelerator NewAccelerator(VirtualKey key, VirtualKeyModifiers modifiers, Func<bool> action)
        {
            var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
            // The action's result becomes Handled, so a shortcut that did nothing lets the key go
            // on to other handlers.
            accelerator.Invoked += (s, e) => e.Handled = action();
            return accelerator;
        }

        private void SubscribeAppEvents()
        {
            PrivacyManager.ModeChanged -= OnModeChanged;
            PrivacyManager.ModeChanged += OnModeChanged;
            LicenseService.LicenseStateChanged -= OnLicenseStateChanged;
            LicenseService.LicenseStateChanged += OnLicenseStateChanged;
        }

        private void OnLicenseStateChanged(object sender, EventArgs e)
        {
            // The licence decides what the pane may show (groups, colours and icons, the free
            // playlist cap), so the tree is rebuilt on the UI thread.
            RunOnUi(() => _ = LoadPlaylists());
        }

        /// <summary>
        /// The other mode has its own database: list its playlists, and leave a playlist (and the
        /// back stack) that belonged to the previous one.
        /// </summary>
        private void OnModeChanged()
        {
            RunOnUi(async () =>
            {
                await LoadPlaylists();
                if (Frame == null) return;
                // Only user playlists are left behind; the fixed galleries, factory playlists and
                // Rated exist in both modes.
                if (Frame.Content is TestGalleryPage && IsUserPlaylistName(NavigationService.LastParameterUsed as string))
                    NavigationService.Navigate(typeof(HomePage));
                // Back and forward entries can point at the other mode's playlists, so both stacks
                // are emptied whatever page is shown.
                Frame.BackStack.Clear();
                Frame.ForwardStack.Clear();
                IsBackEnabled = false;
            });
        }

        private void RunOnUi(Action action)
        {
            // The pane's own queue is preferred; when neither queue exists, the action runs on the
            // calling thread.
            var queue = NavigationView?.DispatcherQueue ?? WindowHelper.DispatcherQueue;
            if (queue == null || queue.HasThreadAccess) action();
            else queue.TryEnqueue(() => action());
        }

        // ───────────────────────────── Display mode ─────────────────────────────

        private static CurrentDisplayMode StoredDisplayMode =>
            AppSettings.Values.TryGetValue(DisplayModeKey, out var value)
            && Enum.TryParse<CurrentDisplayMode>(value?.ToString(), out var mode) ? mode : CurrentDisplayMode.LeftMode;

        /// <summary>
        /// Puts the pane in the chosen display mode (left, adapting to the window width, or top);
        /// also restores it after a full screen view folded it away.
        /// </summary>
        public void CheckDisplayMode()
        {
            if (NavigationView == null) return;
            // Left mode uses Auto, so the view picks left, compact or minimal by window width; top
            // mode is fixed.
            NavigationView.PaneDisplayMode = StoredDisplayMode == CurrentDisplayMode.TopMode
                ? NavigationViewPaneDisplayMode.Top
                : NavigationViewPaneDisplayMode.Auto;
            // A top pane has no open or closed state, so the folded start-up only closes a side
            // pane.
            if (KeepPaneFolded && NavigationView.PaneDisplayMode != NavigationViewPaneDisplayMode.Top)
                NavigationView.IsPaneOpen = false;
        }

        private void ToggleDisplayMode()
        {
            // The next mode comes from the stored setting: a stored TopMode gives LeftMode, and a
            // missing or unreadable value counts as LeftMode, so the first toggle gives TopMode.
            var next = StoredDisplayMode == CurrentDisplayMode.TopMode ? CurrentDisplayMode.LeftMode : CurrentDisplayMode.TopMode;
            // The page is told the direction before the setting changes and the pane switches.
            _shellPage?.BeginDisplayModeToggle(next == CurrentDisplayMode.TopMode ? "left->top" : "top->left");
            // Saved before CheckDisplayMode, which reads the setting back to apply it.
            AppSettings.Values.SaveString(DisplayModeKey, next.ToString());
            CheckDisplayMode();
        }

        // ───────────────────────────── Private zone ─────────────────────────────

        /// <summary>The privacy footer: leaves private mode, or asks for the password (or a new one) to enter it.</summary>
        private async Task TogglePrivateModeAsync()
        {
            try
            {
                // In private mode the footer only leaves it; no password is asked.
                if (PrivacyManager.IsPrivate)
                {
                    await PrivacyManager.ExitPrivateAsync();
                    return;
                }

                if (!PrivacyManager.IsPasswordConfigured)
                {
                    // No current-password box is shown, since there is no password to check yet.
                    var (_, password) = await AskPasswordsAsync(
                        "PrivateZoneCreateTitle".GetLocalized("Create the private zone"),
                        "Settings_PrivateModeDescription.Text".GetLocalized("Keep private media in a separate, password-protected zone that stays out of the normal library."),
                        askCurrent: false);
                    if (password != null) await CreatePrivateZoneAsync(password);
                    return;
                }

                var box = new PasswordBox { Header = "PrivateZonePassword".GetLocalized("Password") };
                var error = ErrorText();
                var panel = new StackPanel { Spacing = 8 };
                panel.Children.Add(box);
                panel.Children.Add(error);
                var dialog = NewDialog("LockFooterButton.Content".GetLocalized("Private Zone"), panel,
                    "PrivateZoneEnter".GetLocalized("Enter"));
                // The check runs inside the primary click: a wrong password cancels the close,
                // shows the error, clears the box and puts focus back there, so the dialog returns
                // Primary only after a correct password.
                dialog.PrimaryButtonClick += (s, e) =>
                {
                    if (PrivacyManager.VerifyPassword(box.Password)) return;
                    e.Cancel = true;
                    ShowError(error, "PrivateZoneWrongPassword".GetLocalized("Wrong password."));
                    box.Password = string.Empty;
                    box.Focus(FocusState.Programmatic);
                };
                // TryEnterPrivateAsync checks the password once more before entering.
                if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                    await TryEnterPrivateAsync(box.Password);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("ShellViewModel: private zone switch failed", ex);
            }
        }

        /// <summary>Enters private mode when <paramref name="password"/> is the private zone's password.</summary>
        internal static async Task<bool> TryEnterPrivateAsync(string password)
        {
            if (!PrivacyManager.VerifyPassword(password)) return false;
            await PrivacyManager.EnterPrivateAsync();
            return true;
        }

        /// <summary>Sets the first private zone password and enters private mode.</summary>
        internal static async Task<bool> CreatePrivateZoneAsync(string password)
        {
            // Never overwrites an existing password; changing one goes through
            // ChangePrivatePassword, which needs the current password.
            if (string.IsNullOrEmpty(password) || PrivacyManager.IsPasswordConfigured) return false;
            PrivacyManager.SetPassword(password);
            await PrivacyManager.EnterPrivateAsync();
            return true;
        }

        /// <summary>Replaces the private zone password once the current one is confirmed.</summary>
        internal static bool ChangePrivatePassword(string currentPassword, string newPassword)
        {
            if (string.IsNullOrEmpty(newPassword)) return false;
            // With no password configured, any current password is accepted, so a first one can be
            // set without one.
            if (PrivacyManager.IsPasswordConfigured && !PrivacyManager.VerifyPassword(currentPassword)) return false;
            PrivacyManager.SetPassword(newPassword);
            return true;
        }

        /// <summary>Asks for the current password and a new one, and stores the new one.</summary>
        public async Task ShowChangePasswordDialogAsync()
        {
            try
            {
                var (current, password) = await AskPasswordsAsync(
                    "Settings_ChangePassword.Content".GetLocalized("Change password"), null, PrivacyManager.IsPasswordConfigured);
                if (password == null) return;
                if (!ChangePrivatePassword(current, password)) return;
                await ShowMessageAsync("Settings_ChangePassword.Content".GetLocalized("Change password"),
                    "PrivateZonePasswordChanged".GetLocalized("The password of the private zone was changed."));
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("ShellViewModel: changing the private zone password failed", ex);
            }
        }

        /// <summary>
        /// After confirmation, deletes the private zone (its database, history and password),
        /// leaving private mode first when it is on.
        /// </summary>
        public async Task ConfirmResetPrivateZoneAsync()
        {
            try
            {
                var text = new TextBlock
                {
                    Text = "PrivateZoneResetPrompt".GetLocalized("Delete the private zone? Its library, playlists and history are deleted and its password is removed. The media files themselves are not touched."),
                    TextWrapping = TextWrapping.Wrap,
                };
                var dialog = NewDialog("Settings_ResetZone.Content".GetLocalized("Reset private zone"), text,
                    "PrivateZoneResetButton".GetLocalized("Reset"));
                // Cancel is the default button, so pressing Enter does not delete the zone.
                dialog.DefaultButton = ContentDialogButton.Close;
                if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

                // Leave private mode here, awaited, rather than inside ResetPrivateZone (which blocks on it).
                if (PrivacyManager.IsPrivate) await PrivacyManager.ExitPrivateAsync();
                PrivacyManager.ResetPrivateZone();
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("ShellViewModel: private zone reset failed", ex);
            }
        }

        /// <summary>Asks for a new password twice (and the current one first when asked); nulls when cancelled.</summary>
        private async Task<(string Current, string Password)> AskPasswordsAsync(string title, string description, bool askCurrent)
        {
            var panel = new StackPanel { Spacing = 10, MinWidth = 320 };
            if (!string.IsNullOrEmpty(description))
                panel.Children.Add(new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap, Opacity = 0.85 });
            // The box is created even when it is not shown, so the tuple always has a value; when
            // askCurrent is false that value is the empty box's text.
            var current = new PasswordBox { Header = "PrivateZoneCurrentPassword".GetLocalized("Current password") };
            if (askCurrent) panel.Children.Add(current);
            var first = new PasswordBox { Header = "PrivateZoneNewPassword".GetLocalized("New password") };
            var second = new PasswordBox { Header = "PrivateZoneRepeatPassword".GetLocalized("Repeat the new password") };
            panel.Children.Add(first);
            panel.Children.Add(second);
            var error = ErrorText();
            panel.Children.Add(error);

            var dialog = NewDialog(title, panel, "DialogAcceptText".GetLocalized("OK"));
            dialog.PrimaryButtonClick += (s, e) =>
            {
                string problem = null;
                // The checks run in order and only the first problem found is shown: a wrong
                // current password, then an empty new password, then two different entries.
                if (askCurrent && !PrivacyManager.VerifyPassword(current.Password))
                    problem = "PrivateZoneWrongPassword".GetLocalized("Wrong password.");
                else if (string.IsNullOrEmpty(first.Password))
                    problem = "PrivateZoneEmptyPassword".GetLocalized("Enter a password.");
                else if (first.Password != second.Password)
                    problem = "PrivateZonePasswordsDiffer".GetLocalized("The two passwords are not the same.");
                if (problem == null) return;
                e.Cancel = true;
                ShowError(error, problem);
            };
            // Both values are null on cancel, and callers treat a null Password as cancelled.
            return await dialog.ShowAsync() == ContentDialogResult.Primary
                ? (current.Password, first.Password)
                : (null, null);
        }

        // ───────────────────────────── Playlists in the pane ─────────────────────────────

        /// <summary>A playlist or group as the pane lists it.</summary>
        internal sealed class PaneNode
        {
            public bool IsGroup { get; init; }
            public string Name { get; init; }
            public string Color { get; init; }
            public string Icon { get; init; }
            /// <summary>
            /// Open by default, so nodes made without a stored state, such as playlists or a
            /// just-added item, start expanded.
            /// </summary>
            public bool IsExpanded { get; init; } = true;
            public bool IsTracking { get; init; }
            public string SourcePath { get; init; }
            /// <summary>
            /// Name of the containing group, or null at the top level; used to leave the current
            /// group out of move targets and to walk up the nesting.
            /// </summary>
            public string ParentGroup { get; init; }
            /// <summary>
            /// Position within the container; groups and playlists share this one order.
            /// </summary>
            public int SortOrder { get; init; }
            /// <summary>
            /// Filled only for groups, with their child groups and playlists already sorted.
            /// </summary>
            public List<PaneNode> Children { get; } = new();
        }

        /// <summary>
        /// The pane's playlist tree from the database: groups (nested by their parent) and the
        /// user's playlists (the factory ones have pane items of their own), each level in its
        /// sort order. Without Pro, as in the playlist menus: no groups, no colours or icons, and
        /// only the first <see cref="FreePlaylistLimit"/> playlists.
        /// </summary>
        internal static async Task<List<PaneNode>> GetPaneTreeAsync()
        {
            // Factory playlists are left out because they have fixed pane items of their own;
            // blank names are skipped.
            var playlists = (await DbHelper.GetPlaylistsWithDetails())
                .Where(p => !string.IsNullOrWhiteSpace(p.Playlist) && !PlaylistDefaults.IsDefault(p.Playlist))
                .ToList();
            var groups = await DbHelper.GetPlaylistGroups();
            bool pro = LicenseService.IsPro;
            // Without Pro the group list is emptied and only the first five playlists, in the
            // database's order, are kept.
            if (!pro)
            {
                groups = new List<PlaylistGroupData>();
                playlists = playlists.Take(FreePlaylistLimit).ToList();
            }

            // A parent or group name that names no existing group counts as the top level; a
            // playlist whose group is missing is listed at the root instead of disappearing.
            var groupNames = new HashSet<string>(groups.Where(g => !string.IsNullOrWhiteSpace(g.Name)).Select(g => g.Name), StringComparer.OrdinalIgnoreCase);
            string Container(string parent) => !string.IsNullOrWhiteSpace(parent) && groupNames.Contains(parent) ? parent : null;
            // Names of the groups already placed, so a group is listed only once even when its
            // parent links form a loop.
            var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Builds one level: its groups, each with its own level built recursively, then its
            // playlists, then a single sort.
            List<PaneNode> Level(string container)
            {
                var nodes = new List<PaneNode>();
                foreach (var g in groups.Where(g => !string.IsNullOrWhiteSpace(g.Name)
                    && string.Equals(Container(g.ParentGroupName), container, StringComparison.OrdinalIgnoreCase)))
                {
                    if (!placed.Add(g.Name)) continue; // a parent loop: list each group once
                    var node = new PaneNode
                    {
                        IsGroup = true,
                        Name = g.Name,
                        Color = g.Color,
                        Icon = g.Icon,
                        IsExpanded = g.IsExpanded,
                        ParentGroup = container,
                        SortOrder = g.SortOrder,
                    };
                    node.Children.AddRange(Level(g.Name));
                    nodes.Add(node);
                }
                // Without Pro every playlist's container is forced to null, which puts all
                // playlists at the top level whatever group they are stored in.
                foreach (var p in playlists.Where(p => string.Equals(pro ? Container(p.GroupName) : null, container, StringComparison.OrdinalIgnoreCase)))
                {
                    nodes.Add(new PaneNode
                    {
                        Name = p.Playlist,
                        Color = pro ? p.Color : null,
                        Icon = pro ? p.Icon : null,
                        IsTracking = PlaylistKinds.IsTracking(p),
                        SourcePath = p.SourcePath,
                        ParentGroup = container,
                        SortOrder = p.SortOrder,
                    });
                }
                // Stable: groups before playlists of the same rank, each in database order.
                return nodes.OrderBy(n => n.SortOrder).ToList();
            }

            var tree = Level(null);
            // Groups whose parents form a loop are never reached from the root: list them there.
            foreach (var g in groups.Where(g => !string.IsNullOrWhiteSpace(g.Name)).ToList())
            {
                if (!placed.Add(g.Name)) continue;
                // A group reached only through a loop becomes a root node, and its level is built
                // under it. Example: A's parent is B and B's parent is A, so neither is reached
                // from the root; this loop adds A at the root, Level(A) places B inside it, and B
                // is then skipped here.
                var node = new PaneNode { IsGroup = true, Name = g.Name, Color = g.Color, Icon = g.Icon, IsExpanded = g.IsExpanded, SortOrder = g.SortOrder };
                node.Children.AddRange(Level(g.Name));
                tree.Add(node);
            }
            return tree;
        }

        /// <summary>Lists the playlists and groups in the pane, under the PLAYLISTS header.</summary>
        public async Task LoadPlaylists()
        {
            var nav = NavigationView;
            if (nav == null) return;
            // Taken before the await, because calls can overlap: many callers start a load without
            // awaiting it.
            int version = ++_playlistsVersion;
            List<PaneNode> tree;
            try
            {
                tree = await GetPaneTreeAsync();
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("ShellViewModel: reading the playlists failed", ex);
                // If reading fails, the pane keeps its current items.
                return;
            }
            if (version != _playlistsVersion) return; // a newer load took over

            // Set before any item is removed or inserted, so expand events raised meanwhile are
            // not stored.
            _buildingPane = true;
            try
            {
                // Only playlist and group items are removed; fixed items and the header stay where
                // they are.
                foreach (var old in nav.MenuItems.OfType<NavigationViewItem>().Where(IsPlaylistOrGroupItem).ToList())
                    nav.MenuItems.Remove(old);
                _paneNodes.Clear();

                // Root nodes go in one after another, starting where RootInsertIndex finds room.
                int index = RootInsertIndex();
                foreach (var node in tree)
                    nav.MenuItems.Insert(index++, BuildPaneItem(node));
            }
            finally
            {
                _buildingPane = false;
            }

            // The rebuilt items are new objects, so the selection is set again for the page being
            // shown.
            if (Frame?.Content != null)
                SyncSelection(Frame.Content.GetType(), NavigationService.LastParameterUsed);
            RefreshPaneVisualStateSoon();
        }

        /// <summary>
        /// Adds a just-created playlist to the pane (inside its group when it has one) without
        /// reading every playlist again.
        /// </summary>
        public void AddNewPlaylistNavigationItem(string name, string color, string icon, string groupName)
        {
            var nav = NavigationView;
            if (nav == null || string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            // Without Pro, or when the name is already listed, the whole pane is reloaded instead
            // of adding one item.
            if (!LicenseService.IsPro || FindPaneItem(name, false) != null)
            {
                _ = LoadPlaylists(); // the free list is capped, and a listed name is refreshed instead
                return;
            }

            NavigationViewItem group = null;
            if (!string.IsNullOrWhiteSpace(groupName))
            {
                group = FindPaneItem(groupName.Trim(), true);
                // A group that is not in the pane also leads to a full reload.
                if (group == null)
                {
                    _ = LoadPlaylists();
                    return;
                }
            }

            var item = BuildPaneItem(new PaneNode
            {
                Name = name,
                Color = color,
                Icon = icon,
                ParentGroup = group?.DataContext as string,
            });
            if (group != null)
            {
                group.MenuItems.Add(item);
                // The group is opened so the new playlist can be seen.
                group.IsExpanded = true;
            }
            else
            {
                nav.MenuItems.Insert(RootInsertIndex(), item);
            }
            RefreshPaneVisualStateSoon();
        }

        private static bool IsPlaylistOrGroupItem(NavigationViewItem item) =>
            item.Tag is string tag && (tag == Constants.PlaylistTag || tag == GroupTag);

        /// <summary>Where the next root playlist goes: after the last one, else right after the header.</summary>
        private int RootInsertIndex()
        {
            var items = NavigationView.MenuItems;
            // Searches from the end, so the first hit is the last playlist, group or header.
            // Example: with the header at 1 and playlists at 2 and 3 followed by fixed items, the
            // result is 4. With neither a header nor any playlist, the item goes at the end.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                if (items[i] is NavigationViewItem item && (IsPlaylistOrGroupItem(item) || item.Name == "PlaylistsHeaderItem"))
                    return i + 1;
            }
            return items.Count;
        }

        /// <summary>
        /// Finds playlists or groups at any depth, comparing names without case.
        /// </summary>
        private NavigationViewItem FindPaneItem(string name, bool isGroup) =>
            AllPaneItems().FirstOrDefault(i => i.Tag as string == (isGroup ? GroupTag : Constants.PlaylistTag)
                && string.Equals(i.DataContext as string, name, StringComparison.OrdinalIgnoreCase));

        private NavigationViewItem BuildPaneItem(PaneNode node)
        {
            // Nodes without a colour or icon get the defaults; a group without an icon gets
            // GroupGlyph.
            var color = string.IsNullOrEmpty(node.Color) ? PlaylistColors.DefaultHex : node.Color;
            var glyph = !string.IsNullOrEmpty(node.Icon) ? node.Icon : node.IsGroup ? GroupGlyph : PlaylistColors.DefaultIcon;
            var item = new NavigationViewItem
            {
                Content = node.Name,
                DataContext = node.Name,
                Tag = node.IsGroup ? GroupTag : Constants.PlaylistTag,
                Icon = new FontIcon { Glyph = glyph, Foreground = PlaylistColors.Brush(color) },
                CanDrag = LicenseService.IsPro, // the free list hides the groups: no moving between them
                AllowDrop = LicenseService.IsPro,
            };
            // The tooltip repeats the name; a tracking list's tooltip is replaced below by one
            // that names the followed folder.
            ToolTipService.SetToolTip(item, node.Name);

            if (node.IsGroup)
            {
                // Invoking a group opens or closes it rather than selecting it.
                item.SelectsOnInvoked = false;
                foreach (var child in node.Children)
                    item.MenuItems.Add(BuildPaneItem(child));
                // Set after the children have been added; LoadPlaylists builds with _buildingPane
                // true, so this state is not written back.
                item.IsExpanded = node.IsExpanded;
            }
            else if (node.IsTracking)
            {
                ToolTipService.SetToolTip(item, string.Format(
                    "TrackingListFollowsFormat".GetLocalized("{0} (follows {1})"), node.Name, node.SourcePath));
                if (AppSettings.ShowTrackingListIndicator)
                    item.InfoBadge = new InfoBadge { IconSource = new FontIconSource { Glyph = TrackingGlyph } };
                // The tint is the list's colour at alpha 0x30.
                if (AppSettings.ShowTrackingListTint && PlaylistColors.TryParseColor(color, out var tint))
                    item.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x30, tint.R, tint.G, tint.B));
            }

            item.RightTapped += PaneItem_RightTapped;
            item.DragStarting += PaneItem_DragStarting;
            item.DragOver += PaneItem_DragOver;
            item.DragLeave += PaneItem_DragLeave;
            item.Drop += PaneItem_Drop;
            item.DropCompleted += PaneItem_DropCompleted;
            // Recorded so the menus and drag handlers can find the node for this item.
            _paneNodes[item] = node;
            return item;
        }

        private void RefreshPaneVisualStateSoon()
        {
            // Queued on the dispatcher, so the page's refresh runs after the current work on the
            // UI thread.
            NavigationView?.DispatcherQueue?.TryEnqueue(() => _shellPage?.RefreshPaneItemsVisualState());
        }

        private void NavigationView_Expanding(NavigationView sender, NavigationViewItemExpandingEventArgs args)
        {
            // Only group items store their open state, and only outside a pane build.
            if (!_buildingPane && args.ExpandingItemContainer is { } item && item.Tag as string == GroupTag && item.DataContext is string name)
                _ = DbHelper.SetGroupExpanded(name, true);
        }

        private void NavigationView_Collapsed(NavigationView sender, NavigationViewItemCollapsedEventArgs args)
        {
            if (!_buildingPane && args.CollapsedItemContainer is { } item && item.Tag as string == GroupTag && item.DataContext is string name)
                _ = DbHelper.SetGroupExpanded(name, false);
        }

        // ───────────────────────────── Menus ─────────────────────────────

        /// <summary>The PLAYLISTS header's menu: new playlist, tracking list or group; open or close every group.</summary>
        public MenuFlyout BuildPlaylistsHeaderMenu()
        {
            var menu = new MenuFlyout();
            menu.Items.Add(MenuItem("NewPlaylist.Text".GetLocalized("New playlist..."), "\uE710", () => _ = PromptCreateNewPlaylist()));
            menu.Items.Add(MenuItem("NewTrackingList".GetLocalized("New tracking list..."), TrackingGlyph, () => _ = PromptCreateTrackingPlaylist()));
            menu.Items.Add(MenuItem("NewGroup".GetLocalized("New group"), "\uE8F4", () => _ = PromptCreateNewGroup()));

            // The group items are collected when the menu is built, and the open-all and close-all
            // items act on exactly those.
            var groups = AllPaneItems().Where(i => i.Tag as string == GroupTag).ToList();
            if (groups.Count > 0)
            {
                menu.Items.Add(new MenuFlyoutSeparator());
                menu.Items.Add(MenuItem("ExpandAllGroups".GetLocalized("Open all groups"), "\uE70D", () => SetGroupsExpanded(groups, true)));
                menu.Items.Add(MenuItem("CollapseAllGroups".GetLocalized("Close all groups"), "\uE70E", () => SetGroupsExpanded(groups, false)));
            }
            return menu;
        }

        /// <summary>
        /// Each group is opened or closed in the view and its state is stored in the database.
        /// </summary>
        private static void SetGroupsExpanded(IEnumerable<NavigationViewItem> groups, bool expanded)
        {
            foreach (var group in groups)
            {
                group.IsExpanded = expanded;
                if (group.DataContext is string name) _ = DbHelper.SetGroupExpanded(name, expanded);
            }
        }

        private void PaneItem_RightTapped(object sender, RightTappedRoutedEventArgs e)
        {
            // Items without a node, such as fixed items, get no menu and the event is left
            // unhandled.
            if (sender is not NavigationViewItem item || !_paneNodes.TryGetValue(item, out var node)) return;
            e.Handled = true;
            var menu = node.IsGroup ? BuildGroupMenu(node) : BuildPlaylistMenu(node);
            menu.ShowAt(item, e.GetPosition(item));
        }

        private MenuFlyout BuildPlaylistMenu(PaneNode node)
        {
            var menu = new MenuFlyout();
            menu.Items.Add(MenuItem("RenamePlaylist".GetLocalized("Rename..."), "\uE8AC", () => _ = PromptRenamePlaylist(node.Name)));
            menu.Items.Add(MenuItem("PlaylistAppearance".GetLocalized("Colour and icon..."), "\uE790", () => _ = PromptAppearanceAsync(node)));
            if (node.IsTracking)
                menu.Items.Add(MenuItem("TrackingListChangeFolder".GetLocalized("Follow another folder..."), "\uE8DA", () => _ = PromptTrackingFolderAsync(node.Name)));
            AddMoveItems(menu, node);
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(MenuItem("DeletePlaylist".GetLocalized("Delete list"), "\uE74D", () => _ = PromptDeleteAsync(node)));
            return menu;
        }

        private MenuFlyout BuildGroupMenu(PaneNode node)
        {
            var menu = new MenuFlyout();
            menu.Items.Add(MenuItem("NewPlaylistInGroup".GetLocalized("New playlist here..."), "\uE710", () => _ = PromptCreateNewPlaylist(node.Name)));
            menu.Items.Add(MenuItem("NewSubgroup".GetLocalized("New group here..."), "\uE8F4", () => _ = PromptCreateNewGroup(node.Name)));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(MenuItem("RenameGroup".GetLocalized("Rename..."), "\uE8AC", () => _ = PromptRenameGroupAsync(node.Name)));
            menu.Items.Add(MenuItem("PlaylistAppearance".GetLocalized("Colour and icon..."), "\uE790", () => _ = PromptAppearanceAsync(node)));
            AddMoveItems(menu, node);
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(MenuItem("DeleteGroup".GetLocalized("Delete group"), "\uE74D", () => _ = PromptDeleteAsync(node)));
            return menu;
        }

        /// <summary>Move up, move down, and (with groups) move to another group or to the top level.</summary>
        private void AddMoveItems(MenuFlyout menu, PaneNode node)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(MenuItem("MoveUp".GetLocalized("Move up"), "\uE74A", () => _ = MoveAsync(node.Name, node.IsGroup, true)));
            menu.Items.Add(MenuItem("MoveDown".GetLocalized("Move down"), "\uE74B", () => _ = MoveAsync(node.Name, node.IsGroup, false)));

            // Move targets are every listed group except the node's current container and, for a
            // group, itself and every group inside it, since moving a group into its own subtree
            // would make a loop.
            var targets = AllPaneItems()
                .Where(i => i.Tag as string == GroupTag && _paneNodes.TryGetValue(i, out var g)
                    && !string.Equals(g.Name, node.ParentGroup, StringComparison.OrdinalIgnoreCase)
                    && !(node.IsGroup && IsSameOrInside(g, node.Name)))
                .Select(i => i.DataContext as string)
                .ToList();
            // A top-level node with no target group gets no submenu; a node inside a group always
            // gets "No group".
            if (targets.Count == 0 && node.ParentGroup == null) return;

            var moveTo = new MenuFlyoutSubItem { Text = "MoveToGroup".GetLocalized("Move to group"), Icon = new FontIcon { Glyph = GroupGlyph } };
            if (node.ParentGroup != null)
                moveTo.Items.Add(MenuItem("MoveToRoot".GetLocalized("No group"), null, () => _ = MoveToGroupAsync(node.Name, node.IsGroup, null)));
            foreach (var target in targets)
                moveTo.Items.Add(MenuItem(target, GroupGlyph, () => _ = MoveToGroupAsync(node.Name, node.IsGroup, target)));
            menu.Items.Add(moveTo);
        }

        /// <summary>True when <paramref name="group"/> is the group <paramref name="ancestor"/> or lies inside it.</summary>
        private bool IsSameOrInside(PaneNode group, string ancestor)
        {
            // Walks up from the group through ParentGroup names, looking up each parent among the
            // pane's nodes, and stops at the top level or at a parent that is not in the pane.
            // Example: with C in B in A, IsSameOrInside(C, "A") checks C, then B, then A, and
            // returns true.
            for (var g = group; g != null; g = _paneNodes.Values.FirstOrDefault(n => n.IsGroup && string.Equals(n.Name, g.ParentGroup, StringComparison.OrdinalIgnoreCase)))
            {
                if (string.Equals(g.Name, ancestor, StringComparison.OrdinalIgnoreCase)) return true;
                if (g.ParentGroup == null) break;
            }
            return false;
        }

        private static MenuFlyoutItem MenuItem(string text, string glyph, Action onClick)
        {
            var item = new MenuFlyoutItem { Text = text };
            // A null glyph leaves the menu item without an icon.
            if (glyph != null) item.Icon = new FontIcon { Glyph = glyph };
            item.Click += (s, e) => onClick();
            return item;
        }

        // ───────────────────────────── Drag and drop in the pane ─────────────────────────────

        private enum DropPlace { Before, After, Into }

        private void PaneItem_DragStarting(UIElement sender, DragStartingEventArgs args)
        {
            // Items not made by BuildPaneItem cannot be dragged.
            if (sender is not NavigationViewItem item || !_paneNodes.TryGetValue(item, out var node))
            {
                args.Cancel = true;
                return;
            }
            // Kept here because the drop handlers work with nodes, while the data package carries
            // only the name.
            _dragged = node;
            args.Data.SetText(node.Name);
            args.Data.RequestedOperation = DataPackageOperation.Move;
            args.AllowedOperations = DataPackageOperation.Move;
        }

        private void PaneItem_DragOver(object sender, DragEventArgs e)
        {
            // Files dragged in from outside are left to the shell (it opens them).
            if (_dragged == null || sender is not NavigationViewItem item || !_paneNodes.TryGetValue(item, out var target)) return;
            e.Handled = true;
            // A refused target shows no indicator and declines the move.
            if (!CanDrop(_dragged, target))
            {
                e.AcceptedOperation = DataPackageOperation.None;
                _shellPage?.HideDropIndicator();
                return;
            }

            e.AcceptedOperation = DataPackageOperation.Move;
            // The caption and glyph are hidden, so the drop indicator is the only feedback.
            e.DragUIOverride.IsCaptionVisible = false;
            e.DragUIOverride.IsGlyphVisible = false;
            var place = DropPlaceOf(item, target, e);
            if (place == DropPlace.Into) _shellPage?.HideDropIndicator();
            else _shellPage?.ShowDropIndicator(item, place == DropPlace.Before);
        }

        private void PaneItem_DragLeave(object sender, DragEventArgs e)
        {
            if (_dragged != null) _shellPage?.HideDropIndicator();
        }

        private async void PaneItem_Drop(object sender, DragEventArgs e)
        {
            if (_dragged == null || sender is not NavigationViewItem item || !_paneNodes.TryGetValue(item, out var target)) return;
            e.Handled = true;
            // Cleared before the awaits below, so a later drag cannot pick up this node.
            var source = _dragged;
            _dragged = null;
            _shellPage?.HideDropIndicator();
            // Checked again at drop time; a refused drop does nothing.
            if (!CanDrop(source, target)) return;

            try
            {
                var place = DropPlaceOf(item, target, e);
                // Into puts the source at the end of the group; Before and After place it next to
                // the target inside the target's container.
                if (place == DropPlace.Into)
                    await MoveToGroupAsync(source.Name, source.IsGroup, target.Name);
                else
                    await ReorderAsync(source.IsGroup, source.Name, target.IsGroup, target.Name, place == DropPlace.After, target.ParentGroup);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("ShellViewModel: pane drop failed", ex);
            }
        }

        private void PaneItem_DropCompleted(UIElement sender, DropCompletedEventArgs args)
        {
            // Raised on the drag source when the drag ends, dropped or not, so an abandoned drag
            // leaves no node or indicator behind.
            _dragged = null;
            _shellPage?.HideDropIndicator();
        }

        private bool CanDrop(PaneNode source, PaneNode target)
        {
            if (ReferenceEquals(source, target)) return false;
            // A group cannot be dropped on itself or on any group inside it, whatever place the
            // pointer picks.
            if (source.IsGroup && target.IsGroup && IsSameOrInside(target, source.Name)) return false;
            // Nor can it go next to a playlist whose container lies inside the dragged group,
            // which would also put the group within itself; playlists can be dropped anywhere
            // else.
            if (source.IsGroup && !target.IsGroup && target.ParentGroup != null
                && _paneNodes.Values.FirstOrDefault(n => n.IsGroup && string.Equals(n.Name, target.ParentGroup, StringComparison.OrdinalIgnoreCase)) is { } parent
                && IsSameOrInside(parent, source.Name)) return false;
            return true;
        }

        /// <summary>Upper part: before; lower part: after; the middle of a group's own row: into it.</summary>
        private static DropPlace DropPlaceOf(NavigationViewItem item, PaneNode target, DragEventArgs e)
        {
            // Example with a 40-pixel row: over a group, y below 10 means Before, 10 to 30 means
            // Into, and above 30 means After, or Into when the group is open with children, since
            // After would then fall among them; over a playlist, the split is at 20.
            double rowHeight = FindRowHeight(item);
            double y = e.GetPosition(item).Y;
            if (target.IsGroup)
            {
                if (y < rowHeight * 0.25) return DropPlace.Before;
                if (y <= rowHeight * 0.75) return DropPlace.Into;
                return item.IsExpanded && item.MenuItems.Count > 0 ? DropPlace.Into : DropPlace.After;
            }
            return y < rowHeight / 2 ? DropPlace.Before : DropPlace.After;
        }

        /// <summary>Height of the item's own row (an open group's item also holds its children).</summary>
        private static double FindRowHeight(NavigationViewItem item)
        {
            // The presenter is the row itself, so its height leaves out an open group's children.
            var presenter = FindDescendant<NavigationViewItemPresenter>(item);
            if (presenter != null && presenter.ActualHeight > 0) return presenter.ActualHeight;
            // 40 is used when nothing has been measured yet, or when the item holds children that
            // its own height would include.
            return item.ActualHeight > 0 && item.MenuItems.Count == 0 ? item.ActualHeight : 40;
        }

        private static T FindDescendant<T>(DependencyObject parent) where T : DependencyObject
        {
            // Depth-first, returning the first match in child order.
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found) return found;
                var deeper = FindDescendant<T>(child);
                if (deeper != null) return deeper;
            }
            return null;
        }

        // ───────────────────────────── Playlist and group changes ─────────────────────────────

        private static bool IsUserPlaylistName(string name) =>
            !string.IsNullOrWhiteSpace(name)
            && name != HomeGallery && name != HistoryGallery && name != LibraryGallery
            && !PlaylistDefaults.IsDefault(name) && !PlaylistViewModel.IsRated(name);

        /// <summary>Why <paramref name="name"/> cannot name a playlist (null when it can); <paramref name="currentName"/> is the playlist being renamed.</summary>
        internal static async Task<string> ValidatePlaylistNameAsync(string name, string currentName = null)
        {
            name = name?.Trim();
            if (string.IsNullOrEmpty(name))
                return "PlaylistNameEmpty".GetLocalized("Enter a name.");
            // Reserved: any name with the gallery keys' prefix, any factory playlist name, and any
            // spelling of Rated, single star playlist names included.
            if (name.StartsWith("__prisarix_", StringComparison.OrdinalIgnoreCase) || PlaylistDefaults.IsDefault(name) || PlaylistViewModel.IsRated(name))
                return "PlaylistNameReserved".GetLocalized("This name is reserved.");
            // Keeping the current name, or only changing its case, passes without the duplicate
            // check; for example "mix" renamed to "Mix".
            if (currentName != null && string.Equals(name, currentName.Trim(), StringComparison.OrdinalIgnoreCase))
                return null;
            var existing = await DbHelper.GetPlaylists();
            // Existing names are compared trimmed and without case.
            if (existing.Any(p => string.Equals(p?.Trim(), name, StringComparison.OrdinalIgnoreCase)))
                return "PlaylistNameExists".GetLocalized("A list with this name already exists.");
            return null;
        }

        /// <summary>Why <paramref name="name"/> cannot name a group (null when it can).</summary>
        internal static async Task<string> ValidateGroupNameAsync(string name, string currentName = null)
        {
            name = name?.Trim();
            if (string.IsNullOrEmpty(name))
                return "PlaylistNameEmpty".GetLocalized("Enter a name.");
            if (currentName != null && string.Equals(name, currentName.Trim(), StringComparison.OrdinalIgnoreCase))
                return null;
            var groups = await DbHelper.GetPlaylistGroups();
            if (groups.Any(g => string.Equals(g.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase)))
                return "GroupNameExists".GetLocalized("A group with this name already exists.");
            return null;
        }

        /// <summary>True when the free version may add another playlist.</summary>
        internal static async Task<bool> CanAddPlaylistAsync()
        {
            if (LicenseService.IsPro) return true;
            var names = await DbHelper.GetPlaylists();
            // Counts only user playlists: with five already, the free version is refused a sixth.
            return names.Count(n => !string.IsNullOrWhiteSpace(n) && !PlaylistDefaults.IsDefault(n)) < FreePlaylistLimit;
        }

        internal async Task<bool> CreatePlaylistAsync(string name, string color, string icon, string groupName)
        {
            // Validated again here, after the dialog's check, so direct callers get the same
            // rules.
            if (await ValidatePlaylistNameAsync(name) != null || !await CanAddPlaylistAsync()) return false;
            name = name.Trim();
            groupName = string.IsNullOrWhiteSpace(groupName) ? null : groupName.Trim();
            await DbHelper.CreatePlaylistOnly(name, color, icon, groupName);
            // The pane item is added in place rather than by a full reload, and MediaContextMenu
            // is told about the new playlist.
            AddNewPlaylistNavigationItem(name, color, icon, groupName);
            MediaContextMenu.NotifyPlaylistItemsChanged(name);
            return true;
        }

        internal async Task<bool> CreateTrackingPlaylistAsync(string name, string folder, string color, string icon, string groupName)
        {
            if (await ValidatePlaylistNameAsync(name) != null || await ValidateTrackingFolderAsync(folder) != null
                || !await CanAddPlaylistAsync()) return false;
            groupName = string.IsNullOrWhiteSpace(groupName) ? null : groupName.Trim();
            // A false result from the database leaves the pane unchanged.
            if (!await DbHelper.CreateTrackingPlaylistAsync(name.Trim(), folder.Trim(), color, icon, groupName)) return false;
            // A full reload rather than AddNewPlaylistNavigationItem, whose node carries no
            // tracking flag or source path, so the list gets its tracking badge, tint and tooltip.
            await LoadPlaylists();
            MediaContextMenu.NotifyPlaylistItemsChanged(name.Trim());
            return true;
        }

        /// <summary>Why <paramref name="folder"/> cannot be followed by a new tracking list (null when it can).</summary>
        internal static async Task<string> ValidateTrackingFolderAsync(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder.Trim()))
                return "TrackingListNoFolder".GetLocalized("Choose an existing folder.");
            // A folder can be followed by only one tracking list; the message names the list that
            // already follows it.
            var follower = await DbHelper.FindTrackingPlaylistForFolderAsync(folder.Trim());
            if (follower != null)
                return string.Format("TrackingListFolderTakenFormat".GetLocalized("The list '{0}' already follows this folder."), follower);
            return null;
        }

        internal async Task<bool> CreateGroupAsync(string name, string color, string icon, string parentGroup)
        {
            // Groups need Pro even when this is called directly.
            if (!LicenseService.IsPro || await ValidateGroupNameAsync(name) != null) return false;
            await DbHelper.CreatePlaylistGroup(name.Trim(), color, icon, string.IsNullOrWhiteSpace(parentGroup) ? null : parentGroup.Trim());
            await LoadPlaylists();
            return true;
        }

        internal async Task<bool> RenamePlaylistAsync(string oldName, string newName)
        {
            if (!IsUserPlaylistName(oldName)) return false;
            newName = newName?.Trim();
            // An unchanged name, with the same case, counts as success with no work; a change of
            // case alone goes on to the database.
            if (string.Equals(oldName, newName, StringComparison.Ordinal)) return true;
            if (await ValidatePlaylistNameAsync(newName, oldName) != null) return false;

            await DbHelper.RenamePlaylist(oldName, newName);
            // Home's custom playlist sections are kept by name, so the section moves to the new
            // name along with its hidden state.
            if (HomeSections.GetCustomPlaylists().Contains(oldName, StringComparer.OrdinalIgnoreCase))
            {
                // Visibility is read under the old key before the entry is removed, and only a
                // hidden state is written under the new key.
                bool visible = HomeSections.IsVisible("HomeShowPlaylist_" + oldName);
                HomeSections.RemoveCustomPlaylist(oldName);
                HomeSections.AddCustomPlaylist(newName);
                if (!visible) HomeSections.SetVisible("HomeShowPlaylist_" + newName, false);
            }

            await LoadPlaylists();
            // Both the old and the new name are announced.
            MediaContextMenu.NotifyPlaylistItemsChanged(oldName);
            MediaContextMenu.NotifyPlaylistItemsChanged(newName);
            ReplacePlaylistPages(oldName, newName);
            return true;
        }

        internal async Task<bool> RenameGroupAsync(string oldName, string newName)
        {
            newName = newName?.Trim();
            // The new group name is validated against the old one before the unchanged check.
            if (string.IsNullOrWhiteSpace(oldName) || await ValidateGroupNameAsync(newName, oldName) != null) return false;
            if (string.Equals(oldName, newName, StringComparison.Ordinal)) return true;

            await DbHelper.RenamePlaylistGroup(oldName, newName);
            await LoadPlaylists();
            return true;
        }

        internal async Task DeletePlaylistAsync(string name)
        {
            if (!IsUserPlaylistName(name)) return;
            // The playlist and its custom order are removed separately, and Home's section for it
            // goes too.
            await DbHelper.RemovePlaylist(name);
            await DbHelper.RemovePlaylistCustomOrder(name);
            if (HomeSections.GetCustomPlaylists().Contains(name, StringComparer.OrdinalIgnoreCase))
                HomeSections.RemoveCustomPlaylist(name);
            await LoadPlaylists();
            MediaContextMenu.NotifyPlaylistItemsChanged(name);
            // Stack entries for the deleted playlist are dropped, and a page showing it goes Home.
            ReplacePlaylistPages(name, null);
        }

        /// <summary>Deletes a group; its playlists and groups move, in their order, to the group's parent.</summary>
        internal async Task DeleteGroupAsync(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            await DbHelper.DeletePlaylistGroup(name);
            await LoadPlaylists();
        }

        internal async Task SetAppearanceAsync(string name, bool isGroup, string color, string icon)
        {
            if (isGroup) await DbHelper.UpdatePlaylistGroupCustomization(name, color, icon);
            else await DbHelper.UpdatePlaylistAppearance(name, color, icon);
            await LoadPlaylists();
            // Only playlist changes are announced.
            if (!isGroup) MediaContextMenu.NotifyPlaylistItemsChanged(name);
        }

        /// <summary>Puts a playlist or group at the end of <paramref name="groupName"/> (null: the top level).</summary>
        internal async Task MoveToGroupAsync(string name, bool isGroup, string groupName)
        {
            // A blank group name means the top level.
            await DbHelper.ReorderUnifiedItem(isGroup ? "GROUP" : "PLAYLIST", name, null, null, true,
                string.IsNullOrWhiteSpace(groupName) ? null : groupName);
            await LoadPlaylists();
        }

        /// <summary>Swaps a playlist or group with its neighbour above or below (groups and playlists share one order).</summary>
        internal async Task MoveAsync(string name, bool isGroup, bool up)
        {
            // Without Pro every playlist sits at the top level of the pane tree, so its neighbours
            // there need not be its real siblings; the database's own order move is used instead.
            if (!LicenseService.IsPro && !isGroup)
            {
                // The free list shows no groups: move within the playlist's own group, which it keeps.
                await DbHelper.MovePlaylistOrder(name, up);
                await LoadPlaylists();
                return;
            }
            // The tree is read fresh, so the neighbour is the current one rather than the one
            // there was when the menu opened.
            var siblings = FindSiblings(await GetPaneTreeAsync(), name, isGroup);
            if (siblings == null) return;
            int index = siblings.FindIndex(n => n.IsGroup == isGroup && string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
            // Example: with siblings [G1, P1, P2], moving P2 up gives index 2 and other 1, so P2
            // goes before P1, and moving P1 down puts it after P2; moving the first item up or the
            // last down does nothing.
            int other = up ? index - 1 : index + 1;
            if (index < 0 || other < 0 || other >= siblings.Count) return;
            var neighbour = siblings[other];
            // insertAfter is !up: moving up inserts before the neighbour and moving down inserts
            // after it, inside the node's own container.
            await ReorderAsync(isGroup, siblings[index].Name, neighbour.IsGroup, neighbour.Name, !up, siblings[index].ParentGroup);
        }

        private static List<PaneNode> FindSiblings(List<PaneNode> level, string name, bool isGroup)
        {
            // Returns the whole level that holds the node, searching groups depth-first.
            if (level.Any(n => n.IsGroup == isGroup && string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase))) return level;
            foreach (var group in level.Where(n => n.IsGroup))
            {
                var found = FindSiblings(group.Children, name, isGroup);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Places a playlist or group before or after another one inside <paramref name="containerGroup"/>.</summary>
        internal async Task ReorderAsync(bool sourceIsGroup, string sourceName, bool targetIsGroup, string targetName, bool insertAfter, string containerGroup)
        {
            await DbHelper.ReorderUnifiedItem(sourceIsGroup ? "GROUP" : "PLAYLIST", sourceName,
                targetIsGroup ? "GROUP" : "PLAYLIST", targetName, insertAfter, containerGroup);
            await LoadPlaylists();
        }

        /// <summary>
        /// A renamed (or deleted, <paramref name="newName"/> null) playlist: the page showing it
        /// follows the new name (or goes Home), and the back stack forgets the old one.
        /// </summary>
        private void ReplacePlaylistPages(string oldName, string newName)
        {
            var frame = Frame;
            if (frame == null) return;
            bool Shows(PageStackEntry entry) => entry.SourcePageType == typeof(TestGalleryPage)
                && string.Equals(entry.Parameter as string, oldName, StringComparison.OrdinalIgnoreCase);
            foreach (var stack in new[] { frame.BackStack, frame.ForwardStack })
            {
                // Walks backwards so RemoveAt does not shift entries that have not been visited
                // yet.
                for (int i = stack.Count - 1; i >= 0; i--)
                {
                    if (!Shows(stack[i])) continue;
                    if (newName == null) stack.RemoveAt(i);
                    else stack[i] = new PageStackEntry(stack[i].SourcePageType, newName, stack[i].NavigationTransitionInfo);
                }
            }
            // Removed entries can empty the back stack, so the button state is refreshed.
            IsBackEnabled = NavigationService.CanGoBack;

            // A page showing the old name is replaced by navigating to the new name, or to Home
            // after a delete.
            if (frame.Content is TestGalleryPage
                && string.Equals(NavigationService.LastParameterUsed as string, oldName, StringComparison.OrdinalIgnoreCase))
            {
                if (newName != null) NavigationService.Navigate(typeof(TestGalleryPage), newName);
                else NavigationService.Navigate(typeof(HomePage));
            }
        }

        // ───────────────────────────── Dialogs ─────────────────────────────

        private ContentDialog NewDialog(string title, object content, string primaryText)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = content,
                PrimaryButtonText = primaryText,
                CloseButtonText = "ContentDialogCancelText".GetLocalized("Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = DialogRoot,
            };
            // DialogHelper.Apply is run on every dialog before it is shown.
            DialogHelper.Apply(dialog);
            return dialog;
        }

        private async Task ShowMessageAsync(string title, string text)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                CloseButtonText = "DialogAcceptText".GetLocalized("OK"),
                XamlRoot = DialogRoot,
            };
            DialogHelper.Apply(dialog);
            await dialog.ShowAsync();
        }

        /// <summary>
        /// Hidden until ShowError gives it text.
        /// </summary>
        private static TextBlock ErrorText() => new()
        {
            Visibility = Visibility.Collapsed,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 99, 99)),
        };

        private static void ShowError(TextBlock error, string text)
        {
            error.Text = text;
            error.Visibility = Visibility.Visible;
        }

        /// <summary>Keeps the dialog open, showing the problem, while <paramref name="validate"/> finds one.</summary>
        private static void ValidateOnPrimary(ContentDialog dialog, TextBlock error, Func<Task<string>> validate)
        {
            // The async handler takes a deferral, so the dialog waits for the validation before
            // deciding whether to close.
            dialog.PrimaryButtonClick += async (s, e) =>
            {
                var deferral = e.GetDeferral();
                try
                {
                    var problem = await validate();
                    if (problem != null)
                    {
                        e.Cancel = true;
                        ShowError(error, problem);
                    }
                }
                finally
                {
                    // Completed in finally, so a failing validation still lets the dialog go on.
                    deferral.Complete();
                }
            };
        }

        private static TextBox NameBox(string header, string text = null)
        {
            var box = new TextBox { Header = header, Text = text ?? string.Empty };
            // Focus and selection wait for Loaded, when the box is in the dialog's tree; selecting
            // everything lets typing replace a name given for a rename.
            box.Loaded += (s, e) =>
            {
                box.Focus(FocusState.Programmatic);
                box.SelectAll();
            };
            return box;
        }

        /// <summary>The group choice of the new-item dialogs: "No group" and every group (Pro only).</summary>
        private async Task<ComboBox> GroupComboAsync(string selected)
        {
            // Returns no combo without Pro or without any group; callers then leave it out.
            if (!LicenseService.IsPro) return null;
            var groups = await DbHelper.GetPlaylistGroups();
            if (groups.Count == 0) return null;
            var combo = new ComboBox { Header = "MoveToGroup".GetLocalized("Group"), HorizontalAlignment = HorizontalAlignment.Stretch };
            combo.Items.Add("MoveToRoot".GetLocalized("No group"));
            foreach (var g in groups.Where(g => !string.IsNullOrWhiteSpace(g.Name)))
                combo.Items.Add(g.Name);
            // Looks for the name among the groups, skipping "No group" at index 0; no match gives
            // IndexOf(null) = -1, which is raised to 0 below. Example: "Films" with items [No
            // group, Music, Films] gives 2.
            int index = selected == null ? 0 : combo.Items.IndexOf(combo.Items.OfType<string>().Skip(1)
                .FirstOrDefault(n => string.Equals(n, selected, StringComparison.OrdinalIgnoreCase)));
            combo.SelectedIndex = Math.Max(0, index);
            return combo;
        }

        /// <summary>
        /// Index 0 is "No group", so it and an empty selection both mean no group.
        /// </summary>
        private static string SelectedGroup(ComboBox combo) =>
            combo == null || combo.SelectedIndex <= 0 ? null : combo.SelectedItem as string;

        private Task ShowProDialogAsync(string feature) => ProFeatureDialog.ShowAsync(DialogRoot, feature);

        /// <summary>Asks for a new playlist's name, group and (with Pro) colour and icon, and creates it.</summary>
        public async Task PromptCreateNewPlaylist(string groupName = null)
        {
            try
            {
                if (!await CanAddPlaylistAsync())
                {
                    await ShowProDialogAsync("ProFeature_UnlimitedPlaylists".GetLocalized("Unlimited playlists"));
                    return;
                }

                var box = NameBox("PlaylistName".GetLocalized("Name"));
                var combo = await GroupComboAsync(groupName);
                // Defaults used if the picker is never touched; its callback overwrites them.
                string color = PlaylistColors.DefaultHex, icon = PlaylistColors.DefaultIcon;
                var panel = new StackPanel { Spacing = 10, MinWidth = 340 };
                panel.Children.Add(box);
                if (combo != null) panel.Children.Add(combo);
                if (LicenseService.IsPro)
                    panel.Children.Add(PlaylistColors.BuildAppearancePicker((c, i) => { color = c; icon = i; }, color, icon));
                var error = ErrorText();
                panel.Children.Add(error);

                var dialog = NewDialog("NewList".GetLocalized("New list"), new ScrollViewer { Content = panel },
                    "DialogAcceptText".GetLocalized("OK"));
                // Validated when OK is pressed; a problem keeps the dialog open and shows the
                // message.
                ValidateOnPrimary(dialog, error, () => ValidatePlaylistNameAsync(box.Text));
                if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

                bool pro = LicenseService.IsPro;
                // Colour and icon are stored only with Pro; without a combo, the group passed in
                // (from a group's menu) is used.
                await CreatePlaylistAsync(box.Text, pro ? color : null, pro ? icon : null, combo != null ? SelectedGroup(combo) : groupName);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("ShellViewModel: creating a playlist failed", ex);
            }
        }

        /// <summary>
        /// Asks for a folder to follow and the list's name (the folder's, by default), group and
        /// appearance, and creates the tracking list: it always shows that folder's media.
        /// </summary>
        public async Task PromptCreateTrackingPlaylist()
        {
            try
            {
                if (!await CanAddPlaylistAsync())
                {
                    await ShowProDialogAsync("ProFeature_UnlimitedPlaylists".GetLocalized("Unlimited playlists"));
                    return;
                }

                var folderBox = new TextBox
                {
                    Header = "TrackingListFolder".GetLocalized("Folder to follow"),
                    PlaceholderText = "TrackingListFolderPlaceholder".GetLocalized("Folder path"),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                var nameBox = NameBox("PlaylistName".GetLocalized("Name"));
                var browse = new Button { Content = "Settings_LibraryFolder_BrowseBtn".GetLocalized("Browse..."), VerticalAlignment = VerticalAlignment.Bottom };
                browse.Click += async (s, e) =>
                {
                    var folder = await PickFolderAsync();
                    if (folder == null) return;
                    folderBox.Text = folder;
                    // An empty name takes the folder's last part; trailing separators are trimmed
                    // first, since GetFileName of "D:\Videos\" would be empty.
                    if (string.IsNullOrWhiteSpace(nameBox.Text)) nameBox.Text = Path.GetFileName(folder.TrimEnd('\\', '/'));
                };
                var folderRow = new Grid { ColumnSpacing = 8 };
                folderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                folderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(browse, 1);
                folderRow.Children.Add(folderBox);
                folderRow.Children.Add(browse);

                var combo = await GroupComboAsync(null);
                // A new tracking list starts with the group glyph as its icon.
                string color = PlaylistColors.DefaultHex, icon = GroupGlyph;
                var panel = new StackPanel { Spacing = 10, MinWidth = 380 };
                panel.Children.Add(new TextBlock
                {
                    Text = "TrackingListDescription".GetLocalized("A tracking list always shows the media of one folder; items cannot be added to it."),
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = 0.85,
                });
                panel.Children.Add(folderRow);
                panel.Children.Add(nameBox);
                if (combo != null) panel.Children.Add(combo);
                if (LicenseService.IsPro)
                    panel.Children.Add(PlaylistColors.BuildAppearancePicker((c, i) => { color = c; icon = i; }, color, icon));
                var error = ErrorText();
                panel.Children.Add(error);

                var dialog = NewDialog("NewTrackingList".GetLocalized("New tracking list"), new ScrollViewer { Content = panel },
                    "DialogAcceptText".GetLocalized("OK"));
                ValidateOnPrimary(dialog, error, async () =>
                    await ValidateTrackingFolderAsync(folderBox.Text) ?? await ValidatePlaylistNameAsync(nameBox.Text));
                if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

                bool pro = LicenseService.IsPro;
                // SelectedGroup gives null for a null combo, so without groups the list goes to
                // the top level.
                await CreateTrackingPlaylistAsync(nameBox.Text, folderBox.Text, pro ? color : null, pro ? icon : null, SelectedGroup(combo));
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("ShellViewModel: creating a tracking list failed", ex);
            }
        }

        /// <summary>Asks for a new group's name and appearance (groups are a Pro feature) and creates it.</summary>
        public async Task PromptCreateNewGroup(string parentGroup = null)
        {
            try
            {
                if (!LicenseService.IsPro)
                {
                    await ShowProDialogAsync("ProFeature_PlaylistGroups".GetLocalized("Playlist groups"));
                    return;
                }

                var box = NameBox("GroupName".GetLocalized("Group name"));
                string color = PlaylistColors.DefaultHex, icon = GroupGlyph;
                var panel = new StackPanel { Spacing = 10, MinWidth = 340 };
                panel.Children.Add(box);
                panel.Children.Add(PlaylistColors.BuildAppearancePicker((c, i) => { color = c; icon = i; }, color, icon));
                var error = ErrorText();
                panel.Children.Add(error);

                var dialog = NewDialog("NewGroup".GetLocalized("New group"), new ScrollViewer { Content = panel },
                    "DialogAcceptText".GetLocalized("OK"));
                ValidateOnPrimary(dialog, error, () => ValidateGroupNameAsync(box.Text));
                if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

                // parentGroup comes from the group menu's "New group here" item, or is null for
                // the top level.
                await CreateGroupAsync(box.Text, color, icon, parentGroup);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("ShellViewModel: creating a group failed", ex);
            }
        }

        /// <summary>Asks for a playlist's new name and renames it (the factory playlists keep theirs).</summary>
        public async Task PromptRenamePlaylist(string playlistName)
        {
            try
            {
                // Fixed galleries, factory playlists and Rated cannot be renamed.
                if (!IsUserPlaylistName(playlistName)) return;
                var box = NameBox("PlaylistNewName".GetLocalized("New name"), playlistName);
                var error = ErrorText();
                var panel = new StackPanel { Spacing = 8, MinWidth = 320 };
                panel.Children.Add(box);
                panel.Children.Add(error);
                var dialog = NewDialog("RenamePlaylistTitle".GetLocalized("Rename list"), panel, "RenameButton".GetLocalized("Rename"));
                ValidateOnPrimary(dialog, error, () => ValidatePlaylistNameAsync(box.Text, playlistName));
                if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                    await RenamePlaylistAsync(playlistName, box.Text);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("ShellViewModel: renaming a playlist failed", ex);
            }
        }

        private async Task PromptRenameGroupAsync(string groupName)
        {
            try
            {
                var box = NameBox("GroupName".GetLocalized("Group name"), groupName);
                var error = ErrorText();
                var panel = new StackPanel { Spacing = 8, MinWidth = 320 };
                panel.Children.Add(box);
                panel.Children.Add(error);
                var dialog = NewDialog("RenameGroupTitle".GetLocalized("Rename group"), panel, "RenameButton".GetLocalized("Rename"));
                ValidateOnPrimary(dialog, error, () => ValidateGroupNameAsync(box.Text, groupName));
                if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                    await RenameGroupAsync(groupName, box.Text);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("ShellViewModel: renaming a group failed", ex);
            }
        }

        private async Task PromptAppearanceAsync(PaneNode node)
        {
            try
            {
                if (!LicenseService.IsPro)
                {
                    await ShowProDialogAsync("ProFeature_PlaylistAppearance".GetLocalized("Playlist colours and icons"));
                    return;
                }
                // The picker starts from the node's current look, with the same defaults
                // BuildPaneItem uses.
                string color = string.IsNullOrEmpty(node.Color) ? PlaylistColors.DefaultHex : node.Color;
                string icon = !string.IsNullOrEmpty(node.Icon) ? node.Icon : node.IsGroup ? GroupGlyph : PlaylistColors.DefaultIcon;
                var picker = PlaylistColors.BuildAppearancePicker((c, i) => { color = c; icon = i; }, color, icon);
                var dialog = NewDialog(node.Name, new ScrollViewer { Content = picker }, "SaveButton".GetLocalized("Save"));
                if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                    await SetAppearanceAsync(node.Name, node.IsGroup, color, icon);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("ShellViewModel: changing an appearance failed", ex);
            }
        }

        private async Task PromptTrackingFolderAsync(string playlistName)
        {
            try
            {
                var folder = await PickFolderAsync();
                if (folder == null) return;
                // The new folder goes through the same check as a new list's folder, and a problem
                // is shown in a message titled with the list's name.
                var problem = await ValidateTrackingFolderAsync(folder);
                if (problem != null)
                {
                    await ShowMessageAsync(playlistName, problem);
                    return;
                }
                if (await DbHelper.SetPlaylistSourcePathAsync(playlistName, folder))
                {
                    // TrackingFolderHelper.Invalidate is given the new folder, then the pane is
                    // reloaded and the list's views are told.
                    TrackingFolderHelper.Invalidate(folder);
                    await LoadPlaylists();
                    MediaContextMenu.NotifyPlaylistItemsChanged(playlistName);
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("ShellViewModel: changing a tracking folder failed", ex);
            }
        }

        private async Task PromptDeleteAsync(PaneNode node)
        {
            try
            {
                var text = node.IsGroup
                    ? string.Format("DeleteGroupPromptFormat".GetLocalized("Delete the group '{0}'? Its lists and groups move up one level."), node.Name)
                    : string.Format("DeletePlaylistPromptFormat".GetLocalized("Delete the list '{0}'? The media files are not deleted."), node.Name);
                var dialog = NewDialog("ConfirmationTitle".GetLocalized("Confirmation"),
                    new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
                    "DeleteButton".GetLocalized("Delete"));
                // Cancel is the default button, so pressing Enter does not delete.
                dialog.DefaultButton = ContentDialogButton.Close;
                if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

                // Deleting a group moves its contents up one level; deleting a playlist also
                // updates Home and the frame's history.
                if (node.IsGroup) await DeleteGroupAsync(node.Name);
                else await DeletePlaylistAsync(node.Name);
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("ShellViewModel: deleting failed", ex);
            }
        }

        private static async Task<string> PickFolderAsync()
        {
            // Without a main window there is no handle to parent the picker to, so the result is
            // null.
            if (WindowHelper.MainWindow == null) return null;
            var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.VideosLibrary };
            picker.FileTypeFilter.Add("*");
            // A WinRT picker in a desktop app must be tied to a window handle before it is shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(WindowHelper.MainWindow));
            var folder = await picker.PickSingleFolderAsync();
            // Null when the user cancels.
            return folder?.Path;
        }
    }
}
