/*
 * Shows a titled, horizontally scrolling row of video cards that follows its item source,
 * remembers whether it is collapsed, and opens clicked items in the music or player page. The
 * header, card list, empty text and loading ring are built once in code. The dependency property
 * callbacks then keep their text, icon and visibility current. While the control is loaded it
 * listens to an observable source and mirrors each add or remove onto its cards; any other change
 * rebuilds them all. Fixed rails are recognised by the element Name and get their title, icon,
 * playlist and navigation-pane items from FixedRails. Any other rail is treated as a playlist and
 * keyed by its title.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using VallaTix.DataTemplates;
using VallaTix.Helpers;
using VallaTix.Models;
using VallaTix.Services;
using VallaTix.Views;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace VallaTix.Controls
{
    /// <summary>
    /// A titled horizontal rail of media items on the Home page: icon, title, count, "view all",
    /// scroll buttons, collapse, a loading ring and an empty text. Its XAML is not in the sources, so
    /// the rail is built in code. The four fixed rails of HomePage.xaml set no title: their
    /// x:Name (TrainLibrary, TrainHistory, TrainFavorites, TrainRated) says which rail they are.
    /// </summary>
    public sealed partial class TrainView : UserControl
    {
        /// <summary>
        /// Loading only affects what shows when there are no items: the ring while loading, the
        /// empty text once it stops.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty =
            DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(TrainView),
                new PropertyMetadata(false, (d, e) => ((TrainView)d).UpdateState()));

        /// <summary>
        /// Any new value, including null, drops the old listener and rebuilds every card from
        /// scratch.
        /// </summary>
        public static readonly DependencyProperty MyItemsSourceProperty =
            DependencyProperty.Register(nameof(MyItemsSource), typeof(object), typeof(TrainView),
                new PropertyMetadata(null, (d, e) => ((TrainView)d).AttachSource()));

        /// <summary>
        /// The title is written straight to the header text; null shows as an empty title.
        /// </summary>
        public static readonly DependencyProperty MyTitleProperty =
            DependencyProperty.Register(nameof(MyTitle), typeof(string), typeof(TrainView),
                new PropertyMetadata(null, (d, e) => ((TrainView)d).TitleText.Text = e.NewValue as string ?? string.Empty));

        /// <summary>
        /// MyKind, CustomGlyph and CustomColorHex all funnel into UpdateIcon, which decides between
        /// them each time.
        /// </summary>
        public static readonly DependencyProperty MyKindProperty =
            DependencyProperty.Register(nameof(MyKind), typeof(PackIconMaterialDesignKind), typeof(TrainView),
                new PropertyMetadata(PackIconMaterialDesignKind.None, (d, e) => ((TrainView)d).UpdateIcon()));

        public static readonly DependencyProperty CustomGlyphProperty =
            DependencyProperty.Register(nameof(CustomGlyph), typeof(string), typeof(TrainView),
                new PropertyMetadata(null, (d, e) => ((TrainView)d).UpdateIcon()));

        public static readonly DependencyProperty CustomColorHexProperty =
            DependencyProperty.Register(nameof(CustomColorHex), typeof(string), typeof(TrainView),
                new PropertyMetadata(null, (d, e) => ((TrainView)d).UpdateIcon()));

        /// <summary>
        /// A count larger than the cards actually built wins in the header; for example, 50 with 12
        /// cards shows "50".
        /// </summary>
        public static readonly DependencyProperty MyItemsCountProperty =
            DependencyProperty.Register(nameof(MyItemsCount), typeof(int), typeof(TrainView),
                new PropertyMetadata(0, (d, e) => ((TrainView)d).UpdateState()));

        public static readonly DependencyProperty IsCollapsedProperty =
            DependencyProperty.Register(nameof(IsCollapsed), typeof(bool), typeof(TrainView),
                new PropertyMetadata(false, (d, e) => ((TrainView)d).UpdateState()));

        private const double CardWidth = 220;
        private const double CardHeight = 180;
        /// <summary>
        /// The full settings key is this prefix plus RailKey, e.g. "HomeRailCollapsed_TrainRated"
        /// or "HomeRailCollapsed_Playlist_Road" for a playlist titled "Road".
        /// </summary>
        private const string CollapsedKeyPrefix = "HomeRailCollapsed_";

        /// <summary>
        /// An ItemsPanelTemplate is parsed from markup through XamlReader so the list lays its
        /// cards out in one horizontal row.
        /// </summary>
        private const string HorizontalPanelXaml =
            "<ItemsPanelTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
            "<ItemsStackPanel Orientation=\"Horizontal\" />" +
            "</ItemsPanelTemplate>";

        /// <summary>A fixed Home rail: the x:Name it has, its title, icon, pane items and playlist.</summary>
        private sealed record FixedRail(string ElementName, string TitleKey, string TitleFallback,
            PackIconMaterialDesignKind Kind, string[] PaneItemNames, string? Playlist);

        /// <summary>
        /// ElementName must equal the x:Name set on the page, because Rail looks entries up by
        /// Name; a renamed element silently becomes a playlist rail.
        /// </summary>
        private static readonly FixedRail[] FixedRails =
        {
            new("TrainLibrary", "Shell_Library.Content", "Library", PackIconMaterialDesignKind.VideoLibrary,
                new[] { "NavLibrary", "NavTestGallery" }, null),
            new("TrainHistory", "Shell_History.Content", "History", PackIconMaterialDesignKind.History,
                new[] { "NavHistory", "NavHistoryWeb" }, null),
            new("TrainFavorites", "Shell_Favorites.Content", "Favorites", PackIconMaterialDesignKind.HeartFill,
                new[] { "NavFavorites" }, "Favorites"),
            new("TrainRated", "Shell_Rated.Content", "Rated", PackIconMaterialDesignKind.FavoriteStarFill,
                new[] { "NavRated" }, null),
        };

        private Button CollapseButton;
        private FontIcon CollapseIcon;
        private PackIconMaterialDesign HeaderIcon;
        private TextBlock TitleText;
        private TextBlock CountText;
        private HyperlinkButton ViewAllButton;
        private Button ScrollLeftButton;
        private Button ScrollRightButton;
        private ListView ItemsList;
        private TextBlock EmptyText;
        private ProgressRing LoadingRing;
        private Grid Body;

        /// <summary>
        /// The collection currently listened to; kept so the handler can be removed from that exact
        /// instance even after MyItemsSource changes.
        /// </summary>
        private INotifyCollectionChanged? _observedSource;
        private ScrollViewer? _scrollViewer;
        /// <summary>
        /// Token returned when registering the ScrollableWidth callback, needed to unregister it on
        /// Unloaded.
        /// </summary>
        private long _scrollableWidthToken;
        /// <summary>
        /// The last key whose collapse state was read, so reloading the same rail keeps the
        /// in-memory state instead of rereading settings.
        /// </summary>
        private string? _collapseStateKey;
        /// <summary>
        /// Starts true so the first Loaded builds the cards, and is set again on Unloaded because
        /// changes made while detached were never applied.
        /// </summary>
        private bool _itemsStale = true;

        public bool IsLoading
        {
            get => (bool)GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }

        /// <summary>The rail's items (<see cref="Video"/>s); an observable collection keeps the rail in step.</summary>
        public object MyItemsSource
        {
            get => GetValue(MyItemsSourceProperty);
            set => SetValue(MyItemsSourceProperty, value);
        }

        public string MyTitle
        {
            get => (string)GetValue(MyTitleProperty);
            set => SetValue(MyTitleProperty, value);
        }

        public PackIconMaterialDesignKind MyKind
        {
            get => (PackIconMaterialDesignKind)GetValue(MyKindProperty);
            set => SetValue(MyKindProperty, value);
        }

        /// <summary>A Segoe glyph shown instead of <see cref="MyKind"/> (playlist rails).</summary>
        public string CustomGlyph
        {
            get => (string)GetValue(CustomGlyphProperty);
            set => SetValue(CustomGlyphProperty, value);
        }

        /// <summary>The icon colour as #RRGGBB (playlist rails).</summary>
        public string CustomColorHex
        {
            get => (string)GetValue(CustomColorHexProperty);
            set => SetValue(CustomColorHexProperty, value);
        }

        public int MyItemsCount
        {
            get => (int)GetValue(MyItemsCountProperty);
            set => SetValue(MyItemsCountProperty, value);
        }

        /// <summary>Hides the items, keeping the header; remembered per rail.</summary>
        public bool IsCollapsed
        {
            get => (bool)GetValue(IsCollapsedProperty);
            set => SetValue(IsCollapsedProperty, value);
        }

        /// <summary>Shows the rail's whole list: selects its item in the navigation pane.</summary>
        public ICommand ViewAllCommand { get; }

        /// <summary>Scrolls the rail by about a screen: parameter "Left"/"Right" (or a negative/positive number).</summary>
        public ICommand ScrollCommand { get; }

        /// <summary>Plays the clicked <see cref="Video"/> (parameter: the video or its card).</summary>
        public ICommand ItemClickCommand { get; }

        public TrainView()
        {
            // The commands must exist before InitializeComponent, which assigns them to the
            // view-all and scroll buttons; created later, those buttons would hold null commands.
            ViewAllCommand = new RelayCommand(ViewAll);
            ScrollCommand = new RelayCommand<object>(Scroll);
            ItemClickCommand = new AsyncRelayCommand<object>(OpenItemAsync);

            InitializeComponent();
            Loaded += TrainView_Loaded;
            Unloaded += TrainView_Unloaded;
        }

        /// <summary>
        /// Null for any rail whose Name is not in FixedRails, which makes it a playlist rail
        /// throughout the class.
        /// </summary>
        private FixedRail? Rail => FixedRails.FirstOrDefault(r => r.ElementName == Name);

        /// <summary>The key the collapse state is kept under: the fixed rail's name, else the playlist title.</summary>
        private string? RailKey => Rail?.ElementName ?? (string.IsNullOrWhiteSpace(MyTitle) ? null : "Playlist_" + MyTitle);

        /// <summary>
        /// Builds a header row over a body in which the list, empty text and loading ring share one
        /// cell, and UpdateState shows at most the relevant ones.
        /// </summary>
        private void InitializeComponent()
        {
            CollapseIcon = new FontIcon { FontSize = 12 };
            CollapseButton = NewIconButton(CollapseIcon);
            CollapseButton.Click += (s, e) =>
            {
                IsCollapsed = !IsCollapsed;
                SaveCollapsedState();
            };

            HeaderIcon = new PackIconMaterialDesign { FontSize = 20, VerticalAlignment = VerticalAlignment.Center };
            TitleText = new TextBlock
            {
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            CountText = new TextBlock { Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center };

            ViewAllButton = new HyperlinkButton { Command = ViewAllCommand, VerticalAlignment = VerticalAlignment.Center };
            ScrollLeftButton = NewIconButton(new FontIcon { Glyph = "\uE76B", FontSize = 12 });
            ScrollLeftButton.Command = ScrollCommand;
            ScrollLeftButton.CommandParameter = "Left";
            ScrollRightButton = NewIconButton(new FontIcon { Glyph = "\uE76C", FontSize = 12 });
            ScrollRightButton.Command = ScrollCommand;
            ScrollRightButton.CommandParameter = "Right";

            var header = new Grid { ColumnSpacing = 8, Padding = new Thickness(12, 8, 12, 4) };
            UIElement[] headerParts = { CollapseButton, HeaderIcon, TitleText, CountText, new Border(), ViewAllButton, ScrollLeftButton, ScrollRightButton };
            for (int i = 0; i < headerParts.Length; i++)
            {
                header.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = i == 4 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
                });
                Grid.SetColumn((FrameworkElement)headerParts[i], i);
                header.Children.Add(headerParts[i]);
            }

            ItemsList = new ListView
            {
                SelectionMode = ListViewSelectionMode.None,
                IsItemClickEnabled = true,
                Height = CardHeight + 16,
                Padding = new Thickness(8, 0, 8, 0),
                ItemsPanel = (ItemsPanelTemplate)XamlReader.Load(HorizontalPanelXaml),
                ItemContainerStyle = new Style(typeof(ListViewItem))
                {
                    Setters =
                    {
                        new Setter(Control.PaddingProperty, new Thickness(0)),
                        new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0)),
                        new Setter(FrameworkElement.MinWidthProperty, 0d)
                    }
                }
            };
            ScrollViewer.SetHorizontalScrollMode(ItemsList, ScrollMode.Enabled);
            ScrollViewer.SetHorizontalScrollBarVisibility(ItemsList, ScrollBarVisibility.Hidden);
            ScrollViewer.SetVerticalScrollMode(ItemsList, ScrollMode.Disabled);
            ScrollViewer.SetVerticalScrollBarVisibility(ItemsList, ScrollBarVisibility.Disabled);
            ItemsList.ItemClick += (s, e) =>
            {
                if (ItemClickCommand.CanExecute(e.ClickedItem))
                    ItemClickCommand.Execute(e.ClickedItem);
            };
            ItemsList.SizeChanged += (s, e) => UpdateScrollButtons();

            EmptyText = new TextBlock
            {
                Opacity = 0.6,
                Margin = new Thickness(16, 8, 16, 16),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            LoadingRing = new ProgressRing
            {
                Width = 32,
                Height = 32,
                Margin = new Thickness(16),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };

            Body = new Grid();
            Body.Children.Add(ItemsList);
            Body.Children.Add(EmptyText);
            Body.Children.Add(LoadingRing);

            var root = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(Body, 1);
            root.Children.Add(header);
            root.Children.Add(Body);
            Content = root;

            ApplyLocalization();
            UpdateIcon();
            UpdateState();
        }

        /// <summary>
        /// Produces a flat, transparent, borderless button used for collapse and both scroll
        /// arrows.
        /// </summary>
        private static Button NewIconButton(FontIcon icon) => new()
        {
            Content = icon,
            Padding = new Thickness(6),
            MinWidth = 0,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };

        /// <summary>Reapplies the localized labels (and a fixed rail's title) in the current language.</summary>
        public void ApplyLocalization()
        {
            // Only fixed rails get their title from localized resources; a playlist rail keeps the
            // MyTitle it was given.
            if (Rail is { } rail)
                MyTitle = rail.TitleKey.GetLocalized(rail.TitleFallback);

            ViewAllButton.Content = "Home_ViewAll".GetLocalized("View all");
            EmptyText.Text = "Home_NothingHereYet".GetLocalized("Nothing here yet");
            ToolTipService.SetToolTip(ScrollLeftButton, "Home_ScrollLeft".GetLocalized("Scroll left"));
            ToolTipService.SetToolTip(ScrollRightButton, "Home_ScrollRight".GetLocalized("Scroll right"));
            ToolTipService.SetToolTip(CollapseButton, IsCollapsed
                ? "Home_ExpandRail".GetLocalized("Expand")
                : "Home_CollapseRail".GetLocalized("Collapse"));
            UpdateIcon();
        }

        /// <summary>
        /// Runs on every load, not only the first, because Unloaded detaches the source and drops
        /// the scroll viewer.
        /// </summary>
        private void TrainView_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyLocalization();
            LoadCollapsedState();
            ObserveSource();
            // Changes made while the rail was unloaded were not followed.
            if (_itemsStale)
                RebuildItems();

            if (_scrollViewer == null)
            {
                // The ScrollViewer lives inside the ListView's template and is only in the visual
                // tree once the control is loaded, so it is looked up here rather than in the
                // constructor.
                _scrollViewer = FindDescendant<ScrollViewer>(ItemsList);
                if (_scrollViewer != null)
                {
                    _scrollViewer.ViewChanged += (s, args) => UpdateScrollButtons();
                    _scrollableWidthToken = _scrollViewer.RegisterPropertyChangedCallback(
                        ScrollViewer.ScrollableWidthProperty, (s, dp) => UpdateScrollButtons());
                }
            }
            UpdateScrollButtons();
        }

        /// <summary>
        /// Stops listening to the source so an unloaded rail does not keep rebuilding, and marks
        /// the cards stale so Loaded rebuilds them.
        /// </summary>
        private void TrainView_Unloaded(object sender, RoutedEventArgs e)
        {
            DetachSource();
            _itemsStale = true;
            if (_scrollViewer != null)
            {
                _scrollViewer.UnregisterPropertyChangedCallback(ScrollViewer.ScrollableWidthProperty, _scrollableWidthToken);
                _scrollViewer = null;
            }
        }

        // ---------- Items ----------

        /// <summary>Follows a new source: listens to it while the rail is loaded and builds its cards.</summary>
        private void AttachSource()
        {
            // Detach first so a replaced collection's handler is removed before the new one is
            // hooked; ObserveSource does nothing while unloaded.
            DetachSource();
            ObserveSource();
            RebuildItems();
        }

        private void ObserveSource()
        {
            // Requires being loaded and not already observing, so repeated calls never add the
            // handler twice.
            if (IsLoaded && _observedSource == null && MyItemsSource is INotifyCollectionChanged observable)
            {
                _observedSource = observable;
                _observedSource.CollectionChanged += Source_CollectionChanged;
            }
        }

        private void DetachSource()
        {
            if (_observedSource != null)
                _observedSource.CollectionChanged -= Source_CollectionChanged;
            _observedSource = null;
        }

        private void Source_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Collection events may come from a worker thread, and the cards must be changed on
            // the UI thread, so the change is applied directly or queued there.
            if (DispatcherQueue.HasThreadAccess)
                ApplyCollectionChange(sender, e);
            else
                DispatcherQueue.TryEnqueue(() => ApplyCollectionChange(sender, e));
        }

        private void ApplyCollectionChange(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Drops events, including queued ones, from a collection that is no longer the
            // observed one after a source switch or unload.
            if (!ReferenceEquals(sender, _observedSource)) return;
            var items = ItemsList.Items;
            // An add is applied in place only when its start index fits the cards; e.g. with 3
            // cards an add at index 3 appends, an add at index 5 falls through to a rebuild.
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null
                && e.NewStartingIndex >= 0 && e.NewStartingIndex <= items.Count)
            {
                int index = e.NewStartingIndex;
                foreach (var video in e.NewItems.OfType<Video>())
                    items.Insert(index++, NewCard(video));
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems != null
                && e.OldStartingIndex >= 0 && e.OldStartingIndex + e.OldItems.Count <= items.Count)
            {
                // Removing at the same index repeatedly works because later cards shift left; e.g.
                // two items from index 1 of five cards call RemoveAt(1) twice.
                for (int i = 0; i < e.OldItems.Count; i++)
                    items.RemoveAt(e.OldStartingIndex);
            }
            else
            {
                // Replace, Move, Reset and out-of-range indices all rebuild every card;
                // UpdateState runs inside RebuildItems, hence the early return.
                RebuildItems();
                return;
            }
            UpdateState();
        }

        /// <summary>One card per video of the source (the rails hold a few dozen items at most).</summary>
        private void RebuildItems()
        {
            // Non-Video entries in the source are skipped, and a source that is not enumerable
            // leaves the list empty.
            ItemsList.Items.Clear();
            if (MyItemsSource is IEnumerable source)
            {
                foreach (var video in source.OfType<Video>())
                    ItemsList.Items.Add(NewCard(video));
            }
            _itemsStale = false;
            UpdateState();
        }

        /// <summary>
        /// Sets the card's menu playlist: for a fixed rail its Playlist (only TrainFavorites has
        /// one), for a playlist rail its title, so a Library card gets null and a "Road" rail card
        /// gets "Road".
        /// </summary>
        private VideoTemplate NewCard(Video video) => new()
        {
            MyVideo = video,
            IgnoreCheckView = true,
            Width = CardWidth,
            Height = CardHeight,
            MenuPlaylist = Rail?.Playlist ?? (Rail == null ? MyTitle : null)
        };

        /// <summary>
        /// Reads the cards currently shown, so the play queue matches what the rail displays rather
        /// than the raw source.
        /// </summary>
        private List<Video> RailVideos() =>
            ItemsList.Items.OfType<VideoTemplate>().Select(card => card.MyVideo).OfType<Video>().ToList();

        // ---------- State ----------

        private void UpdateState()
        {
            // Guards against a property callback running before InitializeComponent has built the
            // controls.
            if (Body == null) return;
            int count = Math.Max(MyItemsCount, ItemsList.Items.Count);
            bool collapsed = IsCollapsed;

            CountText.Text = count > 0 ? count.ToString() : string.Empty;
            CollapseIcon.Glyph = collapsed ? "\uE76C" : "\uE70D";
            Body.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;

            // The loading ring and empty text are mutually exclusive, and both stay hidden once
            // any count is positive.
            bool loading = IsLoading && count == 0;
            LoadingRing.IsActive = loading;
            LoadingRing.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            EmptyText.Visibility = !IsLoading && count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The list itself depends only on real cards, so a positive MyItemsCount with no cards
            // shows neither list nor empty text.
            ItemsList.Visibility = ItemsList.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // View all needs a rail key, so a playlist rail with no title never offers it.
            ViewAllButton.Visibility = count > 0 && RailKey != null ? Visibility.Visible : Visibility.Collapsed;
            UpdateScrollButtons();
        }

        private void UpdateIcon()
        {
            // Called from property callbacks that can fire before the header icon exists.
            if (HeaderIcon == null) return;
            var glyph = CustomGlyph;
            // A fixed rail falls back to its own icon only while MyKind is left at None; an
            // explicit MyKind always wins over it, and CustomGlyph over both.
            var kind = MyKind == PackIconMaterialDesignKind.None && Rail is { } rail ? rail.Kind : MyKind;
            HeaderIcon.Glyph = !string.IsNullOrEmpty(glyph) ? glyph : PackIconMaterialDesign.Map(kind);
            // When neither the custom glyph nor the mapped kind yields a glyph, the icon is
            // collapsed instead of leaving an empty slot.
            HeaderIcon.Visibility = string.IsNullOrEmpty(HeaderIcon.Glyph) ? Visibility.Collapsed : Visibility.Visible;

            // A colour that does not parse clears the local foreground, so the icon reverts to the
            // inherited colour rather than keeping an older playlist colour.
            if (PlaylistColors.TryParseHex(CustomColorHex, out var brush))
                HeaderIcon.Foreground = brush;
            else
                HeaderIcon.ClearValue(IconElement.ForegroundProperty);
        }

        private void LoadCollapsedState()
        {
            var key = RailKey;
            // A rail with no key has nothing stored, and a key already read is not read again, so
            // a reload keeps the current state.
            if (key == null || key == _collapseStateKey) return;
            _collapseStateKey = key;
            // Only the exact stored text "True" collapses the rail; a missing or other value
            // leaves it expanded.
            IsCollapsed = AppSettings.Values.TryGetValue(CollapsedKeyPrefix + key, out var value)
                && value?.ToString() == "True";
        }

        private void SaveCollapsedState()
        {
            var key = RailKey;
            if (key != null)
                AppSettings.Values.SaveString(CollapsedKeyPrefix + key, IsCollapsed ? "True" : "False");
            ToolTipService.SetToolTip(CollapseButton, IsCollapsed
                ? "Home_ExpandRail".GetLocalized("Expand")
                : "Home_CollapseRail".GetLocalized("Collapse"));
        }

        // ---------- Commands ----------

        private void Scroll(object? parameter)
        {
            var viewer = _scrollViewer;
            if (viewer == null) return;
            // "Right" matches no string case and lands on the default of 1; numeric strings use
            // their sign, so "-3" gives -1 and "0" gives 0.
            int direction = parameter switch
            {
                string s when s.Equals("Left", StringComparison.OrdinalIgnoreCase) => -1,
                string s when double.TryParse(s, out var n) => Math.Sign(n),
                int n => Math.Sign(n),
                double n => Math.Sign(n),
                bool forward => forward ? 1 : -1,
                _ => 1
            };
            if (direction == 0) return;

            // Moves 80% of the visible width but never less than one card; e.g. a 1000-pixel
            // viewport steps 800, a 200-pixel one steps 220.
            double step = Math.Max(viewer.ViewportWidth * 0.8, CardWidth);
            // Clamped to the scrollable range; e.g. at offset 700 with 1200 scrollable, a right
            // step of 800 stops at 1200.
            double target = Math.Clamp(viewer.HorizontalOffset + direction * step, 0, viewer.ScrollableWidth);
            viewer.ChangeView(target, null, null, false);
        }

        private void UpdateScrollButtons()
        {
            if (ScrollLeftButton == null) return;
            var viewer = _scrollViewer;
            // ScrollableWidth above 1 means the cards overflow the viewport; the one-pixel margins
            // absorb fractional offsets.
            bool canScroll = viewer != null && !IsCollapsed && ItemsList.Items.Count > 0 && viewer.ScrollableWidth > 1;
            var visibility = canScroll ? Visibility.Visible : Visibility.Collapsed;
            ScrollLeftButton.Visibility = visibility;
            ScrollRightButton.Visibility = visibility;
            if (canScroll)
            {
                ScrollLeftButton.IsEnabled = viewer!.HorizontalOffset > 1;
                ScrollRightButton.IsEnabled = viewer.HorizontalOffset < viewer.ScrollableWidth - 1;
            }
        }

        private void ViewAll()
        {
            // Without a shell page or its navigation view, View all does nothing.
            var nav = ShellPage.Current?.ViewModel?.NavigationView;
            if (nav == null) return;
            // Footer items are searched only when the main menu has no match.
            var item = FindPaneItem(nav.MenuItems) ?? FindPaneItem(nav.FooterMenuItems);
            // Setting SelectedItem raises no ItemInvoked: open the item's page as invoking it does
            // (the shell then selects the item for the page shown).
            if (item != null)
                ViewModels.ShellViewModel.OpenPaneItem(item);
        }

        /// <summary>The rail's item in the navigation pane: by x:Name for a fixed rail, by playlist name otherwise.</summary>
        private NavigationViewItem? FindPaneItem(IList<object> items)
        {
            var rail = Rail;
            var title = MyTitle;
            foreach (var item in items.OfType<NavigationViewItem>())
            {
                // A fixed rail takes the first visible item whose name is in its list, so
                // TrainHistory uses whichever of its two entries is shown; a playlist rail matches
                // Tag or Content against its title, ignoring case.
                bool match = rail != null
                    ? rail.PaneItemNames.Contains(item.Name) && item.Visibility == Visibility.Visible
                    : !string.IsNullOrEmpty(title)
                      && (string.Equals(item.Tag as string, title, StringComparison.OrdinalIgnoreCase)
                          || string.Equals(item.Content as string, title, StringComparison.OrdinalIgnoreCase));
                if (match)
                    return item;
                // Searches nested menu items depth-first, so a match inside a group is found too.
                if (FindPaneItem(item.MenuItems) is { } inner)
                    return inner;
            }
            return null;
        }

        /// <summary>
        /// Plays a rail item: songs and web items through the music player (the rail's playable items as the
        /// queue), images in the viewer, videos in the player page.
        /// </summary>
        private Task OpenItemAsync(object? parameter) => OpenVideoAsync(parameter, RailVideos, MyTitle);

        /// <summary>
        /// Opens a clicked item (a Video or its card): audio and web items play as a queue of the
        /// list's audio and web items on the music page; an image or a video opens in the player page,
        /// whose playlist is the list's local items.
        /// </summary>
        internal static async Task OpenVideoAsync(object? parameter, Func<IEnumerable<Video>> listVideos, string listLabel)
        {
            // Accepts either a Video or its card; anything else, or a video without a path, does
            // nothing.
            var video = parameter as Video ?? (parameter as VideoTemplate)?.MyVideo;
            if (string.IsNullOrEmpty(video?.Path)) return;

            try
            {
                if (video.IsAudio || video.IsWebItem)
                {
                    // From the clicked track on; a running queue asks whether to add to it or replace it.
                    var queue = listVideos().Where(v => v.IsAudio || v.IsWebItem).ToList();
                    // The queue starts at the clicked track; IndexOf gives -1 when it is absent,
                    // and Math.Max turns that into 0 so the whole list plays.
                    await MusicQueueLauncher.PlayOrAddAsync(queue.Skip(Math.Max(0, queue.IndexOf(video))), listLabel,
                        WindowHelper.MainWindow?.Content?.XamlRoot);
                    NavigationService.Navigate(typeof(MusicPage));
                    return;
                }

                // Videos and images play in the player page with the list's local items around them.
                var file = await video.EnsureStorageFileAsync();
                // A video or image whose file cannot be resolved is not opened.
                if (file == null) return;
                await MediaHelper.MyMediaPlayer.SetNewSource(listVideos(), video);
                // Navigates only when the player page is not already showing, so a click there
                // replaces the source without a new page.
                if (NavigationService.Frame?.Content is not PlayerPage)
                    NavigationService.Navigate(typeof(PlayerPage), null, new SuppressNavigationTransitionInfo());
                // Images do not wait for the media resources; videos wait before the pending
                // playback is applied.
                if (!video.IsImage) await MediaResources.WaitUntilReadyAsync();
                await MediaHelper.MyMediaPlayer.ApplyPendingVlcPlayback();
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so a failed open leaves the current page
                // as it is.
                StartupDiagnostics.Log("TrainView: opening a rail item failed", ex);
            }
        }

        /// <summary>
        /// Depth-first search that returns the first T met in tree order, or null when there is
        /// none.
        /// </summary>
        private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T match)
                    return match;
                if (FindDescendant<T>(child) is { } deeper)
                    return deeper;
            }
            return null;
        }
    }
}
