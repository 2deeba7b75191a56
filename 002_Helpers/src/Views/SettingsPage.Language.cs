using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using VallaTix.Helpers;

namespace VallaTix.Views
{
    /// <summary>
    /// The page's strings (from Strings/&lt;language&gt;.json, through <see cref="ResourceExtensions"/>) and the
    /// change of the UI language.
    /// </summary>
    public sealed partial class SettingsPage : Page
    {
        /// <summary>Reads the UI strings by resource name ("Name/Property" as the strings files hold them).</summary>
        private sealed class StringsLoader
        {
            public string GetString(string resourceKey) => ResourceExtensions.GetLocalized(resourceKey);
        }

        private readonly StringsLoader resourceLoader = new();

        /// <summary>The string for <paramref name="resourceKey"/>; <paramref name="fallback"/>, else the key, when there is none.</summary>
        private static string GetLocalized(string resourceKey, string fallback = null) =>
            ResourceExtensions.GetLocalized(resourceKey, fallback);

        /// <summary>
        /// Applies the language just chosen: reloads the strings, shows them on the open pages and offers to
        /// restart, as some texts are read only at start-up.
        /// </summary>
        private async void ChangeLanguage()
        {
            LanguageIsChanged = true;
            try
            {
                App.TrySetPrimaryLanguage();
                ApplyLocalization();
                ShellPage.Current?.ApplyLanguageStrings();
                PlayerPage.Current?.ApplyLocalization();
                MusicPage.Current?.ApplyLocalization();

                if (XamlRoot == null) return;
                var dialog = new ContentDialog
                {
                    Title = GetLocalized("Settings_LanguageChangedTitle", "Language changed"),
                    Content = GetLocalized("Settings_LanguageChangedRestart", "Some texts change only after a restart. Restart Prisarix Player now?"),
                    PrimaryButtonText = GetLocalized("Settings_RestartNow", "Restart now"),
                    CloseButtonText = GetLocalized("Settings_RestartLater", "Later"),
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = XamlRoot
                };
                DialogHelper.Apply(dialog);
                if (await dialog.ShowAsync() == ContentDialogResult.Primary &&
                    PrivacyManager.RestartInMode(PrivacyManager.IsPrivate, null))
                {
                    Application.Current.Exit();
                }
            }
            catch (Exception ex)
            {
                Services.StartupDiagnostics.Log("Settings.ChangeLanguage failed", ex);
            }
        }
    }
}
