using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace VallaTix.Helpers
{
    /// <summary>A Yes / No confirmation dialog.</summary>
    public static class ConfirmationDialogHelper
    {
        /// <summary>
        /// Shows <paramref name="message"/> with Yes / No buttons on <paramref name="root"/>
        /// (the main window's root when null); true only when the user chose Yes.
        /// </summary>
        public static async Task<bool> ShowConfirmationDialogAsync(XamlRoot root, string message)
        {
            var dialog = new ContentDialog
            {
                Title = "ConfirmationTitle".GetLocalized("Confirmation"),
                Content = new TextBlock { Text = message ?? string.Empty, TextWrapping = TextWrapping.Wrap },
                PrimaryButtonText = "ContentDialogPrimaryText".GetLocalized("Yes"),
                SecondaryButtonText = "ContentDialogSecondaryText".GetLocalized("No"),
                DefaultButton = ContentDialogButton.Secondary,
                XamlRoot = root ?? WindowHelper.MainWindow?.Content?.XamlRoot,
            };
            DialogHelper.Apply(dialog);
            if (dialog.XamlRoot == null) return false;

            try
            {
                return await dialog.ShowAsync() == ContentDialogResult.Primary;
            }
            catch
            {
                // Another dialog is already open on this root: nothing was confirmed.
                return false;
            }
        }
    }
}
