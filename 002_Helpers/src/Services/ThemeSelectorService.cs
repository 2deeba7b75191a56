/*
 * Keeps the app theme at Dark: InitializeAsync and SetThemeAsync both store Dark, and
 * SetRequestedThemeAsync applies the stored Theme to the main window's root element and then
 * raises ThemeToggled.
 */
using global::System.Threading.Tasks;
using global::Microsoft.UI.Xaml;
using global::VallaTix.Helpers;
using global::System;

namespace VallaTix.Services
{
    public static class ThemeSelectorService
    {
        public static ElementTheme Theme { get; set; } = ElementTheme.Dark;

        public static event EventHandler<EventArgs>? ThemeToggled;

        public static async Task InitializeAsync()
        {
            Theme = ElementTheme.Dark;
            await Task.CompletedTask;
        }

        public static async Task SetThemeAsync(ElementTheme theme)
        {
            // The argument is ignored; Theme is always set to Dark here.
            Theme = ElementTheme.Dark;
            await SetRequestedThemeAsync();
        }

        public static async Task SetRequestedThemeAsync()
        {
            // With no main window, or content that is not a FrameworkElement, nothing is applied
            // and ThemeToggled is not raised.
            if (WindowHelper.MainWindow?.Content is FrameworkElement frameworkElement)
            {
                frameworkElement.RequestedTheme = Theme;
                ThemeToggled?.Invoke(null, EventArgs.Empty);
            }

            await Task.CompletedTask;
        }

        private static async Task<ElementTheme> LoadThemeFromSettingsAsync()
        {
            return ElementTheme.Dark;
        }
    }
}
