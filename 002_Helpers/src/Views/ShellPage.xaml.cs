/*
 * Hosts the app shell: a navigation pane, the content frame, a shared VLC video surface, a bottom
 * mini music player and a floating line that marks where a dragged item will drop. The constructor
 * subscribes to static services (MusicPlayerService, CoverArtResolver, WebMediaResolver,
 * PrivacyManager, MediaResources, NavigationService) and sends most of their events through
 * DispatcherQueue.TryEnqueue to UpdateGlobalBottomMusicBar, which decides from the current frame
 * page and window state whether the mini player shows. The video surface lives here rather than in
 * a page: the player page calls ShowPlayerVideo and the hide methods to lay the host over its own
 * target element. Keyboard input passes through three preview handlers (the window root, this
 * page's tunnel handler and Page_PreviewKeyDown), each skipping text input and deferring to the
 * player or web viewer pages. The static Current lets other pages reach this instance.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using VallaTix.Controls;
using VallaTix.DataTemplates;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.Services;
using VallaTix.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using WinRT.Interop;

namespace VallaTix.Views;

public sealed partial class ShellPage : Page
{
  /// <summary>
  /// Set in the constructor right after InitializeComponent, so it is null until the first shell is
  /// built and then points at the most recently constructed one.
  /// </summary>
  public static ShellPage? Current { get; private set; }

  /// <summary>
  /// Built lazily on the first ShowDropIndicator call and reused after that; HideDropIndicator only
  /// closes the popup and never discards it.
  /// </summary>
  private Microsoft.UI.Xaml.Controls.Primitives.Popup? _dropLinePopup;
  private Microsoft.UI.Xaml.Shapes.Rectangle? _dropLinePopupRect;

  /// <summary>
  /// Places a one-pixel line along the top edge of item when insertBefore is true, or along its
  /// bottom edge otherwise, in main-window coordinates. For an item whose top is at y=200 with
  /// height 40, insertBefore=false puts the line at y=240. Any exception is logged and swallowed,
  /// so a failed placement never interrupts the drag.
  /// </summary>
  public void ShowDropIndicator(Microsoft.UI.Xaml.FrameworkElement item, bool insertBefore)
  {
    try
    {
      if (_dropLinePopup == null)
      {
        // The gradient is transparent at both ends and fully opaque from 15% to 85% of the width,
        // which gives the line faded tips. IsHitTestVisible is false so pointer input passes
        // through the line to the elements below.
        _dropLinePopupRect = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
          Height = 1,
          Fill = new Microsoft.UI.Xaml.Media.LinearGradientBrush
          {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(1, 0),
            GradientStops =
                        {
                            new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb(0, 140, 80, 220), Offset = 0.0 },
                            new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb(255, 140, 80, 220), Offset = 0.15 },
                            new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb(255, 140, 80, 220), Offset = 0.85 },
                            new Microsoft.UI.Xaml.Media.GradientStop { Color = Windows.UI.Color.FromArgb(0, 140, 80, 220), Offset = 1.0 }
                        }
          },
          HorizontalAlignment = HorizontalAlignment.Left,
          VerticalAlignment = VerticalAlignment.Top,
          IsHitTestVisible = false
        };
        // Light dismiss is off so a click elsewhere does not close the line; only
        // HideDropIndicator closes it.
        _dropLinePopup = new Microsoft.UI.Xaml.Controls.Primitives.Popup
        {
          Child = _dropLinePopupRect,
          IsLightDismissEnabled = false,
          AllowFocusWhenDisabled = true
        };
      }

      // A WinUI 3 popup needs a XamlRoot before it can open; it is taken from this page once and
      // kept.
      if (_dropLinePopup.XamlRoot == null)
      {
        _dropLinePopup.XamlRoot = this.XamlRoot;
      }

      // Popup offsets are measured from the window content root, so the item's corners are
      // transformed into that space before choosing the top or bottom edge.
      var transform = item.TransformToVisual(WindowHelper.MainWindow.Content);
      var y = insertBefore
        ? transform.TransformPoint(new Windows.Foundation.Point(0, 0)).Y
        : transform.TransformPoint(new Windows.Foundation.Point(0, item.ActualHeight)).Y;
      var pt = transform.TransformPoint(new Windows.Foundation.Point(0, 0));

      // The line is at least 160 wide even for narrow items, and x is clamped to 0 so an item
      // scrolled partly off the left edge still gets a line starting at the window edge.
      var width = Math.Max(160, item.ActualWidth);
      var x = Math.Max(0, pt.X);

      // Repeated calls during a drag only move and resize the open popup; IsOpen is set only on
      // the first call after it was hidden.
      bool wasOpen = _dropLinePopup.IsOpen;
      _dropLinePopupRect!.Width = width;
      _dropLinePopup.HorizontalOffset = x;
      _dropLinePopup.VerticalOffset = y;

      if (!wasOpen)
      {
        _dropLinePopup.IsOpen = true;
      }
    }
    catch (Exception ex)
    {
      StartupDiagnostics.Log("DropLine failed", ex);
    }
  }

  /// <summary>
  /// Safe to call at any time: it does nothing if the popup was never created or is already closed.
  /// </summary>
  public void HideDropIndicator()
  {
    if (_dropLinePopup != null && _dropLinePopup.IsOpen)
    {
      _dropLinePopup.IsOpen = false;
    }
  }

  /// <summary>
  /// Read-only pass-throughs to XAML-named elements so code outside this page can reach the
  /// player's side panel, its playlist list and the shell frame.
  /// </summary>
  public Microsoft.UI.Xaml.Controls.Grid PlayerSecondGrid => this.SecondGrid;
  public Microsoft.UI.Xaml.Controls.TextBlock PlayerSecondGridTitle => this.SecondGridTitle;
  public Microsoft.UI.Xaml.Controls.TextBlock PlayerSecondGridIndex => this.SecondGridIndex;
  public Microsoft.UI.Xaml.Controls.TextBlock PlayerSecondGridCount => this.SecondGridCount;
  public AdaptiveGridView PlayerPlaylistList => this.PlaylistList;
  public Microsoft.UI.Xaml.Controls.Frame ShellFrame => this.shellFrame;

  /// <summary>
  /// Prefers the PlayerPage currently shown in the frame; when the frame shows another page it
  /// falls back to PlayerPage.Current, and does nothing if neither exists.
  /// </summary>
  private async void OpenFolderGridButton_Click(object sender, RoutedEventArgs e)
  {
    var playerPage = ShellFrame?.Content as PlayerPage;
    if (playerPage != null)
    {
      await playerPage.HandleShowInGridOrNavigateAsync();
    }
    else if (PlayerPage.Current != null)
    {
      await PlayerPage.Current.HandleShowInGridOrNavigateAsync();
    }
  }

  /// <summary>
  /// Only drags that carry storage items are accepted, as a copy, with a localized caption; other
  /// payloads are left unaccepted so no drop is offered.
  /// </summary>
  private void ShellPage_DragOver(object sender, Microsoft.UI.Xaml.DragEventArgs e)
  {
    if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
    {
      e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
      e.DragUIOverride.Caption = "OpenMediaPrompt".GetLocalized("Open in Prisarix Player");
      e.DragUIOverride.IsCaptionVisible = true;
      e.DragUIOverride.IsContentVisible = true;
      e.DragUIOverride.IsGlyphVisible = true;
      e.Handled = true;
    }
  }

  /// <summary>
  /// Opens only the first dropped item. A file goes straight to App.OpenExternalFile; a folder
  /// opens the first of its top-level files that FileHelper.IsSupportedMediaPath accepts, and
  /// nothing happens if none qualify. The deferral keeps the drag data readable across the awaits
  /// and is completed in finally even when reading fails.
  /// </summary>
  private async void ShellPage_Drop(object sender, Microsoft.UI.Xaml.DragEventArgs e)
  {
    if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
    {
      var deferral = e.GetDeferral();
      try
      {
        var items = await e.DataView.GetStorageItemsAsync();
        if (items != null && items.Count > 0)
        {
          var item = items[0];
          if (item is StorageFile file)
          {
            if (Microsoft.UI.Xaml.Application.Current is App app)
            {
              app.OpenExternalFile(file.Path);
            }
          }
          else if (item is StorageFolder folder)
          {
            var files = await folder.GetFilesAsync();
            var firstMedia = files.FirstOrDefault(f => FileHelper.IsSupportedMediaPath(f.Path));
            if (firstMedia != null)
            {
                if (Microsoft.UI.Xaml.Application.Current is App app)
                {
                  app.OpenExternalFile(firstMedia.Path);
                }
            }
          }
        }
      }
      catch (Exception ex)
      {
        StartupDiagnostics.Log("ShellPage_Drop failed", ex);
      }
      finally
      {
        deferral.Complete();
      }
    }
  }

  /// <summary>
  /// Static readonly, so InitLaunchFoldedMenu runs once per process during type initialization;
  /// later changes to App.PendingLaunchFile or the layout setting do not change it.
  /// </summary>
  private static readonly bool LaunchFoldedMenu = InitLaunchFoldedMenu();

  private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush SidebarActiveBrush =
    new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 32, 41, 69));

  /// <summary>
  /// True only when the app was launched with a file to open and the external-open layout is Full
  /// or Compact. The result is also copied into ShellViewModel.KeepPaneFolded as a side effect of
  /// this static initializer.
  /// </summary>
  private static bool InitLaunchFoldedMenu()
  {
    bool result = App.PendingLaunchFile != null &&
      (AppSettings.ExternalOpenLayout == ExternalOpenLayout.Full ||
       AppSettings.ExternalOpenLayout == ExternalOpenLayout.Compact);
    ShellViewModel.KeepPaneFolded = result;
    return result;
  }

  public ShellViewModel ViewModel { get; } = new ShellViewModel();

  /// <summary>
  /// InitializeComponent must run before anything that touches named elements, such as
  /// UpdateSidebarBar and AttachMiniPlayerVolumeFlyout. Current is set before those calls so
  /// anything they reach can already see this page.
  /// </summary>
  public ShellPage()
  {
    StartupDiagnostics.Log("ShellPage: before InitializeComponent");
    InitializeComponent();
    StartupDiagnostics.Log("ShellPage: InitializeComponent complete");
    Current = this;
    UpdateSidebarBar();
    AttachMiniPlayerVolumeFlyout();
    // Changing track closes an open volume dialog; a second TrackChanged handler further down
    // refreshes the mini player.
    MusicPlayerService.Current.TrackChanged += () => VolumeDialog.CloseIfOpen();
    this.DataContext = ViewModel;
    StartupDiagnostics.Log("ShellPage: DataContext assigned");

    // These resolver events can be raised from any thread, so the mini player refresh is queued
    // onto this page's dispatcher; the null-conditional skips the refresh when no dispatcher is
    // available.
    CoverArtResolver.CoverChanged += _ => DispatcherQueue?.TryEnqueue(() => UpdateGlobalBottomMusicBar());
    WebMediaResolver.ArtistResolved += _ => DispatcherQueue?.TryEnqueue(() => UpdateGlobalBottomMusicBar());

    // Folds the pane before the view model is initialized; ShellPage_Loaded enforces the same
    // state again once the page is loaded.
    if (LaunchFoldedMenu)
    {
      winUiNavigationView.IsPaneOpen = false;
    }

    // The view model receives the page, frame, navigation view and keyboard accelerator collection
    // and drives navigation from there.
    ViewModel.Initialize(this, shellFrame, winUiNavigationView, this.KeyboardAccelerators);

    // Applies the current privacy state at once, then follows later changes through ModeChanged on
    // the UI thread.
    UpdatePrivacyVisuals(PrivacyManager.IsPrivate);
    PrivacyManager.ModeChanged += () => DispatcherQueue?.TryEnqueue(() => UpdatePrivacyVisuals(PrivacyManager.IsPrivate));

    StartupDiagnostics.Log("ShellPage: ViewModel initialized");

    this.Loaded += ShellPage_Loaded;
    // Registered with handledEventsToo set to true, so these handlers still run when a child
    // control has already marked the event handled.
    this.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(ShellPage_PointerPressedTunnel), true);
    this.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(ShellPage_PreviewKeyDownTunnel), true);
    // The window-root key handler is attached on Loaded, when MainWindow.Content is in place; it
    // sees key presses anywhere in the window, not only inside this page.
    this.Loaded += (s, e) =>
    {
      var root = WindowHelper.MainWindow?.Content;
      root?.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(WindowRoot_PreviewKeyDown), true);
    };

    winUiNavigationView.DisplayModeChanged += OnNavigationViewDisplayModeChanged;
    // Pane open or close changes update the logo, the playlists header and the pane item visual
    // states; a change of the settings item reapplies the localized strings.
    winUiNavigationView.RegisterPropertyChangedCallback(Microsoft.UI.Xaml.Controls.NavigationView.IsPaneOpenProperty, OnIsPaneOpenChanged);
    winUiNavigationView.RegisterPropertyChangedCallback(Microsoft.UI.Xaml.Controls.NavigationView.SettingsItemProperty, (s, e) => ApplyLanguageStrings());
    winUiNavigationView.Loaded += (s, e) => ApplyLanguageStrings();

    MediaResources.WaitStarted += MediaResources_WaitStarted;
    // The overlay follows the media resource wait: WaitStarted shows it and ReadyChanged hides it.
    MediaResources.ReadyChanged += MediaResources_ReadyChanged;

    // If resources became ready before the subscription above, ReadyChanged will not fire again,
    // so the handler is called once by hand to hide the overlay.
    if (MediaResources.IsReady)
    {
      MediaResources_ReadyChanged();
    }

    // Mini player visibility depends on which page is shown, so every navigation refreshes it;
    // position ticks update only the progress bar and time, not the whole bar.
    NavigationService.Navigated += (s, e) => DispatcherQueue?.TryEnqueue(() => UpdateGlobalBottomMusicBar());
    MusicPlayerService.Current.StateChanged += () => DispatcherQueue?.TryEnqueue(() => UpdateGlobalBottomMusicBar());
    MusicPlayerService.Current.TrackChanged += () => DispatcherQueue?.TryEnqueue(() => UpdateGlobalBottomMusicBar());
    MusicPlayerService.Current.PositionChanged += () => DispatcherQueue?.TryEnqueue(() => UpdateMiniPlayerProgress());
    MusicPlayerService.Current.QueueChanged += () => DispatcherQueue?.TryEnqueue(() => UpdateGlobalBottomMusicBar());
  }

  /// <summary>
  /// The null check covers an event that arrives before the overlay element exists; the visibility
  /// change itself is queued to the UI thread because the raising thread is not known.
  /// </summary>
  private void MediaResources_WaitStarted()
  {
    if (LoadingResourcesOverlay == null) return;
    this.DispatcherQueue.TryEnqueue(() =>
    {
      LoadingResourcesOverlay.Visibility = Visibility.Visible;
    });
  }

  private void MediaResources_ReadyChanged()
  {
    if (LoadingResourcesOverlay == null) return;
    this.DispatcherQueue.TryEnqueue(() =>
    {
      LoadingResourcesOverlay.Visibility = Visibility.Collapsed;
    });
  }
  public bool IsTopMode { get; private set; }

  /// <summary>
  /// Opening the pane also forces the pane items into their expanded visual state through
  /// RefreshPaneItemsVisualState.
  /// </summary>
  private void OnIsPaneOpenChanged(DependencyObject sender, DependencyProperty dp)
  {
    UpdateLogoOverlay();
    UpdatePlaylistsHeaderVisibility();
    if (winUiNavigationView != null && winUiNavigationView.IsPaneOpen)
    {
      RefreshPaneItemsVisualState();
    }
  }

  /// <summary>
  /// Force a VisualState refresh on every pane item. Initial library
  /// menu items (the ones not added by a playlist change) miss the Loaded-time
  /// VSM pass and show the collapsed text until something else changes the
  /// visual state. Trigger the refresh when the pane opens so those
  /// stragglers re-evaluate their expanded visual state.
  /// </summary>
  public void RefreshPaneItemsVisualState()
  {
    try
    {
      // Returns early when the pane is closed so that "PaneOpened" is never applied to items in a
      // folded pane; any exception during the state change is swallowed.
      if (winUiNavigationView == null || !winUiNavigationView.IsPaneOpen) return;
      foreach (var item in winUiNavigationView.MenuItems.OfType<NavigationViewItem>())
      {
        VisualStateManager.GoToState(item, "PaneOpened", false);
      }
      foreach (var item in winUiNavigationView.FooterMenuItems.OfType<NavigationViewItem>())
      {
        VisualStateManager.GoToState(item, "PaneOpened", false);
      }
    }
    catch { }
  }

  /// <summary>
  /// The playlists header shows only while the pane is open, whatever the display mode.
  /// </summary>
  private void UpdatePlaylistsHeaderVisibility()
  {
    if (PlaylistsHeaderItem != null)
    {
      PlaylistsHeaderItem.Visibility = winUiNavigationView.IsPaneOpen ? Visibility.Visible : Visibility.Collapsed;
    }
  }

  /// <summary>
  /// Called when the NavigationView switches between display modes; the logo visibility depends on
  /// the mode, so it is recalculated along with the margins and header.
  /// </summary>
  private void OnNavigationViewDisplayModeChanged(NavigationView sender, NavigationViewDisplayModeChangedEventArgs args)
  {
    AdjustPaneButtons();
    UpdateLogoOverlay();
    UpdatePlaylistsHeaderVisibility();
  }

  /// <summary>
  /// Gives every named navigation item, footer item, flyout entry and mini-player button its
  /// localized text, using the second argument of GetLocalized as the fallback. Navigation items
  /// get the same string as content and tooltip, so the label is still readable as a tooltip when
  /// the pane is folded. It runs from the navigation view's Loaded and SettingsItem change, and
  /// twice from ShellPage_Loaded; an exception stops the remaining assignments without any notice.
  /// </summary>
  public void ApplyLanguageStrings()
  {
    try
    {
      if (NavHome != null)
      {
        var _home = "Shell_Home.Content".GetLocalized("Home");
        NavHome.Content = _home;
        ToolTipService.SetToolTip(NavHome, _home);
      }
      // The web variant of Home reuses the Home key, just as the test gallery item reuses the
      // Library key and the web history item reuses the History key.
      if (NavHomeWeb != null)
      {
        var _home = "Shell_Home.Content".GetLocalized("Home");
        NavHomeWeb.Content = _home;
        ToolTipService.SetToolTip(NavHomeWeb, _home);
      }
      if (NavLibrary != null)
      {
        var _library = "Shell_Library.Content".GetLocalized("Library");
        NavLibrary.Content = _library;
        ToolTipService.SetToolTip(NavLibrary, _library);
      }
      if (NavTestGallery != null)
      {
        var _library = "Shell_Library.Content".GetLocalized("Library");
        NavTestGallery.Content = _library;
        ToolTipService.SetToolTip(NavTestGallery, _library);
      }
      if (NavFavorites != null)
      {
        var _favorites = "Shell_Favorites.Content".GetLocalized("Favorites");
        NavFavorites.Content = _favorites;
        ToolTipService.SetToolTip(NavFavorites, _favorites);
      }
      if (NavRated != null)
      {
        var _rated = "Shell_Rated.Content".GetLocalized("Rated");
        NavRated.Content = _rated;
        ToolTipService.SetToolTip(NavRated, _rated);
      }
      if (NavHistory != null)
      {
        var _history = "Shell_History.Content".GetLocalized("History");
        NavHistory.Content = _history;
        ToolTipService.SetToolTip(NavHistory, _history);
      }
      if (NavHistoryWeb != null)
      {
        var _history = "Shell_History.Content".GetLocalized("History");
        NavHistoryWeb.Content = _history;
        ToolTipService.SetToolTip(NavHistoryWeb, _history);
      }
      if (NavPlayer != null)
      {
        var _player = "Shell_Player.Content".GetLocalized("Video & Image Viewer");
        NavPlayer.Content = _player;
        ToolTipService.SetToolTip(NavPlayer, _player);
      }
      if (NavMusicPlayer != null)
      {
        var _music = "Shell_MusicPlayer.Content".GetLocalized("Music Player");
        NavMusicPlayer.Content = _music;
        ToolTipService.SetToolTip(NavMusicPlayer, _music);
      }
      if (NavVrPlayer != null)
      {
        var _vr = "Shell_VrCinema.Content".GetLocalized("Spatial VR");
        NavVrPlayer.Content = _vr;
        ToolTipService.SetToolTip(NavVrPlayer, _vr);
      }
      if (PlaylistsHeaderTitle != null)
      {
        PlaylistsHeaderTitle.Text = "PlaylistsHeaderTitle.Text".GetLocalized("PLAYLISTS");
      }
      if (DisplayModeFooterItem != null)
      {
        var _display = "DisplayModeFooterButton.Content".GetLocalized("Display Mode");
        DisplayModeFooterItem.Content = _display;
        ToolTipService.SetToolTip(DisplayModeFooterItem, _display);
      }
      if (PrivacyFooterItem != null)
      {
        var _lock = "LockFooterButton.Content".GetLocalized("Private Zone");
        PrivacyFooterItem.Content = _lock;
        ToolTipService.SetToolTip(PrivacyFooterItem, _lock);
      }
      if (NavSettings != null)
      {
        var _settings = "Shell_Settings.Content".GetLocalized("Settings");
        NavSettings.Content = _settings;
        ToolTipService.SetToolTip(NavSettings, _settings);
      }

      // The add button and its three flyout entries (playlist, tracking list, group) are localized
      // here as well, since they live in the pane header.
      if (AddPlaylistOrGroupButton != null)
      {
        ToolTipService.SetToolTip(AddPlaylistOrGroupButton, "NewPlaylistOrGroup.ToolTip".GetLocalized("New playlist or group"));
      }
      if (NewPlaylistFlyoutItem != null)
      {
        NewPlaylistFlyoutItem.Text = "NewPlaylist.Text".GetLocalized("New playlist...");
      }
      if (NewTrackingListFlyoutItem != null)
      {
        NewTrackingListFlyoutItem.Text = "NewTrackingList".GetLocalized("New tracking list...");
      }
      if (NewGroupFlyoutItem != null)
      {
        NewGroupFlyoutItem.Text = "NewGroup".GetLocalized("New group");
      }

      // The shortcut letters in these tooltips match the keys handled by WindowRoot_PreviewKeyDown
      // and ShellPage_PreviewKeyDownTunnel.
      if (MiniPlayerShuffleButton != null) ToolTipService.SetToolTip(MiniPlayerShuffleButton, "MiniPlayerShuffleButton.ToolTipService.ToolTip".GetLocalized("Shuffle mode"));
      if (MiniPlayerPrevButton != null) ToolTipService.SetToolTip(MiniPlayerPrevButton, "MiniPlayerPrevButton.ToolTipService.ToolTip".GetLocalized("Previous track (Q)"));
      if (MiniPlayerPlayPauseButton != null) ToolTipService.SetToolTip(MiniPlayerPlayPauseButton, "MiniPlayerPlayPauseButton.ToolTipService.ToolTip".GetLocalized("Play / Pause (Space)"));
      if (MiniPlayerNextButton != null) ToolTipService.SetToolTip(MiniPlayerNextButton, "MiniPlayerNextButton.ToolTipService.ToolTip".GetLocalized("Next track (E)"));
      if (MiniPlayerRepeatButton != null) ToolTipService.SetToolTip(MiniPlayerRepeatButton, "MiniPlayerRepeatButton.ToolTipService.ToolTip".GetLocalized("Repeat mode (L)"));
      if (MiniPlayerVolumeButton != null) ToolTipService.SetToolTip(MiniPlayerVolumeButton, "Volume".GetLocalized("Volume"));
      if (MiniPlayerOpenFullButton != null) ToolTipService.SetToolTip(MiniPlayerOpenFullButton, "MiniPlayerOpenFullButton.ToolTipService.ToolTip".GetLocalized("Open full player"));
      if (MiniPlayerCloseButton != null) ToolTipService.SetToolTip(MiniPlayerCloseButton, "MiniPlayerCloseButton.ToolTipService.ToolTip".GetLocalized("Close mini player"));
      if (OpenFolderGridButton != null) ToolTipService.SetToolTip(OpenFolderGridButton, "ShowInGridButton.ToolTipService.ToolTip".GetLocalized("Show in grid (Batch actions)"));
    }
    catch { }
  }

  /// <summary>
  /// First makes the pane match LaunchFoldedMenu (closed for a folded launch, open otherwise),
  /// refreshes the visuals, then repeats that work in a queued dispatcher callback. The queued pass
  /// is the first place AdjustPaneButtons and UpdateLogoOverlay run, and it opens the pane again
  /// unless the launch is folded. Giving the page focus there lets its preview key handlers receive
  /// keys without a click first.
  /// </summary>
  private void ShellPage_Loaded(object sender, RoutedEventArgs e)
  {
    ApplyLanguageStrings();
    
    if (LaunchFoldedMenu && winUiNavigationView.IsPaneOpen)
    {
      winUiNavigationView.IsPaneOpen = false;
    }
    else if (!LaunchFoldedMenu && !winUiNavigationView.IsPaneOpen)
    {
      winUiNavigationView.IsPaneOpen = true;
    }
    
    UpdatePrivacyVisuals(PrivacyManager.IsPrivate);
    UpdatePlaylistsHeaderVisibility();
    RefreshPaneItemsVisualState();

    DispatcherQueue.TryEnqueue(() =>
    {
      ApplyLanguageStrings();
      if (!LaunchFoldedMenu)
      {
        winUiNavigationView.IsPaneOpen = true;
        RefreshPaneItemsVisualState();
      }
      this.Focus(FocusState.Programmatic);
      AdjustPaneButtons();
      UpdateLogoOverlay();
      UpdatePlaylistsHeaderVisibility();
      UpdatePrivacyVisuals(PrivacyManager.IsPrivate);
    });
  }

  /// <summary>
  /// Moves the template's pane toggle and back buttons 22 pixels to the right; when either part
  /// cannot be found it is skipped without error.
  /// </summary>
  private void AdjustPaneButtons()
  {
    SetElementMargin("PaneToggleButton", new Thickness(22, 0, 0, 0));
    SetElementMargin("BackButton", new Thickness(22, 0, 0, 0));
  }

  /// <summary>
  /// The logo shows only in Expanded mode with the pane open; Compact or Minimal mode, or a closed
  /// pane, hides it.
  /// </summary>
  private void UpdateLogoOverlay()
  {
    if (logoOverlay != null && winUiNavigationView != null)
    {
      bool isLeftPaneOpen = winUiNavigationView.DisplayMode == NavigationViewDisplayMode.Expanded && winUiNavigationView.IsPaneOpen;
      logoOverlay.Visibility = isLeftPaneOpen ? Visibility.Visible : Visibility.Collapsed;
    }
  }

  /// <summary>
  /// Finds the element by its Name anywhere under the navigation view and sets its margin; a
  /// missing name is ignored.
  /// </summary>
  private void SetElementMargin(string name, Thickness margin)
  {
    var element = FindVisualChild<FrameworkElement>(winUiNavigationView, name);
    if (element != null)
    {
      element.Margin = margin;
    }
  }

  /// <summary>
  /// Depth-first search in pre-order: each child is checked before its own descendants, and the
  /// first element of type T with a matching Name is returned, or null when none exists.
  /// </summary>
  private T? FindVisualChild<T>(DependencyObject parent, string name) where T : FrameworkElement
  {
    int childrenCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
    for (int i = 0; i < childrenCount; i++)
    {
      DependencyObject child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
      if (child is T element && element.Name == name)
      {
        return element;
      }
      var result = FindVisualChild<T>(child, name);
      if (result != null)
      {
        return result;
      }
    }
    return null;
  }

  /// <summary>
  /// The order matters: VLC is initialized with the swap chain options from the view before any
  /// queued playback is applied and started. If the player page is in audio or image mode, the host
  /// is collapsed again afterwards so no video surface covers it.
  /// </summary>
  private async void GlobalVlcVideoView_Initialized(object sender, LibVLCSharp.Platforms.Windows.InitializedEventArgs e)
  {
    StartupDiagnostics.Log("GlobalVlcVideoView_Initialized: begin");
    MediaHelper.MyMediaPlayer.InitializeVlc(e.SwapChainOptions);
    await MediaHelper.MyMediaPlayer.ApplyPendingVlcPlayback();
    await MediaHelper.MyMediaPlayer.StartPendingVlcPlayback();

    var player = PlayerPage.Current;
    if (player?.IsAudioMode == true || player?.IsImageMode == true)
    {
      GlobalVideoHost.Visibility = Visibility.Collapsed;
    }
    StartupDiagnostics.Log("GlobalVlcVideoView_Initialized: end");
  }

  /// <summary>
  /// Does nothing once a VLC player exists or when the hosts are missing. Otherwise it keeps the
  /// video host visible at 1×1 so the video view is in the visual tree with a nonzero size; any
  /// exception is ignored.
  /// </summary>
  internal void EnsureVlcSurface()
  {
    if (MediaHelper.MyMediaPlayer?.VlcPlayer != null) return;
    if (GlobalVideoHost == null || ShellContentHost == null) return;

    try
    {
      GlobalVideoHost.Width = 1;
      GlobalVideoHost.Height = 1;
      GlobalVideoHost.Visibility = Visibility.Visible;
    }
    catch { }
  }

  /// <summary>
  /// Lays the shared video host over target by turning target's top-left corner into a margin
  /// inside ShellContentHost and copying its size. A target of 800×450 at (240,60) gives
  /// Margin(240,60,0,0), Width 800 and Height 450. The host is collapsed when the frame does not
  /// show a PlayerPage or the player is in image mode.
  /// </summary>
  internal void ShowPlayerVideo(FrameworkElement target)
  {
    if (target == null || ShellContentHost == null) return;

    var player = ShellFrame?.Content as PlayerPage;
    if (player == null || player.IsImageMode)
    {
      GlobalVideoHost.Visibility = Visibility.Collapsed;
      return;
    }

    try
    {
      // A target that has not been laid out yet (zero or NaN size) is skipped and logged, leaving
      // the host where it was, so the video never collapses to an empty rectangle.
      if (target.ActualWidth <= 0 || target.ActualHeight <= 0
        || double.IsNaN(target.ActualWidth) || double.IsNaN(target.ActualHeight))
      {
        StartupDiagnostics.Log($"ShowPlayerVideo: target has no size ({target.ActualWidth:F0}x{target.ActualHeight:F0}), skipping");
        return;
      }

      var transform = target.TransformToVisual(ShellContentHost);
      var position = transform.TransformPoint(new Windows.Foundation.Point(0, 0));

      StartupDiagnostics.Log($"ShowPlayerVideo: target={target.ActualWidth:F0}x{target.ActualHeight:F0} at {position.X:F0},{position.Y:F0} hostSize={GlobalVideoHost.Width:F0}x{GlobalVideoHost.Height:F0} viewSize={GlobalVlcVideoView.ActualWidth:F0}x{GlobalVlcVideoView.ActualHeight:F0}");

      GlobalVideoHost.Margin = new Thickness(position.X, position.Y, 0, 0);
      GlobalVideoHost.Width = target.ActualWidth;
      GlobalVideoHost.Height = target.ActualHeight;
      GlobalVideoHost.Visibility = Visibility.Visible;
    }
    catch { }
  }

  internal void HidePlayerVideo()
  {
    GlobalVideoHost.Visibility = Visibility.Collapsed;
  }

  /// <summary>
  /// Before a VLC player exists, hiding would take the surface out of view, so the host is kept
  /// alive at 1×1 through EnsureVlcSurface instead of being collapsed.
  /// </summary>
  internal void HidePlayerVideoKeepSurface()
  {
    if (MediaHelper.MyMediaPlayer?.VlcPlayer == null)
    {
      EnsureVlcSurface();
      return;
    }
    GlobalVideoHost.Visibility = Visibility.Collapsed;
  }

  /// <summary>
  /// Escape outside a TextBox first leaves full screen, letting the page shown (player, music or
  /// web viewer) do it, and otherwise resets the window presenter. Then, if CloseOnEscape is set,
  /// the app closes or minimizes to tray even if it was full screen; if not, the key is consumed
  /// only while the window is still full screen. The web viewer takes only F here, and the player
  /// page receives every other key unchanged.
  /// </summary>
  private void Page_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
  {
    if (e.Key == Windows.System.VirtualKey.Escape && !(e.OriginalSource is TextBox))
    {
      var window = WindowHelper.MainWindow;
      if (window?.AppWindow?.Presenter?.Kind == Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen)
      {
        var playerPage = shellFrame.Content as PlayerPage;
        if (playerPage != null)
        {
          playerPage.ExitFullScreen();
        }
        else if (shellFrame.Content is MusicPage musicPage)
        {
          musicPage.ExitFullScreen();
        }
        else if (shellFrame.Content is WebMediaViewerPage webViewerPage)
        {
          webViewerPage.ExitFullScreenFromShell();
        }
        else
        {
          WindowHelper.MainWindow.AppWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.Default);
        }
      }

      if (AppSettings.CloseOnEscape)
      {
        App.CloseOrMinimizeToTray();
        e.Handled = true;
        return;
      }
      else if (WindowHelper.MainWindow?.AppWindow?.Presenter?.Kind == Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen)
      {
        e.Handled = true;
        return;
      }
    }

    if (shellFrame.Content is WebMediaViewerPage webViewer)
    {
      if (e.Key == VirtualKey.F) 
      { 
        webViewer.ToggleFullScreenFromShell(); 
        e.Handled = true; 
      }
      return;
    }

    if (shellFrame.Content is PlayerPage) return;

    // On a computer, Page Up and Page Down first try the web gallery and then the page's own
    // scroll viewer. The arrow keys and Space are marked handled so they do not also act on the
    // page content.
    if (DeviceHelper.GetDevice() == Enums.Device.Computer && !(e.OriginalSource is TextBox))
    {
      if (e.Key == VirtualKey.PageUp)
      {
        if (TryScrollWebPage(false)) { e.Handled = true; return; }
        // ScrollCurrentPage runs only when no earlier handler has already handled the key.
        if (!e.Handled) { ScrollCurrentPage(false); e.Handled = true; }
        return;
      }
      else if (e.Key == VirtualKey.PageDown)
      {
        if (TryScrollWebPage(true)) { e.Handled = true; return; }
        if (!e.Handled) { ScrollCurrentPage(true); e.Handled = true; }
        return;
      }
      else if (e.Key == VirtualKey.Up || e.Key == VirtualKey.Down || e.Key == VirtualKey.Left || e.Key == VirtualKey.Right || e.Key == VirtualKey.Space)
      {
        e.Handled = true;
      }
    }
  }

  /// <summary>
  /// Window-wide handler limited to computers, which ignores text input controls and defers
  /// entirely to the player and web viewer pages. Paging works as in Page_PreviewKeyDown. The music
  /// keys (M, Space, Q, E, L) act only when the music service has a session, a non-empty queue or
  /// is playing, and the mini player is refreshed after any of them.
  /// </summary>
  private void WindowRoot_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
  {
    if (DeviceHelper.GetDevice() != Enums.Device.Computer) return;
    if (e.OriginalSource is TextBox || e.OriginalSource is PasswordBox || e.OriginalSource is RichEditBox) return;

    var frameContent = shellFrame.Content;
    if (frameContent is PlayerPage or WebMediaViewerPage) return;

    if (e.Key == VirtualKey.PageUp)
    {
      if (!TryScrollWebPage(false)) ScrollCurrentPage(false);
      e.Handled = true;
      return;
    }

    if (e.Key == VirtualKey.PageDown)
    {
      if (!TryScrollWebPage(true)) ScrollCurrentPage(true);
      e.Handled = true;
      return;
    }

    var music = MusicPlayerService.Current;
    if (music != null && (music.HasActiveSession || music.Queue.Count > 0 || music.IsPlaying))
    {
      switch (e.Key)
      {
        case VirtualKey.M: music.ToggleMute(); e.Handled = true; break;
        case VirtualKey.Space: music.TogglePlayPause(); e.Handled = true; break;
        case VirtualKey.Q: music.PrevTrack(); e.Handled = true; break;
        case VirtualKey.E: music.NextTrack(); e.Handled = true; break;
        case VirtualKey.L: music.CycleRepeatMode(); e.Handled = true; break;
      }

      if (e.Handled)
      {
        DispatcherQueue?.TryEnqueue(() => UpdateGlobalBottomMusicBar());
      }
    }
  }

  /// <summary>
  /// Only the test gallery page can page its web content; any other frame content returns false so
  /// the caller falls back to ScrollCurrentPage.
  /// </summary>
  private bool TryScrollWebPage(bool down)
  {
    return shellFrame.Content is TestGalleryPage tgp && tgp.TryScrollWebByPage(down);
  }

  /// <summary>
  /// Scrolls one viewport up or down. It prefers the scroll viewer around the focused element if
  /// that viewer lies inside the frame content, is visible and can scroll; otherwise it takes the
  /// visible descendant with the largest scrollable height. UpdateLayout calls make the sizes
  /// current first. From offset 300 with a 600 viewport, scrolling up asks for -300, which is
  /// clamped to 0.
  /// </summary>
  private void ScrollCurrentPage(bool down)
  {
    var container = shellFrame.Content as FrameworkElement;
    if (container == null) return;

    container.UpdateLayout();
    var focused = Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(container.XamlRoot) as DependencyObject;
    ScrollViewer? viewer = focused?.FindAncestor<ScrollViewer>();
    if (viewer == null || !viewer.IsDescendantOf(container) || viewer.Visibility != Visibility.Visible || viewer.ActualHeight <= 0 || viewer.ScrollableHeight <= 0)
    {
      viewer = container.FindDescendants<ScrollViewer>()
        .Where(sv => sv.Visibility == Visibility.Visible && sv.ActualHeight > 0 && sv.ScrollableHeight > 0)
        .OrderByDescending(sv => sv.ScrollableHeight)
        .FirstOrDefault();
    }

    if (viewer == null) return;

    viewer.UpdateLayout();
    var newOffset = viewer.VerticalOffset + (down ? viewer.ViewportHeight : -viewer.ViewportHeight);
    viewer.ChangeView(null, Math.Max(0, newOffset), null, false);
  }

  /// <summary>
  /// Mouse side buttons: XButton1 goes back and XButton2 goes forward. The press is marked handled
  /// so controls below do not also react to it.
  /// </summary>
  private void ShellPage_PointerPressedTunnel(object sender, PointerRoutedEventArgs e)
  {
    var props = e.GetCurrentPoint(this).Properties;
    if (props.IsXButton1Pressed)
    {
      e.Handled = true;
      PerfLog.Mark("BackRequested (XButton1)");
      NavigationService.GoBack();
    }
    else if (props.IsXButton2Pressed)
    {
      e.Handled = true;
      NavigationService.GoForward();
    }
  }

  /// <summary>
  /// The generation lets a timer callback tell whether its toggle is still the latest one; the
  /// timer is created once and reused; the GC pause total is used to measure the pause between two
  /// frames.
  /// </summary>
  private int _displayModeGeneration;
  private Microsoft.UI.Dispatching.DispatcherQueueTimer? _displayModeTrackTimer;
  private TimeSpan _lastTogglePause;

  /// <summary>
  /// Diagnostic logging only: it starts a stopwatch and logs the first render frame and every gap
  /// of more than 48 ms between frames. The frame handler removes itself on the first frame after
  /// 2000 ms. After 2500 ms the timer logs the thumbnail rebind counters that were reset at the
  /// start.
  /// </summary>
  public void BeginDisplayModeToggle(string direction)
  {
    int gen = ++_displayModeGeneration;
    VideoTemplate.ResetRebindCounters();
    var fluentGrid = Controls.FluentGridView.ActiveInstance;
    PerfLog.Mark($"DisplayMode toggle {direction}: begin (page={NavigationService.Frame?.Content?.GetType().Name ?? "?"} offset={fluentGrid?.ScrollOffset ?? -1} realized={fluentGrid?.RealizedContainerCount ?? -1})");

    var sw = Stopwatch.StartNew();
    long lastFrame = -1;
    System.EventHandler<object>? onFrame = null;
    onFrame = (s, e) =>
    {
      long now = sw.ElapsedMilliseconds;
      // Frames at 100 ms and 170 ms give a 70 ms gap, which is logged together with the GC pause
      // time added since the previous frame.
      if (lastFrame >= 0 && now - lastFrame > 48)
      {
        long gcDelta = (long)(GC.GetTotalPauseDuration() - _lastTogglePause).TotalMilliseconds;
        PerfLog.Mark($"DisplayMode toggle: frame gap {now - lastFrame} ms at t={now} (gcPause={gcDelta} ms)");
      }
      if (lastFrame < 0) PerfLog.Mark($"DisplayMode toggle: first render frame at {now} ms");
      lastFrame = now;
      _lastTogglePause = GC.GetTotalPauseDuration();
      if (now > 2000) Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= onFrame;
    };
    Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += onFrame;

    if (_displayModeTrackTimer == null)
    {
      _displayModeTrackTimer = DispatcherQueue.CreateTimer();
      _displayModeTrackTimer.IsRepeating = false;
    }
    _displayModeTrackTimer.Stop();
    _displayModeTrackTimer.Interval = TimeSpan.FromMilliseconds(2500);
    // Each call adds one more Tick handler to the same timer. Because of the generation check,
    // only the handler from the newest toggle logs: after three toggles, the handlers from toggles
    // 1 and 2 see gen differ and return.
    _displayModeTrackTimer.Tick += (s, e) =>
    {
      if (gen != _displayModeGeneration) return;
      var (total, misses) = VideoTemplate.ReadRebindCounters();
      PerfLog.Mark($"DisplayMode toggle: thumb rebinds total={total} misses={misses}");
    };
    _displayModeTrackTimer.Start();
  }

  /// <summary>
  /// Sets the footer icon glyph and colours the icon and item red while private mode is on and
  /// purple otherwise; new brushes are made on every call, and each element is skipped if it does
  /// not exist.
  /// </summary>
  public void UpdatePrivacyVisuals(bool isPrivate)
  {
    var purple = Windows.UI.Color.FromArgb(255, 201, 166, 255);
    var red = Windows.UI.Color.FromArgb(255, 255, 69, 58);

    if (isPrivate)
    {
      if (PrivacyFooterIcon != null)
      {
        PrivacyFooterIcon.Glyph = "\uE785";
        PrivacyFooterIcon.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(red);
      }
      if (PrivacyFooterItem != null)
      {
        PrivacyFooterItem.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(red);
      }
    }
    else
    {
      if (PrivacyFooterIcon != null)
      {
        PrivacyFooterIcon.Glyph = "\uE72E";
        PrivacyFooterIcon.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(purple);
      }
      if (PrivacyFooterItem != null)
      {
        PrivacyFooterItem.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(purple);
      }
    }
  }

  /// <summary>
  /// A double tap on the bar opens the music page, unless it started inside a button or slider, so
  /// fast clicks on the controls do not navigate away.
  /// </summary>
  private void GlobalBottomMusicBar_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
  {
    if (e.OriginalSource is DependencyObject dep)
    {
      if (FindParent<ButtonBase>(dep) != null || FindParent<Microsoft.UI.Xaml.Controls.Slider>(dep) != null)
      {
        e.Handled = true;
        return;
      }
    }
    NavigationService.Navigate(typeof(MusicPage));
  }

  /// <summary>
  /// The bar shows only while the music service has an active session and the frame shows neither
  /// the music page nor a player page in video or audio mode, and the window is not full screen. It
  /// is dimmed to 0.5 when the viewer paused the music. The title falls back to the file name
  /// without extension (a path ending in "song.mp3" with an empty title shows "song") and then to a
  /// fixed placeholder. Any exception is swallowed, leaving the bar as it was.
  /// </summary>
  public void UpdateGlobalBottomMusicBar()
  {
    try
    {
      var service = MusicPlayerService.Current;
      bool isMusicPage = shellFrame.Content is MusicPage;
      bool hasSession = service.HasActiveSession;
      var track = service.CurrentTrack;
      bool isPlayerPage = shellFrame.Content is PlayerPage pp && !pp.IsImageMode;
      bool isFullscreen = WindowHelper.MainWindow?.AppWindow?.Presenter?.Kind == Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen;

      if (hasSession && !isMusicPage && !isPlayerPage && !isFullscreen)
      {
        GlobalBottomMusicBar.Visibility = Visibility.Visible;
        GlobalBottomMusicBar.Opacity = service.IsPausedByViewer ? 0.5 : 1.0;

        string title = track?.Title;
        if (string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(track?.Path))
        {
          title = System.IO.Path.GetFileNameWithoutExtension(track.Path);
        }
        MiniPlayerTitleText.Text = title ?? "Track Title";
        MiniPlayerArtistText.Text = WebMediaResolver.GetArtistLine(track?.Path);
        MiniPlayerCoverImage.Source = track?.Thumbnail;

        // The pause icon appears only when the service is playing and the viewer has not paused
        // it; otherwise the play icon shows.
        bool isActuallyPlaying = service.IsPlaying && !service.IsPausedByViewer;
        MiniPlayerPlayPauseIcon.Kind = isActuallyPlaying ? PackIconMaterialDesignKind.Pause : PackIconMaterialDesignKind.PlayArrow;

        if (MiniPlayerShuffleButton != null)
        {
          MiniPlayerShuffleButton.IsChecked = service.ShuffleEnabled;
          if (MiniPlayerShuffleIcon != null)
          {
            MiniPlayerShuffleIcon.Foreground = service.ShuffleEnabled 
              ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 224, 36, 124)) 
              : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White);
          }
        }

        // Any repeat mode other than None checks the button and uses the accent colour; the
        // single-track icon is used only for RepeatMode.One.
        if (MiniPlayerRepeatButton != null)
        {
          bool isRepeatActive = service.RepeatMode != VallaTix.Helpers.RepeatMode.None;
          MiniPlayerRepeatButton.IsChecked = isRepeatActive;
          if (MiniPlayerRepeatIcon != null)
          {
            MiniPlayerRepeatIcon.Kind = service.RepeatMode == VallaTix.Helpers.RepeatMode.One
              ? PackIconMaterialDesignKind.RepeatOne
              : PackIconMaterialDesignKind.Repeat;
            MiniPlayerRepeatIcon.Foreground = isRepeatActive 
              ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 224, 36, 124)) 
              : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White);
          }
        }

        UpdateMiniPlayerProgress();
        UpdateMiniPlayerVolume();
      }
      else
      {
        GlobalBottomMusicBar.Visibility = Visibility.Collapsed;
      }
    }
    catch { }
  }

  /// <summary>
  /// Picks the volume glyph by level: muted or 0 gets the first glyph, below 33 the second, below
  /// 66 the third, and anything higher the last; 50 takes the below-66 branch. The badge is updated
  /// for the current track path, and the flyout is refreshed if it is attached.
  /// </summary>
  private void UpdateMiniPlayerVolume()
  {
    try 
    {
      if (MiniPlayerVolumeIcon == null) return;
      var svc = MusicPlayerService.Current;
      bool isMuted = svc.IsMuted;
      int vol = svc.EffectiveVolume;
      MiniPlayerVolumeIcon.Glyph = isMuted || vol == 0 ? "\uE74F" : (vol < 33 ? "\uE992" : (vol < 66 ? "\uE993" : "\uE767"));
      VolumeDialog.UpdateBadge(MiniPlayerVolumeBadge, MiniPlayerVolumeBadgeText, svc.CurrentTrack?.Path);
      _miniVolumeFlyout?.Update();
    }
    catch { }
  }

  /// <summary>
  /// While this flag is set, position ticks leave the progress bar alone so the drag preview is not
  /// overwritten; _dragPercent holds the last fraction from 0 to 1 for the seek on release.
  /// </summary>
  private bool _isDraggingMiniProgress = false;
  private VallaTix.Helpers.VolumeFlyout? _miniVolumeFlyout;
  private double _dragPercent = 0;

  /// <summary>
  /// Moves the played bar and thumb to position ÷ duration, clamped to 0–1, and writes the time
  /// text. At 90 s of 180 s on a 300-wide track the bar is 150 wide and the thumb margin is 146;
  /// the thumb margin never goes below 0. Both times use h:mm:ss when the duration reaches an hour
  /// and m:ss otherwise. A zero duration leaves the bar as it is but still updates the text.
  /// </summary>
  private void UpdateMiniPlayerProgress()
  {
    try
    {
      if (GlobalBottomMusicBar.Visibility != Visibility.Visible || _isDraggingMiniProgress) return;

      var service = MusicPlayerService.Current;
      var pos = service.Position;
      var dur = service.Duration;

      if (dur.TotalMilliseconds > 0 && MiniPlayerProgressTrackHost != null && MiniPlayerProgressPlayedBar != null)
      {
        double percent = Math.Clamp(pos.TotalSeconds / dur.TotalSeconds, 0.0, 1.0);

        double hostWidth = MiniPlayerProgressTrackHost.ActualWidth;
        if (hostWidth > 0)
        {
          MiniPlayerProgressPlayedBar.Width = percent * hostWidth;
          if (MiniPlayerProgressThumb != null)
          {
            MiniPlayerProgressThumb.Margin = new Thickness(Math.Max(0, percent * hostWidth - 4), 0, 0, -2.75);
          }
        }
      }

      string posStr = dur.TotalHours >= 1.0 ? pos.ToString(@"h\:mm\:ss") : pos.ToString(@"m\:ss");
      string durStr = dur.TotalHours >= 1.0 ? dur.ToString(@"h\:mm\:ss") : dur.ToString(@"m\:ss");
      MiniPlayerTimeText.Text = posStr + " / " + durStr;
    }
    catch { }
  }

  /// <summary>
  /// Capturing the pointer keeps move and release events coming even after the pointer leaves the
  /// thin track during a drag.
  /// </summary>
  private void MiniPlayerProgressTrack_PointerPressed(object sender, PointerRoutedEventArgs e)
  {
    _isDraggingMiniProgress = true;
    (sender as UIElement)?.CapturePointer(e.Pointer);
    UpdateMiniPlayerDragFromPointer(e);
    e.Handled = true;
  }

  private void MiniPlayerProgressTrack_PointerMoved(object sender, PointerRoutedEventArgs e)
  {
    if (_isDraggingMiniProgress)
    {
      UpdateMiniPlayerDragFromPointer(e);
      e.Handled = true;
    }
  }

  /// <summary>
  /// Ends the drag and seeks to the final fraction: 0.25 of a 240000 ms track seeks to 60000 ms.
  /// With a zero duration there is no seek.
  /// </summary>
  private void MiniPlayerProgressTrack_PointerReleased(object sender, PointerRoutedEventArgs e)
  {
    if (_isDraggingMiniProgress)
    {
      _isDraggingMiniProgress = false;
      (sender as UIElement)?.ReleasePointerCapture(e.Pointer);

      var service = MusicPlayerService.Current;
      var dur = service.Duration;
      if (dur.TotalMilliseconds > 0)
      {
        service.SeekToMilliseconds((long)(_dragPercent * dur.TotalMilliseconds));
        UpdateMiniPlayerProgress();
      }
      e.Handled = true;
    }
  }

  /// <summary>
  /// Losing capture, for example to another window, ends the drag without seeking; the next
  /// position tick moves the bar back to the real position.
  /// </summary>
  private void MiniPlayerProgressTrack_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
  {
    _isDraggingMiniProgress = false;
  }

  /// <summary>
  /// Hovering makes the track 4 pixels tall and shows the thumb; on exit it goes back to 2.5 and
  /// hides the thumb, unless a drag is still in progress.
  /// </summary>
  private void MiniPlayerProgressTrack_PointerEntered(object sender, PointerRoutedEventArgs e)
  {
    if (MiniPlayerProgressTrackBackground != null) MiniPlayerProgressTrackBackground.Height = 4;
    if (MiniPlayerProgressPlayedBar != null) MiniPlayerProgressPlayedBar.Height = 4;
    if (MiniPlayerProgressThumb != null) MiniPlayerProgressThumb.Opacity = 1.0;
  }

  private void MiniPlayerProgressTrack_PointerExited(object sender, PointerRoutedEventArgs e)
  {
    if (!_isDraggingMiniProgress)
    {
      if (MiniPlayerProgressTrackBackground != null) MiniPlayerProgressTrackBackground.Height = 2.5;
      if (MiniPlayerProgressPlayedBar != null) MiniPlayerProgressPlayedBar.Height = 2.5;
      if (MiniPlayerProgressThumb != null) MiniPlayerProgressThumb.Opacity = 0.0;
    }
  }

  /// <summary>
  /// Turns the pointer X position into a clamped fraction of the track width, then draws the bar,
  /// thumb and preview time from it. While playing, every move also seeks at once; when paused, the
  /// seek waits for release. A zero duration shows 0:00 for the preview and skips the live seek.
  /// </summary>
  private void UpdateMiniPlayerDragFromPointer(PointerRoutedEventArgs e)
  {
    try
    {
      if (MiniPlayerProgressTrackHost == null) return;
      var pos = e.GetCurrentPoint(MiniPlayerProgressTrackHost).Position;
      double hostWidth = MiniPlayerProgressTrackHost.ActualWidth;
      if (hostWidth <= 0) return;

      _dragPercent = Math.Clamp(pos.X / hostWidth, 0.0, 1.0);

      var service = MusicPlayerService.Current;
      var dur = service.Duration;
      var dragTime = TimeSpan.FromMilliseconds(_dragPercent * dur.TotalMilliseconds);

      if (MiniPlayerProgressPlayedBar != null)
      {
        MiniPlayerProgressPlayedBar.Width = _dragPercent * hostWidth;
        if (MiniPlayerProgressThumb != null)
        {
          MiniPlayerProgressThumb.Margin = new Thickness(Math.Max(0, _dragPercent * hostWidth - 4), 0, 0, -2.75);
        }
      }

      string posStr = dur.TotalHours >= 1.0 ? dragTime.ToString(@"h\:mm\:ss") : dragTime.ToString(@"m\:ss");
      string durStr = dur.TotalHours >= 1.0 ? dur.ToString(@"h\:mm\:ss") : dur.ToString(@"m\:ss");
      MiniPlayerTimeText.Text = posStr + " / " + durStr;

      if (dur.TotalMilliseconds > 0 && service.IsPlaying)
      {
        service.SeekToMilliseconds((long)(_dragPercent * dur.TotalMilliseconds));
      }
    }
    catch { }
  }

  /// <summary>
  /// Attaches the volume flyout with getters and setters into the music service. The cap is 100 for
  /// web tracks and 125 otherwise. The dialog context and the last callback refresh the mini
  /// player's volume glyph and badge after every mute or level change.
  /// </summary>
  private void AttachMiniPlayerVolumeFlyout()
  {
    _miniVolumeFlyout = Helpers.VolumeFlyout.Attach(
      MiniPlayerVolumeButton,
      () => MusicPlayerService.Current.EffectiveVolume,
      v => MusicPlayerService.Current.Volume = v,
      () => MusicPlayerService.Current.IsMuted,
      m => MusicPlayerService.Current.IsMuted = m,
      () => MusicPlayerService.Current.CurrentTrackIsWeb ? 100 : 125,
      () => new VolumeDialogContext
      {
        ItemPath = MusicPlayerService.Current.CurrentTrack?.Path,
        ItemTitle = MusicPlayerService.Current.CurrentTrackTitle,
        IsMuted = () => MusicPlayerService.Current.IsMuted,
        ToggleMute = () =>
        {
          MusicPlayerService.Current.IsMuted = !MusicPlayerService.Current.IsMuted;
          UpdateMiniPlayerVolume();
        },
        SetMuted = m =>
        {
          MusicPlayerService.Current.IsMuted = m;
          UpdateMiniPlayerVolume();
        },
        OnChanged = () =>
        {
          MusicPlayerService.Current.ReapplyCurrentVolume();
          UpdateMiniPlayerVolume();
        }
      },
      () =>
      {
        MusicPlayerService.Current.IsMuted = !MusicPlayerService.Current.IsMuted;
        UpdateMiniPlayerVolume();
      });
  }

  /// <summary>
  /// Walks up the visual tree starting with child itself and returns the first element of type T,
  /// or null when the root is reached.
  /// </summary>
  private static T FindParent<T>(DependencyObject child) where T : DependencyObject
  {
    while (child != null)
    {
      if (child is T parent) return parent;
      child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(child);
    }
    return null;
  }

  /// <summary>
  /// Runs only for keys nobody handled yet, and not while typing, judged by both the source and the
  /// focused element. It also returns for a player page in video or audio mode. F2 renames the
  /// selected playlist, but only for non-default user playlists identified by PlaylistTag. On the
  /// music page, arrows and A/D, Q/E, Space, M, L, F and Escape control playback and full screen.
  /// On every other page, the shared Space, Q, E, M and L keys apply only while a session is
  /// active. Any exception is swallowed.
  /// </summary>
  private void ShellPage_PreviewKeyDownTunnel(object sender, KeyRoutedEventArgs e)
  {
    try
    {
      if (e.Handled) return;
      if (e.OriginalSource is TextBox || e.OriginalSource is AutoSuggestBox || e.OriginalSource is PasswordBox || e.OriginalSource is RichEditBox) return;

      var xamlRoot = this.XamlRoot ?? WindowHelper.MainWindow?.Content?.XamlRoot;
      var focused = Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(xamlRoot);
      if (focused is TextBox || focused is AutoSuggestBox || focused is PasswordBox || focused is RichEditBox) return;

      if (shellFrame.Content is PlayerPage pp && !pp.IsImageMode) return;

      if (e.Key == VirtualKey.F2)
      {
        var navItem = winUiNavigationView.SelectedItem as NavigationViewItem;
        if (navItem != null)
        {
          string contentTag = navItem.Tag as string;
          string dataContext = navItem.DataContext as string;
          if (contentTag == Constants.PlaylistTag && !string.IsNullOrEmpty(dataContext) && !PlaylistDefaults.IsDefault(dataContext))
          {
            ViewModel.PromptRenamePlaylist(dataContext);
            e.Handled = true;
            return;
          }
        }
      }

      if (shellFrame.Content is MusicPage musicPage)
      {
        var svc = MusicPlayerService.Current;

        switch (e.Key)
        {
          case VirtualKey.Left:
          case VirtualKey.A:
            svc.PrevTrack();
            e.Handled = true;
            return;

          case VirtualKey.Right:
          case VirtualKey.D:
            svc.NextTrack();
            e.Handled = true;
            return;

          case VirtualKey.Space:
            svc.TogglePlayPause();
            e.Handled = true;
            return;

          case VirtualKey.Q:
            svc.PrevTrack();
            e.Handled = true;
            return;

          case VirtualKey.E:
            svc.NextTrack();
            e.Handled = true;
            return;

          case VirtualKey.M:
            svc.ToggleMute();
            UpdateGlobalBottomMusicBar();
            e.Handled = true;
            return;

          case VirtualKey.L:
            svc.CycleRepeatMode();
            UpdateGlobalBottomMusicBar();
            e.Handled = true;
            return;

          case VirtualKey.F:
            if (shellFrame.Content is WebMediaViewerPage wmvp)
            {
              wmvp.ToggleFullScreenFromShell();
            }
            else
            {
              musicPage.ToggleFullScreen();
            }
            e.Handled = true;
            return;

          // Escape is consumed only when a full-screen view exits; otherwise it falls through to
          // the global switch, which has no Escape case, so it stays unhandled.
          case VirtualKey.Escape:
            if (shellFrame.Content is WebMediaViewerPage wmv)
            {
              wmv.ExitFullScreenFromShell();
              e.Handled = true;
              return;
            }
            else if (musicPage.IsFullScreen)
            {
              musicPage.ExitFullScreen();
              e.Handled = true;
              return;
            }
            break;

          // Up and Down change the volume in steps of 5 within 0–125: 123 becomes 125, and 3
          // becomes 0.
          case VirtualKey.Up:
            svc.Volume = Math.Min(125, svc.Volume + 5);
            e.Handled = true;
            return;
          case VirtualKey.Down:
            svc.Volume = Math.Max(0, svc.Volume - 5);
            e.Handled = true;
            return;
        }
      }

      var globalSvc = MusicPlayerService.Current;
      if (globalSvc.HasActiveSession)
      {
        switch (e.Key)
        {
          case VirtualKey.Space:
            globalSvc.TogglePlayPause();
            e.Handled = true;
            break;
          case VirtualKey.Q:
            globalSvc.PrevTrack();
            e.Handled = true;
            break;
          case VirtualKey.E:
            globalSvc.NextTrack();
            e.Handled = true;
            break;
          case VirtualKey.M:
            globalSvc.ToggleMute();
            UpdateGlobalBottomMusicBar();
            e.Handled = true;
            break;
          case VirtualKey.L:
            globalSvc.CycleRepeatMode();
            UpdateGlobalBottomMusicBar();
            e.Handled = true;
            break;
        }
      }
    }
    catch { }
  }

  /// <summary>
  /// Playback-changing buttons refresh the bar at once instead of waiting for the service's state
  /// events.
  /// </summary>
  private void MiniPlayerPlayPauseButton_Click(object sender, RoutedEventArgs e)
  {
    MusicPlayerService.Current.TogglePlayPause();
    UpdateGlobalBottomMusicBar();
  }

  private void MiniPlayerShuffleButton_Click(object sender, RoutedEventArgs e)
  {
    MusicPlayerService.Current.ToggleShuffle();
    UpdateGlobalBottomMusicBar();
  }

  private void MiniPlayerRepeatButton_Click(object sender, RoutedEventArgs e)
  {
    MusicPlayerService.Current.CycleRepeatMode();
    UpdateGlobalBottomMusicBar();
  }

  private void MiniPlayerPrevButton_Click(object sender, RoutedEventArgs e)
  {
    MusicPlayerService.Current.PrevTrack();
  }

  private void MiniPlayerNextButton_Click(object sender, RoutedEventArgs e)
  {
    MusicPlayerService.Current.NextTrack();
  }

  private void MiniPlayerInfoButton_Click(object sender, RoutedEventArgs e)
  {
    NavigationService.Navigate(typeof(MusicPage));
  }

  /// <summary>
  /// Stops playback and marks the mini player as dismissed before refreshing the bar.
  /// </summary>
  private void MiniPlayerCloseButton_Click(object sender, RoutedEventArgs e)
  {
    MusicPlayerService.Current.Stop();
    MusicPlayerService.Current.IsMiniPlayerDismissed = true;
    UpdateGlobalBottomMusicBar();
  }

  /// <summary>
  /// The sidebar arrows always walk the whole list, whatever MediaScope is set to; the async move
  /// is started without being awaited.
  /// </summary>
  private void SidebarPrevButton_Click(object sender, RoutedEventArgs e)
  {
    PlayerPage.Current?.MovePreviousItemAsync(Helpers.AppSettings.PlaybackScope.WholeList);
  }

  private void SidebarNextButton_Click(object sender, RoutedEventArgs e)
  {
    PlayerPage.Current?.MoveNextItemAsync(Helpers.AppSettings.PlaybackScope.WholeList);
  }

  /// <summary>
  /// Flips Autoplay and redraws the sidebar bar to show the new state.
  /// </summary>
  private void SidebarAutoplayButton_Click(object sender, RoutedEventArgs e)
  {
    Helpers.AppSettings.Autoplay = !Helpers.AppSettings.Autoplay;
    UpdateSidebarBar();
  }

  /// <summary>
  /// The clicked item is identified by reference; any sender other than the two named items selects
  /// WholeList. The settings page, if it exists, reloads so it shows the new scope.
  /// </summary>
  private void SidebarModeItem_Click(object sender, RoutedEventArgs e)
  {
    Helpers.AppSettings.MediaScope = sender == SidebarModeSameTypeItem
      ? Helpers.AppSettings.PlaybackScope.SameType
      : sender == SidebarModeAudioVideoItem
        ? Helpers.AppSettings.PlaybackScope.AudioVideo
        : Helpers.AppSettings.PlaybackScope.WholeList;
    SettingsPage.Current?.ReloadPlaybackFromSettings();
    UpdateSidebarBar();
  }

  /// <summary>
  /// Builds the playback help dialog in code: an intro paragraph followed by titled sections from
  /// the local Section helper, each localized with its fallback, inside a scroll viewer capped at
  /// 420 pixels. The dialog is shown without awaiting it.
  /// </summary>
  private void SidebarInfoButton_Click(object sender, RoutedEventArgs e)
  {
    var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 18 };
    void Section(string titleKey, string titleFallback, string bodyKey, string bodyFallback)
    {
      var block = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 2 };
      block.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
      {
        Text = titleKey.GetLocalized(titleFallback),
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        FontSize = 13,
        Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 198, 183, 255))
      });
      block.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
      {
        Text = bodyKey.GetLocalized(bodyFallback),
        TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        FontSize = 13,
        Opacity = 0.9
      });
      panel.Children.Add(block);
    }

    panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
    {
      Text = "PlaybackInfoBody".GetLocalized("The two arrow buttons navigate the list: they always move through the whole list, in order, whatever the media selection says. The settings to their right apply to what happens when a medium ends and to the players' own previous/next buttons."),
      TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
      FontSize = 13,
      Opacity = 0.75
    });
    Section("PlaybackInfoNavTitle", "Navigating the list", "PlaybackInfoNavBody",
      "The two arrow buttons always walk the WHOLE list, in order, ignoring the media selection above. Same as the arrow keys, A-D and the mouse wheel. An image is never randomised.");
    Section("PlaybackInfoAutoplayTitle", "Autoplay", "PlaybackInfoAutoplayBody",
      "Continues with the next item when one ends. Turned off, playback stops at the end (except \u201crepeat one\u201d). It has no effect on images: an image always stops on its own.");
    Section("PlaybackInfoScopeTitle", "Media selection (All / Type / A+V)", "PlaybackInfoScopeBody",
      "Which media the automatic advance and the player's next/previous buttons move through:\n\u2022 All \u2014 the whole list, any type\n\u2022 Type \u2014 only the same type\n\u2022 A+V \u2014 audio and video together; images stay on images");
    Section("PlaybackInfoQETitle", "Q and E", "PlaybackInfoQEBody",
      "Always move through audio and video.");

    var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
    {
      Title = "PlaybackInfoTitle".GetLocalized("Playback"),
      Content = new Microsoft.UI.Xaml.Controls.ScrollViewer { Content = panel, MaxHeight = 420 },
      CloseButtonText = "CancelButton".GetLocalized("Close"),
      XamlRoot = WindowHelper.MainWindow?.Content?.XamlRoot
    };
    DialogHelper.Apply(dialog, wide: true);
    _ = dialog.ShowAsync();
  }

  /// <summary>
  /// Redraws the autoplay and media-scope controls from the settings: the active brush and light
  /// text when autoplay is on, a short scope label, and a check on exactly the matching scope menu
  /// item. Each element is skipped if missing, and exceptions are swallowed.
  /// </summary>
  public void UpdateSidebarBar()
  {
    try
    {
      bool on = Helpers.AppSettings.Autoplay;
      if (SidebarAutoplayButton != null)
      {
        SidebarAutoplayButton.Background = on ? SidebarActiveBrush : null;
      }
      if (SidebarAutoplayText != null)
      {
        SidebarAutoplayText.Text = "SidebarAutoplayLabel.Text".GetLocalized("Autoplay");
        SidebarAutoplayText.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
          on ? Windows.UI.Color.FromArgb(255, 236, 238, 248) : Windows.UI.Color.FromArgb(255, 138, 150, 181));
      }
      if (SidebarAutoplayButton != null)
      {
        ToolTipService.SetToolTip(SidebarAutoplayButton, "Settings_Autoplay.Header".GetLocalized("Continue with the next item when one ends"));
      }
      if (SidebarModeButton != null)
      {
        ToolTipService.SetToolTip(SidebarModeButton, "Settings_MediaScope.Header".GetLocalized("Media selection"));
      }

      var mode = Helpers.AppSettings.MediaScope;
      string modeText = mode switch
      {
        Helpers.AppSettings.PlaybackScope.SameType => "PlaybackModeSameType".GetLocalized("Type"),
        Helpers.AppSettings.PlaybackScope.AudioVideo => "PlaybackModeAudioVideo".GetLocalized("A+V"),
        _ => "PlaybackModeWhole".GetLocalized("All"),
      };
      if (SidebarModeText != null)
      {
        SidebarModeText.Text = modeText;
      }
      if (SidebarModeWholeItem != null)
      {
        SidebarModeWholeItem.Text = "PlaybackScopeWhole.Content".GetLocalized("The whole list (any type)");
        SidebarModeWholeItem.IsChecked = mode == Helpers.AppSettings.PlaybackScope.WholeList;
      }
      if (SidebarModeSameTypeItem != null)
      {
        SidebarModeSameTypeItem.Text = "PlaybackScopeSameType.Content".GetLocalized("The same type only");
        SidebarModeSameTypeItem.IsChecked = mode == Helpers.AppSettings.PlaybackScope.SameType;
      }
      if (SidebarModeAudioVideoItem != null)
      {
        SidebarModeAudioVideoItem.Text = "PlaybackScopeAudioVideo.Content".GetLocalized("Audio + video together");
        SidebarModeAudioVideoItem.IsChecked = mode == Helpers.AppSettings.PlaybackScope.AudioVideo;
      }
    }
    catch { }
  }

  /// <summary>
  /// Right-clicking the playlists header opens the context menu built by the view model at the
  /// click position.
  /// </summary>
  private void PlaylistsHeader_RightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
  {
    if (sender is FrameworkElement element)
    {
      var menu = ViewModel.BuildPlaylistsHeaderMenu();
      menu.ShowAt(element, e.GetPosition(element));
      e.Handled = true;
    }
  }

  private void NewPlaylistFlyoutItem_Click(object sender, RoutedEventArgs e)
  {
    ViewModel.PromptCreateNewPlaylist();
  }

  private void NewTrackingListFlyoutItem_Click(object sender, RoutedEventArgs e)
  {
    ViewModel.PromptCreateTrackingPlaylist();
  }

  private void NewGroupFlyoutItem_Click(object sender, RoutedEventArgs e)
  {
    ViewModel.PromptCreateNewGroup();
  }

  /// <summary>
  /// Opens the button's attached flyout in code, and only if the button has one.
  /// </summary>
  private void AddPlaylistOrGroupButton_Click(object sender, RoutedEventArgs e)
  {
    if (sender is Microsoft.UI.Xaml.Controls.Button btn && btn.Flyout != null)
    {
      btn.Flyout.ShowAt(btn);
    }
  }

  /// <summary>
  /// Right-clicks on navigation items or buttons are left alone; only empty areas of the navigation
  /// view open the playlists menu.
  /// </summary>
  private void NavigationView_RightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
  {
    if (e.OriginalSource is DependencyObject dep)
    {
      if (FindParent<NavigationViewItem>(dep) != null || FindParent<ButtonBase>(dep) != null)
      {
        return;
      }
    }

    if (sender is FrameworkElement element)
    {
      var menu = ViewModel.BuildPlaylistsHeaderMenu();
      menu.ShowAt(element, e.GetPosition(element));
      e.Handled = true;
    }
  }

  /// <summary>
  /// Builds the media context menu for the current track and shows it at the click point; with no
  /// current track nothing happens.
  /// </summary>
  private async void GlobalBottomMusicBar_RightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
  {
    var track = MusicPlayerService.Current?.CurrentTrack;
    if (track == null) return;

    if (sender is FrameworkElement fe)
    {
      var menu = await MediaContextMenu.BuildVideoMenuAsync(track, false);
      menu?.ShowAt(fe, e.GetPosition(fe));
      e.Handled = true;
    }
  }
}
