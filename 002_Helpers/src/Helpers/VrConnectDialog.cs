/*
 * Starts the local VR streaming server and shows a modal pairing dialog that presents the server's
 * address three ways: a browser launch button, a copyable link and a QR code. ShowAsync first
 * resolves a XamlRoot. For users who are neither Pro nor in demo mode, it then shows a gate dialog
 * that can switch to demo, open settings, or cancel. Demo mode makes sure demo media is present
 * before the server starts. The PrimaryUrl, read once after Start, feeds every part of the dialog.
 * A VisorConnectionChanged handler recolors the status row while the dialog is open, and the
 * finally block that removes it also stops a server that holds no media.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using VallaTix.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Helper for showing the VR visor connection pairing dialog showing the local URL, QR code,
    /// and one-click copy button.
    /// </summary>
    public static class VrConnectDialog
    {
        // Dialog colors
        private static readonly SolidColorBrush PrimaryTextBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 236, 238, 248));
        /// <summary>
        /// These brushes are static readonly, so they are created once for the class and shared by
        /// every dialog shown. Secondary text is the dimmer grey used for hints and the idle status
        /// label.
        /// </summary>
        private static readonly SolidColorBrush SecondaryTextBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 169, 177, 203));
        /// <summary>
        /// Opaque cyan is the accent used for the header icon, the URL text, the deep link button
        /// border and the QR frame border.
        /// </summary>
        private static readonly SolidColorBrush CyanBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0, 229, 255));
        private static readonly SolidColorBrush CyanGlowBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(40, 0, 229, 255));
        /// <summary>
        /// Green marks the connected state and orange the waiting state. The connection handler
        /// swaps the status dot and label between these brushes.
        /// </summary>
        private static readonly SolidColorBrush GreenBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 76, 217, 100));
        private static readonly SolidColorBrush OrangeBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 255, 179, 64));

        /// <summary>
        /// Shows the pairing dialog. If called with playback data, spins up the stream.
        /// </summary>
        public static async Task ShowAsync(XamlRoot? xamlRoot, IList<string>? mediaPaths = null, int initialIndex = 0, bool isDemo = false)
        {
            // A caller may pass null. In that case the root is taken from the main window's
            // content, with the navigation frame as the last fallback.
            if (xamlRoot == null)
            {
                xamlRoot = WindowHelper.MainWindow?.Content?.XamlRoot
                           ?? (WindowHelper.MainWindow?.Content as FrameworkElement)?.XamlRoot
                           ?? NavigationService.Frame?.XamlRoot;
            }

            // A ContentDialog cannot be shown without a XamlRoot, so if none was found the method
            // returns without starting the server or showing anything.
            if (xamlRoot == null) return;

            // Unlock check: Gating VR server only if Pro membership and not demo
            if (!LicenseService.IsPro && !isDemo)
            {
                // The gate dialog has three outcomes. Secondary switches to the demo gallery,
                // Primary opens settings, and Close or dismissal ends the call.
                var gateDialog = new ContentDialog
                {
                    XamlRoot = xamlRoot,
                    Title = ResourceExtensions.GetLocalized("Settings_PrisarixProTitle", "Prisarix Player Pro"),
                    Content = ResourceExtensions.GetLocalized("Vr_ProFeatureMessage", "Transmitir tus listas de reproducción y biblioteca personal a visores VR es una función exclusiva de Prisarix Player Pro. Puedes probar la Galería Demo 3D de alta fidelidad de forma gratuita."),
                    PrimaryButtonText = ResourceExtensions.GetLocalized("Settings_UnlockWithPrisarixPro", "Desbloquear con Prisarix Pro"),
                    SecondaryButtonText = ResourceExtensions.GetLocalized("Vr_TryDemoGallery", "Probar Galería Demo 3D"),
                    CloseButtonText = ResourceExtensions.GetLocalized("DialogCancelText", "Cancelar"),
                    DefaultButton = ContentDialogButton.Primary
                };
                // The same DialogHelper.Apply call is made on the pairing dialog further down, so
                // both dialogs go through the same setup.
                DialogHelper.Apply(gateDialog);

                // This await sits outside the try block below, so an exception thrown while
                // showing the gate dialog reaches the caller instead of being logged here.
                var gateResult = await gateDialog.ShowAsync();
                if (gateResult == ContentDialogResult.Secondary)
                {
                    // Choosing the demo clears mediaPaths so the server receives no user media in
                    // demo mode. initialIndex is still passed unchanged.
                    isDemo = true;
                    mediaPaths = null;
                }
                else if (gateResult == ContentDialogResult.Primary)
                {
                    // Opening settings ends this call. The pairing dialog is not shown and the
                    // server is not started.
                    NavigationService.Navigate(typeof(VallaTix.Views.SettingsPage));
                    return;
                }
                else
                {
                    return;
                }
            }

            // Demo mode needs downloaded demo media. If it is missing, the downloader is given the
            // XamlRoot so it can show its own UI, and a false result aborts before the server
            // starts.
            if (isDemo && !VrDemoDownloader.HasDemoMedia())
            {
                bool downloaded = await VrDemoDownloader.EnsureDemoMediaAvailableAsync(xamlRoot);
                if (!downloaded) return;
            }

            // Everything from starting the server to closing the dialog runs inside this try, so
            // any exception is logged and the caller's await completes normally.
            try
            {
                // Start the local server immediately
                if (!VrServerService.Instance.Start(8443, mediaPaths, initialIndex, isDemo))
                {
                    StartupDiagnostics.Log("VrServerService.Start returned false in VrConnectDialog", null);
                }

                // The URL is read once here and captured by the URL text, the QR code, the copy
                // handler and the deep link handler. A later change to PrimaryUrl while the dialog
                // is open is not reflected.
                var primaryUrl = VrServerService.Instance.PrimaryUrl;

                // Generate QR code bitmap (stays null if generation fails)
                WriteableBitmap? qrBitmap = null;
                // A QR generation failure is logged and leaves qrBitmap null. The Image then has
                // no source and the white frame stays empty, while the rest of the dialog works.
                try
                {
                    qrBitmap = QrCodeHelper.GenerateQrBitmap(primaryUrl, 200, 2);
                }
                catch (Exception qrEx)
                {
                    StartupDiagnostics.Log("GenerateQrBitmap failed", qrEx);
                }

                // Build custom premium dialog
                var dialog = new ContentDialog
                {
                    XamlRoot = xamlRoot,
                    CloseButtonText = ResourceExtensions.GetLocalized("VrCloseDialog", "Cerrar")
                };
                // Apply is called before Content is assigned. The content is built below and set
                // just before the dialog is shown.
                DialogHelper.Apply(dialog);

                // --- Premium Cyberpunk Header ---
                var rootStack = new StackPanel { Spacing = 14, MinWidth = 420, MaxWidth = 460, HorizontalAlignment = HorizontalAlignment.Center };

                // The header has two columns: an auto-sized column for the icon badge and a star
                // column that gives the titles the remaining width, so the subtitle can wrap.
                var headerGrid = new Grid { ColumnSpacing = 12 };
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Icon badge
                var iconBadge = new Border
                {
                    Width = 42,
                    Height = 42,
                    CornerRadius = new CornerRadius(10),
                    Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(35, 0, 229, 255)),
                    BorderBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(120, 0, 229, 255)),
                    BorderThickness = new Thickness(1),
                    UseLayoutRounding = true,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The goggles path is drawn from shared geometry and scaled uniformly into a 24 by
                // 24 box inside the 42 by 42 badge.
                var headerIconPath = new Microsoft.UI.Xaml.Shapes.Path
                {
                    Data = Controls.VrGogglesIcon.Geometry,
                    Fill = CyanBrush,
                    Width = 24,
                    Height = 24,
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                iconBadge.Child = headerIconPath;
                Grid.SetColumn(iconBadge, 0);
                headerGrid.Children.Add(iconBadge);

                var titlesStack = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
                // The title and subtitle are stacked vertically in column 1 with a 2 pixel gap.
                var titleText = new TextBlock
                {
                    Text = ResourceExtensions.GetLocalized("VrConnectDialogTitle", "Cine Espacial 3D y VR"),
                    FontSize = 17,
                    FontWeight = FontWeights.Bold,
                    Foreground = PrimaryTextBrush
                };
                var subtitleText = new TextBlock
                {
                    Text = ResourceExtensions.GetLocalized("VrConnectDialogSubtitle", "Conecta tus Meta Quest 2 / 3, Pico 4 o cualquier visor VR en tu misma red Wi-Fi:"),
                    FontSize = 12,
                    Foreground = SecondaryTextBrush,
                    TextWrapping = TextWrapping.Wrap
                };
                titlesStack.Children.Add(titleText);
                titlesStack.Children.Add(subtitleText);

                Grid.SetColumn(titlesStack, 1);
                headerGrid.Children.Add(titlesStack);

                rootStack.Children.Add(headerGrid);

                // --- Easy Access Block (Deep Link) ---
                var deepLinkBorder = new Border
                {
                    Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(30, 0, 229, 255)),
                    BorderBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(120, 0, 229, 255)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12, 10, 12, 10)
                };

                var deepLinkStack = new StackPanel { Spacing = 6 };
                // The button stretches across the bordered block. Its nearly opaque cyan
                // background is why the icon and label below use black foreground.
                var deepLinkBtn = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(12, 9, 12, 9),
                    CornerRadius = new CornerRadius(7),
                    Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(235, 0, 229, 255)),
                    BorderBrush = CyanBrush,
                    BorderThickness = new Thickness(1)
                };
                var deepLinkIconBtnStack = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
                var headsetIcon = new FontIcon
                {
                    Glyph = "\uE8A7", // Headset
                    FontSize = 15,
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.Black)
                };
                var deepLinkLabel = new TextBlock
                {
                    Text = ResourceExtensions.GetLocalized("VrConnect_SendToQuest", "Enviar a Meta Quest (Abrir en visor)"),
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.Black)
                };
                deepLinkIconBtnStack.Children.Add(headsetIcon);
                deepLinkIconBtnStack.Children.Add(deepLinkLabel);
                deepLinkBtn.Content = deepLinkIconBtnStack;
                // Clicking builds a launch address in the default browser instead of connecting
                // anything directly from this dialog.
                deepLinkBtn.Click += (s, e) =>
                {
                    try
                    {
                        // Open the Oculus Web Launch URL in the default browser
                        string launchUrl = "https://www.oculus.com/open_url/?url=" + Uri.EscapeDataString(primaryUrl);
                        // UseShellExecute must be true for Process.Start to open a URL with the
                        // system's default handler. With false, the runtime would try to run the
                        // string as an executable file.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = launchUrl,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        // A launch failure is only logged. The dialog stays open with no visible
                        // error, and the copy box and QR code remain available.
                        VallaTix.Services.StartupDiagnostics.Log("VrConnectDialog: Failed to launch Oculus Web Launch URL", ex);
                    }
                };

                var deepLinkTip = new TextBlock
                {
                    Text = ResourceExtensions.GetLocalized("VrConnect_SendToQuestDesc", "Abre el enlace oficial en el navegador de tu PC para lanzarlo a tus Quest sin teclear nada."),
                    FontSize = 11,
                    Foreground = SecondaryTextBrush,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                };

                deepLinkStack.Children.Add(deepLinkBtn);
                deepLinkStack.Children.Add(deepLinkTip);
                deepLinkBorder.Child = deepLinkStack;
                rootStack.Children.Add(deepLinkBorder);

                // --- Bookmark / Add to Home tip block (gold warning) ---
                var tipBorder = new Border
                {
                    Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(26, 255, 179, 64)),
                    BorderBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(80, 255, 179, 64)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 8, 12, 8)
                };
                // The tip row uses the same auto/star column pattern as the header. The lightbulb
                // sits in column 0 and the wrapping text fills column 1.
                var tipGrid = new Grid { ColumnSpacing = 10 };
                tipGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                tipGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var tipIcon = new FontIcon
                {
                    Glyph = "\uE735", // Lightbulb
                    FontSize = 14,
                    Foreground = OrangeBrush,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(tipIcon, 0);
                tipGrid.Children.Add(tipIcon);

                var tipText = new TextBlock
                {
                    Text = ResourceExtensions.GetLocalized("VrConnect_BookmarkTip", "💡 Consejo Quest: Una vez dentro en Quest Browser, pulsa la estrella (⭐) o 'Añadir a Inicio' para entrar siempre con un solo clic."),
                    FontSize = 11.5,
                    Foreground = PrimaryTextBrush,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(tipText, 1);
                tipGrid.Children.Add(tipText);
                tipBorder.Child = tipGrid;
                rootStack.Children.Add(tipBorder);

                // This label introduces the URL box and QR panel below as the manual alternatives
                // to the launch button.
                var manualAccessHeader = new TextBlock
                {
                    Text = ResourceExtensions.GetLocalized("VrConnect_DirectAccessTitle", "Enlace directo o código QR:"),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = SecondaryTextBrush,
                    Margin = new Thickness(0, 2, 0, 0)
                };
                rootStack.Children.Add(manualAccessHeader);

                // --- Copyable URL Box ---
                var urlBorder = new Border
                {
                    Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(120, 15, 20, 32)),
                    BorderBrush = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(100, 45, 60, 90)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 7, 8, 7)
                };
                // The URL takes the star column and is trimmed with an ellipsis when too long, so
                // the copy button in the auto column keeps its full size.
                var copyBarGrid = new Grid { ColumnSpacing = 8 };
                copyBarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                copyBarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var urlText = new TextBlock
                {
                    Text = primaryUrl,
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = CyanBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(urlText, 0);
                copyBarGrid.Children.Add(urlText);

                var copyBtn = new Button
                {
                    Padding = new Thickness(8, 4, 8, 4),
                    CornerRadius = new CornerRadius(6)
                };
                var copyIconBtnStack = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
                var copyIcon = new FontIcon
                {
                    Glyph = "\uE8C8", // Copy icon
                    FontSize = 13,
                    Foreground = PrimaryTextBrush
                };
                var copyLabel = new TextBlock
                {
                    Text = ResourceExtensions.GetLocalized("Copy", "Copiar"),
                    FontSize = 12,
                    Foreground = PrimaryTextBrush
                };
                copyIconBtnStack.Children.Add(copyIcon);
                copyIconBtnStack.Children.Add(copyLabel);
                copyBtn.Content = copyIconBtnStack;
                // The handler copies the captured primaryUrl, not the possibly trimmed text shown
                // in urlText.
                copyBtn.Click += (s, e) =>
                {
                    // The text is wrapped in a DataPackage because the Windows clipboard API takes
                    // packages, not plain strings.
                    var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
                    package.SetText(primaryUrl);
                    Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
                    // The label switches to a check mark with "Copied". Nothing switches it back,
                    // so it keeps that text for the rest of the dialog's life.
                    copyLabel.Text = "✓ " + ResourceExtensions.GetLocalized("Copied", "Copiado");
                };
                Grid.SetColumn(copyBtn, 1);
                copyBarGrid.Children.Add(copyBtn);

                urlBorder.Child = copyBarGrid;
                rootStack.Children.Add(urlBorder);

                // --- QR Code Panel ---
                var qrStack = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };

                // The frame is 190 square with a 2 pixel border and 5 pixel padding, which leaves
                // 190 − 4 − 10 = 176 pixels for the image. Uniform stretch scales the generated
                // bitmap to fit that square.
                var qrFrame = new Border
                {
                    Width = 190,
                    Height = 190,
                    CornerRadius = new CornerRadius(12),
                    Background = new SolidColorBrush(Microsoft.UI.Colors.White),
                    BorderBrush = CyanBrush,
                    BorderThickness = new Thickness(2),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Padding = new Thickness(5)
                };

                // Source may be null when QR generation failed. The Image then renders nothing
                // inside the white frame.
                var qrImage = new Microsoft.UI.Xaml.Controls.Image
                {
                    Source = qrBitmap,
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                qrFrame.Child = qrImage;
                qrStack.Children.Add(qrFrame);

                var qrInfoText = new TextBlock
                {
                    Text = ResourceExtensions.GetLocalized("VrConnect_QrInfo", "Compatible con visores con lector QR integrado (Pico 4, etc.)"),
                    FontSize = 10.5,
                    Foreground = SecondaryTextBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center
                };
                qrStack.Children.Add(qrInfoText);

                rootStack.Children.Add(qrStack);

                // --- Connection Status Bar ---
                var statusBox = new StackPanel
                {
                    Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 2, 0, 0)
                };
                // The dot starts orange to match the waiting label. It changes only when the
                // connection handler runs.
                var statusDot = new Microsoft.UI.Xaml.Shapes.Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Fill = OrangeBrush,
                    VerticalAlignment = VerticalAlignment.Center
                };

                var statusLabel = new TextBlock
                {
                    Text = ResourceExtensions.GetLocalized("VrServerWaiting", "Servidor activo en tu red local · Esperando visor..."),
                    FontSize = 12,
                    Foreground = SecondaryTextBrush,
                    VerticalAlignment = VerticalAlignment.Center
                };

                statusBox.Children.Add(statusDot);
                statusBox.Children.Add(statusLabel);
                rootStack.Children.Add(statusBox);

                // Subscribe to visor connection event
                Action<bool> connectionHandler = (connected) =>
                {
                    dialog.DispatcherQueue?.TryEnqueue(() =>
                    {
                        // connected true turns the dot and label green with the connected text.
                        // False restores the orange dot, grey label and waiting text, so the row
                        // follows repeated connects and disconnects.
                        statusDot.Fill = connected ? GreenBrush : OrangeBrush;
                        statusLabel.Text = connected
                            ? ResourceExtensions.GetLocalized("VrServerConnected", "¡Visor conectado! Transmisión activa")
                            : ResourceExtensions.GetLocalized("VrServerWaiting", "Servidor activo en tu red local · Esperando visor...");
                        statusLabel.Foreground = connected ? GreenBrush : SecondaryTextBrush;
                    });
                };
                // The service is a shared singleton, so this handler must be detached in the
                // finally block below. Otherwise the singleton would keep this dialog's elements
                // alive and keep updating them after close.
                VrServerService.Instance.VisorConnectionChanged += connectionHandler;

                // Wrap in scroll container in case screen is small
                var scrollViewer = new ScrollViewer
                {
                    Content = rootStack,
                    MaxHeight = 630,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                };

                dialog.Content = scrollViewer;

                try
                {
                    // This await lasts until the dialog closes. The connection handler stays
                    // attached during the whole wait.
                    await dialog.ShowAsync();
                }
                finally
                {
                    // Detaching happens in finally, so it runs even if ShowAsync throws.
                    VrServerService.Instance.VisorConnectionChanged -= connectionHandler;
                    // Stop server if no media is loaded
                    if (VrServerService.Instance.IsRunning && VrServerService.Instance.TotalMediaCount == 0)
                    {
                        VrServerService.Instance.Stop();
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown. A failure here leaves no on-screen
                // message, and the caller cannot tell it from a normal close.
                VallaTix.Services.StartupDiagnostics.Log("VrConnectDialog.ShowAsync failed", ex);
            }
        }
    }
}
