/*
 * Sets up the application process and opens files handed to it from outside. The constructor
 * prepares the WebView2 environment and clears leftover profile lock files. It then picks the
 * normal or private database file and starts a background task that migrates and seeds it, exposed
 * as DatabaseReadyTask. OnLaunched creates or reactivates the single main window, possibly hidden
 * to the tray, and starts library loading and update checks. Files reach OpenExternalFile from
 * OnLaunched through PendingLaunchFile, or later through RunWithFile. StartInPrivate and
 * StartPrivatePassword must be set before the constructor runs to affect which database is chosen.
 */
using VallaTix;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Services;
using VallaTix.Views;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Storage;

namespace VallaTix;

public partial class App : Application
{
    /// <summary>
    /// Consumed and cleared by OnLaunched so the file opens once; while set, and with the
    /// full-screen setting on, the new window starts in full-screen.
    /// </summary>
    internal static string? PendingLaunchFile;
    /// <summary>
    /// Read in the constructor to choose the database file and again in OnLaunched, which resets it
    /// after entering private mode.
    /// </summary>
    internal static bool StartInPrivate;
    internal static bool AfterModeSwitch;
    internal static string? StartPrivatePassword;
    /// <summary>
    /// When true, OnLaunched hides the new window to the tray instead of activating it.
    /// </summary>
    internal static bool StartMinimizedToTray;
    /// <summary>
    /// True after OnLaunched, false when RunWithFile forwards a file to a running instance;
    /// OpenExternalFile copies it into PlayerPage.ExternalLaunchMode.
    /// </summary>
    internal static bool ColdLaunch;
    internal static bool LaunchingWithFile;
    /// <summary>
    /// Starts out completed, so anything awaiting it before the constructor runs does not block;
    /// the constructor replaces it with the migration task.
    /// </summary>
    internal static Task DatabaseReadyTask = Task.CompletedTask;
    /// <summary>
    /// The single main window, null until the first OnLaunched builds it.
    /// </summary>
    private Window? _window;

