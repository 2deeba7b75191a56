/*
 * Backs the settings page. Each observable property is seeded from stored application settings
 * when the object is built. Its generated change callback writes the new value back, and for some
 * settings it also pushes the change to live pages. Home-screen rails are mirrored in
 * AllHomeRails; toggles and removals go through HandleRailToggled and UpdateHomeRailsState, which
 * disable toggles at the limits of one and four visible rails. Library folders and exclusions are
 * reloaded from the database by FillFolders and FillExclusionsAsync, each serialised by its own
 * semaphore and rerun on privacy-mode, library and exclusion events. Initialize fills the lists
 * and wires subscriptions once, Dispose removes them, and the class also runs a cancellable manual
 * 3D scan and manages missing-media log filters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using VallaTix.Helpers;
using VallaTix.Services;
using Windows.ApplicationModel;

namespace VallaTix.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Scale factors offered by the UI-scale picker. UiScaleIndex is a position in this array, so
    /// the order matters; index 3 is the 1.00 entry that the initial lookup falls back to.
    /// </summary>
    private static readonly double[] UiScaleValues = { 0.70, 0.80, 0.90, 1.00, 1.10, 1.25, 1.40 };

    /// <summary>
    /// Picks the entry nearest to the stored UiScale, so a stored value outside the list still
    /// selects something. For example, 1.17 is 0.07 from 1.10 and 0.08 from 1.25, so it gives index
    /// 4. Only a strictly smaller difference replaces best, so a tie keeps the earlier, smaller
    /// scale.
    /// </summary>
    private static int GetInitialUiScaleIndex()
    {
        double current = Helpers.AppSettings.UiScale;
        // Any real first difference is below double.MaxValue and replaces this. The fallback
        // survives only when every comparison fails, as with a NaN stored scale, where Math.Abs
        // gives NaN and NaN < best is false.
        int index = 3; // fallback 100 %
        double best = double.MaxValue;

        for (var i = 0; i < UiScaleValues.Length; i++)
        {
            double diff = Math.Abs(UiScaleValues[i] - current);
            if (diff < best)
            {
                best = diff;
                index = i;
            }
        }

        return index;
    }

    // ------------------------------------------------------------
    //  Slideshow de imágenes: índices del ComboBox
    //  (0=desactivado, 1=1s, 2=3s,
    //  3=5s, 4=10s, 5=30s) ↔ segundos reales guardados en AppSettings.
    // ------------------------------------------------------------
    private static int SecondsToSlideshowIndex(int s) => s switch
    {
        0 => 0,
        1 => 1,
        3 => 2,
        5 => 3,
        10 => 4,
        30 => 5,
        _ => 3,
    };

    /// <summary>
    /// Inverse of the seconds-to-index mapping above. An unknown index such as -1 saves 5 seconds,
    /// matching the index 3 that unknown stored seconds map to. A stored 7 therefore displays as
    /// 5s, and any save from the picker writes 5.
    /// </summary>
    private static int SlideshowIndexToSeconds(int i) => i switch
    {
        0 => 0,
        1 => 1,
        2 => 3,
        3 => 5,
        4 => 10,
        5 => 30,
        _ => 5,
    };

    // ------------------------------------------------------------
    //  Campos privados
    // ------------------------------------------------------------
    private bool _isUpdatingRail;
    /// <summary>
    /// Created at the start of each scan and disposed and set to null in that scan's finally, so it
    /// is non-null only while a scan is running. CancelVrScan reaches the running scan through it.
    /// </summary>
    private System.Threading.CancellationTokenSource _vrScanCts = null;

    // ------------------------------------------------------------
    //  Propiedades computadas
    // ------------------------------------------------------------
    public bool IsPrioritizeCustomOrderEnabled => !RememberViewStates;
    /// <summary>
    /// Raised together with IsVrScanning through NotifyPropertyChangedFor, so bindings that enable
    /// controls only when idle stay in step without their own notification.
    /// </summary>
    public bool IsNotVrScanning => !IsVrScanning;

    // ------------------------------------------------------------
    //  Propiedades observables
    // ------------------------------------------------------------

    [ObservableProperty]
    private bool _libraryLoading;

    [ObservableProperty]
    private bool _shortcutLoading;

    /// <summary>
    /// Initial text comes from AppInfoHelper. Initialize and a language change replace it with
    /// GetVersionDescription, which reads the executing assembly's version.
    /// </summary>
    [ObservableProperty]
    private string _versionDescription = Helpers.AppInfoHelper.FormattedVersion;

    /// <summary>
    /// The four Show* flags are read from HomeSections once, at construction. Their change
    /// callbacks persist the value, copy it onto the matching AllHomeRails item and recompute which
    /// rail toggles are enabled.
    /// </summary>
    [ObservableProperty]
    private bool _showLibrary = Helpers.HomeSections.IsVisible("HomeShowLibrary");

    [ObservableProperty]
    private bool _showHistory = Helpers.HomeSections.IsVisible("HomeShowHistory");

    [ObservableProperty]
    private bool _showFavorites = Helpers.HomeSections.IsVisible("HomeShowFavorites");

    [ObservableProperty]
    private bool _showRated = Helpers.HomeSections.IsVisible("HomeShowRated");

    /// <summary>
    /// Set from PrivacyManager in the constructor and again whenever the privacy mode changes;
    /// nothing here writes it back.
    /// </summary>
    [ObservableProperty]
    private bool _isPrivateMode;

    /// <summary>
    /// Its change callback stores the value as the string "True" or "False" and raises
    /// IsPrioritizeCustomOrderEnabled, which is its negation.
    /// </summary>
    [ObservableProperty]
    private bool _rememberViewStates = Helpers.ViewState.RememberViewStates;

    [ObservableProperty]
    private bool _historyEnabled = Helpers.AppSettings.HistoryEnabled;

    /// <summary>
    /// Held as a double for binding, while ApplyHistoryMaxEntries works in whole numbers and writes
    /// the clamped value back here.
    /// </summary>
    [ObservableProperty]
    private double _historyMaxEntries = Helpers.AppSettings.HistoryMaxEntries;

    [ObservableProperty]
    private int _uiScaleIndex = GetInitialUiScaleIndex();

    /// <summary>
    /// Stored enum cast to its integer position; the change callback clamps the index to 0..3
    /// before casting back, so an out-of-range picker value still maps to a defined layout.
    /// </summary>
    [ObservableProperty]
    private int _externalOpenLayoutIndex = (int)Helpers.AppSettings.ExternalOpenLayout;

    /// <summary>
    /// Read through ReadContentBarPosition. The change callback clamps the index to 0..1 and saves
    /// the enum member's name as a string under ContentBarPositionKey.
    /// </summary>
    [ObservableProperty]
    private int _contentBarPositionIndex = (int)Helpers.AppSettings.Values.ReadContentBarPosition();

    [ObservableProperty]
    private bool _invertWheelActions = Helpers.AppSettings.InvertWheelActions;

    [ObservableProperty]
    private bool _minimizeToTrayOnClose = Helpers.AppSettings.MinimizeToTrayOnClose;

    [ObservableProperty]
    private bool _startWithWindows = Helpers.AppSettings.StartWithWindows;

    [ObservableProperty]
    private bool _openExternalMediaInFullScreen = Helpers.AppSettings.OpenExternalMediaInFullScreen;

    [ObservableProperty]
    private bool _closeOnEscape = Helpers.AppSettings.CloseOnEscape;

    [ObservableProperty]
    private bool _showNavigationLoopOsd = Helpers.AppSettings.ShowNavigationLoopOsd;

    [ObservableProperty]
    private bool _autoplay = Helpers.AppSettings.Autoplay;

    /// <summary>
    /// Stored playback scope as an integer; the change callback clamps it to 0..2 before converting
    /// back to PlaybackScope.
    /// </summary>
    [ObservableProperty]
    private int _mediaScopeIndex = (int)Helpers.AppSettings.MediaScope;

    /// <summary>
    /// Stored seconds converted to a picker index. A value outside the six known durations shows as
    /// index 3 (5 seconds).
    /// </summary>
    [ObservableProperty]
    private int _imageSlideshowIndex = SecondsToSlideshowIndex(Helpers.AppSettings.ImageSlideshowSeconds);

    [ObservableProperty]
    private bool _prioritizeCustomOrder = Helpers.AppSettings.PrioritizeCustomOrder;

    [ObservableProperty]
    private bool _showTrackingListIndicator = Helpers.AppSettings.ShowTrackingListIndicator;

    [ObservableProperty]
    private bool _showTrackingListTint = Helpers.AppSettings.ShowTrackingListTint;

    // Configuración VR
    [ObservableProperty]
    private int _vrInitialModeIndex = Helpers.AppSettings.VrInitialMode == "SBS_LR" ? 1 : 0;

    /// <summary>
    /// Curvature switch and amount keep each other consistent through their change callbacks:
    /// enabling with no amount sets a default amount, and the amount being above or at zero flips
    /// the switch on or off.
    /// </summary>
    [ObservableProperty]
    private bool _vrCurvatureEnabled = Helpers.AppSettings.VrCurvatureEnabled;

    [ObservableProperty]
    private double _vrCurvatureAmount = Helpers.AppSettings.VrCurvatureAmount;

    // Estado del escaneo 3D
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotVrScanning))]
    private bool _isVrScanning;

    /// <summary>
    /// Percent from 0 to 100 for the progress bar. The scan's finally sets it to 100 whether the
    /// scan completed, was cancelled or failed.
    /// </summary>
    [ObservableProperty]
    private double _vrScanProgress;

    [ObservableProperty]
    private string _vrScanStatusText = string.Empty;

    [ObservableProperty]
    private bool _exclusionsLoading;

    /// <summary>
    /// Rebuilt wholesale by FillExclusionsAsync from distinct directory rows in the database.
    /// </summary>
    public ObservableCollection<ExcludedFolderItem> ExcludedFolders { get; } = new();
    /// <summary>
    /// Holds only excluded files that could be opened as a StorageFile; unreadable paths are
    /// skipped and do not appear here.
    /// </summary>
    public ObservableCollection<Models.Video> ExcludedFiles { get; } = new();

    // Home rail toggles en forma de colección
    public ObservableCollection<HomeRailItemViewModel> AllHomeRails { get; } = new();

    /// <summary>
    /// Cleared by UpdateHomeRailsState once four rails are visible, and set again when the count
    /// drops below four.
    /// </summary>
    [ObservableProperty]
    private bool _canAddCustomPlaylistToHome = true;

    /// <summary>
    /// Rebuilds the rail list from scratch: the four built-in rails in fixed order, then one item
    /// per custom playlist name, each reading its visibility from HomeSections. Every item routes
    /// its toggle to HandleRailToggled, and only custom items get an OnRemoved handler. Clearing
    /// first means the constructor and each privacy-mode change can call this repeatedly without
    /// duplicating rails, though existing item objects are replaced by new ones.
    /// </summary>
    public void LoadHomeRails()
    {
        AllHomeRails.Clear();

        AllHomeRails.Add(new HomeRailItemViewModel
        {
            Key = "HomeShowLibrary",
            IconGlyph = "\uE8B7", // Folder
            Title = Helpers.ResourceExtensions.GetLocalized("HomeShowLibrary.Header", "Library"),
            IsCustom = false,
            IsOn = Helpers.HomeSections.IsVisible("HomeShowLibrary"),
            OnToggled = (it, val) => HandleRailToggled(it, val)
        });

        AllHomeRails.Add(new HomeRailItemViewModel
        {
            Key = "HomeShowHistory",
            IconGlyph = "\uE81C", // History
            Title = Helpers.ResourceExtensions.GetLocalized("HomeShowHistory.Header", "History"),
            IsCustom = false,
            IsOn = Helpers.HomeSections.IsVisible("HomeShowHistory"),
            OnToggled = (it, val) => HandleRailToggled(it, val)
        });

        AllHomeRails.Add(new HomeRailItemViewModel
        {
            Key = "HomeShowFavorites",
            IconGlyph = "\uEB51", // Heart / Favorite
            Title = Helpers.ResourceExtensions.GetLocalized("HomeShowFavorites.Header", "Favorites"),
            IsCustom = false,
            IsOn = Helpers.HomeSections.IsVisible("HomeShowFavorites"),
            OnToggled = (it, val) => HandleRailToggled(it, val)
        });

        AllHomeRails.Add(new HomeRailItemViewModel
        {
            Key = "HomeShowRated",
            IconGlyph = "\uE735", // Star / Rated
            Title = Helpers.ResourceExtensions.GetLocalized("HomeShowRated.Header", "Rated"),
            IsCustom = false,
            IsOn = Helpers.HomeSections.IsVisible("HomeShowRated"),
            OnToggled = (it, val) => HandleRailToggled(it, val)
        });

        // Each custom rail is keyed "HomeShowPlaylist_" plus the playlist name; a playlist "Road
        // trip" becomes "HomeShowPlaylist_Road trip". The raw name is kept as Title, and OnRemoved
        // passes it to RemoveCustomPlaylist.
        var customList = Helpers.HomeSections.GetCustomPlaylists();
        foreach (var cp in customList)
        {
            var key = "HomeShowPlaylist_" + cp;
            var isOn = Helpers.HomeSections.IsVisible(key);
            AllHomeRails.Add(new HomeRailItemViewModel
            {
                Key = key,
                IconGlyph = "\uE8D6", // MusicalNote / Custom
                Title = cp,
                IsCustom = true,
                IsOn = isOn,
                OnToggled = (it, val) => HandleRailToggled(it, val),
                OnRemoved = (it) =>
                {
                    // Prevent removing if this is the last visible standard rail
                    var currentlyVisible = AllHomeRails.Count(r => r.IsOn);
                    // Being on with at most one rail on means this is the only visible rail. The
                    // Library rail is switched on before removal so that one rail is still visible
                    // afterwards; if the Library rail is not in the list, nothing is switched on.
                    if (currentlyVisible <= 1 && it.IsOn)
                    {
                        var lib = AllHomeRails.FirstOrDefault(r => r.Key == "HomeShowLibrary");
                        if (lib != null) lib.IsOn = true;
                    }

                    // Remove from global config
                    Helpers.HomeSections.RemoveCustomPlaylist(it.Title);

                    // Remove from collection
                    AllHomeRails.Remove(it);

                    // Refreshes enabled/disabled state of toggles
                    UpdateHomeRailsState();
                }
            });
        }

        // Enabled states are computed only after every rail, including custom ones, is in the
        // list, because the limits depend on the total visible count.
        UpdateHomeRailsState();
    }

    /// <summary>
    /// Persists one rail's new visibility and recomputes the toggles' enabled states.
    /// _isUpdatingRail blocks re-entry: if saving or UpdateHomeRailsState causes another toggle
    /// callback during this call, that nested call returns without saving anything.
    /// </summary>
    private void HandleRailToggled(HomeRailItemViewModel it, bool val)
    {
        if (_isUpdatingRail) return;
        try
        {
            _isUpdatingRail = true;
            Helpers.HomeSections.SetVisible(it.Key, val);
            UpdateHomeRailsState();
        }
        finally
        {
            // Cleared in finally so that an exception from SetVisible does not leave the flag set
            // and make every later toggle a no-op.
            _isUpdatingRail = false;
        }
    }

    /// <summary>
    /// Enables each toggle according to the visible count. With four on, rails that are off are
    /// disabled, so no fifth can be added, while rails that are on stay enabled. With one on, that
    /// rail is disabled so it cannot be switched off, while the others stay enabled. With two or
    /// three on, everything is enabled. With zero on, atMin is true but no rail is on, so all stay
    /// enabled.
    /// </summary>
    public void UpdateHomeRailsState()
    {
        var visible = AllHomeRails.Count(r => r.IsOn);

        // Four is the cap on visible rails, counting built-in and custom rails together.
        bool atMax = visible >= 4;
        bool atMin = visible <= 1;

        // Disable others when at max, disable this when at min
        foreach (var it in AllHomeRails)
        {
            bool isEnabled = (!atMax || it.IsOn) && (!atMin || !it.IsOn);
            // Assigns only when the value differs, leaving unchanged items untouched.
            if (it.IsEnabled != isEnabled)
            {
                it.IsEnabled = isEnabled;
            }
        }

        // This governs the "Add New" custom playlist button
        CanAddCustomPlaylistToHome = !atMax;
    }

    /// <summary>
    /// Inverse flags raised through NotifyPropertyChangedFor on HasExcludedFolders and
    /// HasExcludedFiles, for showing empty-state text.
    /// </summary>
    public bool NoExcludedFolders => !HasExcludedFolders;
    public bool NoExcludedFiles => !HasExcludedFiles;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoExcludedFolders))]
    private bool _hasExcludedFolders;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoExcludedFiles))]
    private bool _hasExcludedFiles;

    /// <summary>
    /// Localized texts are looked up on every read. OnLanguageIndexChanged raises change
    /// notifications for these names so that bindings read them again in the new language.
    /// </summary>
    public string VideoFoldersTitle => "VideoFoldersTitle".GetLocalized();
    public string KeyboardShortCutsTitle => "KeyboardShortCutsTitle".GetLocalized();
    public string PreloadServicesInfo => "Settings_PreloadServicesInfo".GetLocalized();

    /// <summary>
    /// Bound through LibraryFolders, which wraps this collection. FillFolders and the move methods
    /// change only this source collection; the move methods use index positions in it.
    /// </summary>
    public ObservableCollection<Models.IVideoFolder> LibraryFoldersPrivate { get; }
    public AdvancedCollectionView LibraryFolders { get; set; }
    public ObservableCollection<Models.KeyboardShortCut> KeyboardShortCutsPrivate { get; }
    public AdvancedCollectionView KeyboardShortCuts { get; set; }
    public ShellViewModel ShellVm { get; set; }

    public string ExcludedFoldersTitle => "ExcludedFoldersTitle".GetLocalized();
    public string ExcludedFilesTitle => "ExcludedFilesTitle".GetLocalized();
    public string ExcludedFoldersEmpty => "ExcludedFoldersEmpty".GetLocalized();
    public string ExcludedFilesEmpty => "ExcludedFilesEmpty".GetLocalized();
    /// <summary>
    /// Evaluated on every read rather than cached.
    /// </summary>
    public string MachineFingerprintText => Helpers.HardwareFingerprintHelper.GetMaskedFingerprint();

    /// <summary>
    /// The four license properties are seeded at construction. OnLicenseStateChanged recomputes all
    /// of them with the same expressions whenever the license state changes.
    /// </summary>
    [ObservableProperty]
    private bool _isPro = LicenseService.IsPro;

    [ObservableProperty]
    private string _licenseTierText = LicenseService.IsPro
        ? Helpers.ResourceExtensions.GetLocalized("Settings_LicenseTierPro", "Prisarix Player Pro")
        : Helpers.ResourceExtensions.GetLocalized("Settings_LicenseTierFree", "Free Version");

    [ObservableProperty]
    private string _licenseKeyMasked = LicenseService.LicenseKeyMasked;

    /// <summary>
    /// Formats the issue date as day/month/year into the localized "Activated on {0}" template; it
    /// stays empty when there is no issue date.
    /// </summary>
    [ObservableProperty]
    private string _licenseIssuedText = LicenseService.IssuedDate.HasValue
        ? string.Format(Helpers.ResourceExtensions.GetLocalized("Settings_LicenseActivatedOn", "Activated on {0}"), LicenseService.IssuedDate.Value.ToString("dd/MM/yyyy"))
        : string.Empty;

    // Idioma de la interfaz (primer ítem = "Sistema", los demás según AvailableLanguages)
    [ObservableProperty]
    private int _languageIndex = GetLanguageIndex();

    // Locks mutuos para FillFolders y FillExclusionsAsync
    private readonly SemaphoreSlim _foldersLock = new(1, 1);
    /// <summary>
    /// Each semaphore admits one holder, so overlapping refreshes of the same list, such as a
    /// privacy change during Initialize, run one after another instead of interleaving Clear and
    /// Add on the same collection.
    /// </summary>
    private readonly SemaphoreSlim _exclusionsLock = new(1, 1);

    // Propiedades para Historial de Archivos Omitidos (Missing Media Logs)
    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<Models.MissingMediaLogItemViewModel> missingFilesLogs = new();

    /// <summary>
    /// Filter choices for the missing-media logs. After LoadMissingFilesAsync, index 0 is the
    /// localized "All" entry.
    /// </summary>
    [ObservableProperty]
    private System.Collections.ObjectModel.ObservableCollection<string> missingFilesSections = new();

    /// <summary>
    /// Starts as the localized "All" text. ClearAllMissingFilesAsync compares against that text to
    /// decide whether to clear every section or only this one.
    /// </summary>
    [ObservableProperty]
    private string selectedMissingFilesSection = Helpers.ResourceExtensions.GetLocalized("Settings_MissingFiles_FilterAll", "All");

    /// <summary>
    /// Kept in step with the section name by its change callback, which looks the name up in
    /// MissingFilesSections.
    /// </summary>
    [ObservableProperty]
    private int selectedMissingFilesSectionIndex;

    [ObservableProperty]
    private bool isMissingFilesLoading;

    /// <summary>
    /// Starts true and is recomputed by RefreshMissingFilesListAsync from the database total, and
    /// by deletions from the remaining list count.
    /// </summary>
    [ObservableProperty]
    private bool hasNoMissingFiles = true;

    /// <summary>
    /// Wraps both private collections in AdvancedCollectionView instances for binding, subscribes
    /// to license and privacy changes, takes the current privacy mode and builds the rail list.
    /// Initialize later removes and re-adds the same two handlers, which leaves each subscribed
    /// exactly once.
    /// </summary>
    public SettingsViewModel()
    {
        LibraryFoldersPrivate = [];
        LibraryFolders = new AdvancedCollectionView(LibraryFoldersPrivate, true);

        KeyboardShortCutsPrivate = [];
        KeyboardShortCuts = new AdvancedCollectionView(KeyboardShortCutsPrivate, true);

        LicenseService.LicenseStateChanged += OnLicenseStateChanged;
        PrivacyManager.ModeChanged += OnPrivacyModeChanged;
        IsPrivateMode = PrivacyManager.IsPrivate;
        LoadHomeRails();
    }

    /// <summary>
    /// Refreshes every license-dependent property inside DispatcherHelper.ExecuteOnUIThreadAsync,
    /// so the bound values change on the UI thread whatever thread raised the event. Initialize
    /// also calls it directly with a null sender. The returned task is discarded, so callers do not
    /// wait for the update.
    /// </summary>
    private void OnLicenseStateChanged(object? sender, EventArgs e)
    {
        _ = DispatcherHelper.ExecuteOnUIThreadAsync(() =>
        {
            IsPro = LicenseService.IsPro;
            LicenseTierText = LicenseService.IsPro
                ? Helpers.ResourceExtensions.GetLocalized("Settings_LicenseTierPro", "Prisarix Player Pro")
                : Helpers.ResourceExtensions.GetLocalized("Settings_LicenseTierFree", "Free Version");
            LicenseKeyMasked = LicenseService.LicenseKeyMasked;
            LicenseIssuedText = LicenseService.IssuedDate.HasValue
                ? string.Format(Helpers.ResourceExtensions.GetLocalized("Settings_LicenseActivatedOn", "Activated on {0}"), LicenseService.IssuedDate.Value.ToString("dd/MM/yyyy"))
                : string.Empty;
        });
    }

    /// <summary>
    /// Runs on whatever thread raises ModeChanged and reloads folders, exclusions and rails after
    /// the privacy mode flips. The two fills are started without awaiting; their semaphores keep
    /// them from overlapping with other fills of the same list.
    /// </summary>
    private void OnPrivacyModeChanged()
    {
        IsPrivateMode = PrivacyManager.IsPrivate;
        _ = FillFolders();
        _ = FillExclusionsAsync();
        LoadHomeRails();
    }

    /// <summary>
    /// Command wrapper so the page can bind to the static confirmation flow below.
    /// </summary>
    [RelayCommand]
    private async Task FileAccessAsync()
    {
        await OnFileAccessAsync();
    }

    [RelayCommand]
    private void DefaultApp()
    {
        // Opens the system UI for choosing default apps; nothing is checked or stored here.
        Helpers.FileAssociationHelper.LaunchAppAssociationUI();
    }

    /// <summary>
    /// Asks for confirmation first and opens the Windows Settings page for broad file-system access
    /// only on the primary button. The secondary button or dismissing the dialog does nothing.
    /// Static, so it can run without a settings view model instance.
    /// </summary>
    public static async Task OnFileAccessAsync()
    {
        ContentDialog dialog = new()
        {
            Title                   = "ConfirmationTitle".GetLocalized(),
            IsPrimaryButtonEnabled  = true,
            IsSecondaryButtonEnabled = true,
            PrimaryButtonText       = "ContentDialogPrimaryText".GetLocalized(),
            SecondaryButtonText     = "ContentDialogSecondaryText".GetLocalized(),
            Content                 = "FileAccessWarningText".GetLocalized(),
        };
        Helpers.DialogHelper.Apply(dialog, true);

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
            await Windows.System.Launcher.LaunchUriAsync(
                new Uri("ms-settings:privacy-broadfilesystemaccess"));
    }

    /// <summary>
    /// Reloads the shell's playlists on the UI thread without awaiting. If no shell page exists,
    /// nothing happens. Any exception from the reload is swallowed so it never reaches the setting
    /// callback that started it.
    /// </summary>
    private static void RefreshPlaylistsTree()
    {
        // Los indicadores de lista activa viven en los items del árbol
        // de Playlists: se recargan para reflejar el cambio.
        _ = Helpers.DispatcherHelper.ExecuteOnUIThreadAsync(async () =>
        {
            try
            {
                if (Views.ShellPage.Current?.ViewModel is { } vm)
                {
                    await vm.LoadPlaylists();
                }
            }
            catch { /* ignore */ }
        });
    }

    /// <summary>
    /// Clamps the limit to 1..100, so 250 becomes 100 and 0 becomes 1. The bound property is
    /// updated only if it differs from the clamped value. The setting is always saved and the
    /// history store trimmed, so a lowered limit takes effect on existing entries right away.
    /// </summary>
    public void ApplyHistoryMaxEntries(int value)
    {
        value = Math.Clamp(value, 1, 100);

        if (HistoryMaxEntries != value)
        {
            HistoryMaxEntries = value;
        }

        Helpers.AppSettings.HistoryMaxEntries = value;
        Helpers.HistoryStore.TrimToLimit();
    }

    /// <summary>
    /// Re-reads three playback settings into the bound properties. Each assignment that changes a
    /// value also runs its change callback, which writes back the same value, except for the
    /// slideshow, where a stored 7 seconds becomes index 3 and is saved as 5.
    /// </summary>
    public void ReloadPlaybackFromSettings()
    {
        Autoplay             = Helpers.AppSettings.Autoplay;
        MediaScopeIndex      = (int)Helpers.AppSettings.MediaScope;
        ImageSlideshowIndex = SecondsToSlideshowIndex(Helpers.AppSettings.ImageSlideshowSeconds);
    }

    [RelayCommand]
    private void CancelVrScan()
    {
        // Cancel on an already disposed source throws ObjectDisposedException, and Cancel can
        // rethrow errors from registered callbacks; the empty catch absorbs both so the command
        // never throws.
        try { _vrScanCts?.Cancel(); } catch { }
    }

    // ------------------------------------------------------------
    //  Escaneo manual 3D de la biblioteca,
    //  con barra de progreso (0% → 100%)
    // ------------------------------------------------------------
    public async Task ScanLibraryFor3DAsync()
    {
        // A second call while a scan runs returns at once, leaving the running scan and its token
        // source alone.
        if (IsVrScanning) return;

        IsVrScanning = true;
        VrScanProgress = 0;
        VrScanStatusText = string.Empty;

        // A fresh source per scan; the finally below disposes it, so a token is never reused
        // across scans.
        _vrScanCts = new System.Threading.CancellationTokenSource();
        var ct = _vrScanCts.Token;
        var cancelled = false;

        try
        {
            // Keeps library entries that have a path and are not audio, newest write time first,
            // so the most recently changed files are scanned earliest. If Videos is null, the ?.
            // chain short-circuits and entries is null.
            var entries = LibraryCache.Current.Videos
                ?.Where(v => !string.IsNullOrEmpty(v.Path)
                             && !Helpers.FileHelper.IsAudioPath(v.Path))
                .OrderByDescending(v => v.LastWriteUtc)
                .ToList();

            // With nothing to scan, the completion message shows zero for both counts. The return
            // still runs the outer finally, which clears the scanning flag and sets progress to
            // 100.
            if (entries == null || entries.Count == 0)
            {
                VrScanStatusText = Helpers.ResourceExtensions.GetLocalized("Settings_VrScanCompleteFormat", "Análisis completado: {0} elementos 3D detectados de {1} archivos.").Replace("{0}", "0").Replace("{1}", "0");
                return;
            }

// Total of candidate entries, reported in the final message alongside the detected count.
int total = entries.Count;
            int detected = 0;

            // try/finally para asegurar la liberación del escaneo
            // en caso de cancelación o excepción.
            await StereoScanService.BeginManualScanAsync();
            try
            {
                // The inner catch turns cancellation into a flag, so the finally can end the scan
                // before a status is chosen. The worker count is half the cores clamped to 2..8: 4
                // cores give 2, 12 give 6 and 32 give 8. Only the first element of the returned
                // tuple, the detected count, is kept.
                try
                {
                    // la mitad de los núcleos (entre 2 y 8)
                    detected = (await StereoScanService.ScanCoreAsync(
                        entries,
                        Math.Clamp(Environment.ProcessorCount / 2, 2, 8),
                        (current, scannedTotal) =>
                    {
                        // For example, 37 of 150 gives 24.67. The progress bar receives the
                        // unrounded value, while the message shows it truncated to 24.
                        double pct = (double)current / scannedTotal * 100.0;
                        // Placeholders are filled with Replace rather than string.Format, so the
                        // localized text must contain the literal tokens {0}, {1} and {2}.
                        string progressMsg = Helpers.ResourceExtensions.GetLocalized("Settings_VrScanProgressFormat", "Analizando... {0} de {1} ({2}% completado)")
                                             .Replace("{0}", current.ToString())
                                             .Replace("{1}", scannedTotal.ToString())
                                             .Replace("{2}", ((int)pct).ToString());

                        // Only the property writes are queued onto the main window's dispatcher;
                        // if there is no main window or dispatcher, the update is dropped.
                        Helpers.WindowHelper.MainWindow?.DispatcherQueue?.TryEnqueue(() =>
                        {
                            VrScanProgress = pct;
                            VrScanStatusText = progressMsg;
                        });
                    }, ct)).Item1;
                }
                catch (OperationCanceledException)
                {
                    // Recorded rather than rethrown, so the finally runs EndScan and the code
                    // after it reports the stop.
                    cancelled = true;
                }
            }
            finally
            {
                // Importante: incluso si se cancela en el medio, liberamos los recursos de inmediato.
                StereoScanService.EndScan();
            }

// Also checks the token, because cancellation can be requested after ScanCoreAsync returns
// normally. In both cases the stopped message is shown instead of the counts.
if (cancelled || ct.IsCancellationRequested)
            {
                string stopMsg = Helpers.ResourceExtensions.GetLocalized("Settings_VrScanStopped", "Análisis detenido. Se guardaron los archivos analizados hasta el momento.");
                Helpers.WindowHelper.MainWindow?.DispatcherQueue?.TryEnqueue(() =>
                {
                    VrScanStatusText = stopMsg;
                });
            }
            else
            {
                // For example, 12 detected out of 340 candidates fills the template as 12 and 340.
                string finalMsg = Helpers.ResourceExtensions.GetLocalized("Settings_VrScanCompleteFormat", "Análisis completado: {0} elementos 3D detectados de {1} archivos.")
                                    .Replace("{0}", detected.ToString())
                                    .Replace("{1}", total.ToString());
                Helpers.WindowHelper.MainWindow?.DispatcherQueue?.TryEnqueue(() =>
                {
                    VrScanStatusText = finalMsg;
                });
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation exception raised outside the inner try lands here and shows the same
            // stopped message through the dispatcher.
            string stopMsg = Helpers.ResourceExtensions.GetLocalized("Settings_VrScanStopped", "Análisis detenido. Se guardaron los archivos analizados hasta el momento.");
            Helpers.WindowHelper.MainWindow?.DispatcherQueue?.TryEnqueue(() =>
            {
                VrScanStatusText = stopMsg;
            });
        }
        catch (Exception ex)
        {
            // Any other failure replaces the status with the exception's message.
            VrScanStatusText = ex.Message;
        }
        finally
        {
            // Runs on every exit path: clears the scanning flag, which also re-raises
            // IsNotVrScanning, disposes and drops the token source so CancelVrScan becomes a
            // no-op, and shows the bar as full.
            IsVrScanning = false;
            _vrScanCts?.Dispose();
            _vrScanCts = null;
            VrScanProgress = 100.0;
        }
    }

    /// <summary>
    /// Maps the stored language code to the picker index: index 0 is the system language, used for
    /// a null, empty or "default" code and for any code not found. A code matching
    /// AvailableLanguages[2] gives 3, because every language is shifted by one.
    /// </summary>
    public static int GetLanguageIndex()
    {
        var code = Helpers.AppSettings.AppLanguage?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(code) || code == "default")
            return 0; // índice 0 = "Sistema" (idioma del SO)

        var langs = Helpers.ResourceExtensions.AvailableLanguages;
        for (var i = 0; i < langs.Count; i++)
            if (string.Equals(langs[i].Code, code, StringComparison.OrdinalIgnoreCase))
                return i + 1; // desplazado por el ítem "Sistema"
        return 0;
    }

    /// <summary>
    /// Each step has its own try/catch so that one failure does not skip the rest, and the folder
    /// and exclusion fills are awaited in sequence. Event wiring happens once until Dispose clears
    /// the flag. The license texts are refreshed on every call, even when nothing changed.
    /// </summary>
    public async Task Initialize()
    {
        try { VersionDescription = GetVersionDescription(); } catch { }
        try { await FillFolders(); } catch { }
        try { await FillExclusionsAsync(); } catch { }
        try { FillShortCuts(); } catch { }

        // Set here and cleared by Dispose, so the first Initialize after a Dispose subscribes
        // again, while repeated Initialize calls do not stack handlers.
        if (!_librarySubscriptionWired)
        {
            _librarySubscriptionWired = true;
            LibraryCache.Current.VideosChanged += OnLibraryChangedRefreshFolders;
            // The cached page keeps this view model: leaving it (Dispose) removed these, the constructor added them once.
            LicenseService.LicenseStateChanged -= OnLicenseStateChanged;
            LicenseService.LicenseStateChanged += OnLicenseStateChanged;
            PrivacyManager.ModeChanged -= OnPrivacyModeChanged;
            PrivacyManager.ModeChanged += OnPrivacyModeChanged;
        }
        // Direct call with no sender, reusing the event handler to bring the license properties up
        // to date.
        OnLicenseStateChanged(null, EventArgs.Empty);
    }

    /// <summary>
    /// True while this object is subscribed to VideosChanged through Initialize.
    /// </summary>
    private bool _librarySubscriptionWired;

    /// <summary>
    /// Library changes may arrive on any thread, so the folder reload is posted to the UI thread.
    /// Failures are swallowed and the post is not awaited.
    /// </summary>
    private void OnLibraryChangedRefreshFolders(object? sender, EventArgs e)
    {
        _ = DispatcherHelper.ExecuteOnUIThreadAsync(async () =>
        {
            try { await FillFolders(); } catch { }
        });
    }

    /// <summary>
    /// AddFolderAsync reports whether a folder was added. Only then is a library refresh started,
    /// without awaiting, and the folder list reloaded; any exception is logged instead of reaching
    /// the command.
    /// </summary>
    [RelayCommand]
    private async Task AddFoldersAsync()
    {
        try
        {
            var result = await Helpers.LibraryFolderHelper.AddFolderAsync("Video");
            if (result)
            {
                LibraryCache.Current.RefreshAsync();
                await FillFolders();
            }
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("Add folder failed", ex);
        }
    }

    /// <summary>
    /// Each call adds one more handler, so it must be paired with UnsubscribeExclusions, which
    /// Dispose also calls.
    /// </summary>
    public void SubscribeExclusions()
    {
        Helpers.MediaContextMenu.ExclusionsChanged += OnExclusionsChanged;
    }

    public void UnsubscribeExclusions()
    {
        Helpers.MediaContextMenu.ExclusionsChanged -= OnExclusionsChanged;
    }

    /// <summary>
    /// Starts a refill without awaiting; the exclusions semaphore queues it behind any fill already
    /// running.
    /// </summary>
    private void OnExclusionsChanged() => _ = FillExclusionsAsync();

    /// <summary>
    /// Public entry to the folder reload, sharing its semaphore with every other caller.
    /// </summary>
    public async Task RefreshFoldersAsync() => await FillFolders();

    /// <summary>
    /// Moves the folder one place up in the bound collection first, then saves the full order as
    /// the KeyPaths of all Folder items, skipping empty ones, and starts a library refresh without
    /// awaiting. A folder not in the list (index -1) or already first (index 0) is left alone. For
    /// example, index 2 moves to 1.
    /// </summary>
    public async Task MoveFolderUpAsync(Models.Folder folder)
    {
        if (folder == null) return;

        var index = LibraryFoldersPrivate.IndexOf(folder);
        if (index <= 0) return;

        LibraryFoldersPrivate.Move(index, index - 1);
        await Database.DbHelper.SaveLibraryFoldersOrder(
            LibraryFoldersPrivate.OfType<Models.Folder>().Select(f => f.KeyPath).Where(p => !string.IsNullOrEmpty(p)),
            "Video");
        _ = LibraryCache.Current?.RefreshAsync();
    }

    public async Task MoveFolderDownAsync(Models.Folder folder)
    {
        if (folder == null) return;

        var index = LibraryFoldersPrivate.IndexOf(folder);
        // Rejects folders not found and the last item, which cannot move further down; otherwise
        // the folder swaps with its next neighbour, for example index 1 moves to 2.
        if (index < 0 || index >= LibraryFoldersPrivate.Count - 1) return;

        LibraryFoldersPrivate.Move(index, index + 1);
        await Database.DbHelper.SaveLibraryFoldersOrder(
            LibraryFoldersPrivate.OfType<Models.Folder>().Select(f => f.KeyPath).Where(p => !string.IsNullOrEmpty(p)),
            "Video");
        _ = LibraryCache.Current?.RefreshAsync();
    }

    /// <summary>
    /// Removes every subscription this object makes: license, privacy, exclusions and, if wired,
    /// library changes. A later Initialize wires them again.
    /// </summary>
    public void Dispose()
    {
        LicenseService.LicenseStateChanged -= OnLicenseStateChanged;
        PrivacyManager.ModeChanged -= OnPrivacyModeChanged;
        UnsubscribeExclusions();
        if (_librarySubscriptionWired)
        {
            _librarySubscriptionWired = false;
            LibraryCache.Current.VideosChanged -= OnLibraryChangedRefreshFolders;
        }
    }

    /// <summary>
    /// Loads the video library folders under the folders semaphore. Duplicates by KeyPath are
    /// dropped case-insensitively, keeping the first, so "C:\Videos" and "c:\videos" show once.
    /// When the resulting paths match the current items in count and order, the existing objects
    /// are updated in place and the collection is not rebuilt; otherwise it is cleared and
    /// refilled.
    /// </summary>
    private async Task FillFolders()
    {
        await _foldersLock.WaitAsync();
        try
        {
            LibraryLoading = true;

            var dbFolders = await Helpers.LibraryFolderHelper.GetFoldersAsync("Video");

            // Filtrar duplicados en memoria para mostrar rutas únicas en caliente
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var finalFolders = new List<Models.Folder>();
            foreach (var f in dbFolders)
            {
                var key = f.KeyPath;
                // HashSet.Add returns false for a path already seen. Entries with an empty KeyPath
                // bypass the check and are always kept, even if several share it.
                if (string.IsNullOrEmpty(key) || seen.Add(key))
                {
                    finalFolders.Add(f);
                }
            }

            // Si las rutas coinciden, simplemente actualizar la información sin alterar la colección UI
            if (LibraryFoldersPrivate.Count == finalFolders.Count)
            {
                bool match = true;
                for (int i = 0; i < finalFolders.Count; i++)
                {
                    // An item that is not a Folder gives a null path, which never equals a
                    // non-empty path, so any such item forces a full rebuild.
                    var existing = LibraryFoldersPrivate[i] as Models.Folder;
                    var pathA = existing?.KeyPath;
                    var pathB = finalFolders[i].KeyPath;
                    if (!string.Equals(pathA, pathB, StringComparison.OrdinalIgnoreCase))
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    for (int i = 0; i < finalFolders.Count; i++)
                    {
                        if (LibraryFoldersPrivate[i] is Models.Folder existing)
                        {
                            var updated = finalFolders[i];
                            existing.MyStorageFolder = updated.MyStorageFolder;
                            existing.PersistedPath = updated.PersistedPath;
                            // Assigned only when it differs, so unchanged folders are left as they
                            // are.
                            if (existing.IsUnavailable != updated.IsUnavailable)
                                existing.IsUnavailable = updated.IsUnavailable;
                        }
                    }
                    // Returning inside try still runs the finally, which clears the loading flag
                    // and releases the semaphore.
                    return;
                }
            }

            // Reemplazo total de la colección eliminando listas anteriores
            LibraryFoldersPrivate.Clear();
            foreach (var folder in finalFolders)
            {
                LibraryFoldersPrivate.Add(folder);
            }
        }
        finally
        {
            LibraryLoading = false;
            _foldersLock.Release();
        }
    }

    /// <summary>
    /// Produces "name - major.minor.build", for example "name - 2.3.15". Version.Build is -1 when
    /// the version has only two components, and a null version makes the comparison false; in
    /// either case only major.minor is shown.
    /// </summary>
    private string GetVersionDescription()
    {
        var appName = ResourceExtensions.GetLocalized("AppDisplayName");
        var version = Assembly.GetExecutingAssembly().GetName().Version;

        if (!(version?.Build >= 0))
        {
            return $"{appName} - {version?.Major}.{version?.Minor}";
        }

        return $"{appName} - {version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>
    /// Rebuilds the built-in shortcut list from scratch, then appends the stored shortcuts. Running
    /// it again, as a language change does, replaces every description and key label with freshly
    /// localized text instead of adding duplicates.
    /// </summary>
    internal void FillShortCuts()
    {
        ShortcutLoading = true;

        if (KeyboardShortCutsPrivate.Count > 0)
        {
            KeyboardShortCutsPrivate.Clear();
        }

        // Context labels are resolved once and shared by every entry in the same group.
        var ctxPlayback = ResourceExtensions.GetLocalized("ShortcutContextPlayback");
        var ctxNavigation = ResourceExtensions.GetLocalized("ShortcutContextNavigation");
        var ctxImage = ResourceExtensions.GetLocalized("ShortcutContextImage");

        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("PlayPause"),
            ShortCut = ResourceExtensions.GetLocalized("SpaceBar"),
            Context = ctxPlayback,
            Kind = Controls.PackIconMaterialDesignKind.PlayArrow
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("MuteUnMute"),
            ShortCut = ResourceExtensions.GetLocalized("M"),
            Context = ctxPlayback,
            Kind = Controls.PackIconMaterialDesignKind.VolumeMute
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("FullScreen"),
            ShortCut = ResourceExtensions.GetLocalized("F/Esc"),
            Context = ctxNavigation,
            Kind = Controls.PackIconMaterialDesignKind.Fullscreen
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("VolumeUp"),
            ShortCut = ResourceExtensions.GetLocalized("Up"),
            Context = ctxPlayback,
            Kind = Controls.PackIconMaterialDesignKind.VolumeUp
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("VolumeDown"),
            ShortCut = ResourceExtensions.GetLocalized("Down"),
            Context = ctxPlayback,
            Kind = Controls.PackIconMaterialDesignKind.VolumeDown
        });
        // Entries with Kind None draw their icon from IconPathData instead of the icon font;
        // BadgeText adds a small label over the icon.
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("NextTrack"),
            ShortCut = ResourceExtensions.GetLocalized("NextTrackShortcut"),
            Context = ctxNavigation,
            Kind = Controls.PackIconMaterialDesignKind.None,
            IconPathData = "M 18 6 L 18 18 M 6 6 L 15 12 L 6 18 Z"
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("PreviousTrack"),
            ShortCut = ResourceExtensions.GetLocalized("PreviousTrackShortcut"),
            Context = ctxNavigation,
            Kind = Controls.PackIconMaterialDesignKind.None,
            IconPathData = "M 6 6 L 6 18 M 18 6 L 9 12 L 18 18 Z"
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("MusicNextTrack"),
            ShortCut = ResourceExtensions.GetLocalized("MusicNextTrackShortcut"),
            Context = ctxPlayback,
            Kind = Controls.PackIconMaterialDesignKind.SkipNext
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("MusicPreviousTrack"),
            ShortCut = ResourceExtensions.GetLocalized("MusicPreviousTrackShortcut"),
            Context = ctxPlayback,
            Kind = Controls.PackIconMaterialDesignKind.SkipPrevious
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("Seek30Forward"),
            ShortCut = ResourceExtensions.GetLocalized("Right30"),
            Context = ctxPlayback,
            Kind = Controls.PackIconMaterialDesignKind.None,
            IconPathData = "M 21 7 V 13 H 15 M 3 17 A 9 9 0 0 1 12 8 A 9 9 0 0 1 18 10.3 L 21 13",
            BadgeText = "30"
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("Seek30Backward"),
            ShortCut = ResourceExtensions.GetLocalized("Left30"),
            Context = ctxPlayback,
            Kind = Controls.PackIconMaterialDesignKind.None,
            IconPathData = "M 3 7 V 13 H 9 M 21 17 A 9 9 0 0 0 12 8 A 9 9 0 0 0 6 10.3 L 3 13",
            BadgeText = "30"
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("ToggleLooping"),
            ShortCut = ResourceExtensions.GetLocalized("L"),
            Context = ctxPlayback,
            Kind = Controls.PackIconMaterialDesignKind.Repeat
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("DeleteMedia"),
            ShortCut = ResourceExtensions.GetLocalized("Supr"),
            Context = ctxNavigation,
            Kind = Controls.PackIconMaterialDesignKind.DeleteForever
        });
        // The key text is a literal here rather than a resource lookup, so it is the same in every
        // language; the following image entries that use literals follow the same rule.
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("RenamePlaylistShortcutDesc"),
            ShortCut = "F2",
            Context = ctxNavigation,
            Kind = Controls.PackIconMaterialDesignKind.Edit
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("ImageCopyClipboard"),
            ShortCut = "Ctrl + C",
            Context = ctxImage,
            Kind = Controls.PackIconMaterialDesignKind.None,
            IconPathData = "M 16 1 H 4 C 2.9 1 2 1.9 2 3 V 17 H 4 V 3 H 16 V 1 Z M 19 5 H 8 C 6.9 5 6 5.9 6 7 V 21 C 6 22.1 6.9 23 8 23 H 19 C 20.1 23 21 22.1 21 21 V 7 C 21 5.9 20.1 5 19 5 Z M 19 21 H 8 V 7 H 19 V 21 Z"
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("ImageZoomNative"),
            ShortCut = "0",
            Context = ctxImage,
            Kind = Controls.PackIconMaterialDesignKind.None,
            IconPathData = "M 8 3 H 5 A 2 2 0 0 0 3 5 V 8 M 16 3 H 19 A 2 2 0 0 1 21 5 V 8 M 21 16 V 19 A 2 2 0 0 1 19 21 H 16 M 8 21 H 5 A 2 2 0 0 1 3 19 V 16 M 9 12 H 15 M 12 9 V 15"
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("ImageZoomWidth"),
            ShortCut = "8",
            Context = ctxImage,
            Kind = Controls.PackIconMaterialDesignKind.None,
            IconPathData = "M 2 4 V 20 M 22 4 V 20 M 6 12 H 18 M 9 9 L 6 12 L 9 15 M 15 9 L 18 12 L 15 15"
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("ImageZoomFit"),
            ShortCut = "9",
            Context = ctxImage,
            Kind = Controls.PackIconMaterialDesignKind.None,
            IconPathData = "M 3 8 V 3 H 8 M 16 3 H 21 V 8 M 21 16 V 21 H 16 M 8 21 H 3 V 16"
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("ImageZoomWheel"),
            ShortCut = ResourceExtensions.GetLocalized("WheelShortcut"),
            Context = ctxImage,
            Kind = Controls.PackIconMaterialDesignKind.None,
            IconPathData = "M 11 19 A 8 8 0 1 0 11 3 A 8 8 0 0 0 11 19 Z M 21 21 L 16.65 16.65 M 11 8 V 14 M 8 11 H 14"
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("ImageMeta"),
            ShortCut = ResourceExtensions.GetLocalized("Tab"),
            Context = ctxImage,
            Kind = Controls.PackIconMaterialDesignKind.None,
            IconPathData = "M 3 3 H 9 V 9 H 3 Z M 15 3 H 21 V 9 H 15 Z M 9 9 H 15 V 15 H 9 Z M 3 15 H 9 V 21 H 3 Z M 15 15 H 21 V 21 H 15 Z"
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("ImagePrev"),
            ShortCut = ResourceExtensions.GetLocalized("ImagePrevShortcut"),
            Context = ctxImage,
            Kind = Controls.PackIconMaterialDesignKind.None,
            IconPathData = "M 6 6 L 6 18 M 18 6 L 9 12 L 18 18 Z"
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("ImageNext"),
            ShortCut = ResourceExtensions.GetLocalized("ImageNextShortcut"),
            Context = ctxImage,
            Kind = Controls.PackIconMaterialDesignKind.None,
            IconPathData = "M 18 6 L 18 18 M 6 6 L 15 12 L 6 18 Z"
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("ImageRotateLeft"),
            ShortCut = ResourceExtensions.GetLocalized("ImageRotateLeftShortcut"),
            Context = ctxImage,
            Kind = Controls.PackIconMaterialDesignKind.None,
            IconPathData = "M 3 12 A 9 9 0 1 1 5.6 18.4 M 3 7 V 13 H 9"
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("ImageRotateRight"),
            ShortCut = ResourceExtensions.GetLocalized("ImageRotateRightShortcut"),
            Context = ctxImage,
            Kind = Controls.PackIconMaterialDesignKind.None,
            IconPathData = "M 21 12 A 9 9 0 1 0 18.4 18.4 M 21 7 V 13 H 15"
        });
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("ImageMirror"),
            ShortCut = ResourceExtensions.GetLocalized("ImageMirrorShortcut"),
            Context = ctxImage,
            Kind = Controls.PackIconMaterialDesignKind.None,
            IconPathData = "M 12 3 V 21 M 8 7 L 3 17 H 8 Z M 16 7 L 21 17 H 16 Z"
        });
        // Uses the literal "L" under the image context, while ToggleLooping resolves its key label
        // through the "L" resource under playback.
        KeyboardShortCutsPrivate.Add(new()
        {
            Description = ResourceExtensions.GetLocalized("ColorPickerTitle"),
            ShortCut = "L",
            Context = ctxImage,
            Kind = Controls.PackIconMaterialDesignKind.ColorLens
        });
        // Stored shortcuts are added after the built-in ones and follow them in the list.
        AddStoredShortCuts();

        ShortcutLoading = false;
    }

    // ------------------------------------------------------------
    //  Carga de las carpetas y archivos excluidos
    //  desde la base de datos.
    // ------------------------------------------------------------
    private async Task FillExclusionsAsync()
    {
        // Loads excluded paths under the exclusions semaphore and splits them into folders and
        // files, dropping duplicates per kind case-insensitively. Both lists are built fully
        // before the bound collections are cleared and refilled, so the collections are not
        // changed while file lookups are still being awaited.
        await _exclusionsLock.WaitAsync();
        try
        {
            ExclusionsLoading = true;

            var paths = await Database.DbHelper.GetExcludedPaths();

            var folderItems = new List<ExcludedFolderItem>();
            var fileItems   = new List<Models.Video>();

            var seenFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenFiles   = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in paths)
            {
                if (row.IsDirectory)
                {
                    if (!seenFolders.Add(row.Path)) continue;
                    folderItems.Add(new ExcludedFolderItem { Path = row.Path });
                }
                else
                {
                    if (!seenFiles.Add(row.Path)) continue;
                    try
                    {
                        // Each file is opened in turn, so the load time grows with the number of
                        // excluded files. A path that fails to open is left in the database but
                        // not listed.
                        var storageFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(row.Path);
                        fileItems.Add(new Models.Video(storageFile));
                    }
                    catch { /* archivo no accesible, se omite */ }
                }
            }

            ExcludedFolders.Clear();
            foreach (var item in folderItems) ExcludedFolders.Add(item);

            ExcludedFiles.Clear();
            foreach (var item in fileItems) ExcludedFiles.Add(item);

            // Computed from the collections rather than the database rows, so exclusions whose
            // files cannot be opened still leave the files list in its empty state.
            HasExcludedFolders = ExcludedFolders.Count > 0;
            HasExcludedFiles   = ExcludedFiles.Count > 0;
        }
        finally
        {
            ExclusionsLoading = false;
            _exclusionsLock.Release();
        }
    }

    // ------------------------------------------------------------
    //  Callbacks de cambios de propiedades
    // ------------------------------------------------------------
    partial void OnShowLibraryChanged(bool value)
    {
        // Persists the Library rail's visibility, copies it onto the matching rail item only if it
        // differs and recomputes enabled states; the History, Favorites and Rated callbacks below
        // repeat this with their own keys.
        Helpers.HomeSections.SetVisible("HomeShowLibrary", value);
        var r = AllHomeRails.FirstOrDefault(r => r.Key == "HomeShowLibrary");
        if (r != null && r.IsOn != value)
        {
            r.IsOn = value;
        }

        UpdateHomeRailsState();
    }
    partial void OnShowHistoryChanged(bool value)
    {
        Helpers.HomeSections.SetVisible("HomeShowHistory", value);
        var r = AllHomeRails.FirstOrDefault(r => r.Key == "HomeShowHistory");
        if (r != null && r.IsOn != value)
        {
            r.IsOn = value;
        }

        UpdateHomeRailsState();
    }
    partial void OnShowFavoritesChanged(bool value)
    {
        Helpers.HomeSections.SetVisible("HomeShowFavorites", value);
        var r = AllHomeRails.FirstOrDefault(r => r.Key == "HomeShowFavorites");
        if (r != null && r.IsOn != value)
        {
            r.IsOn = value;
        }

        UpdateHomeRailsState();
    }
    partial void OnShowRatedChanged(bool value)
    {
        Helpers.HomeSections.SetVisible("HomeShowRated", value);
        var r = AllHomeRails.FirstOrDefault(r => r.Key == "HomeShowRated");
        if (r != null && r.IsOn != value)
        {
            r.IsOn = value;
        }

        UpdateHomeRailsState();
    }

    partial void OnRememberViewStatesChanged(bool value)
    {
        // Stored as the string form of the bool, "True" or "False"; IsPrioritizeCustomOrderEnabled
        // is raised because it is computed from this value.
        Helpers.AppSettings.Values.SaveString("RememberViewStates", value.ToString());
        OnPropertyChanged(nameof(IsPrioritizeCustomOrderEnabled));
    }
    partial void OnHistoryEnabledChanged(bool value) => Helpers.AppSettings.HistoryEnabled = value;
    partial void OnUiScaleIndexChanged(int value)
    {
        // An index outside the array, such as -1 when the picker has no selection, leaves the
        // stored scale unchanged. A valid one is saved and then applied to the main window at
        // once.
        if (value >= 0 && value < UiScaleValues.Length)
        {
            Helpers.AppSettings.UiScale = UiScaleValues[value];
            MainWindow.Current?.ApplyUiScale();
        }
    }
    /// <summary>
    /// Clamped before the enum cast, so 5 becomes 3 and -1 becomes 0.
    /// </summary>
    partial void OnExternalOpenLayoutIndexChanged(int value) =>
        Helpers.AppSettings.ExternalOpenLayout = (Helpers.ExternalOpenLayout)Math.Clamp(value, 0, 3);
    /// <summary>
    /// Clamped to 0..1 and saved as the enum member's name, the same form that
    /// ReadContentBarPosition reads at construction.
    /// </summary>
    partial void OnContentBarPositionIndexChanged(int value) =>
        Helpers.AppSettings.Values.SaveString(Helpers.SettingsStorageExtensions.ContentBarPositionKey,
            ((Helpers.ContentBarPosition)Math.Clamp(value, 0, 1)).ToString());
    partial void OnInvertWheelActionsChanged(bool value)
    {
        Helpers.AppSettings.InvertWheelActions = value;
        // The player page's texts are applied again after the wheel setting changes.
        Views.PlayerPage.Current?.ApplyLocalization();
    }
    partial void OnMinimizeToTrayOnCloseChanged(bool value) => Helpers.AppSettings.MinimizeToTrayOnClose = value;
    partial void OnStartWithWindowsChanged(bool value) => Helpers.AppSettings.StartWithWindows = value;
    partial void OnOpenExternalMediaInFullScreenChanged(bool value) => Helpers.AppSettings.OpenExternalMediaInFullScreen = value;
    partial void OnCloseOnEscapeChanged(bool value) => Helpers.AppSettings.CloseOnEscape = value;
    partial void OnShowNavigationLoopOsdChanged(bool value) => Helpers.AppSettings.ShowNavigationLoopOsd = value;
    partial void OnAutoplayChanged(bool value) => Helpers.AppSettings.Autoplay = value;
    /// <summary>
    /// Clamped to 0..2 before casting, so an out-of-range index still stores a defined scope.
    /// </summary>
    partial void OnMediaScopeIndexChanged(int value) =>
        Helpers.AppSettings.MediaScope = (Helpers.AppSettings.PlaybackScope)Math.Clamp(value, 0, 2);
    /// <summary>
    /// For example, index 4 stores 10 seconds, and an unknown index stores 5.
    /// </summary>
    partial void OnImageSlideshowIndexChanged(int value) =>
        Helpers.AppSettings.ImageSlideshowSeconds = SlideshowIndexToSeconds(value);
    partial void OnPrioritizeCustomOrderChanged(bool value) => Helpers.AppSettings.PrioritizeCustomOrder = value;
    partial void OnShowTrackingListIndicatorChanged(bool value)
    {
        Helpers.AppSettings.ShowTrackingListIndicator = value;
        // The indicator is drawn by the playlist tree items, so the tree is reloaded after saving;
        // the tint callback below does the same.
        RefreshPlaylistsTree();
    }
    partial void OnShowTrackingListTintChanged(bool value)
    {
        Helpers.AppSettings.ShowTrackingListTint = value;
        RefreshPlaylistsTree();
    }

    // Callbacks VR
    partial void OnVrInitialModeIndexChanged(int value) =>
        Helpers.AppSettings.VrInitialMode = value == 1 ? "SBS_LR"
                                                        : "2D";

    /// <summary>
    /// Switching curvature on while the amount is zero or less sets 0.35. That assignment runs the
    /// amount callback, which saves 0.35 and finds the switch already on, so the two callbacks do
    /// not loop.
    /// </summary>
    partial void OnVrCurvatureEnabledChanged(bool value)
    {
        Helpers.AppSettings.VrCurvatureEnabled = value;
        if (value && VrCurvatureAmount <= 0.0)
            VrCurvatureAmount = 0.35;
    }

    /// <summary>
    /// Saves the amount rounded to two decimals (0.347 becomes 0.35), while the bound property
    /// keeps the unrounded value. The switch then follows the rounded amount: above zero turns it
    /// on and zero or below turns it off. Those writes run the switch callback once, and its own
    /// condition stops any further change.
    /// </summary>
    partial void OnVrCurvatureAmountChanged(double value)
    {
        double rounded = Math.Round(value, 2);
        Helpers.AppSettings.VrCurvatureAmount = rounded;
        if (rounded > 0.0 && !VrCurvatureEnabled)
            VrCurvatureEnabled = true;
        else if (rounded <= 0.0 && VrCurvatureEnabled)
            VrCurvatureEnabled = false;
    }

    /// <summary>
    /// Index 0, or any index beyond the list, stores "default"; otherwise index n stores the code
    /// of language n-1. After applying the language, every open page re-localizes itself, the
    /// computed titles are re-raised and the shortcut list and version text are rebuilt in the new
    /// language.
    /// </summary>
    partial void OnLanguageIndexChanged(int value)
    {
        string code = "default";
        var langs = Helpers.ResourceExtensions.AvailableLanguages;
        if (value > 0 && value <= langs.Count)
            code = langs[value - 1].Code;

        Helpers.AppSettings.AppLanguage = code;
        App.TrySetPrimaryLanguage();

        Views.ShellPage.Current?.ApplyLanguageStrings();
        // Cada página re-resuelve sus strings por código.
        Views.SettingsPage.Current?.ApplyLocalization();
        Views.PlayerPage.Current?.ApplyLocalization();
        Views.MusicPage.Current?.ApplyLocalization();
        OnPropertyChanged(nameof(VideoFoldersTitle));
        OnPropertyChanged(nameof(KeyboardShortCutsTitle));
        OnPropertyChanged(nameof(ExcludedFoldersTitle));
        OnPropertyChanged(nameof(ExcludedFilesTitle));
        OnPropertyChanged(nameof(ExcludedFoldersEmpty));
        OnPropertyChanged(nameof(ExcludedFilesEmpty));
        FillShortCuts();
        VersionDescription = GetVersionDescription();
    }

    // =========================================================
    //  MISSING MEDIA (OMITIDOS)
    // =========================================================

    public async Task LoadMissingFilesAsync(string filterSection = null)
    {
        // Builds the section filter list with the localized "All" first, followed by distinct
        // non-empty database sections in sorted order, compared case-insensitively. A requested
        // section that is not present is appended so it can still be selected. For example, filter
        // "Music" with sections All and Photos is added at index 2 and selected. The loading flag
        // is cleared in finally even if the database calls fail.
        IsMissingFilesLoading = true;
        try
        {
            var sectionsFromDb = await Database.DbHelper.GetMissingMediaSectionsAsync();
            var allLocalized = Helpers.ResourceExtensions.GetLocalized("Settings_MissingFiles_FilterAll", "All");

            var tempSections = new List<string> { allLocalized };
            foreach (var s in sectionsFromDb.OrderBy(s => s))
            {
                if (!string.IsNullOrEmpty(s) && !tempSections.Contains(s, StringComparer.OrdinalIgnoreCase))
                {
                    tempSections.Add(s);
                }
            }

            // Both the literal "All" and its localized text count as the all-sections filter, so
            // neither is appended as an extra entry.
            if (!string.IsNullOrEmpty(filterSection) &&
                !filterSection.Equals("All", StringComparison.OrdinalIgnoreCase) &&
                !filterSection.Equals(allLocalized, StringComparison.OrdinalIgnoreCase) &&
                !tempSections.Contains(filterSection, StringComparer.OrdinalIgnoreCase))
            {
                tempSections.Add(filterSection);
            }

            MissingFilesSections.Clear();
            foreach (var s in tempSections)
            {
                MissingFilesSections.Add(s);
            }

            int selIdx = 0;
            if (!string.IsNullOrEmpty(filterSection))
            {
                var foundIdx = tempSections.FindIndex(s => s.Equals(filterSection, StringComparison.OrdinalIgnoreCase));
                if (foundIdx >= 0)
                {
                    selIdx = foundIdx;
                }
            }

            // The index is set first; its callback reads the name from MissingFilesSections, which
            // is already filled, so the name set next agrees with it.
            SelectedMissingFilesSectionIndex = selIdx;
            SelectedMissingFilesSection = tempSections[selIdx];

            await RefreshMissingFilesListAsync();
        }
        finally
        {
            IsMissingFilesLoading = false;
        }
    }

    public async Task RefreshMissingFilesListAsync()
    {
        // The empty state follows the database total across all sections: a total of 0 sets
        // HasNoMissingFiles to true, whatever the current filter.
        var total = await Database.DbHelper.GetMissingMediaTotalCountAsync();

        MissingFilesLogs.Clear();
        HasNoMissingFiles = total == 0;
    }

    [RelayCommand]
    public async Task DeleteMissingFileEntryAsync(Models.MissingMediaLogItemViewModel item)
    {
        // A null item is ignored. The row is deleted in the database before the list entry is
        // removed, and the empty state then follows the remaining list count.
        if (item == null) return;

        await Database.DbHelper.DeleteMissingMediaLogAsync(item.Id);
        MissingFilesLogs.Remove(item);
        HasNoMissingFiles = MissingFilesLogs.Count == 0;
    }

    [RelayCommand]
    public async Task ClearAllMissingFilesAsync()
    {
        // An exact, case-sensitive match with the localized "All" passes null to clear every
        // section; any other selection clears only that section. The list and empty state are
        // refreshed afterwards.
        var allLocalized = Helpers.ResourceExtensions.GetLocalized("Settings_MissingFiles_FilterAll", "All");
        string filterSec = SelectedMissingFilesSection == allLocalized ? null : SelectedMissingFilesSection;

        await Database.DbHelper.ClearMissingMediaLogsAsync(filterSec);
        await RefreshMissingFilesListAsync();
    }

    [RelayCommand]
    public void CopyMissingFilePath(string path)
    {
        // Empty paths are ignored, and failures setting the clipboard are swallowed so the command
        // never throws.
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
            dp.SetText(path);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
        }
        catch { }
    }


    // Callback automático del Source Generator de CommunityToolkit.Mvvm
    partial void OnSelectedMissingFilesSectionIndexChanged(int value)
    {
        // An index outside the list, such as -1 when the picker has no selection, leaves the
        // current section name unchanged.
        if (value >= 0 && value < MissingFilesSections.Count)
        {
            SelectedMissingFilesSection = MissingFilesSections[value];
        }
    }
}
