using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Prepares a <see cref="ContentDialog"/> built in code: anchors it to the main window,
    /// gives it the default dialog style and theme, and widens it when asked.
    /// </summary>
    public static class DialogHelper
    {
        private const double WideMaxWidth = 760;
        private const double LargeMaxWidth = 1400;
        private const double LargeMaxHeight = 1000;

        /// <param name="isLarge">Lifts the template's size limits (about 548 x 756) so large content fits.</param>
        /// <param name="defaultCloseToSecondary">
        /// The secondary button is the dialog's cancel: it becomes the default button, unless one is set.
        /// </param>
        /// <param name="wide">Allows a wider dialog than the template's default for text-heavy content.</param>
        public static void Apply(ContentDialog dialog, bool isLarge = false, bool defaultCloseToSecondary = false, bool wide = false)
        {
            if (dialog == null) return;

            var root = WindowHelper.MainWindow?.Content as FrameworkElement;
            if (dialog.XamlRoot == null && root?.XamlRoot != null)
                dialog.XamlRoot = root.XamlRoot;

            if (dialog.Style == null
                && Application.Current?.Resources.TryGetValue("DefaultContentDialogStyle", out var style) == true
                && style is Style dialogStyle)
                dialog.Style = dialogStyle;

            // A dialog is shown in a popup and does not inherit the page's requested theme.
            if (root != null && dialog.RequestedTheme == ElementTheme.Default)
                dialog.RequestedTheme = root.ActualTheme;

            if (isLarge)
            {
                dialog.Resources["ContentDialogMaxWidth"] = LargeMaxWidth;
                dialog.Resources["ContentDialogMaxHeight"] = LargeMaxHeight;
            }
            else if (wide)
            {
                dialog.Resources["ContentDialogMaxWidth"] = WideMaxWidth;
            }

            if (defaultCloseToSecondary
                && dialog.DefaultButton == ContentDialogButton.None
                && !string.IsNullOrEmpty(dialog.SecondaryButtonText))
                dialog.DefaultButton = ContentDialogButton.Secondary;
        }
    }
}
