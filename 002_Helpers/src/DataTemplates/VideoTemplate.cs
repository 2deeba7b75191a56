/*
 * Builds a card for one Video in code and keeps it showing the current state of that object.
 * Setting MyVideo hooks the video's PropertyChanged if the card is loaded and redraws through
 * ApplyVideo; if the thumbnail is missing, EnsureThumbnailAsync is queued on the UI thread. Loaded
 * and Unloaded redo and undo the hook, so recycled cards follow their new item. The pointer-over
 * flag and the selection flag decide whether the corner check box shows, and clicking the box
 * writes IsSelected back to the video. Static counters record how often cards got a video and how
 * often it lacked a thumbnail, and a right tap opens a single or batch context menu.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.Services;
using System;
using System.ComponentModel;
using System.Threading;

namespace VallaTix.DataTemplates
{
    /// <summary>
    /// The card the media grids and the Home rails show for one <see cref="Video"/>: thumbnail, title,
    /// duration and badges. Its XAML is not in the sources, so the card is built in code.
    /// </summary>
    // Reached only from code (Frame.Navigate, XamlReader templates): the attribute gives it XAML type info.
    [Microsoft.UI.Xaml.Data.Bindable]
    public sealed partial class VideoTemplate : UserControl
    {
        public static readonly DependencyProperty MyVideoProperty =
            DependencyProperty.Register(nameof(MyVideo), typeof(Video), typeof(VideoTemplate),
                new PropertyMetadata(null, OnMyVideoChanged));

        /// <summary>
        /// Toggling re-evaluates the check box at once.
        /// </summary>
        public static readonly DependencyProperty IgnoreCheckViewProperty =
            DependencyProperty.Register(nameof(IgnoreCheckView), typeof(bool), typeof(VideoTemplate),
                new PropertyMetadata(false, (d, e) => ((VideoTemplate)d).UpdateCheckBox()));

        // How many times a card was given a video, and how many of those had no decoded thumbnail yet.
        private static int _rebindTotal;
        /// <summary>
        /// Incremented with Interlocked in OnMyVideoChanged and read with Volatile, so each read
        /// returns a whole, current value.
        /// </summary>
        private static int _rebindMisses;

        /// <summary>
        /// Internal so other templates, such as the shortcut tile, reuse the same card and badge
        /// brushes.
        /// </summary>
        internal static readonly SolidColorBrush CardBackground =
            new(Windows.UI.Color.FromArgb(0x33, 0x20, 0x29, 0x45));
        internal static readonly SolidColorBrush BadgeBackground =
            new(Windows.UI.Color.FromArgb(0xCC, 0x0E, 0x14, 0x24));
        private static readonly SolidColorBrush FavoriteBrush =
            new(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x2D, 0x88));

        private Border CardBorder;
        private Image ThumbnailImage;
        private FontIcon PlaceholderIcon;
        private TextBlock TitleText;
        private Border DurationBadge;
        private FontIcon DurationIcon;
        private TextBlock DurationText;
        private FontIcon FavoriteIcon;
        private Border StereoBadge;
        private TextBlock StereoBadgeText;
        private Border SourceBadge;
        private TextBlock SourceBadgeText;
        private CheckBox SelectCheckBox;

        /// <summary>
        /// The video whose PropertyChanged is hooked, kept apart from MyVideo so the right object
        /// is unhooked after a change.
        /// </summary>
        private Video? _subscribedVideo;
        /// <summary>
        /// True between PointerEntered and PointerExited, and reset on Unloaded so a recycled card
        /// does not start with the check box showing.
        /// </summary>
        private bool _pointerOver;

        public Video? MyVideo
        {
            get => (Video?)GetValue(MyVideoProperty);
            set => SetValue(MyVideoProperty, value);
        }

        /// <summary>Never shows the selection check box (cards that cannot be selected).</summary>
        public bool IgnoreCheckView
        {
            get => (bool)GetValue(IgnoreCheckViewProperty);
            set => SetValue(IgnoreCheckViewProperty, value);
        }

        /// <summary>The playlist the card is shown in, for its context menu (null outside a playlist).</summary>
        internal string? MenuPlaylist { get; set; }

        public VideoTemplate()
        {
            InitializeComponent();
            Loaded += UserControl_Loaded;
            Unloaded += UserControl_Unloaded;
            RightTapped += UserControl_RightTapped;
            PointerEntered += (s, e) => { _pointerOver = true; UpdateCheckBox(); };
            PointerExited += (s, e) => { _pointerOver = false; UpdateCheckBox(); };
        }

        /// <summary>Starts a new count of card rebinds (the display-mode toggle measures its cost with it).</summary>
        public static void ResetRebindCounters()
        {
            // Each counter is reset with an atomic exchange.
            Interlocked.Exchange(ref _rebindTotal, 0);
            Interlocked.Exchange(ref _rebindMisses, 0);
        }

        /// <summary>Cards given a video since the last reset, and how many of them had to load their thumbnail.</summary>
        public static (int Total, int Misses) ReadRebindCounters() =>
            (Volatile.Read(ref _rebindTotal), Volatile.Read(ref _rebindMisses));

        /// <summary>
        /// Thumbnail children are added bottom to top: the placeholder, the image covering it, the
        /// badges, the favourite heart and the check box. The source badge is offset from the left
        /// edge, where the check box shares its top-left corner. The title sits in an auto row
        /// under the star thumbnail row.
        /// </summary>
        private void InitializeComponent()
        {
            PlaceholderIcon = new FontIcon
            {
                FontSize = 32,
                Opacity = 0.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            ThumbnailImage = new Image { Stretch = Stretch.UniformToFill };

            SelectCheckBox = new CheckBox
            {
                MinWidth = 0,
                Margin = new Thickness(6, 2, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Visibility = Visibility.Collapsed
            };
            SelectCheckBox.Click += SelectCheckBox_Click;

            FavoriteIcon = new FontIcon
            {
                Glyph = "\uE735",
                FontSize = 14,
                Foreground = FavoriteBrush,
                Margin = new Thickness(0, 8, 8, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Visibility = Visibility.Collapsed
            };

            SourceBadgeText = new TextBlock { FontSize = 11 };
            SourceBadge = NewBadge(SourceBadgeText, HorizontalAlignment.Left, VerticalAlignment.Top);
            SourceBadge.Margin = new Thickness(36, 8, 0, 0);
            SourceBadge.BorderThickness = new Thickness(1);

            StereoBadgeText = new TextBlock { FontSize = 11 };
            StereoBadge = NewBadge(StereoBadgeText, HorizontalAlignment.Left, VerticalAlignment.Bottom);
            StereoBadge.Background = BadgeBackground;

            DurationIcon = new FontIcon { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
            DurationText = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
            var durationRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            durationRow.Children.Add(DurationIcon);
            durationRow.Children.Add(DurationText);
            DurationBadge = NewBadge(durationRow, HorizontalAlignment.Right, VerticalAlignment.Bottom);
            DurationBadge.BorderThickness = new Thickness(1);

            var thumbnailArea = new Grid();
            thumbnailArea.Children.Add(PlaceholderIcon);
            thumbnailArea.Children.Add(ThumbnailImage);
            thumbnailArea.Children.Add(SourceBadge);
            thumbnailArea.Children.Add(StereoBadge);
            thumbnailArea.Children.Add(DurationBadge);
            thumbnailArea.Children.Add(FavoriteIcon);
            thumbnailArea.Children.Add(SelectCheckBox);

            TitleText = new TextBlock
            {
                Margin = new Thickness(8, 4, 8, 6),
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                FontWeight = FontWeights.SemiBold
            };

            var layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(TitleText, 1);
            layout.Children.Add(thumbnailArea);
            layout.Children.Add(TitleText);

            CardBorder = new Border
            {
                Margin = new Thickness(4),
                Background = CardBackground,
                CornerRadius = new CornerRadius(10),
                Child = layout
            };
            Content = CardBorder;
        }

        /// <summary>
        /// Every badge starts collapsed with an 8-pixel margin; ApplyVideo shows the ones the video
        /// needs.
        /// </summary>
        private static Border NewBadge(UIElement child, HorizontalAlignment horizontal, VerticalAlignment vertical) => new()
        {
            Margin = new Thickness(8),
            Padding = new Thickness(6, 2, 6, 2),
            CornerRadius = new CornerRadius(4),
            HorizontalAlignment = horizontal,
            VerticalAlignment = vertical,
            Visibility = Visibility.Collapsed,
            Child = child
        };

        /// <summary>
        /// After a reset, if 40 cards are given videos and 10 of those have no decoded thumbnail
        /// yet, ReadRebindCounters returns (40, 10). A null video is not counted.
        /// </summary>
        private static void OnMyVideoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var template = (VideoTemplate)d;
            var video = e.NewValue as Video;
            if (video != null)
            {
                Interlocked.Increment(ref _rebindTotal);
                if (video.Thumbnail == null)
                    Interlocked.Increment(ref _rebindMisses);
            }

            // Hooks only when loaded, otherwise Loaded does it; the card is redrawn either way.
            template.Subscribe(template.IsLoaded ? video : null);
            template.ApplyVideo();
            // Also runs for a null video, where RequestThumbnail returns at once.
            if (video?.Thumbnail == null)
                template.RequestThumbnail();
        }

        private void Subscribe(Video? video)
        {
            // Same rule as for folders: a repeated object is ignored, so the handler is never
            // added twice.
            if (ReferenceEquals(_subscribedVideo, video)) return;
            if (_subscribedVideo != null)
                _subscribedVideo.PropertyChanged -= OnVideoPropertyChanged;
            _subscribedVideo = video;
            if (_subscribedVideo != null)
                _subscribedVideo.PropertyChanged += OnVideoPropertyChanged;
        }

        /// <summary>
        /// The load is deferred through the queue, and the check inside skips it if the card was
        /// recycled meanwhile or the thumbnail arrived. Without a DispatcherQueue no load is
        /// requested.
        /// </summary>
        private void RequestThumbnail()
        {
            var video = MyVideo;
            if (video == null) return;
            DispatcherQueue?.TryEnqueue(() =>
            {
                // The card may have been given another video meanwhile.
                if (ReferenceEquals(MyVideo, video) && video.Thumbnail == null)
                    _ = video.EnsureThumbnailAsync();
            });
        }

        private void OnVideoPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Ignores events from a video the card no longer shows.
            if (!ReferenceEquals(sender, MyVideo)) return;
            var queue = DispatcherQueue;
            // Without a DispatcherQueue the card is not redrawn.
            if (queue == null) return;
            if (queue.HasThreadAccess)
                ApplyVideo();
            else
                queue.TryEnqueue(ApplyVideo);
        }

        /// <summary>Shows the current video's thumbnail, title, badges and selection state.</summary>
        private void ApplyVideo()
        {
            var video = MyVideo;
            if (video == null)
            {
                ThumbnailImage.Source = null;
                TitleText.Text = string.Empty;
                DurationBadge.Visibility = Visibility.Collapsed;
                FavoriteIcon.Visibility = Visibility.Collapsed;
                StereoBadge.Visibility = Visibility.Collapsed;
                SourceBadge.Visibility = Visibility.Collapsed;
                ToolTipService.SetToolTip(this, null);
                UpdateCheckBox();
                return;
            }

            var thumbnail = video.Thumbnail;
            // Assigning only when the reference differs keeps unrelated property changes from
            // resetting the image source.
            if (!ReferenceEquals(ThumbnailImage.Source, thumbnail))
                ThumbnailImage.Source = thumbnail;
            // The placeholder shows an image glyph for pictures and otherwise the duration glyph;
            // it is visible only while there is no thumbnail.
            PlaceholderIcon.Glyph = video.IsImage ? "\uEB9F" : video.DurationIconGlyph;
            PlaceholderIcon.Visibility = thumbnail == null ? Visibility.Visible : Visibility.Collapsed;

            TitleText.Text = video.Title ?? string.Empty;
            ToolTipService.SetToolTip(this, video.Path);

            // The badge's text, glyph and brushes are set only when a duration exists; a hidden
            // badge keeps its old values until it is next shown.
            var hasDuration = !string.IsNullOrEmpty(video.Duration);
            DurationBadge.Visibility = hasDuration ? Visibility.Visible : Visibility.Collapsed;
            if (hasDuration)
            {
                DurationText.Text = video.Duration;
                DurationIcon.Glyph = video.DurationIconGlyph;
                DurationBadge.Background = video.DurationBadgeBackground;
                DurationBadge.BorderBrush = video.DurationBadgeBorderBrush;
            }

            FavoriteIcon.Visibility = video.IsFavorite ? Visibility.Visible : Visibility.Collapsed;

            StereoBadge.Visibility = video.Is3D ? Visibility.Visible : Visibility.Collapsed;
            StereoBadgeText.Text = video.StereoBadgeText ?? string.Empty;

            SourceBadge.Visibility = video.HasSourceBadge ? Visibility.Visible : Visibility.Collapsed;
            if (video.HasSourceBadge)
            {
                SourceBadgeText.Text = video.SourceBadgeText;
                SourceBadge.Background = video.SourceBadgeBackground;
                SourceBadge.BorderBrush = video.SourceBadgeBorderBrush;
            }

            // The selection border comes from the video itself and is redrawn with every one of
            // its PropertyChanged events.
            CardBorder.BorderBrush = video.SelectionBorderBrush;
            CardBorder.BorderThickness = video.SelectionBorderThickness;
            UpdateCheckBox();
        }

        private void UpdateCheckBox()
        {
            var video = MyVideo;
            // The box shows while hovered or while selected, and never with IgnoreCheckView or
            // without a video. An unselected card shows it only under the pointer; a selected one
            // keeps it after the pointer leaves.
            var show = video != null && !IgnoreCheckView && (_pointerOver || video.IsSelected);
            SelectCheckBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // IsChecked mirrors the model even while the box is hidden.
            SelectCheckBox.IsChecked = video?.IsSelected == true;
        }

        private void SelectCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Writes the box's state back to the video's selection.
            if (MyVideo != null)
                MyVideo.IsSelected = SelectCheckBox.IsChecked == true;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Hooks here because the MyVideo callback skips hooking while unloaded.
            Subscribe(MyVideo);
            ApplyVideo();
            // A recycled card may come back after its thumbnail was evicted.
            if (MyVideo?.Thumbnail == null)
                RequestThumbnail();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unhooks so the video stops calling into a card that has left the tree.
            Subscribe(null);
            _pointerOver = false;
        }

        private async void UserControl_RightTapped(object sender, RightTappedRoutedEventArgs e)
        {
            var video = MyVideo;
            if (video == null) return;
            // Marked handled so the right tap does not reach the card's parents; the position is
            // relative to the card so the menu opens at the pointer.
            e.Handled = true;
            var position = e.GetPosition(this);
            try
            {
                // A selected card among other selected ones opens the selection's menu, as the folder grid does.
                var selected = LibraryCache.Current.Videos.Where(v => v.IsSelected).ToList();
                // Cards with IgnoreCheckView always get the single-item menu. If this video and
                // two others are selected, the batch menu covers all three; if only this one is
                // selected, the single menu is used.
                var menu = !IgnoreCheckView && video.IsSelected && selected.Count > 1
                    ? await MediaContextMenu.BuildBatchMenuAsync(selected, MenuPlaylist, XamlRoot)
                    : await MediaContextMenu.BuildVideoMenuAsync(video, false, false, MenuPlaylist);
                // A null menu shows nothing.
                menu?.ShowAt(this, position);
            }
            catch { }
        }
    }
}
