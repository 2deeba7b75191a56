using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using VallaTix.Controls;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Services;
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using static VallaTix.Helpers.ResourceExtensions;

namespace VallaTix.Views
{
    /// <summary>
    /// Página de ajustes de configuración técnica del reproductor.
    /// Permite configurar VLC, red, streaming y opciones avanzadas.
    /// </summary>
    public sealed partial class SettingsPage : Page
    {
        /// <summary>
        /// Restaura en bloque los medios de la sección seleccionada que vuelven a existir en su ruta original.
        /// </summary>
        private async void OnMissingRestoreDetectedClick(object sender, RoutedEventArgs e)
        {
            // Only rows whose file is back at its original path are restored. The list and web
            // table are reloaded only when at least one row changed.
            int restored = await DbHelper.FinalizeManualMissingRefresh(ViewModel.SelectedMissingFilesSection);
            if (restored > 0)
            {
                // 1. Recargar la lista de archivos no encontrados y el menú de secciones
                await ViewModel.RefreshMissingFilesListAsync();
                UpdateMissingFilesSectionsFlyout();

                // 2. Refrescar la tabla de la interfaz WebView2
                await RefreshMissingWebAsync();

                string msg = string.Format(GetLocalized("Settings_MissingFiles_RestoreDetectedSuccess"), restored);
                ShowToast(msg, "\uE73E");
            }
            else
            {
                var noneRestoredDialog = new ContentDialog
                {
                    Title = GetLocalized("Settings_MissingFiles_RelocateTitle", "Restaurar o reubicar archivo"),
                    Content = GetLocalized("Settings_MissingFiles_RestoreDetectedNone", "No se ha encontrado ninguno de los archivos en su ruta original."),
                    CloseButtonText = GetLocalized("DialogAcceptText", "Aceptar"),
                    XamlRoot = XamlRoot
                };
                DialogHelper.Apply(noneRestoredDialog);
                await noneRestoredDialog.ShowAsync();
            }
        }

