using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using VallaTix.Helpers;
using Windows.System;

namespace VallaTix.Views
{
    /// <summary>
    /// The support card: a support e-mail that carries this device's id and name, so a licence or a report
    /// can be matched to the machine.
    /// </summary>
    public sealed partial class SettingsPage : Page
    {
        private const string SupportEmailAddress = "support@player-site.example";

        /// <summary>Sends a support request for the device (id, name); its outcome and the text to show.</summary>
        private readonly Func<XamlRoot, string, string, Task<(bool success, string statusMessage)>> _supportEmailSender = SendSupportEmailAsync;

        /// <summary>The id support knows this device by (the licence's hardware fingerprint).</summary>
        private string GetSupportDeviceId()
        {
            try { return HardwareFingerprintHelper.GetFingerprint(); }
            catch { return string.Empty; }
        }

        /// <summary>The name of this device.</summary>
        private string GetSupportDeviceName()
        {
            try { return HardwareFingerprintHelper.GetDeviceName(); }
            catch { return Environment.MachineName; }
        }

        /// <summary>While a request is sent, the support buttons wait and the send button shows <paramref name="busyText"/>.</summary>
        private void ToggleSupportRequestState(bool busy, string busyText = null)
        {
            if (BtnSendSupportEmail != null) BtnSendSupportEmail.IsEnabled = !busy;
            if (BtnCopySupportEmail != null) BtnCopySupportEmail.IsEnabled = !busy;
            if (BtnSendSupportEmailText != null)
            {
                BtnSendSupportEmailText.Text = busy && !string.IsNullOrEmpty(busyText)
                    ? busyText
                    : "Settings_SendEmail.Text".GetLocalized("Send email");
            }
        }

        /// <summary>
        /// Opens the default mail program on a new message to support, its body holding the device's id and name,
        /// the version and the system.
        /// </summary>
        private static async Task<(bool success, string statusMessage)> SendSupportEmailAsync(XamlRoot xamlRoot, string deviceId, string deviceName)
        {
            string subject = "Prisarix Player - " + "Settings_SupportTitle.Text".GetLocalized("Support & Reports");
            string body = string.Join("\r\n",
                "Settings_EmailBodyIntro".GetLocalized("Describe your question or the problem here:"),
                string.Empty,
                string.Empty,
                "----",
                $"Device ID: {deviceId}",
                $"Device: {deviceName}",
                $"Version: {AppInfoHelper.FullVersionString}",
                $"System: {HardwareFingerprintHelper.GetOsVersion()}");
            var uri = new Uri($"mailto:{SupportEmailAddress}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}");

            bool opened = await Launcher.LaunchUriAsync(uri);
            return opened
                ? (true, "Settings_EmailOpenedToast".GetLocalized("Your mail program opened a message to support with this device's details."))
                : (false, "Settings_EmailOpenFailedToast".GetLocalized("The mail program could not be opened."));
        }
    }
}
