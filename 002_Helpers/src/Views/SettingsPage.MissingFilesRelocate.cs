/*
 * Lets the user repair missing-file entries from the settings page, either by pointing one entry
 * at a new folder or by rechecking entries in their original locations. RelocateFolderForRowAsync
 * asks for a folder, then, if the database holds other entries from the same old folder, offers to
 * relink them all at once or only this one; with no such entries it goes straight to the
 * single-file path. RestoreOrRelocateSectionAsync asks the database to restore entries for one
 * section or for all of them. After a successful database change, both methods refresh the
 * missing-files list and the section flyout before showing a toast.
 */
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Services;
using VallaTix.ViewModels;
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI;
using Color = Windows.UI.Color;
using VisualTreeHelper = Microsoft.UI.Xaml.Media.VisualTreeHelper;
using Page = Microsoft.UI.Xaml.Controls.Page;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Microsoft.UI.Dispatching;
using VallaTix.Models;
using Windows.Media.Capture;
using Windows.Media.Devices;
using System.Text.Json;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Threading.Channels;
using SharpDX.DXGI;
using Windows.Data.Json;
using Windows.Storage.Streams;
using Windows.Graphics.Imaging;
using Microsoft.Win32;

namespace VallaTix.Views
{
    /// <summary>
    /// Página de configuración de la aplicación.
    /// </summary>
    public sealed partial class SettingsPage : Page
    {
/// <summary>
/// The path is the recorded full path of the missing file and id is its row. Only the file name is
/// kept, so the file must have the same name in the chosen folder.
/// </summary>
private async Task RelocateFolderForRowAsync(string path, int id)
{
    string oldFolder = Path.GetDirectoryName(path);
    string fileName = Path.GetFileName(path);
    IntPtr hwnd = WindowNative.GetWindowHandle(WindowHelper.MainWindow);
    string newFolder = FolderDialogHelper.PickFolder(hwnd, "Settings_MissingFiles_BtnRelocateFolder".GetLocalized());
    // A cancelled picker gives an empty or null folder and ends the method before the database is
    // touched.
    if (string.IsNullOrEmpty(newFolder)) return;

    // The count excludes the row itself. For example, a result of 2 means three entries share the
    // old folder, and the primary button then shows 3 (otherCount + 1).
    int otherCount = await DbHelper.CountOtherFilesInSameFolderAsync(oldFolder, id);
    if (otherCount > 0)
    {
        var relDlg = new ContentDialog
        {
            Title = "Settings_MissingFiles_RelocateFolderConfirmTitle".GetLocalized(),
            Content = string.Format("Settings_MissingFiles_RelocateFolderConfirmContent".GetLocalized(), otherCount, oldFolder, newFolder),
            PrimaryButtonText = string.Format("Settings_MissingFiles_BtnRelocateAll".GetLocalized(), otherCount + 1),
            SecondaryButtonText = "Settings_MissingFiles_BtnRelocateOnlyThis".GetLocalized(),
            CloseButtonText = "ContentDialogCancelText".GetLocalized(),
            XamlRoot = this.XamlRoot
        };
        DialogHelper.Apply(relDlg);

        var relResult = await relDlg.ShowAsync();
        if (relResult == ContentDialogResult.Primary)
        {
            // All entries under the old folder are relinked in one batch. The toast reports
            // batchRes.TotalCount, which is what the database changed, rather than the count shown
            // on the button.
            var batchRes = await DbHelper.RelinkMovedLibraryFolderAsync(oldFolder, newFolder);
            int totalUpdated = batchRes.TotalCount;
            await RefreshMissingWebAsync();
            UpdateMissingFilesSectionsFlyout();
            // Clears the cached thumbnail for the clicked row's old path.
            InvalidateThumbsAfterRelocate(new[] { path });
            await RefreshAfterRelocateAsync();

            string toastSuccess = string.Format("Settings_MissingFiles_RelocateFolderSuccess".GetLocalized(), totalUpdated);
            ShowToast(toastSuccess, "\uE73E");
        }
        else if (relResult == ContentDialogResult.Secondary)
        {
            string singleFilePath = System.IO.Path.Combine(newFolder, fileName);
            // The file is checked on disk before the database is changed, so a wrong folder gives
            // the not-found toast instead of a relink to a nonexistent path.
            if (System.IO.File.Exists(singleFilePath))
            {
                // If the restore returns false, nothing is refreshed and no toast appears.
                if (await DbHelper.RestoreMissingMediaLogAsync(id, singleFilePath))
                {
                    await RefreshMissingWebAsync();
                    UpdateMissingFilesSectionsFlyout();
                    InvalidateThumbsAfterRelocate(new[] { path });
                    await RefreshAfterRelocateAsync();

                    ShowToast("Settings_MissingFiles_RelocateSingleSuccess".GetLocalized(), "\uE73E");
                }
            }
            else
            {
                ShowToast("Settings_MissingFiles_FileNotFound".GetLocalized(), "\uE783");
            }
        }
        // Without this return, Cancel (or any other closed result) would fall through to the
        // single-file branch below.
        return;
    }

    // This point is reached only when no other entries share the old folder. It runs the same
    // check as the "only this" choice.
    string newFilePath = System.IO.Path.Combine(newFolder, fileName);
    if (System.IO.File.Exists(newFilePath))
    {
        if (await DbHelper.RestoreMissingMediaLogAsync(id, newFilePath))
        {
            await RefreshMissingWebAsync();
            UpdateMissingFilesSectionsFlyout();
            InvalidateThumbsAfterRelocate(new[] { path });
            await RefreshAfterRelocateAsync();

            ShowToast("Settings_MissingFiles_RelocateSingleSuccess".GetLocalized(), "\uE73E");
        }
    }
    else
    {
        ShowToast("Settings_MissingFiles_FileNotFound".GetLocalized(), "\uE783");
    }
}

        private async Task RestoreOrRelocateSectionAsync(string section)
        {
            // Null, empty or "All" in any letter case become null before the call; for example,
            // "all" becomes null while "Videos" is passed unchanged.
            int restoredCount = await DbHelper.FinalizeManualMissingRefresh(
                string.IsNullOrEmpty(section) || string.Equals(section, "All", StringComparison.OrdinalIgnoreCase) ? null : section);

            await RefreshMissingWebAsync();
            UpdateMissingFilesSectionsFlyout();

            // The success toast is shown even when the count is 0. In that case the dialog below
            // follows it.
            string toastMsg = string.Format("Settings_MissingFiles_RestoreDetectedSuccess".GetLocalized(), restoredCount);
            ShowToast(toastMsg, "\uE73E");

            if (restoredCount == 0)
            {
                var detailDlg = new ContentDialog
                {
                    Title = "Settings_MissingFiles_RelocateTitle".GetLocalized("Restaurar o reubicar archivo"),
                    Content = "Settings_MissingFiles_RestoreDetectedNone".GetLocalized("No se ha encontrado ninguno de los archivos en su ruta original."),
                    CloseButtonText = "DialogAcceptText".GetLocalized("Aceptar"),
                    XamlRoot = this.XamlRoot
                };
                DialogHelper.Apply(detailDlg);
                await detailDlg.ShowAsync();
            }
        }
    }
}