        /// <summary>
        /// Lanza el cliente de correo con la dirección de soporte en el campo Para.
        /// </summary>
        private async void OnEmailClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Abre el cliente de correo por defecto con la cuenta de soporte preparada.
                await Launcher.LaunchUriAsync(new Uri("mailto:help@player-support.example?subject=Prisarix%20Media%20Center%20Support"));
            }
            catch
            {
                ShowToast(
                    GetLocalized("Settings_EmailOpenFailedToast", "No se pudo abrir el cliente de correo."),
                    "\uE783");
            }
        }

        /// <summary>
        /// Muestra la confirmación y lanza el análisis de la biblioteca en busca de contenido 3D.
        /// </summary>
        private async void OnVrScanClick(object sender, RoutedEventArgs e)
        {
            // Muestra un aviso de confirmación antes de iniciar un análisis potencialmente largo.
            var dialog = new ContentDialog
            {
                Title = GetLocalized("Settings_VrScanDialogTitle", "Analizar biblioteca en busca de 3D"),
                Content = GetLocalized("Settings_VrScanDialogContent", "Se analizarán todos los archivos de imagen y vídeo de tu biblioteca para detectar contenido 3D SBS o Arriba/Abajo. ¿Deseas iniciar el análisis en segundo plano?"),
                PrimaryButtonText = GetLocalized("DialogAcceptText", "Aceptar"),
                CloseButtonText = GetLocalized("ContentDialogCancelText", "Cancelar"),
                XamlRoot = this.XamlRoot
            };
            DialogHelper.Apply(dialog);

            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                // Inicia el escaneo en segundo plano.
                ViewModel.ScanLibraryFor3DAsync();
            }
        }

        /// <summary>
        /// Inicializa el WebView2 de la tabla de medios originales no encontrados.
        /// </summary>
        private async Task EnsureMissingWebAsync()
        {
            // The WebView2 control may not exist yet, for example before the page template is
            // built. In that case this is a no-op.
            if (MissingTableWeb == null) return;
            try
            {
                // La tabla se sirve desde el servidor local de la galería.
                var server = MediaGalleryServer.Instance;
                if (!server.IsRunning)
                {
                    // The server needs root paths to serve from. All library video paths are used.
                    var roots = LibraryCache.Current.Videos
                        .Where(v => !string.IsNullOrEmpty(v.Path))
                        .Select(v => v.Path)
                        .ToList();
                    // With an empty library a single placeholder root is passed, so Start never
                    // gets an empty list.
                    if (roots.Count == 0) roots = new System.Collections.Generic.List<string> { @"C:\__prisarix_missing_placeholder__" };
                    // Fixed port. The table URL below reads the port back from server.Port, not
                    // from this literal.
                    server.Start(8453, roots);
                }

                // WebView2 necesita un entorno compartido antes de cargar el documento local.
                var env = await WebView2EnvironmentProvider.GetOrCreateAsync();
                await MissingTableWeb.EnsureCoreWebView2Async(env);
                var core = MissingTableWeb.CoreWebView2;
                // If no core is available after initialization, the page cannot be set up, so the
                // method stops here.
                if (core == null) return;

                // Settings and handlers are applied once per core instance. Repeated calls on the
                // same core therefore never subscribe the message or navigation handlers twice.
                if (core != _missingCoreWebView2)
                {
                    _missingCoreWebView2 = core;
                    core.Settings.IsZoomControlEnabled = false;
                    core.Settings.IsPinchZoomEnabled = false;
                    core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                    core.Settings.AreDefaultContextMenusEnabled = false;
                    MissingTableWeb.DefaultBackgroundColor = Windows.UI.Color.FromArgb(255, 26, 34, 62);
                    core.WebMessageReceived += OnMissingWebMessage;
                    core.NavigationCompleted += (s, e) =>
                    {
                        // Readiness is only set on a successful navigation. A failed load leaves
                        // the sections unsent.
                        if (e.IsSuccess)
                        {
                            _missingWebReady = true;
                            SendMissingSectionsToWeb();
                        }
                    };
                }
                // The page is loaded only on the first call. Later calls just push fresh data into
                // the page that is already loaded.
                if (!_missingWebConfigured)
                {
                    _missingWebConfigured = true;
                    // The tick value makes every load's URL unique, so a cached copy of the page
                    // is not reused.
                    MissingTableWeb.Source = new Uri($"http://127.0.0.1:{server.Port}/missing.html?v={DateTime.UtcNow.Ticks}");
                    PerfLog.Mark("Settings: missing-media web table loading");
                }
                else
                {
                    _ = RefreshMissingWebAsync();
                }
            }
            catch (Exception ex) { StartupDiagnostics.Log("Settings.EnsureMissingWebAsync failed", ex); }
        }

        /// <summary>
        /// Restaura un medio no encontrado si su archivo vuelve a existir, o permite reubicar su archivo o carpeta.
        /// </summary>
        private async Task FixMissingEntryAsync(string path, int id)
        {
            // An empty path gives nothing to check or relocate, so the method returns.
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // A file that is present again needs no user choice. The log row is restored as it
                // is.
                if (File.Exists(path))
                {
                    // Un archivo en su sitio ahora mismo queda limpio en el momento.
                    if (await DbHelper.RestoreMissingMediaLogAsync(id))
                    {
                        await RefreshMissingWebAsync();
                        UpdateMissingFilesSectionsFlyout();
                        await RefreshAfterRelocateAsync();
                        ShowToast(GetLocalized("Settings_MissingFiles_FixSuccessSingle", "Archivo restaurado con éxito en su lista original."), "\uE73E");
                    }
                    return;
                }

                var choiceDialog = new ContentDialog
                {
                    Title = GetLocalized("Settings_MissingFiles_RelocateTitle", "Restaurar o reubicar archivo"),
                    Content = string.Format(GetLocalized("Settings_MissingFiles_RelocateContent"), path),
                    PrimaryButtonText = GetLocalized("Settings_MissingFiles_BtnRelocateFile", "Reubicar archivo..."),
                    SecondaryButtonText = GetLocalized("Settings_MissingFiles_BtnRelocateFolder", "Reubicar carpeta..."),
                    CloseButtonText = GetLocalized("ContentDialogCancelText", "Cancelar"),
                    XamlRoot = this.XamlRoot
                };
                DialogHelper.Apply(choiceDialog);

                var choice = await choiceDialog.ShowAsync();

                if (choice == ContentDialogResult.Primary)
                {
                    // Any file type can be picked, since the missing entry may be of any media
                    // kind.
                    var picker = new FileOpenPicker();
                    picker.FileTypeFilter.Add("*");
                    picker.SuggestedStartLocation = PickerLocationId.Desktop;
                    var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(Helpers.WindowHelper.MainWindow);
                    // Desktop WinUI pickers must be tied to a window handle before they are shown.
                    WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

                    var file = await picker.PickSingleFileAsync();
                    if (file != null && !string.IsNullOrEmpty(file.Path))
                    {
                        string selectedPath = file.Path;
                        if (await DbHelper.RestoreMissingMediaLogAsync(id, selectedPath))
                        {
                            await RefreshMissingWebAsync();
                            UpdateMissingFilesSectionsFlyout();
                            // The old path is passed so thumbnails cached under it are dropped.
                            InvalidateThumbsAfterRelocate(new[] { path });
                            await RefreshAfterRelocateAsync();
                            ShowToast(GetLocalized("Settings_MissingFiles_RelocateSingleSuccess"), "\uE73E");
                        }
                    }
                }
                else if (choice == ContentDialogResult.Secondary)
                {
                    await RelocateMissingFolderAsync(id, path);
                }
            }
            catch (Exception ex) { StartupDiagnostics.Log("Settings.FixMissingEntryAsync failed", ex); }
        }
    }
}
