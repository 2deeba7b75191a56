/*
 * Handles the buttons in the About area of the settings page. These cover the system default-apps
 * screen, update checks, the website and pricing pages, license activation and deactivation, and
 * support email. Most handlers report their outcome through ShowToast with a text and a glyph.
 * Failures are turned into toasts or caught silently. The page's XamlRoot is passed to each
 * service that shows its own dialogs. Sending mail also depends on the `_supportEmailSender` field
 * and on ToggleSupportRequestState.
 */
using VallaTix.Helpers;
using VallaTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using System;
using System.Threading.Tasks;
using Windows.Storage;
using Microsoft.UI;
using Windows.Media.Core;
using VallaTix.ViewModels;

namespace VallaTix.Views
{
    /// <summary>
    /// Settings Page - System configuration and preferences.
    /// </summary>
    public sealed partial class SettingsPage : Page
    {




        #region Buttons

        /// <summary>
        /// Opens the system's file-association settings, swallowing any exception, so a failure
        /// leaves no visible trace.
        /// </summary>
        private void BtnOpenDefaultApps_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FileAssociationHelper.LaunchAppAssociationUI();
            }
            catch { }
        }

        private async void BtnCheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The progress toast is shown before awaiting the check, so the user sees feedback
                // while it runs.
                ShowToast(ResourceExtensions.GetLocalized("Settings_CheckingUpdatesToast", "Comprobando actualizaciones..."), "\uE895");
                // When no update is found, the second tuple item is used as the toast text. When
                // one is found, this handler does nothing further.
                var (hasUpdate, latestVer, manifest) = await UpdateService.CheckForUpdatesManuallyAsync(this.XamlRoot);
                if (!hasUpdate)
                {
                    ShowToast(latestVer, "\uE73E");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from the service, ends as an error toast with the
                // exception message rather than escaping this async void handler.
                ShowToast("Error: " + ex.Message, "\uE783");
            }
        }

        private async void BtnOfficialWebsite_Click(object sender, RoutedEventArgs e)
        {
            StartupDiagnostics.Log("Opening official website: https://www.player-site.example/");
            try
            {
                // A failed launch falls to the catch below, which shows a localized toast with an
                // empty glyph.
                await Windows.System.Launcher.LaunchUriAsync(new Uri("https://www.player-site.example/"));
            }
            catch
            {
                ShowToast(
                    ResourceExtensions.GetLocalized("Settings_WebsiteOpenFailedToast", "No se pudo abrir el sitio web oficial."),
                    "");
            }
        }

        private void BtnBuyLicense_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Starts the pricing-page launch and returns without waiting for it to finish.
                Windows.System.Launcher.LaunchUriAsync(new Uri("https://www.player-site.example/#pricing"));
            }
            catch { }
        }

        private async void BtnActivateLicense_Click(object sender, RoutedEventArgs e)
        {
            await ShowLicenseActivationDialogAsync();
        }

        private async void BtnDeactivateLicense_Click(object sender, RoutedEventArgs e)
        {
            // Close is the default button, so pressing Enter cancels instead of deactivating.
            var dialog = new ContentDialog
            {
                Title = "Deactivate License",
                Content = "Are you sure you want to deactivate Prisarix Pro on this device? You will need your key to activate it elsewhere.",
                PrimaryButtonText = "Deactivate",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = this.XamlRoot
            };

            var dispatcherQueue = this.DispatcherQueue;
            // The dialog runs in a callback queued on the page's dispatcher, so this handler
            // returns once the callback is queued. Deactivation and its toast follow only if the
            // user picks the primary button. The result of TryEnqueue is discarded.
            _ = dispatcherQueue.TryEnqueue(async () =>
            {
                var result = await dialog.ShowAsync();
                if (result == ContentDialogResult.Primary)
                {
                    await LicenseService.DeactivateAsync();
                    ShowToast("License deactivated successfully. Restart the app to apply changes.", "");
                }
            });
        }

#pragma warning restore CS4014

        /// <summary>
        /// Delegates to the shared in-app activation dialog, hosted in this page's XamlRoot.
        /// </summary>
        private async Task ShowLicenseActivationDialogAsync()
        {
            await ProFeatureDialog.ShowInAppActivationDialogAsync(this.XamlRoot);
        }

        private void BtnCopySupportEmail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Puts a text-only data package holding the support address on the system
                // clipboard. The success toast repeats that address through the {0} placeholder.
                var dataPackage = new Windows.ApplicationModel.DataTransfer.DataPackage();
                dataPackage.SetText("support@player-site.example");
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);
                ShowToast(string.Format(ResourceExtensions.GetLocalized("Settings_EmailCopiedToast", "Correo copiado al portapapeles: {0}"), "support@player-site.example"), "\uE8C8");
            }
            catch
            {
                ShowToast(ResourceExtensions.GetLocalized("Settings_EmailCopyFailedToast", "No se pudo copiar el correo."), "\uE783");
            }
        }

        private async void BtnSendSupportEmail_Click(object sender, RoutedEventArgs e)
        {
            // Without a configured sender the handler stops here, before any busy state is
            // entered, so there is nothing to reset.
            if (_supportEmailSender == null)
            {
                ShowToast(ResourceExtensions.GetLocalized("Settings_EmailUnavailableToast", "El envío por Microsoft 365 no está configurado en este equipo."), "");
                return;
            }

            try
            {
                // Busy state is entered before sign-in and sending. Every exit path below calls
                // ToggleSupportRequestState(false), so the page does not stay in the sending
                // state.
                ToggleSupportRequestState(true, ResourceExtensions.GetLocalized("Settings_EmailSendingState", "Enviando..."));
                ShowToast("Abre el inicio de sesión de Microsoft...", "");

                // The sender receives the XamlRoot, device id and device name, and returns a
                // tuple. Both the success and failure branches reset busy state and show
                // statusMessage the same way.
                var result = await _supportEmailSender(this.XamlRoot, GetSupportDeviceId(), GetSupportDeviceName());

                if (result.success)
                {
                    ToggleSupportRequestState(false);
                    ShowToast(
                        result.statusMessage,
                        "");
                }
                else
                {
                    ToggleSupportRequestState(false);
                    ShowToast(
                        result.statusMessage,
                        "");
                }
            }
            catch (Exception ex)
            {
                // Exceptions get the same reset, so a failed send does not leave the sending state
                // active.
                ToggleSupportRequestState(false);
                ShowToast(ex.Message, "");
            }
        }

        #endregion
    }
}
