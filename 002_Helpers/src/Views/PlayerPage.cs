/*
 * Builds the player page in code and keeps it in step with the shared media player's current
 * VlcPlaybackList. Navigating to the page subscribes to the list's CurrentItemChanged, fills the
 * shell's playlist panel from ViewModel.Source and starts a 250 ms position timer. Leaving the
 * page undoes these, exits full screen and resumes music the viewer paused. Each item change is
 * queued to the UI thread and goes through UpdateForCurrentItem and ShowMedia, which pick video,
 * audio, web or image mode from the path and then show the image, the cover or the shell's video
 * laid over MediaArea. Files opened from outside follow their own path: they are shown at once,
 * get a one-time layout, and the scanned folder then becomes the list and is watched.
 */
#nullable enable annotations
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.Services;
using VallaTix.ViewModels;
using Windows.Foundation;
using Windows.Storage;

namespace VallaTix.Views
{
    /// <summary>
    /// The video, audio and image player. The video is drawn by the shell's global VideoView
    /// (<c>ShellPage.GlobalVideoHost</c>), laid over this page's media area; the page holds the
    /// transport controls, the image viewer and the audio cover, and fills the shell's playlist
    /// panel from the playback list of <see cref="MediaHelper.MyMediaPlayer"/>.
    /// </summary>
    // Reached only from code (Frame.Navigate, XamlReader templates): the attribute gives it XAML type info.
    [Microsoft.UI.Xaml.Data.Bindable]
    public sealed partial class PlayerPage : Page
    {
        /// <summary>
        /// Loaded into the shell's playlist ListView only when that list has no template yet.
        /// </summary>
        private const string PlaylistItemTemplateXaml =
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:templates=\"using:VallaTix.DataTemplates\">" +
            "<templates:PlaylistTemplate MyVideo=\"{Binding}\" />" +
            "</DataTemplate>";

        /// <summary>
        /// Used by UpdatePlayPauseGlyph, the play/pause button and the wrap notices.
        /// </summary>
        private const string GlyphPlay = "\uE768";
        private const string GlyphPause = "\uE769";
        private const string GlyphLoop = "\uE8EE";

        /// <summary>
        /// Set in the constructor and again on each navigation to the page, so it points at the
        /// instance shown last.
        /// </summary>
        public static PlayerPage? Current { get; private set; }

        /// <summary>
        /// Set by the app for each file opened from outside: true when that file started the app,
        /// so the external-open layout setting decides the playlist panel and the shell's pane.
        /// </summary>
        public static bool ExternalLaunchMode { get; set; }

        public PlayerViewModel ViewModel { get; } = new();
        public bool IsFullScreen { get; private set; }
        public bool IsAudioMode { get; private set; }
        /// <summary>
        /// Set by ShowMedia from the path; a web URL is never image or audio mode.
        /// </summary>
        public bool IsImageMode { get; private set; }
        public bool IsWebMediaActive { get; private set; }
        public bool IsImageSlideshowActive { get; private set; }

        // View
        private Grid MediaArea;
        private Image ImageViewer;
        private Grid AudioPanel;
        private Image CoverImage;
        private FontIcon DefaultCoverIcon;
        private TextBlock AudioTitleText;
        private Border MediaLoopToast;
        private FontIcon MediaLoopToastIcon;
        private TextBlock MediaLoopToastText;
        private TextBlock TitleText;
        private Grid SeekRow;
        private Slider SeekSlider;
        private TextBlock CurrentTimeText;
        private TextBlock DurationText;
        private Button PreviousButton;
        private Button PlayPauseButton;
        private Button NextButton;
        private Button VolumeButton;
        private Button FullScreenButton;
        private Button PlaylistButton;
        private FontIcon PlayPauseIcon;
        private FontIcon VolumeIcon;
        private FontIcon FullScreenIcon;

