/*
 * Builds the settings page's whole visual tree in code. InitializeComponent creates a Pivot and a
 * collapsed toast overlay, then calls seven Build*Tab methods in a fixed order; each one fills the
 * page's fields with new controls, wires most of their event handlers and stacks them into cards.
 * The static helpers NewText, NewCard, NewRow, NewTab and AddItems give every tab, card and row
 * the same padding, spacing and wrapping. The fields are the shared state between these builders
 * and the page's other members; they stay null until InitializeComponent has run, so code that
 * reads them must run after it. The library list's item template is parsed at runtime from a XAML
 * string.
 */
using Microsoft.UI.Xaml;
using System.IO;
using Windows.Storage;
using Windows.System;
using Windows.UI.Popups;
using System.Text.Json;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;
using Windows.Storage.Streams;

using Windows.ApplicationModel.DataTransfer;
using Windows.Management.Deployment;
using Windows.Media.Core;
using Windows.Storage.Pickers;

using VallaTix.Controls;
using VallaTix.DataTemplates;
using VallaTix.ViewModels;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;

using Windows.UI;
using Windows.UI.ViewManagement;
using Windows.UI.WindowManagement;
using Microsoft.UI.Xaml.Media.Imaging;
using LibVLCSharp.Shared;

using VallaTix.Helpers;
using QRCoder;

namespace VallaTix.Views
{
    public sealed partial class SettingsPage : Page
    {
        /// <summary>
        /// Parsed at runtime by XamlReader.Load in BuildLibraryTab. The default namespace is the
        /// standard presentation namespace and the "templates" prefix maps to the DataTemplates
        /// namespace, which lets the parser resolve VideoFolderTemplate. Each realized list item
        /// gets its own template instance, with that item as its DataContext.
        /// </summary>
        private const string VideoFolderItemTemplateXaml =
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:templates=\"using:VallaTix.DataTemplates\">" +
            "<templates:VideoFolderTemplate />" +
            "</DataTemplate>";

        private const string KeyboardShortCutItemTemplateXaml =
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:templates=\"using:VallaTix.DataTemplates\">" +
            "<templates:KeyboardShortCutTemplate MyShortCut=\"{Binding}\" />" +
            "</DataTemplate>";

        // Page frame
        private Pivot SettingsPivot;
        /// <summary>
        /// Bottom-centred notification overlay. It is created collapsed and shares the root grid
        /// cell with the pivot, so it is drawn above the pivot when shown. Its icon and text start
        /// empty.
        /// </summary>
        private Border SettingsToast;
        private FontIcon SettingsToastIcon;
        private TextBlock SettingsToastText;

        // About
        private TextBlock HeaderPrisarixMedia;
        private TextBlock SupportDescriptionText;
        private Button BtnCopySupportEmail;
        private Button BtnSendSupportEmail;
        private TextBlock BtnSendSupportEmailText;
        private TextBlock BtnCopySupportEmailText;
        private TextBlock SupportCardTitle;
        private TextBlock LicenseFreeDescriptionText;
        private Button BtnActivateLicense;
        private Button BtnBuyLicense;
        private TextBlock BtnBuyLicenseText;
        private TextBlock BtnActivateLicenseText;
        private TextBlock LicenseProActiveDescriptionText;
        private Button BtnDeactivateLicense;
        private TextBlock BtnDeactivateLicenseText;
        private TextBlock LicenseKeyLabelText;
        private TextBlock LicenseCardTitle;
        private TextBlock PrisarixMediaDescriptionText;
        private Button BtnCheckUpdates;
        private Button BtnOfficialWebsite;
        private TextBlock BtnOfficialWebsiteText;
        private TextBlock BtnCheckUpdatesText;
        private TextBlock PrisarixMediaCardTitle;

        // Missing files
        private TextBlock HeaderMissingFiles;
        private Grid MissingFilesRootGrid;
        private Border MissingTableCard;
        /// <summary>
        /// Hosts the missing-files table inside MissingTableCard; nothing navigates it while the
        /// page is being built.
        /// </summary>
        private WebView2 MissingTableWeb;
        private Button BtnRestoreDetected;
        private Button BtnClearMissingFiles;
        private TextBlock BtnRestoreDetectedText;
        private TextBlock MissingFilesFilterLabel;
        /// <summary>
        /// Its content is MissingFilesSelectedSectionText, so changing that TextBlock's text
        /// relabels the button; the attached MissingFilesSectionsFlyout starts with no menu items.
        /// </summary>
        private DropDownButton MissingFilesSectionDropDown;
        private TextBlock MissingFilesSelectedSectionText;
        private MenuFlyout MissingFilesSectionsFlyout;
        private TextBlock MissingFilesCardTitle;
        private TextBlock MissingFilesCardDescription;

