using System;
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace VallaTix.Controls
{
    /// <summary>
    /// A GridView whose items share the available width: as many columns as <see cref="DesiredWidth"/>
    /// allows, each <see cref="ItemWidth"/> wide, applied through its ItemsWrapGrid panel. It keeps
    /// GridView's default style, so it needs no template of its own.
    /// </summary>
    public class AdaptiveGridView : GridView
    {
        public static readonly DependencyProperty DesiredWidthProperty =
            DependencyProperty.Register(nameof(DesiredWidth), typeof(double), typeof(AdaptiveGridView),
                new PropertyMetadata(double.NaN, OnLayoutPropertyChanged));

        public static readonly DependencyProperty ItemHeightProperty =
            DependencyProperty.Register(nameof(ItemHeight), typeof(double), typeof(AdaptiveGridView),
                new PropertyMetadata(double.NaN, OnItemSizeChanged));

        public static readonly DependencyProperty ItemWidthProperty =
            DependencyProperty.Register(nameof(ItemWidth), typeof(double), typeof(AdaptiveGridView),
                new PropertyMetadata(double.NaN, OnItemSizeChanged));

        public static readonly DependencyProperty StretchContentForSingleRowProperty =
            DependencyProperty.Register(nameof(StretchContentForSingleRow), typeof(bool), typeof(AdaptiveGridView),
                new PropertyMetadata(true, OnLayoutPropertyChanged));

        public static readonly DependencyProperty OneRowModeEnabledProperty =
            DependencyProperty.Register(nameof(OneRowModeEnabled), typeof(bool), typeof(AdaptiveGridView),
                new PropertyMetadata(false, OnOneRowModeChanged));

        public static readonly DependencyProperty ItemClickCommandProperty =
            DependencyProperty.Register(nameof(ItemClickCommand), typeof(ICommand), typeof(AdaptiveGridView),
                new PropertyMetadata(null, OnItemClickCommandChanged));

        /// <summary>The width an item would like; the real width is the available width shared by the columns that fit.</summary>
        public double DesiredWidth
        {
            get => (double)GetValue(DesiredWidthProperty);
            set => SetValue(DesiredWidthProperty, value);
        }

        /// <summary>The height of every item (NaN: as tall as the first item).</summary>
        public double ItemHeight
        {
            get => (double)GetValue(ItemHeightProperty);
            set => SetValue(ItemHeightProperty, value);
        }

        /// <summary>The width every item gets, worked out from the available width and <see cref="DesiredWidth"/>.</summary>
        public double ItemWidth
        {
            get => (double)GetValue(ItemWidthProperty);
            set => SetValue(ItemWidthProperty, value);
        }

        /// <summary>When fewer items than columns are shown, they stretch to fill the row.</summary>
        public bool StretchContentForSingleRow
        {
            get => (bool)GetValue(StretchContentForSingleRowProperty);
            set => SetValue(StretchContentForSingleRowProperty, value);
        }

        /// <summary>Shows the items in one horizontally scrolling row.</summary>
        public bool OneRowModeEnabled
        {
            get => (bool)GetValue(OneRowModeEnabledProperty);
            set => SetValue(OneRowModeEnabledProperty, value);
        }

        /// <summary>Invoked with the clicked item.</summary>
        public ICommand ItemClickCommand
        {
            get => (ICommand)GetValue(ItemClickCommandProperty);
            set => SetValue(ItemClickCommandProperty, value);
        }

        private bool _oneRowApplied;

        /// <summary>The ScrollViewer of the GridView template, once the template is applied.</summary>
        internal ScrollViewer? ScrollHost { get; private set; }

        public AdaptiveGridView()
        {
            SizeChanged += (s, e) =>
            {
                if (e.NewSize.Width != e.PreviousSize.Width)
                    RecalculateLayout(e.NewSize.Width);
            };
            Loaded += (s, e) =>
            {
                ApplyOneRowMode();
                RecalculateLayout(ActualWidth);
            };
            ItemClick += AdaptiveGridView_ItemClick;
            Items.VectorChanged += (s, e) =>
            {
                if (StretchContentForSingleRow)
                    RecalculateLayout(ActualWidth);
            };
        }

        protected override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            ScrollHost = GetTemplateChild("ScrollViewer") as ScrollViewer;
        }

        /// <summary>Works the item width out again from the current width (after the control was hidden or resized while away).</summary>
        public void RefreshLayout()
        {
            RecalculateLayout(ActualWidth);
            ApplyItemSize();
        }

        /// <summary>Number of columns for <paramref name="width"/>: max(1, floor(width / DesiredWidth)), fewer when the row is stretched over fewer items.</summary>
        internal static int CalculateColumns(double width, double desiredWidth, int itemCount, bool stretchSingleRow)
        {
            var columns = Math.Max(1, (int)Math.Floor(width / desiredWidth));
            if (stretchSingleRow && itemCount > 0 && itemCount < columns)
                columns = itemCount;
            return columns;
        }

        private void RecalculateLayout(double width)
        {
            width -= Padding.Left + Padding.Right;
            if (width <= 0 || double.IsNaN(width))
                return;

            var desired = DesiredWidth;
            if (double.IsNaN(desired) || desired <= 0)
            {
                ApplyItemSize();
                return;
            }

            var columns = CalculateColumns(width, desired, Items.Count, StretchContentForSingleRow && !OneRowModeEnabled);
            // Floored so that rounding never pushes the last column onto the next row.
            var itemWidth = Math.Floor(width / columns);
            if (itemWidth != ItemWidth)
                ItemWidth = itemWidth;
            else
                ApplyItemSize();
        }

        private void ApplyItemSize()
        {
            if (ItemsPanelRoot is ItemsWrapGrid wrap)
            {
                wrap.ItemWidth = ItemWidth;
                wrap.ItemHeight = ItemHeight;
            }
            if (OneRowModeEnabled && !double.IsNaN(ItemHeight))
                MaxHeight = ItemHeight + Padding.Top + Padding.Bottom;
        }

        private void ApplyOneRowMode()
        {
            var oneRow = OneRowModeEnabled;
            if (!oneRow && !_oneRowApplied)
                return;

            if (ItemsPanelRoot is ItemsWrapGrid wrap)
            {
                // One row: the panel fills columns of one item each, side by side.
                wrap.Orientation = oneRow ? Orientation.Vertical : Orientation.Horizontal;
                wrap.MaximumRowsOrColumns = oneRow ? 1 : -1;
            }
            if (oneRow)
            {
                ScrollViewer.SetVerticalScrollMode(this, ScrollMode.Disabled);
                ScrollViewer.SetVerticalScrollBarVisibility(this, ScrollBarVisibility.Hidden);
                ScrollViewer.SetHorizontalScrollMode(this, ScrollMode.Enabled);
                ScrollViewer.SetHorizontalScrollBarVisibility(this, ScrollBarVisibility.Auto);
            }
            else
            {
                // Back to what the style (or the page) gave.
                ClearValue(ScrollViewer.VerticalScrollModeProperty);
                ClearValue(ScrollViewer.VerticalScrollBarVisibilityProperty);
                ClearValue(ScrollViewer.HorizontalScrollModeProperty);
                ClearValue(ScrollViewer.HorizontalScrollBarVisibilityProperty);
                ClearValue(MaxHeightProperty);
            }
            _oneRowApplied = oneRow;
            ApplyItemSize();
        }

        private void AdaptiveGridView_ItemClick(object sender, ItemClickEventArgs e)
        {
            var command = ItemClickCommand;
            if (command != null && command.CanExecute(e.ClickedItem))
                command.Execute(e.ClickedItem);
        }

        private static void OnLayoutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AdaptiveGridView grid)
                grid.RecalculateLayout(grid.ActualWidth);
        }

        private static void OnItemSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AdaptiveGridView grid)
                grid.ApplyItemSize();
        }

        private static void OnOneRowModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AdaptiveGridView grid)
            {
                grid.ApplyOneRowMode();
                grid.RecalculateLayout(grid.ActualWidth);
            }
        }

        private static void OnItemClickCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AdaptiveGridView grid && e.NewValue != null)
                grid.IsItemClickEnabled = true;
        }
    }
}
