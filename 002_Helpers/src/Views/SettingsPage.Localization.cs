/*
 * Rewrites the visible text of the settings page in the current app language by looking up a
 * resource key for each header, card title, description, button, toggle and combo item, often with
 * English text as a second argument. Each combo box whose items were renamed gets its selection
 * cleared and restored so the closed box shows the new text. The Spotify account area is refreshed
 * now and, on the first call only, again after an asynchronous state check. Last, the main window
 * is asked to update its title, when it is a MainWindow; all of this runs inside one try whose
 * catch is empty.
 */
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using VirtualKey = Windows.System.VirtualKey;
using VirtualKeyModifiers = Windows.System.VirtualKeyModifiers;
using VallaTix.Helpers;

namespace VallaTix.Views;



#nullable disable

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Public and safe to call more than once: every step only reassigns text and reselects the
    /// same index, so calling it again after a language switch simply overwrites the previous
    /// strings, and the Spotify state check is guarded so it starts at most once per page instance.
    /// </summary>
    public void ApplyLocalization()
    {
        // The single empty catch means the first exception stops every later assignment without
        // any sign, so a failure early on leaves the remaining controls in the old language; the
        // per-control null checks below keep a missing element from cutting the rest short this
        // way.
        try
        {

            // Each named element is tested for null before use because a null dereference here
            // would be swallowed by the catch and abort all following lines.
            if (HeaderGeneral != null) HeaderGeneral.Text = "SettingsGeneral".GetLocalized();
            if (HeaderLibrary != null) HeaderLibrary.Text = "SettingsVideoLibrary".GetLocalized();
            if (HeaderExclusions != null) HeaderExclusions.Text = "SettingsExclusions".GetLocalized();
            if (HeaderMissingFiles != null) HeaderMissingFiles.Text = "Settings_MissingFiles".GetLocalized();
            if (HeaderShortcuts != null) HeaderShortcuts.Text = "SettingsKeyboard".GetLocalized();
            // This header gets fixed text rather than a resource lookup, so it reads the same in
            // every language.
            if (HeaderPrisarixMedia != null) HeaderPrisarixMedia.Text = "Prisarix Media";
            if (MissingFilesCardTitle != null) MissingFilesCardTitle.Text = "Settings_MissingFiles_Title".GetLocalized();
            if (MissingFilesCardDescription != null) MissingFilesCardDescription.Text = "Settings_MissingFiles_Description".GetLocalized();
            if (MissingFilesFilterLabel != null) MissingFilesFilterLabel.Text = "Settings_MissingFiles_FilterLabel".GetLocalized();
            if (BtnRestoreDetectedText != null) BtnRestoreDetectedText.Text = "Settings_MissingFiles_RestoreDetected".GetLocalized();
            // A button's tooltip is attached through ToolTipService with a plain string rather
            // than by setting a property on the button.
            if (BtnRestoreDetected != null) ToolTipService.SetToolTip(BtnRestoreDetected, "Settings_MissingFiles_RestoreDetectedTooltip".GetLocalized());
            if (BtnClearMissingFiles != null) BtnClearMissingFiles.Content = "Settings_MissingFiles_ClearAll".GetLocalized();
            if (HomeSectionsCardTitle != null) HomeSectionsCardTitle.Text = "Settings_HomeSections".GetLocalized();
            // Calls with a second string pass English text alongside the key; calls without one
            // rely on the key alone.
            if (AddHomePlaylistText != null) AddHomePlaylistText.Text = "AddPlaylistToHome".GetLocalized("Add playlist");
            if (AddHomePlaylistButton != null) ToolTipService.SetToolTip(AddHomePlaylistButton, "AddPlaylistToHomeTooltip".GetLocalized("Add personal playlist as Home rail"));
            if (GeneralCardTitle != null) GeneralCardTitle.Text = "Settings_General".GetLocalized();
            if (SubgroupSystemText != null) SubgroupSystemText.Text = "Settings_Subgroup_System.Text".GetLocalized();
            // SetToggle is given the toggle control and its resource key; it is called without a
            // null test here, so what it does with a null toggle depends on its own code.
            SetToggle(ToggleMinimizeToTray, "Settings_MinimizeToTrayOnClose");
            SetToggle(ToggleStartWithWindows, "Settings_StartWithWindows");
            SetToggle(ToggleCloseOnEscape, "Settings_CloseOnEscape");
            SetToggle(ToggleOpenExternalFullScreen, "Settings_OpenExternalMediaInFullScreen");
            SetToggle(ToggleShowNavigationLoopOsd, "Settings_ShowNavigationLoopOsd");
            if (SubgroupInterfaceText != null) SubgroupInterfaceText.Text = "Settings_Subgroup_Interface.Text".GetLocalized();
            SetToggle(ToggleRememberViewStates, "Settings_RememberViewStates");
            SetToggle(TogglePrioritizeCustomOrder, "Settings_PrioritizeCustomOrder");
            SetToggle(ToggleTrackingListIndicator, "Settings_ShowTrackingListIndicator");
            SetToggle(ToggleTrackingListTint, "Settings_ShowTrackingListTint");
            if (SubgroupPlaybackText != null) SubgroupPlaybackText.Text = "Settings_Subgroup_Playback.Text".GetLocalized("Media Viewer Playback");
            SetToggle(ToggleAutoplay, "Settings_Autoplay");
            // The combo's header and each of its items are renamed first, then the selection is
            // refreshed below.
            if (ComboImageSlideshow != null)
            {

                ComboImageSlideshow.Header = "Settings_ImageSlideshow.Header".GetLocalized("Image slideshow");
                if (ItemSlideshowOff != null) ItemSlideshowOff.Content = "SlideshowOff.Content".GetLocalized("Off");
                if (ItemSlideshow1 != null) ItemSlideshow1.Content = "Slideshow1.Content".GetLocalized("1 second");
                if (ItemSlideshow3 != null) ItemSlideshow3.Content = "Slideshow3.Content".GetLocalized("3 seconds");
                if (ItemSlideshow5 != null) ItemSlideshow5.Content = "Slideshow5.Content".GetLocalized("5 seconds");
                if (ItemSlideshow10 != null) ItemSlideshow10.Content = "Slideshow10.Content".GetLocalized("10 seconds");
                if (ItemSlideshow30 != null) ItemSlideshow30.Content = "Slideshow30.Content".GetLocalized("30 seconds");

                // A closed ComboBox keeps showing the text of the item as it was when selected,
                // and assigning the same index again is no change, so the index is parked at -1
                // and restored; for example index 2 goes 2 to -1 to 2. Any SelectionChanged
                // handler therefore runs twice, once with nothing selected, and with no selection
                // the index stays -1 throughout.
                int idx = ComboImageSlideshow.SelectedIndex;
                ComboImageSlideshow.SelectedIndex = -1;
                ComboImageSlideshow.SelectedIndex = idx;
            }
            if (ComboMediaScope != null)
            {
                ComboMediaScope.Header = "Settings_MediaScope.Header".GetLocalized("Media selection");
                if (ItemScopeWhole != null) ItemScopeWhole.Content = "PlaybackScopeWhole.Content".GetLocalized("The whole list (any type)");
                if (ItemScopeSameType != null) ItemScopeSameType.Content = "PlaybackScopeSameType.Content".GetLocalized("The same type only");
                if (ItemScopeAudioVideo != null) ItemScopeAudioVideo.Content = "PlaybackScopeAudioVideo.Content".GetLocalized("Audio + video together");

                // Same clear-and-restore step as for the slideshow combo, so the selected scope
                // shows its translated name.
                int idx = ComboMediaScope.SelectedIndex;
                ComboMediaScope.SelectedIndex = -1;
                ComboMediaScope.SelectedIndex = idx;
            }
            // This note sits outside the combo's null check, so it is updated even when
            // ComboMediaScope is absent.
            if (MediaScopeNoteText != null) MediaScopeNoteText.Text = "Settings_MediaScopeNote.Text".GetLocalized("Q and E always move through audio and video, whatever this setting says.");
            if (ComboExternalOpenLayout != null)
            {
                ComboExternalOpenLayout.Header = "Settings_ExternalOpenLayout.Header".GetLocalized();
                if (ItemExternalOpenListVisible != null) ItemExternalOpenListVisible.Content = "ExternalOpenListVisible.Content".GetLocalized();
                if (ItemExternalOpenCompact != null) ItemExternalOpenCompact.Content = "ExternalOpenCompact.Content".GetLocalized();
                if (ItemExternalOpenSideMenu != null) ItemExternalOpenSideMenu.Content = "ExternalOpenSideMenu.Content".GetLocalized();
                if (ItemExternalOpenFull != null) ItemExternalOpenFull.Content = "ExternalOpenFull.Content".GetLocalized();

                // Clear and restore the layout selection so the translated item text is shown in
                // the closed box.
                int idx = ComboExternalOpenLayout.SelectedIndex;
                ComboExternalOpenLayout.SelectedIndex = -1;
                ComboExternalOpenLayout.SelectedIndex = idx;
            }
            if (ComboUiScale != null)
            {
                ComboUiScale.Header = "Settings_UiScale.Header".GetLocalized("Interface scaling");
                if (ItemUiScale70 != null) ItemUiScale70.Content = "Settings_UiScale_70.Content".GetLocalized("70%");
                if (ItemUiScale80 != null) ItemUiScale80.Content = "Settings_UiScale_80.Content".GetLocalized("80%");
                if (ItemUiScale90 != null) ItemUiScale90.Content = "Settings_UiScale_90.Content".GetLocalized("90%");
                if (ItemUiScale100 != null) ItemUiScale100.Content = "Settings_UiScale_100.Content".GetLocalized("100% (Default)");
                if (ItemUiScale110 != null) ItemUiScale110.Content = "Settings_UiScale_110.Content".GetLocalized("110%");
                if (ItemUiScale125 != null) ItemUiScale125.Content = "Settings_UiScale_125.Content".GetLocalized("125%");
                if (ItemUiScale140 != null) ItemUiScale140.Content = "Settings_UiScale_140.Content".GetLocalized("140%");
                
                // Same refresh for the scaling combo; it only changes the displayed text, and any
                // handler reacting to the two selection changes sees the same final index as
                // before.
                int idx = ComboUiScale.SelectedIndex;
                ComboUiScale.SelectedIndex = -1;
                ComboUiScale.SelectedIndex = idx;
            }
            // Only the header is set here; the items come from PopulateLanguageComboBox, so the
            // language list is rebuilt on each call instead of renaming fixed items.
            if (LanguageComboBox != null)
            {
                LanguageComboBox.Header = "Settings_Language.Header".GetLocalized("App language");
                PopulateLanguageComboBox();
            }
            SetToggle(ToggleInvertWheelActions, "Settings_InvertWheelActions");
            if (ComboContentBarPosition != null)
            {
                ComboContentBarPosition.Header = "Settings_ContentBarPosition.Header".GetLocalized();
                if (ItemContentBarRight != null) ItemContentBarRight.Content = "ContentBarPositionRight.Content".GetLocalized();
                if (ItemContentBarBottom != null) ItemContentBarBottom.Content = "ContentBarPositionBottom.Content".GetLocalized();

                // Restore the bar position selection after renaming both items so the closed box
                // shows the new label.
                int idx = ComboContentBarPosition.SelectedIndex;
                ComboContentBarPosition.SelectedIndex = -1;
                ComboContentBarPosition.SelectedIndex = idx;
            }
            if (SubgroupHistoryText != null) SubgroupHistoryText.Text = "Settings_Subgroup_History.Text".GetLocalized();
            SetToggle(ToggleHistoryEnabled, "Settings_HistoryEnabled");
            // For HistoryMaxEntriesBox it is the Header that carries the label, and the Apply
            // button beside it gets its own Content text.
            if (HistoryMaxEntriesBox != null) HistoryMaxEntriesBox.Header = "Settings_HistoryMaxEntries.Header".GetLocalized();
            if (HistoryMaxEntriesApply != null) HistoryMaxEntriesApply.Content = "HistoryMaxEntriesApply.Content".GetLocalized();
            if (HistoryDescriptionText != null) HistoryDescriptionText.Text = "Settings_HistoryDescription.Text".GetLocalized();
            if (PrivateModeCardTitle != null) PrivateModeCardTitle.Text = "Settings_PrivateMode".GetLocalized();
            if (PrivateModeDescriptionText != null) PrivateModeDescriptionText.Text = "Settings_PrivateModeDescription.Text".GetLocalized();
            if (BtnChangePassword != null) BtnChangePassword.Content = "Settings_ChangePassword.Content".GetLocalized();
            if (BtnResetZone != null) BtnResetZone.Content = "Settings_ResetZone.Content".GetLocalized();
            if (SubgroupWebAccountsText != null) SubgroupWebAccountsText.Text = "Settings_Subgroup_WebAccounts.Text".GetLocalized("Web service accounts");
            if (SpotifyAccountTitleText != null) SpotifyAccountTitleText.Text = "Settings_SpotifyAccount".GetLocalized("Spotify");
            if (SpotifySignInButtonText != null) SpotifySignInButtonText.Text = "Settings_SpotifySignIn".GetLocalized("Sign in with Spotify");
            if (SpotifySignOutButtonText != null) SpotifySignOutButtonText.Text = "Settings_SpotifySignOut".GetLocalized("Sign out");
            // Redraw the Spotify account area at once from whatever state is already known, before
            // the background refresh below has finished.
            UpdateSpotifyAccountUi();
            // The flag is set before the refresh is started, so later calls of this method skip it
            // even while the first refresh is still running.
            if (!_spotifyStateChecked)
            {
                _spotifyStateChecked = true;
                // The returned task is discarded, so neither a fault in it nor in the continuation
                // reaches this try; ContinueWith runs on completion whether or not the refresh
                // succeeded, and because it may run off the UI thread the redraw is queued onto
                // the page's DispatcherQueue.
                _ = Helpers.SpotifyAuthHelper.RefreshStateAsync().ContinueWith(_ => DispatcherQueue.TryEnqueue(UpdateSpotifyAccountUi));
            }
            if (FileAssociationsCardTitle != null) FileAssociationsCardTitle.Text = "Settings_FileAssociations".GetLocalized("File Associations");
            if (FileAssociationsDescriptionText != null) FileAssociationsDescriptionText.Text = "Settings_FileAssociationsDescription.Text".GetLocalized("Assign Prisarix Player as default player in Windows for your media files.");
            if (BtnAssocAllText != null) BtnAssocAllText.Text = "BtnAssocAll".GetLocalized("Assign all");
            if (BtnAssocVideoText != null) BtnAssocVideoText.Text = "BtnAssocVideo".GetLocalized("Video files");
            if (BtnAssocAudioText != null) BtnAssocAudioText.Text = "BtnAssocAudio".GetLocalized("Audio files");
            if (BtnAssocImageText != null) BtnAssocImageText.Text = "BtnAssocImage".GetLocalized("Image files");
            if (BtnOpenDefaultAppsText != null) BtnOpenDefaultAppsText.Text = "BtnOpenDefaultApps".GetLocalized("Windows Settings");
            if (FileAccessBlockText != null) FileAccessBlockText.Text = "FileAccessBlock.Text".GetLocalized();
            // This control is a command with a Label rather than Text, and the same English text
            // is used for both its label and its tooltip.
            if (BtnAddFolders != null)
            {
                BtnAddFolders.Label = "AddFolders.Label".GetLocalized("Add folders");
                ToolTipService.SetToolTip(BtnAddFolders, "AddFolders.ToolTipService.ToolTip".GetLocalized("Add folders"));
            }
            if (ShortcutsIntroTitle != null) ShortcutsIntroTitle.Text = "KeyboardShortCutsIntroTitle.Text".GetLocalized();
            if (ShortcutsIntroDescription != null) ShortcutsIntroDescription.Text = "KeyboardShortCutsIntroDescription.Text".GetLocalized();
            if (ShortcutsCountLabel != null) ShortcutsCountLabel.Text = "KeyboardShortCutsCountLabel.Text".GetLocalized();
            // The card title's key differs from the ones used for the card's description and
            // buttons.
            if (PrisarixMediaCardTitle != null) PrisarixMediaCardTitle.Text = "Settings_VallaTixTitle.Text".GetLocalized("Prisarix Player");
            if (PrisarixMediaDescriptionText != null) PrisarixMediaDescriptionText.Text = "Settings_PrisarixMediaDescription.Text".GetLocalized("Next-generation media center optimized for Windows, featuring ultra-efficient hardware acceleration, HDR support, and a high-performance library.");
            if (BtnCheckUpdatesText != null) BtnCheckUpdatesText.Text = "Settings_CheckUpdates.Text".GetLocalized("Check for updates");
            if (BtnOfficialWebsiteText != null) BtnOfficialWebsiteText.Text = "Settings_OfficialWebsite.Text".GetLocalized("Official website");
            if (LicenseCardTitle != null) LicenseCardTitle.Text = "Settings_LicenseTitle.Text".GetLocalized("License Status");
            // The active-license and free-version texts are both set on every call, whichever of
            // them the page is currently showing.
            if (LicenseProActiveDescriptionText != null) LicenseProActiveDescriptionText.Text = "Settings_LicenseProActiveDescription.Text".GetLocalized("Your Prisarix Pro license is active and cryptographically validated on this device.");
            if (LicenseKeyLabelText != null) LicenseKeyLabelText.Text = "Settings_LicenseKeyLabel.Text".GetLocalized("Key:");
            if (BtnDeactivateLicenseText != null) BtnDeactivateLicenseText.Text = "Settings_DeactivateOnThisDevice.Text".GetLocalized("Deactivate on this device");
            if (LicenseFreeDescriptionText != null) LicenseFreeDescriptionText.Text = "Settings_LicenseFreeDescription.Text".GetLocalized("You are using the free version of Prisarix Player. You can purchase or activate a Prisarix Pro product key to enjoy advanced features and unlock full support.");
            if (BtnActivateLicenseText != null) BtnActivateLicenseText.Text = "Settings_ActivateProductKey.Text".GetLocalized("Activate product key");
            if (BtnBuyLicenseText != null) BtnBuyLicenseText.Text = "Settings_BuyPrisarixPro.Text".GetLocalized("Purchase Prisarix Pro");
            if (SupportCardTitle != null) SupportCardTitle.Text = "Settings_SupportTitle.Text".GetLocalized("Support & Reports");
            if (SupportDescriptionText != null) SupportDescriptionText.Text = "Settings_SupportDescription.Text".GetLocalized("If you need technical assistance, have questions, or wish to report a bug or suggestion, reach out to us:");
            if (BtnCopySupportEmailText != null) BtnCopySupportEmailText.Text = "Settings_CopyEmail.Text".GetLocalized("Copy email");
            if (BtnSendSupportEmailText != null) BtnSendSupportEmailText.Text = "Settings_SendEmail.Text".GetLocalized("Send email");

            // VR settings
            if (HeaderVr != null) HeaderVr.Text = "SettingsVr".GetLocalized("VR / Espacial");
            // The VR texts follow the same null-checked pattern; several keys here carry no
            // English text as a second argument.
            if (VrSectionTitleText != null) VrSectionTitleText.Text = "Settings_VrSectionTitle".GetLocalized("Cine Espacial VR & 3D");
            if (VrSectionDescText != null) VrSectionDescText.Text = "Settings_VrSectionDescription".GetLocalized();
            if (VrInitialModeLabel != null) VrInitialModeLabel.Text = "Settings_VrInitialMode".GetLocalized();
            // Only the two mode items are renamed; no clear-and-restore step runs for the combo
            // that holds them, so its closed text is not refreshed here.
            if (ItemVrMode2D != null) ItemVrMode2D.Content = "Settings_VrMode2D".GetLocalized();
            if (ItemVrMode3D != null) ItemVrMode3D.Content = "Settings_VrMode3D".GetLocalized();
            SetToggle(ToggleVrCurvature, "Settings_VrCurvature");
            if (VrCurvatureAmountLabel != null) VrCurvatureAmountLabel.Text = "Settings_VrCurvatureAmount".GetLocalized();
            // The scan card title and the scan button text below share the same resource key, so
            // they always show the same string.
            if (VrScanTitleText != null) VrScanTitleText.Text = "Settings_VrScanLibrary".GetLocalized();
            if (VrScanDescText != null) VrScanDescText.Text = "Settings_VrScanDescription".GetLocalized();
            if (BtnVrScanLibraryText != null) BtnVrScanLibraryText.Text = "Settings_VrScanLibrary".GetLocalized();
            (Helpers.WindowHelper.MainWindow as MainWindow)?.UpdateTitle();
        }

        catch { }
    }
}