        // Shortcuts
        private TextBlock HeaderShortcuts;
        /// <summary>
        /// Created with no item template, item source or handler in BuildShortcutsTab; it takes the
        /// star-sized row under the intro card.
        /// </summary>
        private FluentGridView MyShortCutGridView;
        private TextBlock ShortcutsCountLabel;
        private TextBlock ShortcutsIntroTitle;
        private TextBlock ShortcutsIntroDescription;

        // VR
        private TextBlock HeaderVr;
        private TextBlock VrScanDescText;
        private Button BtnVrScanLibrary;
        private Button BtnCancelVrScan;
        private TextBlock BtnVrScanLibraryText;
        private TextBlock VrScanTitleText;
        private TextBlock VrSectionDescText;
        private ToggleSwitch ToggleVrCurvature;
        private Slider SliderVrCurvature;
        private TextBlock VrCurvatureAmountLabel;
        private TextBlock VrInitialModeLabel;
        private ComboBox ComboVrInitialMode;
        private ComboBoxItem ItemVrMode2D;
        private ComboBoxItem ItemVrMode3D;
        private TextBlock VrSectionTitleText;

        // Exclusions
        private TextBlock HeaderExclusions;
        private Grid ExclusionsGrid;
        /// <summary>
        /// Both exclusion columns start at equal star widths and are held in fields, along with the
        /// two cards, so they can be reached after construction, for example from
        /// ExclusionsGrid_SizeChanged.
        /// </summary>
        private ColumnDefinition ExclusionCol0;
        private ColumnDefinition ExclusionCol1;
        private Border ExcludedFoldersCard;
        private Border ExcludedFilesCard;

        // Library
        private TextBlock HeaderLibrary;
        /// <summary>
        /// Receives the VideoFolderItemTemplateXaml template and the container handler only if it
        /// passes the ListViewBase test in BuildLibraryTab.
        /// </summary>
        private FluentGridView MyFluentGridView;
        private CommandBar MainCommandBar;
        private AppBarButton BtnAddFolders;

        // General
        private TextBlock HeaderGeneral;
        private Grid ContentArea;
        private TextBlock FileAccessBlockText;
        private TextBlock FileAssociationsDescriptionText;
        private TextBlock AssocStatusText;
        private Button BtnAssocAll;
        private Button BtnAssocVideo;
        private Button BtnAssocAudio;
        private Button BtnAssocImage;
        private Button BtnOpenDefaultApps;
        private TextBlock BtnOpenDefaultAppsText;
        private TextBlock BtnAssocImageText;
        private TextBlock BtnAssocAudioText;
        private TextBlock BtnAssocVideoText;
        private TextBlock BtnAssocAllText;
        private TextBlock FileAssociationsCardTitle;
        private TextBlock PrivateModeDescriptionText;
        private Button BtnChangePassword;
        private Button BtnResetZone;
        private TextBlock PrivateModeCardTitle;
        private TextBlock SubgroupSystemText;
        private TextBlock SubgroupWebAccountsText;
        private TextBlock SubgroupPlaybackText;
        private TextBlock SubgroupInterfaceText;
        private TextBlock SubgroupHistoryText;
        private TextBlock HistoryDescriptionText;
        private ToggleSwitch ToggleHistoryEnabled;
        private NumberBox HistoryMaxEntriesBox;
        private Button HistoryMaxEntriesApply;
        private ComboBox LanguageComboBox;
        private ToggleSwitch ToggleInvertWheelActions;
        private ComboBox ComboContentBarPosition;
        private ComboBoxItem ItemContentBarRight;
        private ComboBoxItem ItemContentBarBottom;
        private ToggleSwitch ToggleRememberViewStates;
        private ToggleSwitch TogglePrioritizeCustomOrder;
        private ToggleSwitch ToggleTrackingListIndicator;
        private ToggleSwitch ToggleTrackingListTint;
        private ComboBox ComboExternalOpenLayout;
        private ComboBox ComboUiScale;
        private ComboBoxItem ItemUiScale70;
        private ComboBoxItem ItemUiScale80;
        private ComboBoxItem ItemUiScale90;
        private ComboBoxItem ItemUiScale100;
        private ComboBoxItem ItemUiScale110;
        private ComboBoxItem ItemUiScale125;
        private ComboBoxItem ItemUiScale140;
        private ComboBoxItem ItemExternalOpenListVisible;
        private ComboBoxItem ItemExternalOpenCompact;
        private ComboBoxItem ItemExternalOpenSideMenu;
        private ComboBoxItem ItemExternalOpenFull;
        private ToggleSwitch ToggleAutoplay;
        private ComboBox ComboImageSlideshow;
        private ComboBox ComboMediaScope;
        private TextBlock MediaScopeNoteText;
        private ComboBoxItem ItemScopeWhole;
        private ComboBoxItem ItemScopeSameType;
        private ComboBoxItem ItemScopeAudioVideo;
        private ComboBoxItem ItemSlideshowOff;
        private ComboBoxItem ItemSlideshow1;
        private ComboBoxItem ItemSlideshow3;
        private ComboBoxItem ItemSlideshow5;
        private ComboBoxItem ItemSlideshow10;
        private ComboBoxItem ItemSlideshow30;
        private Button SpotifySignInButton;
        private Button SpotifySignOutButton;
        private TextBlock SpotifySignOutButtonText;
        private TextBlock SpotifySignInButtonText;
        private TextBlock SpotifyAccountTitleText;
        private TextBlock SpotifyAccountStatusText;
        private ToggleSwitch ToggleMinimizeToTray;
        private ToggleSwitch ToggleStartWithWindows;
        private ToggleSwitch ToggleCloseOnEscape;
        private ToggleSwitch ToggleOpenExternalFullScreen;
        private ToggleSwitch ToggleShowNavigationLoopOsd;
        private TextBlock GeneralCardTitle;
        private TextBlock HomeSectionsCardTitle;
        private Button AddHomePlaylistButton;
        private TextBlock AddHomePlaylistText;

