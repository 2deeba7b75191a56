/*
 * Builds and shows two modal dialogs in code, with no XAML: an upsell dialog that lists paid
 * features and an activation dialog that takes an email and a product key. The upsell dialog's
 * primary button opens a web page in the default browser. Its secondary button closes the dialog
 * and opens the activation dialog in its place. The activation dialog checks its inputs, awaits
 * LicenseService.ActivateAsync, and stays open with an error message until activation succeeds or
 * the user cancels. Both methods fall back to the main window or navigation frame when no XamlRoot
 * is given, and both log any exception instead of passing it to the caller.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;
using VallaTix.Services;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Static class with no instance state; the brushes below are shared by the text and icons of
    /// every dialog it builds.
    /// </summary>
    public static class ProFeatureDialog
    {
        /// <summary>
        /// Brushes are created once and reused, so repeated dialogs allocate no new brushes for
        /// these colors.
        /// </summary>
        private static readonly SolidColorBrush PrimaryTextBrush = new(Color.FromArgb(255, 236, 238, 248));  // #ECEEF8
        private static readonly SolidColorBrush SecondaryTextBrush = new(Color.FromArgb(255, 169, 177, 203)); // #A9B1CB
        private static readonly SolidColorBrush AccentPurpleBrush = new(Color.FromArgb(255, 180, 160, 242));  // #B4A0F2
        private static readonly SolidColorBrush IconBgBrush = new(Color.FromArgb(45, 153, 102, 255));         // Purple alpha 0.18

        /// <summary>
        /// Shows the upsell dialog and completes when it closes. A null or empty
        /// specificFeatureName gives the general intro. Any other value is inserted at placeholder
        /// {0} of the feature intro through string.Format; for example, passing "Custom Home Rails"
        /// puts that name in quotes at the start of the sentence.
        /// </summary>
        public static async Task ShowAsync(XamlRoot xamlRoot, string specificFeatureName = null)
        {
            try
            {
                // When no XamlRoot is passed, the main window's content is tried first and the
                // navigation frame last. A WinUI ContentDialog cannot be shown without a XamlRoot,
                // which is why the fallback is needed.
                xamlRoot ??= WindowHelper.MainWindow?.Content?.XamlRoot
                           ?? (WindowHelper.MainWindow?.Content as FrameworkElement)?.XamlRoot
                           ?? NavigationService.Frame?.XamlRoot;

                // With no root found anywhere, the method returns silently and no dialog appears.
                if (xamlRoot == null)
                    return;

                // MinWidth and MaxWidth bound the content, so the intro and feature descriptions
                // wrap within 490 to 550 units instead of stretching the dialog.
                var mainPanel = new StackPanel { Spacing = 14, MinWidth = 490, MaxWidth = 550 };

                var introText = new TextBlock
                {
                    Text = string.IsNullOrEmpty(specificFeatureName) 
                        ? ResourceExtensions.GetLocalized("Settings_ProModalIntro", "Unlock the full potential of Prisarix Player with a lifetime license:")
                        : string.Format(ResourceExtensions.GetLocalized("Settings_ProModalFeatureIntro", "The feature '{0}' is exclusive to Prisarix Pro. Enjoy the complete experience without limits:"), specificFeatureName),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = SecondaryTextBrush
                };
                mainPanel.Children.Add(introText);

                // Holds one grid per feature row; AddFeature fills it, and it joins mainPanel
                // after all rows exist.
                var listContainer = new StackPanel { Spacing = 10, Margin = new Thickness(0, 4, 0, 4) };

                // Local function that captures listContainer and appends one two-column row per
                // call. The icon tile sits in an Auto-width column, and the title and description
                // sit in a star column that takes the remaining width. Each text is looked up by
                // resource key, and every call passes an English default alongside the key.
                void AddFeature(string glyph, string titleKey, string defaultTitle, string descKey, string defaultDesc)
                {
                    var itemGrid = new Grid { ColumnSpacing = 12 };
                    itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    // The tile is fixed at 30 by 30 and top-aligned, so it stays beside the title
                    // when the description wraps to several lines.
                    var iconBorder = new Border
                    {
                        Width = 30, Height = 30,
                        CornerRadius = new CornerRadius(6),
                        Background = IconBgBrush,
                        VerticalAlignment = VerticalAlignment.Top
                    };
                    var iconFont = new FontIcon
                    {
                        Glyph = glyph,
                        FontSize = 14,
                        Foreground = AccentPurpleBrush,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    iconBorder.Child = iconFont;
                    Grid.SetColumn(iconBorder, 0);
                    itemGrid.Children.Add(iconBorder);

                    var textStack = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
                    var tTextBlock = new TextBlock
                    {
                        Text = ResourceExtensions.GetLocalized(titleKey, defaultTitle),
                        FontSize = 13,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = PrimaryTextBrush
                    };
                    var dTextBlock = new TextBlock
                    {
                        Text = ResourceExtensions.GetLocalized(descKey, defaultDesc),
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = SecondaryTextBrush
                    };
                    textStack.Children.Add(tTextBlock);
                    textStack.Children.Add(dTextBlock);
                    Grid.SetColumn(textStack, 1);
                    itemGrid.Children.Add(textStack);

                    listContainer.Children.Add(itemGrid);
                }

                // Rows appear on screen in the order of these calls, since each call appends to
                // listContainer.
                AddFeature("\uE72E", "Settings_ProFeature_PrivateMode_Title", "Private Safe Mode", "Settings_ProFeature_PrivateMode_Desc", "Hidden vault protected by PIN and password for personal media.");
                AddFeature("\uE80F", "Settings_ProFeature_CustomRails_Title", "Custom Home Rails", "Settings_ProFeature_CustomRails_Desc", "Pin your favorite playlists directly on the home page.");
                AddFeature("\uE8B7", "Settings_ProFeature_Groups_Title", "Groups & Folders", "Settings_ProFeature_Groups_Desc", "Create nested groups and folders to organize large collections.");
                AddFeature("\uE790", "Settings_ProFeature_Customization_Title", "Total Customization", "Settings_ProFeature_Customization_Desc", "Apply exclusive icons and distinct colors to your playlists.");
                AddFeature("\uE71D", "Settings_ProFeature_UnlimitedPlaylists_Title", "Unlimited Playlists", "Settings_ProFeature_UnlimitedPlaylists_Desc", "Create as many custom playlists as you want without limits.");
                AddFeature("\uF0C6", "Settings_ProFeature_VR3D_Title", "3D SBS VR Mode", "Settings_ProFeature_VR3D_Desc", "Watch your own videos and photos in stereoscopic 3D.");

                mainPanel.Children.Add(listContainer);

                // The three buttons map to three outcomes: primary opens the pricing page,
                // secondary switches to the activation dialog, and close dismisses. With
                // DefaultButton set to Primary, Enter triggers the purchase button.
                var dialog = new ContentDialog
                {
                    Title = ResourceExtensions.GetLocalized("Settings_ProModalTitle", "✨ Prisarix Player Pro"),
                    Content = mainPanel,
                    PrimaryButtonText = ResourceExtensions.GetLocalized("Settings_GetProButtonText", "Get Prisarix Pro (€8.99)"),
                    SecondaryButtonText = ResourceExtensions.GetLocalized("Settings_ActivateKeyButtonText", "Activate Key"),
                    CloseButtonText = ResourceExtensions.GetLocalized("DialogCancelText", "Cancel"),
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = xamlRoot
                };

                DialogHelper.Apply(dialog);
                // The handler neither takes a deferral nor cancels, so the dialog closes at once
                // while the browser launch runs. A failed launch is caught inside the handler, so
                // it does not escape this async handler.
                dialog.PrimaryButtonClick += async (s, e) =>
                {
                    try
                    {
                        await Windows.System.Launcher.LaunchUriAsync(new Uri("https://prisarix-player.example/#pricing"));
                    }
                    catch { }
                };

                dialog.SecondaryButtonClick += async (s, e) =>
                {
                    // The deferral keeps the click unfinished while the activation dialog is shown
                    // and awaited.
                    var deferral = e.GetDeferral();
                    // WinUI allows only one ContentDialog open at a time, so this dialog is hidden
                    // before the activation dialog is shown.
                    dialog.Hide();
                    await ShowInAppActivationDialogAsync(xamlRoot);
                    deferral.Complete();
                };

                await dialog.ShowAsync();
            }
            catch (Exception ex)
            {
                // Errors from building or showing the dialog are logged and not rethrown, so an
                // awaiting caller sees normal completion.
                StartupDiagnostics.Log("ProFeatureDialog.ShowAsync failed", ex);
            }
        }

        /// <summary>
        /// Shows the activation dialog. It can be called directly or from the upsell dialog's
        /// secondary button. It completes when the dialog closes, either after a successful
        /// activation or after Cancel.
        /// </summary>
        public static async Task ShowInAppActivationDialogAsync(XamlRoot xamlRoot)
        {
            try
            {
                xamlRoot ??= WindowHelper.MainWindow?.Content?.XamlRoot
                           ?? (WindowHelper.MainWindow?.Content as FrameworkElement)?.XamlRoot
                           ?? NavigationService.Frame?.XamlRoot;

                if (xamlRoot == null)
                    return;

                var mainPanel = new StackPanel { Spacing = 14, MinWidth = 440, MaxWidth = 500 };

                var introText = new TextBlock
                {
                    Text = ResourceExtensions.GetLocalized("Settings_ActivateProDialogDesc", "Enter your purchase email and product key:"),
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = SecondaryTextBrush
                };
                mainPanel.Children.Add(introText);

                // Email label
                var emailLabel = new TextBlock
                {
                    Text = ResourceExtensions.GetLocalized("Settings_BuyerEmailLabel", "Buyer email:"),
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = PrimaryTextBrush
                };
                mainPanel.Children.Add(emailLabel);

                // Spell check and text prediction are off so the address is not altered or
                // underlined while typed.
                var emailBox = new TextBox
                {
                    PlaceholderText = "your-email@example.com",
                    FontSize = 13.5,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    IsSpellCheckEnabled = false,
                    IsTextPredictionEnabled = false
                };
                mainPanel.Children.Add(emailBox);

                // Key label
                var keyLabel = new TextBlock
                {
                    Text = ResourceExtensions.GetLocalized("Settings_ProductKeyLabel", "Product key:"),
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = PrimaryTextBrush
                };
                mainPanel.Children.Add(keyLabel);

                // A monospaced font is listed first so the characters of the dash-separated key
                // line up. The placeholder only shows the expected shape; nothing below enforces
                // it.
                var keyBox = new TextBox
                {
                    PlaceholderText = "PRISARIX-XXXXX-XXXXX-XXXXX-XXXXX",
                    FontSize = 13.5,
                    FontFamily = new FontFamily("Consolas, Segoe UI"),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    IsSpellCheckEnabled = false,
                    IsTextPredictionEnabled = false
                };

                // Normalizes the key as it is typed or pasted by uppercasing it and removing
                // spaces. Assigning Text raises TextChanged again, but on that pass Text already
                // equals formatted, so the inequality check ends the cycle.
                keyBox.TextChanged += (s, e) =>
                {
                    var formatted = keyBox.Text.ToUpperInvariant().Replace(" ", "");
                    if (keyBox.Text != formatted)
                    {
                        var pos = keyBox.SelectionStart;
                        keyBox.Text = formatted;
                        // Restores the caret within the new length. For example, "ab c" with the
                        // caret at 4 becomes "ABC" of length 3, so the caret moves to Min(3, 4) =
                        // 3, the end.
                        keyBox.SelectionStart = Math.Min(formatted.Length, pos);
                    }
                };
                mainPanel.Children.Add(keyBox);

                // Stays hidden until validation or activation fails; this one block shows every
                // error message in the dialog.
                var errorText = new TextBlock
                {
                    FontSize = 12.5,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 240, 120, 140)),
                    TextWrapping = TextWrapping.Wrap,
                    Visibility = Visibility.Collapsed
                };
                mainPanel.Children.Add(errorText);

                // This progress row is shown only while the activation request is in flight.
                var loadingPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 0),
                    Visibility = Visibility.Collapsed
                };
                var progressRing = new ProgressRing
                {
                    IsActive = false,
                    Width = 20,
                    Height = 20,
                    Foreground = AccentPurpleBrush,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var loadingTextBlock = new TextBlock
                {
                    Text = ResourceExtensions.GetLocalized("Settings_ActivatingLicenseMessage", "Connecting to activation server..."),
                    FontSize = 12.5,
                    Foreground = SecondaryTextBrush,
                    VerticalAlignment = VerticalAlignment.Center
                };
                loadingPanel.Children.Add(progressRing);
                loadingPanel.Children.Add(loadingTextBlock);
                mainPanel.Children.Add(loadingPanel);

                var dialog = new ContentDialog
                {
                    Title = ResourceExtensions.GetLocalized("Settings_ActivateProDialogTitle", "Activate Prisarix Pro"),
                    Content = mainPanel,
                    PrimaryButtonText = ResourceExtensions.GetLocalized("Settings_ActivateButton", "Activate"),
                    CloseButtonText = ResourceExtensions.GetLocalized("Settings_CancelButton", "Cancel"),
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = xamlRoot
                };

                DialogHelper.Apply(dialog);

                // The deferral holds the dialog open while validation and the awaited activation
                // run. Setting e.Cancel keeps the dialog open after the deferral completes, so
                // each exit path below completes the deferral exactly once.
                dialog.PrimaryButtonClick += async (s, e) =>
                {
                    var deferral = e.GetDeferral();
                    var email = emailBox.Text.Trim();
                    var key = keyBox.Text.Trim();

                    // The email check only requires non-blank text containing "@". For example,
                    // "a@" passes and "user.example.com" fails.
                    if (string.IsNullOrWhiteSpace(email) || !email.Contains("@"))
                    {
                        errorText.Text = ResourceExtensions.GetLocalized("Settings_EnterEmailError", "Please enter a valid email address.");
                        errorText.Visibility = Visibility.Visible;
                        e.Cancel = true;
                        deferral.Complete();
                        return;
                    }

                    // Here the key is only checked for being non-blank; its format is left to
                    // LicenseService.
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        errorText.Text = ResourceExtensions.GetLocalized("Settings_EnterKeyError", "Please enter your product key.");
                        errorText.Visibility = Visibility.Visible;
                        e.Cancel = true;
                        deferral.Complete();
                        return;
                    }

                    // The inputs and the Activate button are disabled while the request runs. This
                    // keeps a second request from starting and keeps the values from changing
                    // mid-request.
                    errorText.Visibility = Visibility.Collapsed;
                    loadingPanel.Visibility = Visibility.Visible;
                    progressRing.IsActive = true;
                    emailBox.IsEnabled = false;
                    keyBox.IsEnabled = false;
                    dialog.IsPrimaryButtonEnabled = false;

                    var result = await LicenseService.ActivateAsync(email, key);

                    // Controls are re-enabled before the result is checked, so after a failure the
                    // user can edit and retry in the same dialog.
                    progressRing.IsActive = false;
                    loadingPanel.Visibility = Visibility.Collapsed;
                    emailBox.IsEnabled = true;
                    keyBox.IsEnabled = true;
                    dialog.IsPrimaryButtonEnabled = true;

                    // On success the click is not cancelled, so completing the deferral lets the
                    // dialog close.
                    if (result.Success)
                    {
                        deferral.Complete();
                    }
                    else
                    {
                        // The failure text is the service's own message rather than a localized
                        // resource.
                        errorText.Text = result.Message;
                        errorText.Visibility = Visibility.Visible;
                        e.Cancel = true;
                        deferral.Complete();
                    }
                };

                await dialog.ShowAsync();
            }
            catch (Exception ex)
            {
                // As in the upsell dialog, failures are logged and not rethrown to the caller.
                StartupDiagnostics.Log("ShowInAppActivationDialogAsync failed", ex);
            }
        }
    }
}
