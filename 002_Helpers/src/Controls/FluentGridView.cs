/*
 * Builds its entire visual tree in code during construction, then keeps it in step through
 * dependency properties whose change callbacks each rerun one Update method. Items, templates and
 * sizes are passed straight on to the inner AdaptiveGridView. The layout (grid or list) and the
 * sort mode and direction live in plain properties that change only through SetListView and
 * SetSort; SetSort then raises SortChanged for the page to act on. While loaded with the slider
 * shown, the control listens to the static ThumbnailSizeHelper, so a size chosen anywhere resizes
 * its items; Unloaded detaches that listener again.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using VallaTix.Helpers;
using System;
using System.Linq;
using System.Windows.Input;

namespace VallaTix.Controls
{
    /// <summary>
    /// A titled, searchable grid of items: header (icon, title, count, custom header and view controls,
    /// sort, grid/list toggle, restore, thumbnail size, search box) above an <see cref="AdaptiveGridView"/>,
    /// with a loading ring and an empty text. Its XAML is not in the sources, so it is built in code.
    /// The page that uses it filters on <see cref="SearchBox"/> and reorders on <see cref="SortChanged"/>.
    /// </summary>
    public sealed partial class FluentGridView : UserControl
    {
        /// <summary>
        /// IsLoading and ItemsCount both rerun UpdateState. Together they decide whether the
        /// loading ring, the empty text or neither is visible.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty = Register(nameof(IsLoading), typeof(bool), false, g => g.UpdateState());
        public static readonly DependencyProperty ShowThumbnailSizeControlProperty = Register(nameof(ShowThumbnailSizeControl), typeof(bool), false, g => g.UpdateThumbnailSizeControl());
        public static readonly DependencyProperty MyItemsSourceProperty = Register(nameof(MyItemsSource), typeof(object), null, g => g.UpdateItemsSource());
        public static readonly DependencyProperty MyTitleProperty = Register(nameof(MyTitle), typeof(string), null, g => g.UpdateTitle());
        /// <summary>
        /// The desired width and item height apply only in grid layout; in list layout
        /// UpdateItemSize replaces both values.
        /// </summary>
        public static readonly DependencyProperty MyDesiredWidthProperty = Register(nameof(MyDesiredWidth), typeof(double), 250d, g => g.UpdateItemSize());
        public static readonly DependencyProperty MyItemHeightProperty = Register(nameof(MyItemHeight), typeof(double), 200d, g => g.UpdateItemSize());
        public static readonly DependencyProperty MyItemTemplateProperty = Register(nameof(MyItemTemplate), typeof(DataTemplate), null, g => g.MyGridView.ItemTemplate = g.MyItemTemplate);
        public static readonly DependencyProperty MyItemTemplateSelectorProperty = Register(nameof(MyItemTemplateSelector), typeof(DataTemplateSelector), null, g => g.MyGridView.ItemTemplateSelector = g.MyItemTemplateSelector);
        public static readonly DependencyProperty MyCustomHeaderProperty = Register(nameof(MyCustomHeader), typeof(object), null, g => g.CustomHeaderPresenter.Content = g.MyCustomHeader);
        public static readonly DependencyProperty MyCustomHeaderIconProperty = Register(nameof(MyCustomHeaderIcon), typeof(object), null, g => g.HeaderIconPresenter.Content = g.MyCustomHeaderIcon);
        public static readonly DependencyProperty MyCustomViewControlsProperty = Register(nameof(MyCustomViewControls), typeof(object), null, g => g.ViewControlsPresenter.Content = g.MyCustomViewControls);
        /// <summary>
        /// A total the page may report apart from the items actually in the grid. UpdateState
        /// displays whichever of the two is larger.
        /// </summary>
        public static readonly DependencyProperty ItemsCountProperty = Register(nameof(ItemsCount), typeof(int), 0, g => g.UpdateState());
        /// <summary>
        /// Changing any of these three rebuilds the grid's source, switching between MyItemsSource
        /// and a grouped view of GroupedItemsSource.
        /// </summary>
        public static readonly DependencyProperty IsGroupedProperty = Register(nameof(IsGrouped), typeof(bool), false, g => g.UpdateItemsSource());
        public static readonly DependencyProperty GroupedItemsSourceProperty = Register(nameof(GroupedItemsSource), typeof(object), null, g => g.UpdateItemsSource());
        public static readonly DependencyProperty GroupedItemTemplateProperty = Register(nameof(GroupedItemTemplate), typeof(DataTemplate), null, g => g.UpdateItemsSource());
        public static readonly DependencyProperty ShowViewToggleProperty = Register(nameof(ShowViewToggle), typeof(bool), false, g => g.UpdateToolbar());
        public static readonly DependencyProperty ShowSortControlsProperty = Register(nameof(ShowSortControls), typeof(bool), false, g => g.UpdateToolbar());
        public static readonly DependencyProperty ShowRestoreViewButtonProperty = Register(nameof(ShowRestoreViewButton), typeof(bool), false, g => g.UpdateToolbar());
        public static readonly DependencyProperty IsTitleEditableProperty = Register(nameof(IsTitleEditable), typeof(bool), false, g => g.UpdateTitle());
        /// <summary>
        /// A null or empty array makes BuildSortMenu use DefaultSortModes instead.
        /// </summary>
        public static readonly DependencyProperty AvailableSortModesProperty = Register(nameof(AvailableSortModes), typeof(SortMode[]), null, g => g.BuildSortMenu());

        /// <summary>Height of an item while the list layout is shown.</summary>
        private const double ListItemHeight = 72;

        /// <summary>
        /// Custom is not in this list, so the custom-order entry appears only when a page includes
        /// it in AvailableSortModes.
        /// </summary>
        private static readonly SortMode[] DefaultSortModes =
            { SortMode.Default, SortMode.Added, SortMode.Name, SortMode.Date, SortMode.Type };

        /// <summary>
        /// The header parts below are created once by InitializeComponent; after that they are only
        /// updated.
        /// </summary>
        private ContentPresenter HeaderIconPresenter;
        private TextBlock TitleText;
        private TextBlock CountText;
        private ContentPresenter CustomHeaderPresenter;
        private ContentPresenter ViewControlsPresenter;
        private DropDownButton SortButton;
        private TextBlock SortButtonText;
        private MenuFlyout SortMenu;
        private Button ToggleViewButton;
        private FontIcon ToggleViewIcon;
        private Button RestoreViewButton;
        private Slider ThumbnailSizeSlider;
        private TextBlock EmptyText;
        private ProgressRing LoadingRing;

        /// <summary>
        /// Tracks whether the handler is attached to the static SizeLevelChanged event, so
        /// SubscribeThumbnailSize never adds it twice or removes it when it was never added.
        /// </summary>
        private bool _thumbnailSizeSubscribed;

        /// <summary>The FluentGridView on screen now (the last one loaded), for diagnostics.</summary>
        public static FluentGridView? ActiveInstance { get; private set; }

        /// <summary>The search box; the page filters its items on TextChanged.</summary>
        public AutoSuggestBox SearchBox { get; private set; }

        /// <summary>The grid showing the items.</summary>
        public AdaptiveGridView MyGridView { get; private set; }

        /// <summary>How many item containers the grid holds now.</summary>
        public int RealizedContainerCount => MyGridView.ItemsPanelRoot?.Children.Count ?? 0;

        /// <summary>The grid's vertical scroll position.</summary>
        public double ScrollOffset => MyGridView.ScrollHost?.VerticalOffset ?? 0;

        /// <summary>Switches between the grid and the list layout.</summary>
        public ICommand ToggleViewCommand { get; }

        /// <summary>
        /// Changed only through SetSort; BuildSortMenu checks the menu item that matches it.
        /// </summary>
        public SortMode SortMode { get; private set; } = SortMode.Default;

        public SortDirection SortDirection { get; private set; } = SortDirection.Ascending;

        /// <summary>True while the items are shown as a one-column list.</summary>
        public bool IsListView { get; private set; }

        /// <summary>Raised when the user picks another sort order.</summary>
        public event EventHandler<SortChangedEventArgs>? SortChanged;

        public bool IsLoading { get => (bool)GetValue(IsLoadingProperty); set => SetValue(IsLoadingProperty, value); }
        public bool ShowThumbnailSizeControl { get => (bool)GetValue(ShowThumbnailSizeControlProperty); set => SetValue(ShowThumbnailSizeControlProperty, value); }
        public object MyItemsSource { get => GetValue(MyItemsSourceProperty); set => SetValue(MyItemsSourceProperty, value); }
        public string MyTitle { get => (string)GetValue(MyTitleProperty); set => SetValue(MyTitleProperty, value); }
        public double MyDesiredWidth { get => (double)GetValue(MyDesiredWidthProperty); set => SetValue(MyDesiredWidthProperty, value); }
        public double MyItemHeight { get => (double)GetValue(MyItemHeightProperty); set => SetValue(MyItemHeightProperty, value); }
        public DataTemplate MyItemTemplate { get => (DataTemplate)GetValue(MyItemTemplateProperty); set => SetValue(MyItemTemplateProperty, value); }
        public DataTemplateSelector MyItemTemplateSelector { get => (DataTemplateSelector)GetValue(MyItemTemplateSelectorProperty); set => SetValue(MyItemTemplateSelectorProperty, value); }
        public object MyCustomHeader { get => GetValue(MyCustomHeaderProperty); set => SetValue(MyCustomHeaderProperty, value); }
        public object MyCustomHeaderIcon { get => GetValue(MyCustomHeaderIconProperty); set => SetValue(MyCustomHeaderIconProperty, value); }
        public object MyCustomViewControls { get => GetValue(MyCustomViewControlsProperty); set => SetValue(MyCustomViewControlsProperty, value); }
        public int ItemsCount { get => (int)GetValue(ItemsCountProperty); set => SetValue(ItemsCountProperty, value); }
        public bool IsGrouped { get => (bool)GetValue(IsGroupedProperty); set => SetValue(IsGroupedProperty, value); }
        public object GroupedItemsSource { get => GetValue(GroupedItemsSourceProperty); set => SetValue(GroupedItemsSourceProperty, value); }
        public DataTemplate GroupedItemTemplate { get => (DataTemplate)GetValue(GroupedItemTemplateProperty); set => SetValue(GroupedItemTemplateProperty, value); }
        public bool ShowViewToggle { get => (bool)GetValue(ShowViewToggleProperty); set => SetValue(ShowViewToggleProperty, value); }
        public bool ShowSortControls { get => (bool)GetValue(ShowSortControlsProperty); set => SetValue(ShowSortControlsProperty, value); }
        public bool ShowRestoreViewButton { get => (bool)GetValue(ShowRestoreViewButtonProperty); set => SetValue(ShowRestoreViewButtonProperty, value); }
        public bool IsTitleEditable { get => (bool)GetValue(IsTitleEditableProperty); set => SetValue(IsTitleEditableProperty, value); }
        public SortMode[] AvailableSortModes { get => (SortMode[])GetValue(AvailableSortModesProperty); set => SetValue(AvailableSortModesProperty, value); }

        public FluentGridView()
        {
            // Created before InitializeComponent because InitializeComponent assigns it to
            // ToggleViewButton.
            ToggleViewCommand = new RelayCommand(() => SetListView(!IsListView));
            InitializeComponent();
            // Loaded can fire again after Unloaded when the control returns to the tree, so the
            // thumbnail subscription is restored here each time.
            Loaded += (s, e) =>
            {
                ActiveInstance = this;
                UpdateThumbnailSizeControl();
            };
            Unloaded += (s, e) =>
            {
                // Clears the static reference only when no other instance has loaded and taken it
                // over in the meantime.
                if (ReferenceEquals(ActiveInstance, this))
                    ActiveInstance = null;
                // Detaching from the static event stops ThumbnailSizeHelper from keeping this
                // control reachable after it leaves the tree.
                SubscribeThumbnailSize(false);
            };
        }

        /// <summary>
        /// Every property callback goes through this wrapper and is skipped while MyGridView is
        /// still null, that is, until InitializeComponent has created the grid.
        /// </summary>
        private static DependencyProperty Register(string name, Type type, object? defaultValue, Action<FluentGridView> changed) =>
            DependencyProperty.Register(name, type, typeof(FluentGridView),
                new PropertyMetadata(defaultValue, (d, e) => { if (d is FluentGridView g && g.MyGridView != null) changed(g); }));

        /// <summary>
        /// The header grid gets one column per part, in the order of the parts array; every column
        /// is Auto-sized except the custom header's, which takes the remaining width. The grid, the
        /// empty text and the loading ring share the root's second row and overlap; UpdateState
        /// decides which of the last two is visible. The calls at the end apply every property's
        /// current value once, because the callbacks were skipped while the tree was being built.
        /// </summary>
        private void InitializeComponent()
        {
            HeaderIconPresenter = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center };
            TitleText = new TextBlock
            {
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            CountText = new TextBlock { Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center };
            CustomHeaderPresenter = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center };
            ViewControlsPresenter = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center };

            SortMenu = new MenuFlyout();
            SortButtonText = new TextBlock();
            SortButton = new DropDownButton { Content = SortButtonText, Flyout = SortMenu, VerticalAlignment = VerticalAlignment.Center };
            ToggleViewIcon = new FontIcon { FontSize = 14 };
            ToggleViewButton = new Button { Content = ToggleViewIcon, Command = ToggleViewCommand, VerticalAlignment = VerticalAlignment.Center };
            RestoreViewButton = new Button { Content = new FontIcon { Glyph = "\uE777", FontSize = 14 }, VerticalAlignment = VerticalAlignment.Center };
            RestoreViewButton.Click += (s, e) => RestoreView();
            ThumbnailSizeSlider = new Slider
            {
                Width = 120,
                Minimum = 0,
                Maximum = Enum.GetValues<ThumbnailSizeLevel>().Length - 1,
                StepFrequency = 1,
                SnapsTo = Microsoft.UI.Xaml.Controls.Primitives.SliderSnapsTo.StepValues,
                VerticalAlignment = VerticalAlignment.Center
            };
            ThumbnailSizeSlider.ValueChanged += ThumbnailSizeSlider_ValueChanged;

            SearchBox = new AutoSuggestBox
            {
                Width = 240,
                QueryIcon = new SymbolIcon(Symbol.Find),
                VerticalAlignment = VerticalAlignment.Center
            };

            var header = new Grid { ColumnSpacing = 8, Padding = new Thickness(12, 8, 12, 8) };
            FrameworkElement[] parts =
            {
                HeaderIconPresenter, TitleText, CountText, CustomHeaderPresenter, ViewControlsPresenter,
                SortButton, ToggleViewButton, RestoreViewButton, ThumbnailSizeSlider, SearchBox
            };
            for (int i = 0; i < parts.Length; i++)
            {
                // The custom header takes the free space between the title and the tools.
                header.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = ReferenceEquals(parts[i], CustomHeaderPresenter) ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
                });
                Grid.SetColumn(parts[i], i);
                header.Children.Add(parts[i]);
            }

            MyGridView = new AdaptiveGridView
            {
                SelectionMode = ListViewSelectionMode.None,
                Padding = new Thickness(8, 0, 8, 8),
                DesiredWidth = MyDesiredWidth,
                ItemHeight = MyItemHeight
            };
            MyGridView.Items.VectorChanged += (s, e) => UpdateState();

            EmptyText = new TextBlock
            {
                Opacity = 0.6,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            LoadingRing = new ProgressRing
            {
                Width = 48,
                Height = 48,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            foreach (var body in new FrameworkElement[] { MyGridView, EmptyText, LoadingRing })
            {
                Grid.SetRow(body, 1);
                root.Children.Add(body);
            }
            root.Children.Add(header);
            Content = root;

            ApplyLocalization();
            BuildSortMenu();
            UpdateTitle();
            UpdateToolbar();
            UpdateThumbnailSizeControl();
            UpdateState();
        }

        /// <summary>Reapplies the localized labels in the current language.</summary>
        public void ApplyLocalization()
        {
            SearchBox.PlaceholderText = "Search".GetLocalized("Search");
            EmptyText.Text = "Home_NothingHereYet".GetLocalized("Nothing here yet");
            ToolTipService.SetToolTip(RestoreViewButton, "FluentGrid_RestoreView".GetLocalized("Restore the default view"));
            ToolTipService.SetToolTip(ThumbnailSizeSlider, "FluentGrid_ThumbnailSize".GetLocalized("Thumbnail size"));
            // Runs both from InitializeComponent and on a later language switch. The toggle
            // tooltip and every sort label are rebuilt because they too are localized text.
            UpdateToggleViewButton();
            BuildSortMenu();
        }

        // ---------- Items ----------

        private void UpdateItemsSource()
        {
            // Cleared first so that moving between grouped and flat sources never leaves a stale
            // group header style behind.
            MyGridView.GroupStyle.Clear();
            if (IsGrouped && GroupedItemsSource != null)
            {
                // Every group object must expose its items through a Videos property. The grid
                // binds to the grouped view, not to the source itself.
                var view = new CollectionViewSource { IsSourceGrouped = true, ItemsPath = new PropertyPath(nameof(Models.VideoGroup.Videos)), Source = GroupedItemsSource };
                // HidesIfEmpty hides the header of a group that has no items.
                MyGridView.GroupStyle.Add(new GroupStyle { HeaderTemplate = GroupedItemTemplate, HidesIfEmpty = true });
                MyGridView.ItemsSource = view.View;
            }
            else
            {
                // This branch also runs when IsGrouped is true but GroupedItemsSource is still
                // null.
                MyGridView.ItemsSource = MyItemsSource;
            }
            UpdateState();
        }

        private void UpdateItemSize()
        {
            // An infinite desired width gives the AdaptiveGridView a single column, because width
            // divided by infinity is 0 and is raised to 1; each item then spans the full width. In
            // grid layout, 1016 available pixels with a desired width of 250 give floor(4.06) = 4
            // columns of 254 pixels each.
            MyGridView.DesiredWidth = IsListView ? double.PositiveInfinity : MyDesiredWidth;
            MyGridView.ItemHeight = IsListView ? ListItemHeight : MyItemHeight;
        }

        private void UpdateState()
        {
            // For example, ItemsCount 500 with 40 items in the grid shows 500, and ItemsCount 0
            // with 12 items shows 12. A count of zero leaves the count text blank.
            int count = Math.Max(ItemsCount, MyGridView.Items.Count);
            CountText.Text = count > 0 ? count.ToString() : string.Empty;
            bool loading = IsLoading;
            LoadingRing.IsActive = loading;
            LoadingRing.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            // The empty text appears only when nothing is loading, so a list still being filled
            // shows the ring rather than the empty message.
            EmptyText.Visibility = !loading && count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---------- Title ----------

        private void UpdateTitle()
        {
            TitleText.Text = MyTitle ?? string.Empty;
        }

        // ---------- Toolbar ----------

        private void UpdateToolbar()
        {
            // Each Show flag only collapses its button; the sort state and the toggle command stay
            // as they are.
            SortButton.Visibility = ShowSortControls ? Visibility.Visible : Visibility.Collapsed;
            ToggleViewButton.Visibility = ShowViewToggle ? Visibility.Visible : Visibility.Collapsed;
            RestoreViewButton.Visibility = ShowRestoreViewButton ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateToggleViewButton()
        {
            // The icon shows the layout the button switches to.
            ToggleViewIcon.Glyph = IsListView ? "\uF0E2" : "\uE8FD";
            // Called on every layout change and again by ApplyLocalization, so the tooltip follows
            // both the layout and the language.
            ToolTipService.SetToolTip(ToggleViewButton, IsListView
                ? "FluentGrid_ShowGrid".GetLocalized("Show as grid")
                : "FluentGrid_ShowList".GetLocalized("Show as list"));
        }

        private void SetListView(bool listView)
        {
            // Returning early leaves the sizes and the icon untouched when the requested layout is
            // already shown.
            if (IsListView == listView) return;
            IsListView = listView;
            UpdateItemSize();
            UpdateToggleViewButton();
        }

        private void RestoreView()
        {
            // Both calls return early when nothing changes, so restoring a view that is already
            // the default raises no SortChanged.
            SetListView(false);
            SetSort(SortMode.Default, SortDirection.Ascending);
        }

        /// <summary>
        /// Default, and any mode not listed here, share the last label.
        /// </summary>
        private static string SortModeLabel(SortMode mode) => mode switch
        {
            SortMode.Added => "Sort_Added".GetLocalized("Date added"),
            SortMode.Name => "Sort_Name".GetLocalized("Name"),
            SortMode.Date => "Sort_Date".GetLocalized("Date modified"),
            SortMode.Type => "Sort_Type".GetLocalized("Type"),
            SortMode.Custom => "Sort_Custom".GetLocalized("Custom order"),
            _ => "Sort_Default".GetLocalized("Default order")
        };

        /// <summary>One radio item per available sort mode, then the two directions.</summary>
        private void BuildSortMenu()
        {
            if (SortMenu == null) return;
            SortMenu.Items.Clear();
            var modes = AvailableSortModes is { Length: > 0 } available ? available : DefaultSortModes;
            // Distinct keeps a mode listed twice from producing two items. The GroupName makes the
            // mode items mutually exclusive, separate from the direction items below.
            foreach (var mode in modes.Distinct())
            {
                var item = new RadioMenuFlyoutItem { Text = SortModeLabel(mode), GroupName = "SortMode", IsChecked = mode == SortMode };
                // Each item captures its own mode, while SortDirection is read at click time, so
                // picking a new mode keeps the current direction.
                item.Click += (s, e) => SetSort(mode, SortDirection);
                SortMenu.Items.Add(item);
            }
            SortMenu.Items.Add(new MenuFlyoutSeparator());
            foreach (var direction in new[] { SortDirection.Ascending, SortDirection.Descending })
            {
                var item = new RadioMenuFlyoutItem
                {
                    Text = direction == SortDirection.Ascending
                        ? "Sort_Ascending".GetLocalized("Ascending")
                        : "Sort_Descending".GetLocalized("Descending"),
                    GroupName = "SortDirection",
                    IsChecked = direction == SortDirection
                };
                // The opposite case: the direction is captured per item and the current SortMode
                // is read at click time.
                item.Click += (s, e) => SetSort(SortMode, direction);
                SortMenu.Items.Add(item);
            }
            // The whole menu is rebuilt on every change, so the checked items and the button label
            // always match SortMode and SortDirection.
            SortButtonText.Text = SortModeLabel(SortMode);
        }

        private void SetSort(SortMode mode, SortDirection direction)
        {
            // Picking the item that is already checked therefore raises nothing and leaves the
            // menu as it is.
            if (mode == SortMode && direction == SortDirection) return;
            SortMode = mode;
            SortDirection = direction;
            BuildSortMenu();
            // Handlers receive the new mode and direction; this control reorders nothing itself.
            SortChanged?.Invoke(this, new SortChangedEventArgs { Mode = mode, Direction = direction });
        }

        // ---------- Thumbnail size ----------

        private void UpdateThumbnailSizeControl()
        {
            bool show = ShowThumbnailSizeControl;
            ThumbnailSizeSlider.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // Subscribes only while loaded. If this runs before Loaded, the Loaded handler calls
            // it again and the subscription happens then.
            SubscribeThumbnailSize(show && IsLoaded);
            if (show)
                ApplyThumbnailSize();
        }

        private void SubscribeThumbnailSize(bool subscribe)
        {
            if (subscribe == _thumbnailSizeSubscribed) return;
            _thumbnailSizeSubscribed = subscribe;
            if (subscribe)
                ThumbnailSizeHelper.SizeLevelChanged += OnThumbnailSizeLevelChanged;
            else
                ThumbnailSizeHelper.SizeLevelChanged -= OnThumbnailSizeLevelChanged;
        }

        /// <summary>
        /// Runs ApplyThumbnailSize on this control's dispatcher queue instead of inside the
        /// raiser's call; when DispatcherQueue is null, nothing happens.
        /// </summary>
        private void OnThumbnailSizeLevelChanged() => DispatcherQueue?.TryEnqueue(ApplyThumbnailSize);

        /// <summary>Sizes the items after the thumbnail size chosen in the settings.</summary>
        private void ApplyThumbnailSize()
        {
            if (!ShowThumbnailSizeControl) return;
            // Setting the slider raises ValueChanged again, but the level read back then equals
            // CurrentLevel, so SetLevel is not called a second time.
            ThumbnailSizeSlider.Value = (int)ThumbnailSizeHelper.CurrentLevel;
            // Assigning these two runs UpdateItemSize through their callbacks, which passes the
            // new sizes to the grid; in list layout the list sizes stay in force.
            MyDesiredWidth = ThumbnailSizeHelper.DesiredWidth;
            MyItemHeight = ThumbnailSizeHelper.ItemHeight;
        }

        private void ThumbnailSizeSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
        {
            // Ignores slider changes while the slider is hidden.
            if (!ShowThumbnailSizeControl) return;
            // The slider runs from 0 to the number of ThumbnailSizeLevel values minus one, in
            // steps of 1. The value is rounded before the cast so a fractional value still maps to
            // a whole level.
            var level = (ThumbnailSizeLevel)(int)Math.Round(e.NewValue);
            if (level != ThumbnailSizeHelper.CurrentLevel)
                ThumbnailSizeHelper.SetLevel(level);
            // Applied even when the level did not change, so the items and the slider stay in step
            // right away.
            ApplyThumbnailSize();
        }
    }
}