        /// <summary>
        /// Builds the page. SelectionChanged is attached before any tab is added, so any selection
        /// change raised while items are being added reaches the handler while later tabs' fields
        /// are still null. The tabs are added in pivot order, which also fixes their index: General
        /// is 0 and About is 6.
        /// </summary>
        private void InitializeComponent()
        {
            SettingsPivot = new Pivot();
            SettingsPivot.SelectionChanged += SettingsPivot_SelectionChanged;

            SettingsToastIcon = new FontIcon();
            SettingsToastText = NewText();
            SettingsToast = new Border
            {
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(8),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Visibility = Visibility.Collapsed,
                Child = NewRow(SettingsToastIcon, SettingsToastText)
            };

            SettingsPivot.Items.Add(BuildGeneralTab());
            SettingsPivot.Items.Add(BuildLibraryTab());
            SettingsPivot.Items.Add(BuildExclusionsTab());
            SettingsPivot.Items.Add(BuildVrTab());
            SettingsPivot.Items.Add(BuildShortcutsTab());
            SettingsPivot.Items.Add(BuildMissingFilesTab());
            SettingsPivot.Items.Add(BuildAboutTab());

            Content = new Grid { Children = { SettingsPivot, SettingsToast } };
        }

        /// <summary>
        /// Builds four cards (general settings, home sections, private mode, file associations) and
        /// stacks them inside a scrolling ContentArea grid. Only the handlers attached here run on
        /// user input; setting text and values is left to other code.
        /// </summary>
        private PivotItem BuildGeneralTab()
        {
            HeaderGeneral = NewText();

            // General card
            GeneralCardTitle = NewText();

            // The Interface subgroup heading starts the first run of controls; subgroups are plain
            // TextBlocks placed between controls in the NewCard argument list, not containers.
            SubgroupInterfaceText = NewText();
            LanguageComboBox = new ComboBox();
            ComboUiScale = new ComboBox();
            ItemUiScale70 = new ComboBoxItem();
            ItemUiScale80 = new ComboBoxItem();
            ItemUiScale90 = new ComboBoxItem();
            ItemUiScale100 = new ComboBoxItem();
            ItemUiScale110 = new ComboBoxItem();
            ItemUiScale125 = new ComboBoxItem();
            ItemUiScale140 = new ComboBoxItem();
            // Index order follows this call: ItemUiScale70 is index 0, ItemUiScale100 is index 3
            // and ItemUiScale140 is index 6, so any SelectedIndex mapping must follow this order.
            AddItems(ComboUiScale, ItemUiScale70, ItemUiScale80, ItemUiScale90, ItemUiScale100,
                ItemUiScale110, ItemUiScale125, ItemUiScale140);
            ToggleInvertWheelActions = new ToggleSwitch();
            ComboContentBarPosition = new ComboBox();
            ItemContentBarRight = new ComboBoxItem();
            ItemContentBarBottom = new ComboBoxItem();
            AddItems(ComboContentBarPosition, ItemContentBarRight, ItemContentBarBottom);
            ToggleRememberViewStates = new ToggleSwitch();
            TogglePrioritizeCustomOrder = new ToggleSwitch();
            ToggleTrackingListIndicator = new ToggleSwitch();
            ToggleTrackingListTint = new ToggleSwitch();

            SubgroupPlaybackText = NewText();
            ToggleAutoplay = new ToggleSwitch();
            // Among the toggles in this builder only ToggleAutoplay gets a handler.
            ToggleAutoplay.Toggled += ToggleAutoplay_Toggled;
            ComboImageSlideshow = new ComboBox();
            ItemSlideshowOff = new ComboBoxItem();
            ItemSlideshow1 = new ComboBoxItem();
            ItemSlideshow3 = new ComboBoxItem();
            ItemSlideshow5 = new ComboBoxItem();
            ItemSlideshow10 = new ComboBoxItem();
            ItemSlideshow30 = new ComboBoxItem();
            // Index order: ItemSlideshowOff is 0, then ItemSlideshow1 at 1 through ItemSlideshow30
            // at 5.
            AddItems(ComboImageSlideshow, ItemSlideshowOff, ItemSlideshow1, ItemSlideshow3,
                ItemSlideshow5, ItemSlideshow10, ItemSlideshow30);
            ComboMediaScope = new ComboBox();
            ItemScopeWhole = new ComboBoxItem();
            ItemScopeSameType = new ComboBoxItem();
            ItemScopeAudioVideo = new ComboBoxItem();
            AddItems(ComboMediaScope, ItemScopeWhole, ItemScopeSameType, ItemScopeAudioVideo);
            // Attached once the three scope items are in place; MediaScopeNoteText is placed
            // directly below this combo in the card.
            ComboMediaScope.SelectionChanged += ComboMediaScope_SelectionChanged;
            MediaScopeNoteText = NewText();
            ComboExternalOpenLayout = new ComboBox();
            ItemExternalOpenListVisible = new ComboBoxItem();
            ItemExternalOpenCompact = new ComboBoxItem();
            ItemExternalOpenSideMenu = new ComboBoxItem();
            ItemExternalOpenFull = new ComboBoxItem();
            AddItems(ComboExternalOpenLayout, ItemExternalOpenListVisible, ItemExternalOpenCompact,
                ItemExternalOpenSideMenu, ItemExternalOpenFull);
            ToggleOpenExternalFullScreen = new ToggleSwitch();
            ToggleShowNavigationLoopOsd = new ToggleSwitch();
            ToggleCloseOnEscape = new ToggleSwitch();

            SubgroupSystemText = NewText();
            ToggleMinimizeToTray = new ToggleSwitch();
            ToggleStartWithWindows = new ToggleSwitch();

            SubgroupWebAccountsText = NewText();
            SpotifyAccountTitleText = NewText();
            SpotifyAccountStatusText = NewText();
            SpotifySignInButtonText = NewText();
            // The sign-in and sign-out buttons are both built visible and later share a single
            // row; nothing here hides either one.
            SpotifySignInButton = new Button { Content = SpotifySignInButtonText };
            SpotifySignInButton.Click += SpotifySignInButton_Click;
            SpotifySignOutButtonText = NewText();
            SpotifySignOutButton = new Button { Content = SpotifySignOutButtonText };
            SpotifySignOutButton.Click += SpotifySignOutButton_Click;

            SubgroupHistoryText = NewText();
            HistoryDescriptionText = NewText();
            ToggleHistoryEnabled = new ToggleSwitch();
            HistoryMaxEntriesBox = new NumberBox();
            HistoryMaxEntriesApply = new Button();
            // The history limit is taken only through this button's Click; editing
            // HistoryMaxEntriesBox raises nothing wired here.
            HistoryMaxEntriesApply.Click += HistoryMaxEntriesApply_Click;

            // The argument order is the card's top-to-bottom order. Moving a control to another
            // subgroup means moving it after that subgroup's heading in this list.
            var generalCard = NewCard(
                GeneralCardTitle,
                SubgroupInterfaceText,
                LanguageComboBox,
                ComboUiScale,
                ToggleInvertWheelActions,
                ComboContentBarPosition,
                ToggleRememberViewStates,
                TogglePrioritizeCustomOrder,
                ToggleTrackingListIndicator,
                ToggleTrackingListTint,
                SubgroupPlaybackText,
                ToggleAutoplay,
                ComboImageSlideshow,
                ComboMediaScope,
                MediaScopeNoteText,
                ComboExternalOpenLayout,
                ToggleOpenExternalFullScreen,
                ToggleShowNavigationLoopOsd,
                ToggleCloseOnEscape,
                SubgroupSystemText,
                ToggleMinimizeToTray,
                ToggleStartWithWindows,
                SubgroupWebAccountsText,
                SpotifyAccountTitleText,
                SpotifyAccountStatusText,
                NewRow(SpotifySignInButton, SpotifySignOutButton),
                SubgroupHistoryText,
                HistoryDescriptionText,
                ToggleHistoryEnabled,
                NewRow(HistoryMaxEntriesBox, HistoryMaxEntriesApply));

            // Home sections card
            HomeSectionsCardTitle = NewText();
            AddHomePlaylistText = NewText();
            AddHomePlaylistButton = new Button { Content = AddHomePlaylistText };
            AddHomePlaylistButton.Click += AddHomePlaylistButton_Click;
            var homeSectionsCard = NewCard(HomeSectionsCardTitle, AddHomePlaylistButton);

            // Private mode card
            PrivateModeCardTitle = NewText();
            PrivateModeDescriptionText = NewText();
            BtnChangePassword = new Button();
            // The handler names differ from the field names (ChangePasswordButton_Click for
            // BtnChangePassword, ResetZoneButton_Click for BtnResetZone).
            BtnChangePassword.Click += ChangePasswordButton_Click;
            BtnResetZone = new Button();
            BtnResetZone.Click += ResetZoneButton_Click;
            var privateModeCard = NewCard(
                PrivateModeCardTitle,
                PrivateModeDescriptionText,
                NewRow(BtnChangePassword, BtnResetZone));

            // File associations card
            FileAssociationsCardTitle = NewText();
            FileAssociationsDescriptionText = NewText();
            FileAccessBlockText = NewText();
            AssocStatusText = NewText();
            BtnAssocAllText = NewText();
            BtnAssocAll = new Button { Content = BtnAssocAllText };
            BtnAssocAll.Click += BtnAssocAll_Click;
            BtnAssocVideoText = NewText();
            BtnAssocVideo = new Button { Content = BtnAssocVideoText };
            BtnAssocVideo.Click += BtnAssocVideo_Click;
            BtnAssocAudioText = NewText();
            BtnAssocAudio = new Button { Content = BtnAssocAudioText };
            BtnAssocAudio.Click += BtnAssocAudio_Click;
            BtnAssocImageText = NewText();
            BtnAssocImage = new Button { Content = BtnAssocImageText };
            BtnAssocImage.Click += BtnAssocImage_Click;
            BtnOpenDefaultAppsText = NewText();
            BtnOpenDefaultApps = new Button { Content = BtnOpenDefaultAppsText };
            BtnOpenDefaultApps.Click += BtnOpenDefaultApps_Click;
            // Status and access text sit above the buttons. The four association buttons share one
            // horizontal row, with the default-apps button on its own line beneath.
            var fileAssociationsCard = NewCard(
                FileAssociationsCardTitle,
                FileAssociationsDescriptionText,
                FileAccessBlockText,
                AssocStatusText,
                NewRow(BtnAssocAll, BtnAssocVideo, BtnAssocAudio, BtnAssocImage),
                BtnOpenDefaultApps);

            var settingsPanel = new StackPanel { Spacing = 12 };
            // PointerPressed bubbles up from the cards. Presses on controls that handle the event
            // themselves, such as buttons, generally do not reach this handler.
            settingsPanel.PointerPressed += SettingsPanel_PointerPressed;
            settingsPanel.Children.Add(generalCard);
            settingsPanel.Children.Add(homeSectionsCard);
            settingsPanel.Children.Add(privateModeCard);
            settingsPanel.Children.Add(fileAssociationsCard);

            // ContentArea wraps the card stack, so the ScrollViewer's content is a Grid that other
            // members can reach through the field.
            ContentArea = new Grid();
            ContentArea.Children.Add(settingsPanel);

            return NewTab(HeaderGeneral, new ScrollViewer { Content = ContentArea });
        }

