/*
 * Asks the user to confirm removing the custom Music player background, and clears the stored path
 * setting only after an explicit Remove; returns whether it was cleared.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;

namespace VallaTix.Helpers
{
    internal static class MusicBackgroundHelper
    {
        public static async System.Threading.Tasks.Task<bool> ClearWithConfirmationAsync(XamlRoot? xamlRoot = null)
        {
            try
            {
                var dialog = new ContentDialog
                {
                    Title = "MusicResetBackgroundTitle".GetLocalized("Reset background"),
                    Content = "MusicResetBackgroundBody".GetLocalized("The custom background will be removed and cannot be restored. Continue?"),
                    PrimaryButtonText = "MusicResetBackgroundConfirm".GetLocalized("Remove"),
                    CloseButtonText = "CancelButton".GetLocalized("Cancel"),
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = xamlRoot
                };

                DialogHelper.Apply(dialog);
                // This check runs after DialogHelper.Apply; with no XamlRoot the dialog cannot be
                // shown, so nothing is cleared.
                if (dialog.XamlRoot == null)
                    return false;

                var result = await dialog.ShowAsync();
                if (result != ContentDialogResult.Primary)
                    return false;
            }
            catch
            {
                // Any failure while building or showing the dialog counts as a cancel and leaves
                // the setting untouched.
                return false;
            }

            AppSettings.MusicPlayerBackgroundPath = null;
            return true;
        }
    }
}