        /// <summary>
        /// Both timers come from this page's DispatcherQueue, so their ticks run on the UI thread.
        /// </summary>
        private readonly DispatcherQueueTimer _positionTimer;
        private readonly DispatcherQueueTimer _slideshowTimer;
        private DispatcherTimer? _toastTimer;
        private VolumeFlyout? _volumeFlyout;
        /// <summary>
        /// The list whose CurrentItemChanged is handled, kept so the same list is unsubscribed when
        /// the player holds a different one.
        /// </summary>
        private VlcPlaybackList? _subscribedList;
        private bool _updatingSeek;
        /// <summary>
        /// True from a press on the slider until release or capture loss; the handlers see handled
        /// events too.
        /// </summary>
        private bool _seekDragging;
        /// <summary>
        /// The user's show/hide choice; UpdatePlaylistPanel also hides the panel when the page
        /// isn't shown or is full screen.
        /// </summary>
        private bool _playlistPanelVisible = true;
        /// <summary>
        /// Makes ApplyExternalLayout take effect at most once while this page instance lives.
        /// </summary>
        private bool _externalLayoutApplied;
        private bool _colorPickerMode;
        /// <summary>
        /// The last pointer position in MediaArea coordinates, used for colour sampling.
        /// </summary>
        private Point? _lastPointer;
        /// <summary>
        /// Folder of an externally opened file, kept while the list holds only that folder's items;
        /// it also titles the playlist panel.
        /// </summary>
        private string? _externalFolder;
        /// <summary>
        /// The paths currently shown, compared ignoring case so the same picture is not reloaded.
        /// </summary>
        private string? _shownImagePath;
        private string? _shownCoverPath;

        public PlayerPage()
        {
            Current = this;
            InitializeComponent();
            // Lets the frame reuse this instance, so its state outlives navigation; the timers are
            // started and stopped in OnNavigatedTo and OnNavigatedFrom.
            NavigationCacheMode = NavigationCacheMode.Enabled;

            _positionTimer = DispatcherQueue.CreateTimer();
            _positionTimer.Interval = TimeSpan.FromMilliseconds(250);
            _positionTimer.Tick += (_, _) => UpdatePosition();

            _slideshowTimer = DispatcherQueue.CreateTimer();
            // Each tick moves to the next item in the SameType scope; StartSlideshow sets the
            // interval.
            _slideshowTimer.Tick += async (_, _) => await MoveNextItemAsync(AppSettings.PlaybackScope.SameType);

            AttachVolumeFlyout();
            if (WindowHelper.MainWindow is { } window)
                window.VisibilityChanged += (_, e) => { if (!e.Visible) VolumeDialog.CloseIfOpen(); };

            Loaded += (_, _) =>
            {
                ApplyLocalization();
                // RefreshVideoPlacement hides the video while MediaArea has no size, so it runs
                // again once the page is laid out.
                RefreshVideoPlacement();
            };
        }

        /// <summary>
        /// Read fresh on each access; AttachPlaybackList compares it with _subscribedList to catch
        /// a different list.
        /// </summary>
        private static VlcPlaybackList? PlaybackList => MediaHelper.MyMediaPlayer?.CurrentPlaybackList;
        /// <summary>
        /// Prefers the library Video's path and falls back to the item's file; null when neither is
        /// set.
        /// </summary>
        private static string? PathOf(FluentPlaybackItem? item) => item?.MyVideo?.Path ?? item?.VideoFile?.Path;
        private static string? CurrentPath => PathOf(PlaybackList?.CurrentItem);
        /// <summary>
        /// True only while the shell's frame shows this page; the cached instance still receives
        /// events when it isn't shown.
        /// </summary>
        private bool IsShown => ReferenceEquals(ShellPage.Current?.ShellFrame?.Content, this);

        // ---------- View ----------

