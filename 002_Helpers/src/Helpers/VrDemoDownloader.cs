/*
 * Makes sure a sample gallery of image and video files is present in a local folder, downloading
 * and unpacking a zip archive when it is missing. The existence check looks for at least one image
 * or video file in that folder, and the main entry point returns at once when it finds one.
 * Otherwise it asks the user to confirm, then keeps a progress dialog open while the archive
 * streams into a temporary file and is extracted on a background thread. UI updates are posted to
 * the UI thread and not awaited. Cancel, failure and success all end with the dialog hidden and a
 * boolean result.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using VallaTix.Services;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace VallaTix.Helpers;

/// <summary>
/// Downloads the sample 3D gallery pack on demand. Shipping it in the
/// installer would bloat the package; instead it lives under <c>VrDemoMedia</c>
/// in the local app data folder.
/// </summary>
public static class VrDemoDownloader
{
    public const string DemoDownloadUrl = "https://media-downloads.example/downloads/vr_demo_pack.zip";

    /// <summary>
    /// Sits beside the temporary download file under the same local data folder, and is deleted and
    /// recreated on every successful download.
    /// </summary>
    public static string DemoMediaFolder => Path.Combine(AppSettings.LocalDataFolder, "VrDemoMedia");

    /// <summary>Folder holding the demo samples, or null when absent or without image/video files.</summary>
    public static string? GetActiveDemoFolder()
    {
        // Only files directly inside the folder are checked, not subfolders, so an archive that
        // unpacks into a nested folder would not count as present.
        if (Directory.Exists(DemoMediaFolder)
            && Directory.EnumerateFiles(DemoMediaFolder).Any(f => FileHelper.IsImagePath(f) || FileHelper.IsVideoPath(f)))
        {
            return DemoMediaFolder;
        }
        return null;
    }

    /// <summary>
    /// True only when the folder exists and holds at least one image or video file.
    /// </summary>
    public static bool HasDemoMedia() => !string.IsNullOrEmpty(GetActiveDemoFolder());

    /// <summary>
    /// Ensures the demo gallery is available: returns immediately when already present,
    /// otherwise asks the user and downloads/extracts the pack with a progress dialog.
    /// </summary>
    public static async Task<bool> EnsureDemoMediaAvailableAsync(XamlRoot? xamlRoot)
    {
        if (HasDemoMedia()) return true;

        // A ContentDialog needs a XamlRoot to show, so the main window's root is used when the
        // caller passes none; without either, nothing is shown and the result is false.
        XamlRoot? root = xamlRoot ?? WindowHelper.MainWindow?.Content?.XamlRoot;
        if (root == null) return false;

        var confirm = new ContentDialog
        {
            Title = ResourceExtensions.GetLocalized("Vr_DownloadDemoTitle", "Descargar Galería Demo 3D"),
            Content = new TextBlock
            {
                Text = ResourceExtensions.GetLocalized("Vr_DownloadDemoMessage", "Para explorar la galería de demostración espacial en tu visor VR se descargará el paquete oficial de muestras 3D de alta fidelidad (~114 MB). ¿Deseas iniciar la descarga ahora?"),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420
            },
            PrimaryButtonText = ResourceExtensions.GetLocalized("Vr_DownloadButton", "Descargar"),
            CloseButtonText = ResourceExtensions.GetLocalized("Update_Cancel", "Cancelar"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root
        };
        DialogHelper.Apply(confirm, true);
        // Any result other than the primary button, including Cancel, returns false before
        // anything is downloaded.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return false;

        var statusText = new TextBlock
        {
            Text = string.Format(
                ResourceExtensions.GetLocalized("Vr_DownloadingProgress", "Descargando muestras 3D ({0:F1} de {1:F1} MB)…"),
                0.0, 114.0),
            FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap
        };
        var progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Height = 8,
            CornerRadius = new CornerRadius(4),
            IsIndeterminate = false
        };

        var panel = new StackPanel { Spacing = 14, MinWidth = 360, MaxWidth = 440 };
        panel.Children.Add(statusText);
        panel.Children.Add(progressBar);

        var cts = new CancellationTokenSource();
        var progressDialog = new ContentDialog
        {
            Title = ResourceExtensions.GetLocalized("Vr_DownloadingTitle", "Descargando muestras 3D..."),
            Content = panel,
            CloseButtonText = ResourceExtensions.GetLocalized("Update_Cancel", "Cancelar"),
            XamlRoot = root
        };
        DialogHelper.Apply(progressDialog, true);
        progressDialog.CloseButtonClick += (s, e) => cts.Cancel();
        // Not awaited: ShowAsync completes only when the dialog closes, so the download runs while
        // the dialog stays open, and Cancel reaches the loop through the token.
        progressDialog.ShowAsync();

        string tempZip = Path.Combine(AppSettings.LocalDataFolder, "vr_demo_pack.tmp");
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

            // First, get response to retrieve headers for expected size
            using var response = await client.GetAsync(DemoDownloadUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            response.EnsureSuccessStatusCode();

            // When the server sends no Content-Length, 114 MB is assumed, which is 119,537,664
            // bytes; this estimate also feeds the MB total shown in the text.
            long totalBytes = response.Content.Headers.ContentLength ?? (long)(114.0 * 1024 * 1024);
            double totalMb = totalBytes / (1024.0 * 1024.0);
            // File.Create fails if the parent folder is missing, so it is created first.
            Directory.CreateDirectory(AppSettings.LocalDataFolder);

            using (var stream = await response.Content.ReadAsStreamAsync(cts.Token))
            using (var fileStream = File.Create(tempZip))
            {
                byte[] buffer = new byte[81920];
                long bytesRead = 0;
                int read;
                DateTime lastUiUpdate = DateTime.UtcNow;

                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cts.Token)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, read), cts.Token);
                    bytesRead += read;

                    var now = DateTime.UtcNow;
                    // UI updates are limited to one per 80 ms, and the totalBytes check skips them
                    // for a zero Content-Length so the percentage never divides by zero.
                    if ((now - lastUiUpdate).TotalMilliseconds > 80 && totalBytes > 0)
                    {
                        lastUiUpdate = now;
                        double currentMb = bytesRead / (1024.0 * 1024.0);
                        // With the 114 MB estimate and 59,768,832 bytes read, pct is 50.0 and
                        // currentMb is 57.0; Math.Min keeps the bar at 100 if more bytes arrive
                        // than expected.
                        double pct = Math.Min(100.0, (bytesRead / (double)totalBytes) * 100.0);
                        // pct and currentMb are declared inside this block, so each queued update
                        // keeps its own values.
                        DispatcherHelper.ExecuteOnUIThreadAsync(() =>
                        {
                            progressBar.IsIndeterminate = false;
                            progressBar.Value = pct;
                            statusText.Text = string.Format(
                                ResourceExtensions.GetLocalized("Vr_DownloadingProgress", "Descargando muestras 3D ({0:F1} de {1:F1} MB)…"),
                                currentMb, totalMb);
                        });
                    }
                }
            }

            // Extraction reports no progress, so the bar switches to indeterminate.
            DispatcherHelper.ExecuteOnUIThreadAsync(() =>
            {
                statusText.Text = ResourceExtensions.GetLocalized("Vr_ExtractingFiles", "Extrayendo muestras 3D...");
                progressBar.IsIndeterminate = true;
            });

            // Extract on a background thread so the UI keeps spinning
            await Task.Run(() =>
            {
                // Clear older demo files before extracting the new pack.
                if (Directory.Exists(DemoMediaFolder))
                    Directory.Delete(DemoMediaFolder, recursive: true);
                Directory.CreateDirectory(DemoMediaFolder);
                // The token passed to Task.Run only stops the work before it starts; once
                // extraction begins it runs to completion.
                System.IO.Compression.ZipFile.ExtractToDirectory(tempZip, DemoMediaFolder, overwriteFiles: true);

                // A temporary file that can't be deleted is left behind without failing the
                // download.
                try { File.Delete(tempZip); } catch { }
            }, cts.Token);

            DispatcherHelper.ExecuteOnUIThreadAsync(() =>
            {
                try { progressDialog.Hide(); } catch { }
            });

            return true;
        }
        catch (OperationCanceledException)
        {
            StartupDiagnostics.Log("VrDemoDownloader: download cancelled by user", null);
            try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
            return false;
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Log("VrDemoDownloader error", ex);
            try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }

            // The dialog is still open at this point, so the error text replaces the progress text
            // and the bar is hidden.
            DispatcherHelper.ExecuteOnUIThreadAsync(() =>
            {
                statusText.Text = ResourceExtensions.GetLocalized(
                    "Vr_DownloadFailed",
                    "No se pudo descargar el paquete de muestras 3D. Comprueba tu conexión a internet e inténtalo de nuevo.");
                progressBar.Visibility = Visibility.Collapsed;
            });
            // Keeps the error message visible for 2.5 seconds before the finally block hides the
            // dialog.
            await Task.Delay(2500);
            return false;
        }
        finally
        {
            // Runs on every path, so the dialog is hidden after success, cancel or error; Hide is
            // wrapped in a catch because the dialog may already be closed.
            DispatcherHelper.ExecuteOnUIThreadAsync(() =>
            {
                try { progressDialog.Hide(); } catch { }
            });
        }
    }
}