        /// <summary>
        /// The command bar sits in an Auto-height top row and the folder list fills the remaining
        /// star row. BtnAddFolders is added to PrimaryCommands with no label, icon or handler set
        /// here.
        /// </summary>
        private PivotItem BuildLibraryTab()
        {
            HeaderLibrary = NewText();

            BtnAddFolders = new AppBarButton();
            MainCommandBar = new CommandBar();
            MainCommandBar.PrimaryCommands.Add(BtnAddFolders);

            MyFluentGridView = new FluentGridView();
            // The cast to object lets this pattern test compile whatever FluentGridView's declared
            // base type is. If it is not a ListViewBase, the list gets neither the template nor
            // the container handler.
            if ((object)MyFluentGridView is ListViewBase folderList)
            {
                // XamlReader.Load throws if the string does not parse, and that exception would
                // stop the page from being built.
                folderList.ItemTemplate = (DataTemplate)XamlReader.Load(VideoFolderItemTemplateXaml);
                folderList.ContainerContentChanging += MyFluentGridView_ContainerContentChanging;
            }

            var libraryGrid = new Grid();
            libraryGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            libraryGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(MainCommandBar, 0);
            Grid.SetRow(MyFluentGridView, 1);
            libraryGrid.Children.Add(MainCommandBar);
            libraryGrid.Children.Add(MyFluentGridView);

            return NewTab(HeaderLibrary, libraryGrid);
        }

