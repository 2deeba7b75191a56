/*
 * Runs the VR launcher page: it localizes labels, shows the user's background image from
 * AppSettings.MusicPlayerBackgroundPath and pulses its scale with a DispatcherTimer. Because the
 * page is cached, each visit pairs OnNavigatedTo (subscribe to background changes, refresh, start
 * timer) with OnNavigatedFrom (unsubscribe, stop timer). The buttons open VrConnectDialog with no
 * files, with its last flag set, with library videos or with picked files, and log failures
 * through StartupDiagnostics. Clearing the background asks MusicBackgroundHelper for confirmation
 * and then refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using VallaTix.Helpers;
using VallaTix.Services;

namespace VallaTix.Views;

/// <summary>
/// VR Cinema launcher page.
/// Shows the custom background with a gentle animated scale effect.
/// </summary>
public sealed partial class VrCinemaPage : Page
{
    /// <summary>
    /// Built once in the constructor to tick about 30 times a second. It is started and stopped
    /// with navigation, so it does not tick while the cached page is off screen.
    /// </summary>
    private Microsoft.UI.Xaml.DispatcherTimer? _parallaxTimer;
    /// <summary>
    /// Phase of the scale pulse. It is never reset, so after a return visit the pulse resumes where
    /// it stopped.
    /// </summary>
    private double _parallaxTime;
    /// <summary>
    /// Path of the bitmap currently loaded, or null when none is shown. It lets UpdateBackground
    /// skip reloading an unchanged image.
    /// </summary>
    private string? _currentBackgroundPath;

    public VrCinemaPage()
    {
        this.InitializeComponent();

        // Required caching reuses this instance across navigations, so the timer and fields
        // persist between visits.
        this.NavigationCacheMode = NavigationCacheMode.Required;

        // Backgrounds: breathing effect via lightweight transform timer
        _parallaxTimer = new Microsoft.UI.Xaml.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(33)
        };
        _parallaxTimer.Tick += ParallaxTimer_Tick;

        // Loaded and OnNavigatedTo both run localization and the background refresh; repeating
        // them is harmless because both only set properties.
        this.Loaded += (s, e) =>
        {
            ApplyLocalization();
            UpdateBackground();
        };
    }

    /// <summary>
    /// Each label gets a resource string with a built-in fallback. Null checks skip elements that
    /// do not exist yet, and any exception is swallowed so a failed lookup cannot break the page.
    /// </summary>
    public void ApplyLocalization()
    {
        try
        {
            if (VrTopTitleText != null)
                VrTopTitleText.Text = ResourceExtensions.GetLocalized("VrCinemaTopTitle", "Spatial VR");

            if (VrCardTitleText != null)
                VrCardTitleText.Text = ResourceExtensions.GetLocalized("VrEmptyTitle", "Cine Espacial 3D & VR");

            if (VrCardSubtitleText != null)
                VrCardSubtitleText.Text = ResourceExtensions.GetLocalized("VrEmptySubtitle", "Transmite tus fotos y vídeos en pantalla de cine gigante 3D a tus Meta Quest 2 / 3 sin cables");

            if (VrConnectButtonText != null)
                VrConnectButtonText.Text = ResourceExtensions.GetLocalized("VrConnectButton", "Conectar Visor VR (Código QR)...");

            if (VrDemoGalleryButtonText != null)
                VrDemoGalleryButtonText.Text = ResourceExtensions.GetLocalized("VrDemoGallery", "Galería Demo 3D (Muestras gratuitas)");

            if (VrExploreLibraryButtonText != null)
                VrExploreLibraryButtonText.Text = ResourceExtensions.GetLocalized("VrExploreLibrary", "Explorar biblioteca...");

            if (VrSelectFilesButtonText != null)
                VrSelectFilesButtonText.Text = ResourceExtensions.GetLocalized("VrSelectFiles", "Abrir archivos 3D desde este PC...");

            if (VrClearBackgroundButton != null)
                Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(VrClearBackgroundButton, ResourceExtensions.GetLocalized("VrResetBackground", "Restablecer fondo"));
        }
        catch { }
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        // Removed again in OnNavigatedFrom, so only the page on screen reacts to background
        // changes.
        AppSettings.MusicPlayerBackgroundChanged += OnBackgroundChanged;
        UpdateBackground();

        ApplyLocalization();

        _parallaxTimer?.Start();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        AppSettings.MusicPlayerBackgroundChanged -= OnBackgroundChanged;
        _parallaxTimer?.Stop();
    }

    private void OnBackgroundChanged()
    {
        // The refresh is queued onto this page's dispatcher so image controls are touched on the
        // UI thread whichever thread raised the event.
        this.DispatcherQueue?.TryEnqueue(UpdateBackground);
    }

    private void ParallaxTimer_Tick(object? sender, object e)
    {
        // With no background shown, the tick changes nothing and the phase does not advance.
        if (VrBackgroundImage == null || VrBackgroundImage.Visibility != Visibility.Visible) return;

        // The sine argument grows by 0.08 × 0.3 = 0.024 per tick, so one cycle takes about 2π /
        // 0.024 ≈ 262 ticks, roughly 8.6 s at 33 ms. The scale stays between 1.03 and 1.09, so the
        // image is always slightly enlarged.
        _parallaxTime += 0.08;

        // Gentle breathing scale.
        // No harmonics to reduce oscillation fatigue.
        double scale = 1.06 + 0.03 * Math.Sin(_parallaxTime * 0.3);
        if (VrBgScale != null)
        {
            VrBgScale.ScaleX = scale;
            VrBgScale.ScaleY = scale;
        }
    }

    /// <summary>
    /// Loads a new bitmap only when the stored path differs case-insensitively from the current
    /// one. An empty or missing file clears the source and collapses both the image and the clear
    /// button. Errors, such as a path that is not a valid absolute URI, are swallowed.
    /// </summary>
    private void UpdateBackground()
    {
        try
        {
            string path = AppSettings.MusicPlayerBackgroundPath;
            bool exists = !string.IsNullOrEmpty(path) && System.IO.File.Exists(path);
            if (exists)
            {
                if (!string.Equals(path, _currentBackgroundPath, System.StringComparison.OrdinalIgnoreCase))
                {
                    VrBackgroundImage.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new System.Uri(path));
                    _currentBackgroundPath = path;
                }
            }
            else
            {
                _currentBackgroundPath = null;
                VrBackgroundImage.Source = null;
            }

            // Visibility is reapplied on every call, even when the path was unchanged.
            VrBackgroundImage.Visibility = exists ? Visibility.Visible : Visibility.Collapsed;

            if (VrClearBackgroundButton != null)
                VrClearBackgroundButton.Visibility = exists ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { }
    }

    private async void VrConnectButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the dialog with no file list, start index 0 and the last flag false.
            await Helpers.VrConnectDialog.ShowAsync(this.XamlRoot, null, 0, false);
        }
        catch (System.Exception ex)
        {
            StartupDiagnostics.Log("VrConnectButton_Click failed", ex);
        }
    }

    private async void VrDemoGalleryButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Same call as the connect button, except that the last flag is true.
            await Helpers.VrConnectDialog.ShowAsync(this.XamlRoot, null, 0, true);
        }
        catch (System.Exception ex)
        {
            StartupDiagnostics.Log("VrDemoGalleryButton_Click failed", ex);
        }
    }

    private async void VrExploreLibraryButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var lib = LibraryCache.Current;

            // Keeps the non-empty paths of library videos that FileHelper does not treat as audio.
            // The result is null when there is no cache or no video list.
            List<string>? paths = lib?.Videos
                ?.Where(v => !string.IsNullOrEmpty(v.Path) &&
                    !VallaTix.Helpers.FileHelper.IsAudioPath(v.Path))
                .Select(v => v.Path)
                .ToList();

            if (paths != null && paths.Count > 0)
            {
                await Helpers.VrConnectDialog.ShowAsync(this.XamlRoot, paths, 0, false);
            }
            else
            {
                // When the library yields nothing, the handler navigates to TestGalleryPage
                // instead of opening the dialog.
                NavigationService.Navigate(typeof(Views.TestGalleryPage), null, null, false, false);
            }
        }
        catch (System.Exception ex)
        {
            StartupDiagnostics.Log("VrExploreLibraryButton_Click failed", ex);
        }
    }

    private async void VrSelectFilesButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker();
            picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.VideosLibrary;

            foreach (var filter in Helpers.FileHelper.AllMediaFileTypes)
            {
                picker.FileTypeFilter.Add(filter);
            }

            // A desktop WinUI picker must be tied to the main window's handle before it is shown.
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(Helpers.WindowHelper.MainWindow);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

            var files = await picker.PickMultipleFilesAsync();
            if (files != null && files.Count > 0)
            {
                // Files without a file-system path are dropped; if none remain, no dialog opens.
                var paths = files.Select(f => f.Path).Where(p => !string.IsNullOrEmpty(p)).ToList();
                if (paths.Count > 0)
                {
                    await Helpers.VrConnectDialog.ShowAsync(this.XamlRoot, paths, 0, false);
                }
            }
        }
        catch (System.Exception ex)
        {
            StartupDiagnostics.Log("VrSelectFiles error", ex);
        }
    }

    private async void VrClearBackgroundButton_Click(object sender, RoutedEventArgs e)
    {
        // The page refreshes only when the helper reports that the background was cleared.
        if (await MusicBackgroundHelper.ClearWithConfirmationAsync(this.XamlRoot))
            UpdateBackground();
    }
}
