/*
 * Lets the user point a library folder whose stored path no longer resolves to a new location,
 * using a dialog with a path box and a folder-picker button. After confirmation, the entered path
 * is normalized, checked on disk and run through the blocked-folder checks. A path equal to the
 * stored one, ignoring case, only finalizes the missing-item refresh and marks the root for
 * rescan. Otherwise the folder is relocated, further folder pairs for the same roots can be moved
 * in one batch, and the folder list and missing-items views are refreshed before a success toast.
 * Exceptions raised in this flow are logged and end it without a message.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.ViewModels;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using VallaTix.Services;
using WinRT.Interop;
using WinSystemColors = Windows.UI.Color; 

namespace VallaTix.Views
{
    public sealed partial class SettingsPage : Page
    {
        #region Carpetas faltantes (restaurar)

        public async System.Threading.Tasks.Task PromptRelocateLibraryFolderAsync(Folder? folder)
        {
            try
            {
                // KeyPath is preferred and DisplayPath is the fallback; a null folder or a blank
                // path ends the method before any dialog is built.
                var storedPath = folder?.KeyPath ?? folder?.DisplayPath;
                if (string.IsNullOrWhiteSpace(storedPath))
                {
                    return;
                }

                var pathBox = new TextBox
                {
                    Text = storedPath,
                    PlaceholderText = ResourceExtensions.GetLocalized("Settings_LibraryFolder_RelocatePlaceholder", null),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Selecting all the text once the box loads lets the user's typing replace the old
                // path outright.
                pathBox.Loaded += SelectAllOnLoaded;

                var browseButton = new Button
                {
                    Content = ResourceExtensions.GetLocalized("Settings_LibraryFolder_BrowseBtn", null),
                    VerticalAlignment = VerticalAlignment.Center
                };
                browseButton.Click += async (_, _) =>
                {
                    // FolderPicker needs a window handle in a desktop app, so a temporary Window
                    // supplies one and is closed after the pick; a cancelled pick returns null and
                    // leaves the text box unchanged.
                    var tempWindow = new Window();
                    var hwnd = WindowNative.GetWindowHandle(tempWindow);
                    var picker = new FolderPicker();
                    InitializeWithWindow.Initialize(picker, hwnd);
                    var selected = await picker.PickSingleFolderAsync();
                    tempWindow.Close();

                    if (selected is not null)
                    {
                        pathBox.Text = selected.Path;
                    }
                };

                // The star column gives the text box all remaining width, while the Auto column
                // sizes the button to its content.
                var pathRow = new Grid { ColumnSpacing = 8, HorizontalAlignment = HorizontalAlignment.Stretch };
                pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetColumn(pathBox, 0);
                Grid.SetColumn(browseButton, 1);
                pathRow.Children.Add(pathBox);
                pathRow.Children.Add(browseButton);

                var dialogContent = new StackPanel { Spacing = 14, MinWidth = 440 };
                dialogContent.Children.Add(new TextBlock
                {
                    Text = string.Format(ResourceExtensions.GetLocalized("Settings_LibraryFolder_RelocateDesc", null), storedPath),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13.5
                });
                dialogContent.Children.Add(pathRow);

                var relocateDialog = new ContentDialog
                {
                    Title = ResourceExtensions.GetLocalized("Settings_LibraryFolder_RelocateTitle", null),
                    Content = dialogContent,
                    PrimaryButtonText = ResourceExtensions.GetLocalized("Settings_LibraryFolder_RelocateConfirm", null),
                    CloseButtonText = ResourceExtensions.GetLocalized("ContentDialogCancelText", "Cancelar"),
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = XamlRoot
                };
                DialogHelper.Apply(relocateDialog, true);

                // Any result other than Primary, such as Cancel or closing the dialog, returns
                // without changing anything.
                var result = await relocateDialog.ShowAsync();
                if (result != ContentDialogResult.Primary)
                {
                    return;
                }

                // Trimming whitespace and trailing separators makes " D:\Media\ " become
                // "D:\Media", so the comparison with the stored path below is not thrown off by a
                // trailing slash.
                var newPath = (pathBox.Text ?? string.Empty).Trim().TrimEnd('\\', '/');
                if (string.IsNullOrWhiteSpace(newPath) || !System.IO.Directory.Exists(newPath))
                {
                    ShowToast(ResourceExtensions.GetLocalized("Settings_LibraryFolder_FolderNotFound", null), "\uE783");
                    return;
                }
                // Both blocked-folder checks return here without a toast from this method.
                if (await Helpers.FileHelper.HasBlockedExtensionsFolder(await Windows.Storage.StorageFolder.GetFolderFromPathAsync(newPath))) return;
                if (WarningsService.IsBlockedFolder(newPath)) return;

                // The old path is normalized the same way, so paths that differ only in letter
                // case or a trailing separator take the same-path branch.
                var oldPath = storedPath.Trim().TrimEnd('\\', '/');
                if (string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
                {
                    var restoredSameCase = await DbHelper.FinalizeManualMissingRefresh(null);
                    LibraryCache.Current.MarkRootForRescan(newPath);
                    await ViewModel.RefreshFoldersAsync();
                    await RefreshMissingWebAsync();
                    await RefreshAfterRelocateAsync();
                    ShowToast(ResourceExtensions.GetLocalized("Settings_LibraryFolder_RelocateSuccess", null), "\uE73E");
                    return;
                }

                // The lookup returns an old root, a new root and a list of (old, new) folder
                // pairs; every relocation call here passes the same "Video" argument.
                var (oldRoot, newRoot, roots) = await DbHelper.FindSiblingRelocatableLibraryFoldersAsync(oldPath, newPath, "Video");

                // Only the first tuple element is read; when it is false, the folder-not-found
                // toast is shown and the sibling pairs found above are not used.
                var (primaryAvailable, _) = await Helpers.LibraryFolderHelper.RelocateFolderAsync(oldPath, newPath, "Video");
                if (!primaryAvailable)
                {
                    ShowToast(ResourceExtensions.GetLocalized("Settings_LibraryFolder_FolderNotFound", null), "\uE783");
                    return;
                }

                // Counts the primary folder, then one more for each sibling that relocates
                // successfully; e.g. the primary plus three siblings, two of which succeed, gives
                // 3.
                var batchCount = 1;

                if (roots != null && roots.Count > 0)
                {
                    var siblingDialog = new ContentDialog
                    {
                        Title = ResourceExtensions.GetLocalized("Settings_LibraryFolder_RelocateSiblingsTitle", null),
                        Content = string.Format(
                            ResourceExtensions.GetLocalized("Settings_LibraryFolder_RelocateSiblingsContent", null),
                            roots.Count, oldRoot, newRoot),
                        PrimaryButtonText = string.Format(ResourceExtensions.GetLocalized("Settings_LibraryFolder_RelocateSiblingsBtnAll", null), roots.Count + 1),
                        CloseButtonText = ResourceExtensions.GetLocalized("Settings_LibraryFolder_RelocateSiblingsBtnOnlyOne", null),
                        DefaultButton = ContentDialogButton.Primary,
                        XamlRoot = XamlRoot
                    };
                    DialogHelper.Apply(siblingDialog, true);

                    // Choosing the close button relocates only the primary folder; siblings are
                    // not moved and no relink runs.
                    if (await siblingDialog.ShowAsync() == ContentDialogResult.Primary)
                    {
                        foreach (var (sibOld, sibNew) in roots)
                        {
                            var breeded = await Helpers.LibraryFolderHelper.RelocateFolderAsync(sibOld, sibNew, "Video");
                            if (breeded.Item1)
                            {
                                batchCount++; 
                            }
                        }

                        // The relink of the old root to the new root runs after the loop, even if
                        // some siblings failed to relocate.
                        await DbHelper.RelinkMovedLibraryFolderAsync(oldRoot, newRoot, null);
                    }
                }

                // The folder list, the missing-items web view and the remaining page state are
                // refreshed in this order before the toast.
                await ViewModel.RefreshFoldersAsync();
                await RefreshMissingWebAsync();
                await RefreshAfterRelocateAsync();

                // The batch message with its count is shown only when at least one sibling moved;
                // otherwise the single-folder success text is used.
                var successMsg = batchCount > 1
                    ? string.Format(ResourceExtensions.GetLocalized("Settings_LibraryFolder_RelocateBatchSuccess", null), batchCount)
                    : ResourceExtensions.GetLocalized("Settings_LibraryFolder_RelocateSuccess", null);

                ShowToast(successMsg, "\uE73E");
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("PromptRelocateLibraryFolderAsync failed", ex);
            }
        }

        /// <summary>
        /// Senders that are not a TextBox are ignored by the null-conditional call.
        /// </summary>
        private void SelectAllOnLoaded(object sender, RoutedEventArgs e)
        {
            (sender as TextBox)?.SelectAll();
        }

        #endregion
    }
}