        /// <summary>
        /// Hooks each realized VideoFolderTemplate's LibraryFolderRemoved event to the page as
        /// containers are filled or reused.
        /// </summary>
        private void MyFluentGridView_ContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
        {
            // Containers going into the recycle queue are skipped. ContentTemplateRoot is null
            // before the template is applied, so the pattern fails and the method returns.
            if (args.InRecycleQueue || args.ItemContainer?.ContentTemplateRoot is not VideoFolderTemplate template)
                return;

            // A recycled container keeps its template instance, so removing before adding keeps
            // exactly one subscription. If one container is realized three times, adding alone
            // would leave three subscriptions and the removal handler would run three times per
            // event.
            template.LibraryFolderRemoved -= VideoFolderTemplate_LibraryFolderRemoved;
            template.LibraryFolderRemoved += VideoFolderTemplate_LibraryFolderRemoved;
        }

        /// <summary>
        /// Two equal-width cards side by side in a two-column grid, plus a SizeChanged hook on the
        /// grid.
        /// </summary>
        private PivotItem BuildExclusionsTab()
        {
            HeaderExclusions = NewText();

            ExclusionCol0 = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            ExclusionCol1 = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            ExcludedFoldersCard = new Border { Padding = new Thickness(16), CornerRadius = new CornerRadius(8) };
            ExcludedFilesCard = new Border { Padding = new Thickness(16), CornerRadius = new CornerRadius(8) };

            ExclusionsGrid = new Grid { ColumnSpacing = 12 };
            ExclusionsGrid.ColumnDefinitions.Add(ExclusionCol0);
            ExclusionsGrid.ColumnDefinitions.Add(ExclusionCol1);
            ExclusionsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // Row 1 has zero star weight, so it gets no height. Both cards land in row 0 because
            // Grid.SetRow is never called on them.
            ExclusionsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0, GridUnitType.Star) });
            Grid.SetColumn(ExcludedFoldersCard, 0);
            Grid.SetColumn(ExcludedFilesCard, 1);
            ExclusionsGrid.Children.Add(ExcludedFoldersCard);
            ExclusionsGrid.Children.Add(ExcludedFilesCard);
            // Attached after the columns and cards exist, because the handler can run as soon as
            // the grid is first laid out.
            ExclusionsGrid.SizeChanged += ExclusionsGrid_SizeChanged;

            return NewTab(HeaderExclusions, ExclusionsGrid);
        }

        /// <summary>
        /// Builds a scan card and a viewing card for VR and stacks them in a ScrollViewer.
        /// </summary>
        private PivotItem BuildVrTab()
        {
            HeaderVr = NewText();

            // Library scan card
            VrScanTitleText = NewText();
            VrScanDescText = NewText();
            BtnVrScanLibraryText = NewText();
            BtnVrScanLibrary = new Button { Content = BtnVrScanLibraryText };
            BtnVrScanLibrary.Click += BtnVrScanLibrary_Click;
            BtnCancelVrScan = new Button();
            // The scan and cancel buttons share one row; only the scan button gets a Click handler
            // here.
            var scanCard = NewCard(
                VrScanTitleText,
                VrScanDescText,
                NewRow(BtnVrScanLibrary, BtnCancelVrScan));

            // Viewing card
            VrSectionTitleText = NewText();
            VrSectionDescText = NewText();
            ToggleVrCurvature = new ToggleSwitch();
            VrCurvatureAmountLabel = NewText();
            SliderVrCurvature = new Slider();
            VrInitialModeLabel = NewText();
            ComboVrInitialMode = new ComboBox();
            ItemVrMode2D = new ComboBoxItem();
            ItemVrMode3D = new ComboBoxItem();
            // Index order: ItemVrMode2D is 0 and ItemVrMode3D is 1.
            AddItems(ComboVrInitialMode, ItemVrMode2D, ItemVrMode3D);
            var viewingCard = NewCard(
                VrSectionTitleText,
                VrSectionDescText,
                ToggleVrCurvature,
                VrCurvatureAmountLabel,
                SliderVrCurvature,
                VrInitialModeLabel,
                ComboVrInitialMode);

            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(scanCard);
            panel.Children.Add(viewingCard);

            return NewTab(HeaderVr, new ScrollViewer { Content = panel });
        }

        /// <summary>
        /// The intro card sits in an Auto row and the shortcut grid fills the star row below it.
        /// </summary>
        private PivotItem BuildShortcutsTab()
        {
            HeaderShortcuts = NewText();

            ShortcutsIntroTitle = NewText();
            ShortcutsIntroDescription = NewText();
            ShortcutsCountLabel = NewText();
            MyShortCutGridView = new FluentGridView();

            var shortcutsGrid = new Grid();
            shortcutsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            shortcutsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // The label is resolved by key through GetLocalized, with the second argument as the
            // fallback text.
            var addShortcut = new Button { Content = "KeyShortCutCreate_Add".GetLocalized("Add shortcut") };
            // The refresh runs only after the creation call's task completes, so FillShortCuts
            // sees whatever that call stored. Because this is an async lambda on an event, an
            // exception from either call is not observed by the caller.
            addShortcut.Click += async (s, e) => { await CreateKeyboardShortCut(null); ViewModel.FillShortCuts(); };
            var intro = NewCard(ShortcutsIntroTitle, ShortcutsIntroDescription, ShortcutsCountLabel, addShortcut);
            Grid.SetRow(intro, 0);
            Grid.SetRow(MyShortCutGridView, 1);
            shortcutsGrid.Children.Add(intro);
            shortcutsGrid.Children.Add(MyShortCutGridView);

            return NewTab(HeaderShortcuts, shortcutsGrid);
        }

        /// <summary>
        /// A header card (title, description, section filter, action buttons) in an Auto row above
        /// a star-sized card holding the WebView2 table.
        /// </summary>
        private PivotItem BuildMissingFilesTab()
        {
            HeaderMissingFiles = NewText();

            MissingFilesCardTitle = NewText();
            MissingFilesCardDescription = NewText();
            MissingFilesFilterLabel = NewText();
            MissingFilesSelectedSectionText = NewText();
            MissingFilesSectionsFlyout = new MenuFlyout();
            // The drop-down shows the selected section's TextBlock as its face and opens
            // MissingFilesSectionsFlyout on click.
            MissingFilesSectionDropDown = new DropDownButton
            {
                Content = MissingFilesSelectedSectionText,
                Flyout = MissingFilesSectionsFlyout
            };
            BtnRestoreDetectedText = NewText();
            BtnRestoreDetected = new Button { Content = BtnRestoreDetectedText };
            BtnRestoreDetected.Click += BtnRestoreDetected_Click;
            BtnClearMissingFiles = new Button();
            BtnClearMissingFiles.Click += BtnClearMissingFiles_Click;

            var headerCard = NewCard(
                MissingFilesCardTitle,
                MissingFilesCardDescription,
                NewRow(MissingFilesFilterLabel, MissingFilesSectionDropDown),
                NewRow(BtnRestoreDetected, BtnClearMissingFiles));

            MissingTableWeb = new WebView2();
            MissingTableCard = new Border
            {
                Padding = new Thickness(16),
                CornerRadius = new CornerRadius(8),
                Child = MissingTableWeb
            };

            // RowSpacing separates the header card from the table card. The star row gives the
            // WebView2 all remaining height, so the table scrolls inside its own view, not in a
            // ScrollViewer.
            MissingFilesRootGrid = new Grid { RowSpacing = 12 };
            MissingFilesRootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            MissingFilesRootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(headerCard, 0);
            Grid.SetRow(MissingTableCard, 1);
            MissingFilesRootGrid.Children.Add(headerCard);
            MissingFilesRootGrid.Children.Add(MissingTableCard);

            return NewTab(HeaderMissingFiles, MissingFilesRootGrid);
        }

        /// <summary>
        /// Builds the application, license and support cards and stacks them in a ScrollViewer.
        /// </summary>
        private PivotItem BuildAboutTab()
        {
            HeaderPrisarixMedia = NewText();

            // Application card
            PrisarixMediaCardTitle = NewText();
            PrisarixMediaDescriptionText = NewText();
            BtnCheckUpdatesText = NewText();
            BtnCheckUpdates = new Button { Content = BtnCheckUpdatesText };
            BtnCheckUpdates.Click += BtnCheckUpdates_Click;
            BtnOfficialWebsiteText = NewText();
            BtnOfficialWebsite = new Button { Content = BtnOfficialWebsiteText };
            BtnOfficialWebsite.Click += BtnOfficialWebsite_Click;
            var appCard = NewCard(
                PrisarixMediaCardTitle,
                PrisarixMediaDescriptionText,
                NewRow(BtnCheckUpdates, BtnOfficialWebsite));

            // License card
            LicenseCardTitle = NewText();
            LicenseFreeDescriptionText = NewText();
            BtnActivateLicenseText = NewText();
            BtnActivateLicense = new Button { Content = BtnActivateLicenseText };
            BtnActivateLicense.Click += BtnActivateLicense_Click;
            BtnBuyLicenseText = NewText();
            BtnBuyLicense = new Button { Content = BtnBuyLicenseText };
            BtnBuyLicense.Click += BtnBuyLicense_Click;
            LicenseProActiveDescriptionText = NewText();
            LicenseKeyLabelText = NewText();
            BtnDeactivateLicenseText = NewText();
            BtnDeactivateLicense = new Button { Content = BtnDeactivateLicenseText };
            BtnDeactivateLicense.Click += BtnDeactivateLicense_Click;
            // The free-state controls (description, activate and buy buttons) and the active-state
            // controls (description, key label, deactivate button) all go into one card. No
            // Visibility is set here, so all of them are present as built.
            var licenseCard = NewCard(
                LicenseCardTitle,
                LicenseFreeDescriptionText,
                NewRow(BtnActivateLicense, BtnBuyLicense),
                LicenseProActiveDescriptionText,
                LicenseKeyLabelText,
                BtnDeactivateLicense);

            // Support card
            SupportCardTitle = NewText();
            SupportDescriptionText = NewText();
            BtnCopySupportEmailText = NewText();
            BtnCopySupportEmail = new Button { Content = BtnCopySupportEmailText };
            BtnCopySupportEmail.Click += BtnCopySupportEmail_Click;
            BtnSendSupportEmailText = NewText();
            BtnSendSupportEmail = new Button { Content = BtnSendSupportEmailText };
            BtnSendSupportEmail.Click += BtnSendSupportEmail_Click;
            var supportCard = NewCard(
                SupportCardTitle,
                SupportDescriptionText,
                NewRow(BtnCopySupportEmail, BtnSendSupportEmail));

            // Card order here is the on-screen order: application, then license, then support.
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(appCard);
            panel.Children.Add(licenseCard);
            panel.Children.Add(supportCard);

            return NewTab(HeaderPrisarixMedia, new ScrollViewer { Content = panel });
        }

        /// <summary>
        /// Every label on the page is created through this helper, so all of them wrap; each starts
        /// with empty text.
        /// </summary>
        private static TextBlock NewText() => new TextBlock { TextWrapping = TextWrapping.Wrap };

        /// <summary>
        /// The header is a TextBlock, not a string, so a tab's title can be changed later through
        /// its Header* field without touching the PivotItem.
        /// </summary>
        private static PivotItem NewTab(TextBlock header, UIElement content) =>
            new PivotItem { Header = header, Content = content };

        /// <summary>
        /// Stacks the children vertically with 8 spacing, in argument order, inside a padded,
        /// rounded Border; no background or border brush is set. With zero arguments it yields an
        /// empty padded Border.
        /// </summary>
        private static Border NewCard(params UIElement[] children)
        {
            var panel = new StackPanel { Spacing = 8 };
            foreach (var child in children)
                panel.Children.Add(child);

            return new Border
            {
                Padding = new Thickness(16),
                CornerRadius = new CornerRadius(8),
                Child = panel
            };
        }

        /// <summary>
        /// Lays the children out left to right with 8 spacing. A horizontal StackPanel does not
        /// wrap, so a row wider than its card is clipped, not moved to a new line.
        /// </summary>
        private static StackPanel NewRow(params UIElement[] children)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (var child in children)
                row.Children.Add(child);
            return row;
        }

        /// <summary>
        /// Appends the items in argument order, so each item's position in the call is its index in
        /// combo.Items; items already in the combo keep their earlier indexes.
        /// </summary>
        private static void AddItems(ComboBox combo, params ComboBoxItem[] items)
        {
            foreach (var item in items)
                combo.Items.Add(item);
        }
    }
}