    public App()
    {
        StartupDiagnostics.Log("App constructor: begin");
        FirstChanceLogger.Install();
        // Set before any WebView2 is created so the runtime picks them up when its environment
        // starts; the second variable turns off proxy use for the browser process.
        Environment.SetEnvironmentVariable("WEBVIEW2_DEFAULT_BACKGROUND_COLOR", "FF0D1022");
        Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "--no-proxy-server");
        try
        {
            var profileRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PrisarixPlayer", "EBWebView", "EBWebView");
            // Each lock file is deleted on its own, so one file that cannot be removed does not
            // stop removal of the rest; any failure is ignored and startup continues.
            foreach (var lockName in new[] { "lockfile", "SingletonLock", "SingletonCookie", "SingletonSocket" })
            {
                try
                {
                    var lockPath = Path.Combine(profileRoot, lockName);
                    if (File.Exists(lockPath))
                    {
                        File.Delete(lockPath);
                        StartupDiagnostics.Log($"Removed stale WebView2 profile lock: {lockName}");
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        InitializeComponent();
        StartupDiagnostics.Log("App constructor: InitializeComponent complete");
        // The handler marks every XAML unhandled exception as handled, so the app logs it and
        // keeps running.
        UnhandledException += Current_UnhandledException;
        TrySetPrimaryLanguage();
        // The private database is used only when the flag is set and the password verifies; a
        // wrong or null password falls back to the normal file.
        var isPrivateDb = StartInPrivate && PrivacyManager.VerifyPassword(StartPrivatePassword);
        var dbFileName = isPrivateDb ? "FVPDatabase5.private.db" : "FVPDatabase5.db";
        DatabaseContext.DatabasePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PrisarixPlayer", dbFileName);
        try
        {
            FileAssociationHelper.CleanupLegacyAssociations();
        }
        catch
        {
        }
        try
        {
            CoverArtResolver.MigrateLegacyCoversFromProgramData();
        }
        catch
        {
        }
        StartupDiagnostics.Log("App constructor: database migration scheduled");
        // Runs on the thread pool while the constructor returns without waiting, so database users
        // should await DatabaseReadyTask. Any exception in the chain is logged, and the task still
        // completes instead of faulting.
        DatabaseReadyTask = Task.Run(() =>
        {
            try
            {
                var dbDirectory = Path.GetDirectoryName(DatabaseContext.DatabasePath);
                if (!string.IsNullOrEmpty(dbDirectory))
                    Directory.CreateDirectory(dbDirectory);
                var mainDbPath = DatabaseContext.DatabasePath;
                if (File.Exists(mainDbPath))
                {
                    // The copy is overwritten on every start, so the .bak file holds the database
                    // as it was before this run's migrations.
                    try { File.Copy(mainDbPath, mainDbPath + ".bak", overwrite: true); }
                    catch { }
                }
                using (var migrationContext = new DatabaseContext())
                {
                    // Migrate runs first, and the raw SQL and Ensure helpers then add tables
                    // outside the migrations. CREATE TABLE IF NOT EXISTS keeps repeated starts
                    // harmless. A failure in this group skips its remaining steps and is
                    // swallowed.
                    migrationContext.Database.Migrate();
                    try
                    {
                        // SQLite WAL mode lets readers proceed while a write is in progress, and
                        // synchronous=NORMAL reduces disk syncs in that mode.
                        migrationContext.Database.ExecuteSqlRaw(
                            "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;");
                        migrationContext.Database.ExecuteSqlRaw(
                            "CREATE TABLE IF NOT EXISTS CustomVolumeDatas (Id INTEGER PRIMARY KEY AUTOINCREMENT, Path TEXT, Volume INTEGER);");
                        DbHelper.EnsurePlaylistGroupTables(migrationContext);
                        DbHelper.EnsureCustomCoverArtTable(migrationContext);
                        DbHelper.EnsureMediaStereoModeTable(migrationContext);
                        DbHelper.EnsureMissingMediaLogTable(migrationContext);
                        DbHelper.MigrateLegacyPlaylistNames(migrationContext);
                    }
                    catch { }
                }
                StartupDiagnostics.Log("App constructor: database migration complete");
                // Each async helper is waited on synchronously because this lambda is synchronous.
                // They run only after the tables above exist.
                PlaylistDefaults.EnsureDefaultsAsync().GetAwaiter().GetResult();
                DbHelper.LoadAllCustomVolumesAsync().GetAwaiter().GetResult();
                // This is the shared CommonApplicationData folder. Cover paths stored under both
                // app folder names are repointed to CoverArtResolver.CoversFolder before custom
                // covers load, and only then are the old folders deleted.
                var localAppDataForMigration = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (!string.IsNullOrEmpty(localAppDataForMigration))
                {
                    var appNames = new[] { "PrisarixPlayer", "VallaTix" };
                    foreach (var appName in appNames)
                    {
                        var oldCoversDir = Path.Combine(localAppDataForMigration, appName, "covers");
                        DbHelper.RepairCustomCoverArtPathsAsync(oldCoversDir, CoverArtResolver.CoversFolder).GetAwaiter().GetResult();
                    }
                }
                DbHelper.LoadAllCustomCoverArtsAsync().GetAwaiter().GetResult();
                CoverArtResolver.DeleteLegacyProgramDataFolders();
                try
                {
                    // The dedupe and orphan cleanup are guarded separately, so a failure in either
                    // does not skip the stereo mode, priority and folder loads that follow.
                    var deduped = DbHelper.DedupeMissingMediaLogByPathAsync().GetAwaiter().GetResult();
                    if (deduped > 0)
                        PerfLog.Mark($"DbHelper: missing log deduped by path, removed={deduped} duplicate rows");
                }
                catch
                {
                }
                try
                {
                    var orphanCount = DbHelper.RemoveOrphanPlaylistMembershipsAsync().GetAwaiter().GetResult();
                    if (orphanCount > 0)
                        PerfLog.Mark($"DbHelper: orphan playlist memberships removed={orphanCount} (active database only)");
                }
                catch
                {
                }
                DbHelper.LoadAllMediaStereoModesAsync().GetAwaiter().GetResult();
                DbHelper.LoadAllMediaPrioritiesAsync().GetAwaiter().GetResult();
                LibraryCache.SeedDefaultFoldersAsync().GetAwaiter().GetResult();
                FileAssociationHelper.RegisterAllCapabilities();
                StartupDiagnostics.Log("App constructor: database seed complete");
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("App constructor: database migration failed", ex);
            }
        });
        StartupDiagnostics.Log("App constructor: complete");
    }

    /// <summary>
    /// Entry point for a file sent to an already running instance; clearing ColdLaunch tells the
    /// player this is not a cold start.
    /// </summary>
    internal static void RunWithFile(string filePath)
    {
        ColdLaunch = false;
        (Current as App)?.OpenExternalFile(filePath);
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        ColdLaunch = true;
        StartupDiagnostics.Log("OnLaunched: begin");
        AudioSessionNameHelper.SetSessionDisplayName("Prisarix Media Player");
        // The audio session name is applied now and again 3 seconds later, at low priority on the
        // window's dispatcher; errors in the delayed call are ignored.
        Task.Delay(3000).ContinueWith(_ =>
        {
            try
            {
                WindowHelper.DispatcherQueue?.TryEnqueue(
                    Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
                    () => AudioSessionNameHelper.SetSessionDisplayName("Prisarix Media Player"));
            }
            catch { }
        });

        // The first launch builds and registers the window. Later launches reuse it and only
        // reactivate it when not starting to the tray.
        if (_window == null)
        {
            _window = new MainWindow();
            WindowHelper.SetMainWindow(_window);
            GlobalMediaKeyHelper.Initialize();
            // Global media key hooks are released when the window closes.
            _window.Closed += (_, _) => GlobalMediaKeyHelper.Shutdown();

            if (!StartMinimizedToTray)
            {
                // The presenter is switched before Activate, so a window opened for a pending file
                // appears directly in full-screen.
                if (!string.IsNullOrEmpty(PendingLaunchFile) && AppSettings.OpenExternalMediaInFullScreen)
                    _window.AppWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen);
                _window.Activate();
            }
            else
            {
                WindowHelper.HideToTray();
                TrayIconService.EnsureTrayIcon();
                IdleMemoryService.EnterIdle();
            }
        }
        else if (!StartMinimizedToTray)
        {
            _window.Activate();
            IdleMemoryService.ExitIdle();
        }

        _ = ThemeSelectorService.SetRequestedThemeAsync();
        // The password is checked again here. The flags are cleared before EnterPrivateAsync,
        // which is waited on synchronously on the UI thread, so the same entry is not repeated.
        if (StartInPrivate && !string.IsNullOrEmpty(StartPrivatePassword)
            && PrivacyManager.VerifyPassword(StartPrivatePassword))
        {
            StartInPrivate = false;
            StartPrivatePassword = null;
            PrivacyManager.EnterPrivateAsync().GetAwaiter().GetResult();
        }
        _ = Task.Run(async () =>
        {
            try
            {
                await LibraryCache.Current.EnsureLoadedAsync();
            }
            catch
            {
            }
        });
        DbHelper.PurgeOrphanAuxDataAsync();
        HomeSections.EnsureModeInitialized();
        WinStartupPreload.RemoveLegacyRunEntries();
        WinStartupPreload.VerifyLogonTask();
        WinStartupService.EnsureOwnedEntryPath();

        MediaResources.WarmUp();
        Views.TestGalleryPage.WarmUp();
        LicenseService.Initialize();

        // Startup update check (first-run check first).
        _ = Task.Run(async () =>
        {
            // Waits 2.5 seconds, then runs the first-run-after-update check before the general
            // update check, one after the other.
            await Task.Delay(2500);
            await UpdateService.CheckFirstRunAfterUpdateAsync();
            await UpdateService.CheckForUpdatesAsync();
        });

        if (!string.IsNullOrEmpty(PendingLaunchFile))
        {
            // Copied and cleared before opening, so a later OnLaunched does not open it again;
            // LaunchingWithFile stays true after this.
            var file = PendingLaunchFile;
            PendingLaunchFile = null;
            LaunchingWithFile = true;
            OpenExternalFile(file);
        }

        StartupDiagnostics.Log("OnLaunched: complete");
    }

    /// <summary>
    /// Does nothing without a main window. With minimize-to-tray on it hides the window, ensures
    /// the tray icon and enters idle mode; otherwise it exits through the tray service.
    /// </summary>
    internal static void CloseOrMinimizeToTray()
    {
        if (WindowHelper.MainWindow == null)
            return;
        if (AppSettings.MinimizeToTrayOnClose)
        {
            WindowHelper.HideToTray();
            TrayIconService.EnsureTrayIcon();
            IdleMemoryService.EnterIdle();
        }
        else
        {
            TrayIconService.ExitApplication();
        }
    }

    internal void OpenExternalFile(string filePath)
    {
        // Blank paths are ignored; if no dispatcher is registered yet, the request is dropped
        // silently.
        if (string.IsNullOrWhiteSpace(filePath))
            return;
        StartupDiagnostics.Log($"OpenExternalFile: {filePath}");
        IdleMemoryService.ExitIdle();
        var dq = WindowHelper.DispatcherQueue;
        if (dq == null)
            return;
        // All UI work runs on the window's dispatcher, and any exception is logged instead of
        // propagating.
        dq.TryEnqueue(async () =>
        {
            try
            {
                var openSw = System.Diagnostics.Stopwatch.StartNew();
                StartupDiagnostics.Log($"OpenExternalFile: privacy checked in {openSw.ElapsedMilliseconds} ms");
                PlayerPage.ExternalLaunchMode = ColdLaunch;
                // Any open folder grid dialog is hidden so it does not cover the player.
                Views.ExternalFolderGridDialog.Current?.Hide();

                var file = await StorageFile.GetFileFromPathAsync(filePath);
                StartupDiagnostics.Log($"OpenExternalFile: GetFileFromPathAsync in {openSw.ElapsedMilliseconds} ms");

                // Images bypass the media player. An existing PlayerPage is reused; otherwise the
                // app navigates first and then prepares the new page.
                if (FileHelper.IsImagePath(filePath))
                {
                    if (NavigationService.Frame?.Content is PlayerPage existingImagePlayer)
                    {
                        existingImagePlayer.PrepareForNewMediaByPath(filePath);
                        if (AppSettings.OpenExternalMediaInFullScreen)
                            existingImagePlayer.EnterFullScreen();
                    }
                    else
                    {
                        NavigationService.Navigate(typeof(PlayerPage), null,
                            new SuppressNavigationTransitionInfo());
                        if (NavigationService.Frame?.Content is PlayerPage player)
                        {
                            player.PrepareForNewMediaByPath(filePath);
                            if (AppSettings.OpenExternalMediaInFullScreen)
                                player.EnterFullScreen();
                        }
                    }
                    StartupDiagnostics.Log($"OpenExternalFile: image viewer shown in {openSw.ElapsedMilliseconds} ms");
                }
                else
                {
                    // The source is set before navigating, and playback is applied only after
                    // MediaResources reports ready. Full-screen is entered only if the frame then
                    // shows a PlayerPage.
                    await MediaHelper.MyMediaPlayer.SetNewSource(file);
                    StartupDiagnostics.Log($"OpenExternalFile: SetNewSource in {openSw.ElapsedMilliseconds} ms");

                    if (NavigationService.Frame?.Content?.GetType() != typeof(PlayerPage))
                    {
                        NavigationService.Navigate(typeof(PlayerPage), null,
                            new SuppressNavigationTransitionInfo());
                    }

                    await MediaResources.WaitUntilReadyAsync();
                    await MediaHelper.MyMediaPlayer.ApplyPendingVlcPlayback();
                    StartupDiagnostics.Log($"OpenExternalFile: ApplyPendingVlcPlayback in {openSw.ElapsedMilliseconds} ms");

                    if (AppSettings.OpenExternalMediaInFullScreen &&
                        NavigationService.Frame?.Content is PlayerPage frameFullscreenPlayer)
                    {
                        frameFullscreenPlayer.EnterFullScreen();
                    }
                }

                WindowHelper.BringToForeground();
                // The folder scan runs on the thread pool after the file is already showing. The
                // playlist refresh hops back to the dispatcher and runs only if a PlayerPage is
                // still displayed.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await MediaHelper.MyMediaPlayer.SetNewSourceWithDirectoryAsync(file);
                        var dqInner = WindowHelper.DispatcherQueue;
                        if (dqInner != null)
                        {
                            dqInner.TryEnqueue(async () =>
                            {
                                if (NavigationService.Frame?.Content is PlayerPage pp)
                                    await pp.RefreshPlaylistAfterExternalOpen();
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        StartupDiagnostics.Log("Background directory scan failed", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("OpenExternalFile failed", ex);
            }
        });
    }

    private void Current_UnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        StartupDiagnostics.Log("UnhandledException", e.Exception);
        e.Handled = true;
    }

    /// <summary>
    /// Failures are only logged, so a language refresh error cannot stop the constructor.
    /// </summary>
    public static void TrySetPrimaryLanguage()
    {
        try
        {
            ResourceExtensions.RefreshLanguage();
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("TrySetPrimaryLanguage failed", ex);
        }
    }
}