        private void InitializeComponent()
        {
            ImageViewer = new Image
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            ImageViewer.ImageOpened += (_, _) => ApplyImageFit();

            DefaultCoverIcon = new FontIcon { Glyph = "\uE8D6", FontSize = 96, Opacity = 0.6 };
            CoverImage = new Image { Stretch = Stretch.UniformToFill };
            AudioTitleText = new TextBlock
            {
                FontSize = 20,
                MaxWidth = 560,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var coverHost = new Grid
            {
                Width = 280,
                Height = 280,
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x28, 0xFF, 0xFF, 0xFF)),
                Children = { DefaultCoverIcon, CoverImage }
            };
            AudioPanel = new Grid
            {
                RowSpacing = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto } },
                Children = { coverHost, AudioTitleText }
            };
            Grid.SetRow(AudioTitleText, 1);

            MediaLoopToastIcon = new FontIcon { FontSize = 16 };
            MediaLoopToastText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            MediaLoopToast = new Border
            {
                Padding = new Thickness(14, 8, 14, 8),
                Margin = new Thickness(16),
                CornerRadius = new CornerRadius(8),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0xCC, 0x10, 0x14, 0x24)),
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed,
                Child = NewRow(MediaLoopToastIcon, MediaLoopToastText)
            };

            // Transparent, not null: the area takes the pointer while the shell's video shows through it.
            MediaArea = new Grid
            {
                Background = new SolidColorBrush(Colors.Transparent),
                Children = { ImageViewer, AudioPanel, MediaLoopToast }
            };
            MediaArea.SizeChanged += (_, _) => RefreshVideoPlacement();
            MediaArea.PointerMoved += (_, e) => _lastPointer = e.GetCurrentPoint(MediaArea).Position;
            MediaArea.PointerPressed += MediaArea_PointerPressed;
            MediaArea.PointerWheelChanged += MediaArea_PointerWheelChanged;
            MediaArea.RightTapped += MediaArea_RightTapped;
            MediaArea.DoubleTapped += (_, _) => { if (!_colorPickerMode) ToggleFullScreen(); };

            TitleText = new TextBlock { FontSize = 15, TextTrimming = TextTrimming.CharacterEllipsis };
            CurrentTimeText = new TextBlock { Text = "0:00", VerticalAlignment = VerticalAlignment.Center };
            DurationText = new TextBlock { Text = "0:00", VerticalAlignment = VerticalAlignment.Center };
            SeekSlider = new Slider { Minimum = 0, Maximum = 1, IsThumbToolTipEnabled = false, VerticalAlignment = VerticalAlignment.Center };
            SeekSlider.ValueChanged += SeekSlider_ValueChanged;
            SeekSlider.AddHandler(PointerPressedEvent, new PointerEventHandler((_, _) => _seekDragging = true), true);
            SeekSlider.AddHandler(PointerReleasedEvent, new PointerEventHandler((_, _) => _seekDragging = false), true);
            SeekSlider.AddHandler(PointerCaptureLostEvent, new PointerEventHandler((_, _) => _seekDragging = false), true);
            SeekRow = new Grid
            {
                ColumnSpacing = 12,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                Children = { CurrentTimeText, SeekSlider, DurationText }
            };
            Grid.SetColumn(SeekSlider, 1);
            Grid.SetColumn(DurationText, 2);

            PreviousButton = NewButton("\uE892", out _, async (_, _) => await MovePreviousItemAsync());
            PlayPauseButton = NewButton(GlyphPlay, out PlayPauseIcon, async (_, _) => await TogglePlayPauseAsync());
            NextButton = NewButton("\uE893", out _, async (_, _) => await MoveNextItemAsync());
            VolumeButton = NewButton("\uE767", out VolumeIcon, null);
            FullScreenButton = NewButton("\uE740", out FullScreenIcon, (_, _) => ToggleFullScreen());
            PlaylistButton = NewButton("\uE8FD", out _, (_, _) =>
            {
                _playlistPanelVisible = !_playlistPanelVisible;
                UpdatePlaylistPanel();
            });
            var buttons = NewRow(PreviousButton, PlayPauseButton, NextButton, VolumeButton, FullScreenButton, PlaylistButton);
            buttons.HorizontalAlignment = HorizontalAlignment.Center;

            var transportBar = new Grid
            {
                Padding = new Thickness(16, 8, 16, 10),
                RowSpacing = 2,
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0xF0, 0x0D, 0x10, 0x22)),
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                Children = { TitleText, SeekRow, buttons }
            };
            Grid.SetRow(SeekRow, 1);
            Grid.SetRow(buttons, 2);

            var root = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = GridLength.Auto }
                },
                Children = { MediaArea, transportBar }
            };
            Grid.SetRow(transportBar, 1);
            Content = root;

            PreviewKeyDown += Page_PreviewKeyDown;
        }

        /// <summary>
        /// Hands the icon back so the caller can swap its glyph later; a null click leaves the
        /// button bare, as for the volume button that the flyout attaches to.
        /// </summary>
        private static Button NewButton(string glyph, out FontIcon icon, RoutedEventHandler? click)
        {
            icon = new FontIcon { Glyph = glyph, FontSize = 16 };
            var button = new Button { Content = icon, Width = 44, Height = 40, Padding = new Thickness(0) };
            if (click != null) button.Click += click;
            return button;
        }

        private static StackPanel NewRow(params UIElement[] children)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (var child in children) row.Children.Add(child);
            return row;
        }

        /// <summary>
        /// The wheel hint follows InvertWheelActions, so it mentions Ctrl only when Ctrl plus the
        /// wheel navigates.
        /// </summary>
        public void ApplyLocalization()
        {
            string wheel = AppSettings.InvertWheelActions
                ? "PlayerWheelCtrlNavigates".GetLocalized("Ctrl + mouse wheel over the picture: previous / next item")
                : "PlayerWheelNavigates".GetLocalized("Mouse wheel over the picture: previous / next item");
            ToolTipService.SetToolTip(PreviousButton, "PlayerPrevious".GetLocalized("Previous") + "\n" + wheel);
            ToolTipService.SetToolTip(NextButton, "PlayerNext".GetLocalized("Next") + "\n" + wheel);
            ToolTipService.SetToolTip(PlayPauseButton, "PlayPause".GetLocalized("Play / pause") + " (Space)");
            ToolTipService.SetToolTip(VolumeButton, "VolumeDialogTitle".GetLocalized("Volume"));
            ToolTipService.SetToolTip(FullScreenButton, "FullScreen".GetLocalized("Full screen on / off") + " (F)");
            ToolTipService.SetToolTip(PlaylistButton, "PlayerPlaylistToggle".GetLocalized("Show / hide the list"));
            // Also refreshes the playlist header, whose fallback title is localized.
            UpdatePlaylistIndex();
        }

        // ---------- Navigation ----------

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Reclaims Current when the cached page is shown again.
            Current = this;
            // The list subscription and the panel come first so UpdateForCurrentItem can fill and
            // index the panel. Passing started false skips closing the dialog and pausing music.
            AttachPlaybackList();
            AttachPlaylistPanel(true);
            ApplyExternalLayout();
            _positionTimer.Start();
            UpdateForCurrentItem(started: false);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            _positionTimer.Stop();
            StopSlideshow();
            ToggleColorPickerMode(false);
            if (IsFullScreen) ExitFullScreen();
            AttachPlaylistPanel(false);
            DetachPlaybackList();
            VolumeDialog.CloseIfOpen();

            // Hand the sound back to the music the viewer paused.
            var music = MusicPlayerService.Current;
            // Only music this viewer paused is resumed, and any playing viewer media is paused
            // first so the two don't sound together.
            if (music.IsPausedByViewer)
            {
                if (MediaHelper.MyMediaPlayer.IsPlaying) MediaHelper.MyMediaPlayer.Pause();
                music.ResumeAfterViewer();
            }
        }

        private void AttachPlaybackList()
        {
            var list = PlaybackList;
            // Same list, or both null: nothing to do. Otherwise the old list is released before
            // the new one is subscribed.
            if (ReferenceEquals(list, _subscribedList)) return;
            DetachPlaybackList();
            if (list == null) return;
            list.CurrentItemChanged += PlaybackList_CurrentItemChanged;
            _subscribedList = list;
        }

        private void DetachPlaybackList()
        {
            if (_subscribedList != null)
                _subscribedList.CurrentItemChanged -= PlaybackList_CurrentItemChanged;
            _subscribedList = null;
        }

        private void PlaybackList_CurrentItemChanged(object? sender, CurrentItemChangedEventArgs e)
        {
            // The handler touches controls, so the update is queued onto this page's dispatcher
            // with started true.
            DispatcherQueue.TryEnqueue(() => UpdateForCurrentItem(started: true));
        }

        /// <summary>Brings the view, the playlist panel and the volume button to the playback list's current item.</summary>
        private void UpdateForCurrentItem(bool started)
        {
            var list = PlaybackList;
            // Without a list, an empty list is passed, which leaves the panel with no items.
            ViewModel.SyncSource(list?.Items ?? (IList<FluentPlaybackItem>)Array.Empty<FluentPlaybackItem>());

            // A list that holds files from elsewhere is no longer the external folder's list.
            if (_externalFolder != null && ViewModel.Source.Any(i => !IsInFolder(PathOf(i), _externalFolder)))
            {
                _externalFolder = null;
                ExternalFolderWatcher.Stop();
            }

            var item = list?.CurrentItem;
            var path = PathOf(item);
            // The title falls back to the file name without extension, or to empty text when there
            // is no path.
            ShowMedia(path, item?.Title ?? (string.IsNullOrEmpty(path) ? string.Empty : Path.GetFileNameWithoutExtension(path)));
            UpdatePlaylistIndex();
            UpdateVolumeIcon();
            _volumeFlyout?.Update();
            // The steps below run only for an item change reported by the list, not for refreshes
            // from navigation or a folder scan.
            if (!started) return;

            // A new item: the volume dialog of the old one closes, and music gives way to sound.
            VolumeDialog.CloseIfOpen();
            // Images leave the music playing; audio, video and web items pause it.
            if (!IsImageMode && !string.IsNullOrEmpty(path))
                MusicPlayerService.Current.PauseForViewer();
        }

        /// <summary>
        /// Compares only the immediate parent folder, ignoring case: for folder X, X/a.mp4 is
        /// inside but X/Sub/a.mp4 is not.
        /// </summary>
        private static bool IsInFolder(string? path, string folder)
            => !string.IsNullOrEmpty(path)
               && string.Equals(Path.GetDirectoryName(path), folder, StringComparison.OrdinalIgnoreCase);

        /// <summary>Switches the view to the kind of <paramref name="path"/>: video, audio, web item or image.</summary>
        private void ShowMedia(string? path, string title)
        {
            bool hasPath = !string.IsNullOrEmpty(path);
            // Web URLs are checked first, so a URL ending in an image or audio extension still
            // counts as web media.
            IsWebMediaActive = hasPath && WebMediaResolver.IsWebUrl(path!);
            IsImageMode = hasPath && !IsWebMediaActive && FileHelper.IsImagePath(path!);
            IsAudioMode = hasPath && !IsWebMediaActive && FileHelper.IsAudioPath(path!);
            TitleText.Text = title;

            if (IsImageMode)
            {
                ShowImage(path!);
            }
            else
            {
                // Leaving image mode stops the slideshow and drops the bitmap so the old image is
                // no longer held.
                StopSlideshow();
                ImageViewer.Visibility = Visibility.Collapsed;
                ImageViewer.Source = null;
                _shownImagePath = null;
            }

            bool showCover = IsAudioMode || IsWebMediaActive;
            AudioPanel.Visibility = showCover ? Visibility.Visible : Visibility.Collapsed;
            // Audio and web items share the cover panel; ShowCover picks a different fallback icon
            // for each.
            if (showCover) ShowCover(path!, title);
            // Images have no timeline, so the seek row is hidden for them.
            SeekRow.Visibility = IsImageMode ? Visibility.Collapsed : Visibility.Visible;

            UpdatePlayPauseGlyph();
            RefreshVideoPlacement();
            ShellPage.Current?.UpdateGlobalBottomMusicBar();
        }

        private void ShowImage(string path)
        {
            // The bitmap is replaced only when the path changes; a path that cannot be loaded is
            // logged and shows nothing.
            if (!string.Equals(_shownImagePath, path, StringComparison.OrdinalIgnoreCase))
            {
                _shownImagePath = path;
                try
                {
                    ImageViewer.Source = new BitmapImage(new Uri(path));
                }
                catch (Exception ex)
                {
                    ImageViewer.Source = null;
                    StartupDiagnostics.Log($"PlayerPage: cannot show image '{path}'", ex);
                }
            }
            // Fit is applied here and again on ImageOpened, because original-size mode needs the
            // pixel size, which is known only after the bitmap opens.
            ApplyImageFit();
            ImageViewer.Visibility = Visibility.Visible;
            if (IsImageSlideshowActive)
            {
                // Each image gets its full time, also after a manual move.
                _slideshowTimer.Stop();
                _slideshowTimer.Start();
            }
        }

        /// <summary>Applies the image fit setting (0 Uniform, 1 UniformToFill, 2 Fill, 9 original size, shrunk to fit).</summary>
        private void ApplyImageFit()
        {
            int mode = AppSettings.ImageFitMode;
            // Any other value, 9 included, uses Uniform.
            ImageViewer.Stretch = mode switch { 1 => Stretch.UniformToFill, 2 => Stretch.Fill, _ => Stretch.Uniform };
            bool fills = mode is 1 or 2;
            ImageViewer.HorizontalAlignment = fills ? HorizontalAlignment.Stretch : HorizontalAlignment.Center;
            ImageViewer.VerticalAlignment = fills ? VerticalAlignment.Stretch : VerticalAlignment.Center;
            var bitmap = ImageViewer.Source as BitmapImage;
            // For mode 9, an 800x600 bitmap caps the element at 800x600, so a smaller image shows
            // at its own size while Uniform still shrinks a larger one to fit. Before the bitmap
            // opens, PixelWidth is 0 and no cap is set.
            bool original = mode == 9 && bitmap is { PixelWidth: > 0 };
            ImageViewer.MaxWidth = original ? bitmap!.PixelWidth : double.PositiveInfinity;
            ImageViewer.MaxHeight = original ? bitmap!.PixelHeight : double.PositiveInfinity;
        }

        private void ShowCover(string path, string title)
        {
            AudioTitleText.Text = title;
            string? cover = null;
            // A resolver that throws is treated as finding no cover.
            try { cover = CoverArtResolver.GetBestCoverPath(path); } catch { }
            if (!string.IsNullOrEmpty(cover) && File.Exists(cover))
            {
                // The bitmap is rebuilt only for a new cover path, decoded at 512 pixels wide for
                // the 280-wide host.
                if (!string.Equals(cover, _shownCoverPath, StringComparison.OrdinalIgnoreCase))
                    CoverImage.Source = new BitmapImage(new Uri(cover)) { DecodePixelWidth = 512 };
                _shownCoverPath = cover;
                DefaultCoverIcon.Visibility = Visibility.Collapsed;
            }
            else
            {
                CoverImage.Source = null;
                _shownCoverPath = null;
                DefaultCoverIcon.Glyph = IsWebMediaActive ? "\uE774" : "\uE8D6";
                DefaultCoverIcon.Visibility = Visibility.Visible;
            }
        }

        /// <summary>Lays the shell's video over the media area for a video item, and hides it otherwise.</summary>
        private void RefreshVideoPlacement()
        {
            var shell = ShellPage.Current;
            // While the page isn't on screen, the shell's video is left as it is.
            if (shell == null || !IsShown) return;
            var path = CurrentPath;
            bool isVideo = !string.IsNullOrEmpty(path) && !IsImageMode && !IsAudioMode && !IsWebMediaActive;
            // A zero-sized area, such as before layout, hides the video instead of placing it.
            if (isVideo && MediaArea.ActualWidth > 0 && MediaArea.ActualHeight > 0)
                shell.ShowPlayerVideo(MediaArea);
            else
                shell.HidePlayerVideoKeepSurface();
        }

        // ---------- Playlist panel (the shell's SecondGrid) ----------

        private void AttachPlaylistPanel(bool attach)
        {
            var shell = ShellPage.Current;
            if (shell == null) return;
            var list = shell.PlayerPlaylistList;
            // Removed first in both cases, so attaching twice leaves one handler.
            list.ItemClick -= PlaylistList_ItemClick;
            if (!attach)
            {
                shell.PlayerSecondGrid.Visibility = Visibility.Collapsed;
                return;
            }
            list.ItemTemplate ??= (DataTemplate)XamlReader.Load(PlaylistItemTemplateXaml);
            list.SelectionMode = ListViewSelectionMode.Single;
            list.IsItemClickEnabled = true;
            // The panel shows the view model's collection, which UpdateForCurrentItem syncs from
            // the playback list.
            list.ItemsSource = ViewModel.Source;
            list.ItemClick += PlaylistList_ItemClick;
            UpdatePlaylistPanel();
        }

        private void UpdatePlaylistPanel()
        {
            var shell = ShellPage.Current;
            if (shell == null) return;
            // Visible only when the page is shown, the user wants the list and the window isn't
            // full screen.
            shell.PlayerSecondGrid.Visibility = IsShown && _playlistPanelVisible && !IsFullScreen
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>On the file that started the app, the external-open layout decides the playlist panel and the shell's pane (once).</summary>
        private void ApplyExternalLayout()
        {
            if (!ExternalLaunchMode || _externalLayoutApplied) return;
            _externalLayoutApplied = true;
            var layout = AppSettings.ExternalOpenLayout;
            // Any layout other than ListVisible hides the list.
            _playlistPanelVisible = layout == ExternalOpenLayout.ListVisible;
            UpdatePlaylistPanel();

            // Side menu open: the pane opens; Compact and Full: it closes and stays so until the user opens it.
            var pane = ShellPage.Current?.ViewModel.NavigationView;
            if (pane == null || layout == ExternalOpenLayout.ListVisible) return;
            // SideMenuOpen sets KeepPaneFolded to false and opens the pane; any other layout
            // except ListVisible sets it to true and closes the pane.
            ShellViewModel.KeepPaneFolded = layout != ExternalOpenLayout.SideMenuOpen;
            pane.IsPaneOpen = !ShellViewModel.KeepPaneFolded;
        }

        private async void PlaylistList_ItemClick(object sender, ItemClickEventArgs e)
        {
            // A click only moves within the current list; with no list, nothing happens.
            if (e.ClickedItem is FluentPlaybackItem item && PlaybackList is { } list)
                await list.MoveToItem(item);
        }

        /// <summary>Shows the current item's place in the list in the shell's playlist header.</summary>
        public void UpdatePlaylistIndex()
        {
            var shell = ShellPage.Current;
            if (shell == null) return;
            var current = PlaybackList?.CurrentItem;
            // This is -1 when there is no current item or it isn't in the source, and it is then
            // shown as "-". For example, the 3rd of 12 shows "3" and "/ 12".
            int index = current == null ? -1 : ViewModel.Source.IndexOf(current);
            // Trailing separators are trimmed first, because GetFileName of a path ending in a
            // separator returns an empty string.
            shell.PlayerSecondGridTitle.Text = _externalFolder != null
                ? Path.GetFileName(_externalFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                : "PlayerPlaylistTitle".GetLocalized("Playlist");
            shell.PlayerSecondGridIndex.Text = index >= 0 ? (index + 1).ToString() : "-";
            shell.PlayerSecondGridCount.Text = "/ " + ViewModel.Source.Count;
            // Selection and scrolling wait until the page is shown.
            if (IsShown && index >= 0)
            {
                shell.PlayerPlaylistList.SelectedItem = current;
                shell.PlayerPlaylistList.ScrollIntoView(current);
            }
        }

        // ---------- External open ----------

        /// <summary>Shows a file opened from outside at once; an image also becomes the playback list's item here.</summary>
        public void PrepareForNewMediaByPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            ToggleColorPickerMode(false);
            // Runs here and again after the folder scan; its flag makes it take effect only once.
            ApplyExternalLayout();
            ShowMedia(path, Path.GetFileNameWithoutExtension(path));
            // Not awaited; OpenImageAsync logs its own failures.
            if (IsImageMode) _ = OpenImageAsync(path);
        }

        private static async Task OpenImageAsync(string path)
        {
            try
            {
                var file = await StorageFile.GetFileFromPathAsync(path);
                await MediaHelper.MyMediaPlayer.SetNewSource(file);
                await MediaHelper.MyMediaPlayer.ApplyPendingVlcPlayback();
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log($"PlayerPage: opening image '{path}' failed", ex);
            }
        }

        /// <summary>
        /// After the background scan of an opened file's folder: takes in the folder's items,
        /// shows them in the playlist panel and watches the folder for changes.
        /// </summary>
        public async Task RefreshPlaylistAfterExternalOpen()
        {
            var list = PlaybackList;
            if (list == null) return;
            try
            {
                // Pending items are applied before the current item's path is read below.
                if (list.HasPendingItems)
                    await MediaHelper.MyMediaPlayer.ApplyPendingVlcPlayback();
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Log("PlayerPage: applying the folder list failed", ex);
            }

            var path = PathOf(list.CurrentItem);
            // Web URLs have no folder, so no watcher starts for them.
            _externalFolder = string.IsNullOrEmpty(path) || WebMediaResolver.IsWebUrl(path) ? null : Path.GetDirectoryName(path);
            if (_externalFolder != null) ExternalFolderWatcher.Start(_externalFolder);
            ApplyExternalLayout();
            // Passing started false means the scan does not count as a new item, so music and the
            // volume dialog are left alone.
            UpdateForCurrentItem(started: false);
        }

        /// <summary>Opens the list in the folder grid for a folder opened from outside, or goes back to where the list came from.</summary>
        public async Task HandleShowInGridOrNavigateAsync()
        {
            // With no external folder, going back takes priority; with a folder, or with no back
            // history, the grid dialog opens.
            if (_externalFolder == null && NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
                return;
            }

            // Only items with a library Video go to the grid; with none, nothing opens.
            var videos = ViewModel.Source.Select(i => i.MyVideo).Where(v => v != null).ToList();
            if (videos.Count == 0) return;
            var currentPath = CurrentPath;
            // The folder falls back to the current file's directory, then to an empty string.
            var folder = _externalFolder ?? (string.IsNullOrEmpty(currentPath) ? null : Path.GetDirectoryName(currentPath)) ?? string.Empty;
            if (IsFullScreen) ExitFullScreen();
            await ExternalFolderGridDialog.ShowAsync(videos, folder, XamlRoot, OnGridItemSelected, currentPath);
        }

        private async void OnGridItemSelected(Video video)
        {
            // Matched by reference first, then by path ignoring case, for when the selected Video
            // is not the same object as the item's.
            var item = ViewModel.Source.FirstOrDefault(i => ReferenceEquals(i.MyVideo, video))
                       ?? ViewModel.Source.FirstOrDefault(i => string.Equals(PathOf(i), video?.Path, StringComparison.OrdinalIgnoreCase));
            if (item != null && PlaybackList is { } list)
                await list.MoveToItem(item);
        }

        /// <summary>Leaves the list's state when the app switches between music and library mode (the list itself is cleared there).</summary>
        public void ResetForModeSwitch()
        {
            StopSlideshow();
            ToggleColorPickerMode(false);
            _externalFolder = null;
            ExternalFolderWatcher.Stop();
            ViewModel.Source.Clear();
            ShowMedia(null, string.Empty);
            // Guarded so that resetting the slider does not seek.
            _updatingSeek = true;
            SeekSlider.Value = 0;
            _updatingSeek = false;
            CurrentTimeText.Text = DurationText.Text = "0:00";
            UpdatePlaylistIndex();
        }
    }
}
