/*
 * A panel that lays its children out in equal-width cells, filling each row left to right before
 * wrapping to the next. GetEffectiveColumns picks the column count from MinItemWidth when that is
 * positive and the width is finite, otherwise from Columns, with 1 as the floor. MeasureOverride
 * measures every child at the cell width with unbounded height and takes the tallest desired
 * height as the single row height for all rows. ArrangeOverride reads those stored DesiredSize
 * values, so it depends on a measure pass having run first. A change to any of the five layout
 * properties invalidates both passes.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace VallaTix.Controls
{
    public class UniformGrid : Panel
    {
        public static readonly DependencyProperty ColumnsProperty =
            DependencyProperty.Register(nameof(Columns), typeof(int), typeof(UniformGrid),
                new PropertyMetadata(0, OnLayoutPropertyChanged));

        /// <summary>
        /// When positive, Rows replaces the computed row count in the measured height only;
        /// ArrangeOverride still places each child by its index, so children past Rows times
        /// columns go into further rows.
        /// </summary>
        public static readonly DependencyProperty RowsProperty =
            DependencyProperty.Register(nameof(Rows), typeof(int), typeof(UniformGrid),
                new PropertyMetadata(0, OnLayoutPropertyChanged));

        public static readonly DependencyProperty ColumnSpacingProperty =
            DependencyProperty.Register(nameof(ColumnSpacing), typeof(double), typeof(UniformGrid),
                new PropertyMetadata(0d, OnLayoutPropertyChanged));

        public static readonly DependencyProperty RowSpacingProperty =
            DependencyProperty.Register(nameof(RowSpacing), typeof(double), typeof(UniformGrid),
                new PropertyMetadata(0d, OnLayoutPropertyChanged));

        /// <summary>
        /// A positive MinItemWidth takes precedence over Columns whenever the width is finite and
        /// greater than zero.
        /// </summary>
        public static readonly DependencyProperty MinItemWidthProperty =
            DependencyProperty.Register(nameof(MinItemWidth), typeof(double), typeof(UniformGrid),
                new PropertyMetadata(0d, OnLayoutPropertyChanged));

        public int Columns
        {
            get => (int)GetValue(ColumnsProperty);
            set => SetValue(ColumnsProperty, value);
        }

        public int Rows
        {
            get => (int)GetValue(RowsProperty);
            set => SetValue(RowsProperty, value);
        }

        public double ColumnSpacing
        {
            get => (double)GetValue(ColumnSpacingProperty);
            set => SetValue(ColumnSpacingProperty, value);
        }

        public double RowSpacing
        {
            get => (double)GetValue(RowSpacingProperty);
            set => SetValue(RowSpacingProperty, value);
        }

        public double MinItemWidth
        {
            get => (double)GetValue(MinItemWidthProperty);
            set => SetValue(MinItemWidthProperty, value);
        }

        /// <summary>
        /// Both passes are invalidated because a change to the column count or spacing alters cell
        /// sizes as well as positions.
        /// </summary>
        private static void OnLayoutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UniformGrid grid)
            {
                grid.InvalidateMeasure();
                grid.InvalidateArrange();
            }
        }

        private int GetEffectiveColumns(double availableWidth)
        {
            if (MinItemWidth > 0 && !double.IsInfinity(availableWidth) && availableWidth > 0)
            {
                // Spacing is added to both sides because n cells hold only n-1 gaps. For example,
                // width 1000, spacing 20 and min 300 give floor(1020 / 320) = 3 columns, while
                // width 200 gives floor(220 / 320) = 0, which Math.Max lifts to 1.
                var calculatedColumns = (int)Math.Floor((availableWidth + ColumnSpacing) / (MinItemWidth + ColumnSpacing));
                return Math.Max(1, calculatedColumns);
            }
            return Columns > 0 ? Columns : 1;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            int childCount = Children.Count;
            if (childCount == 0)
                return new Size(0, 0);

            int actualCols = GetEffectiveColumns(availableSize.Width);
            // With 7 children and 3 columns, Ceiling(7 / 3.0) gives 3 rows, and the last row holds
            // a single child.
            int actualRows = Rows > 0 ? Rows : (int)Math.Ceiling(childCount / (double)actualCols);

            // Compute cell width from available width and columns/spacing
            double totalColSpacing = Math.Max(0, (actualCols - 1)) * ColumnSpacing;
            // An infinite width leaves nothing to divide, so each cell takes MinItemWidth, or 260
            // when no minimum is set.
            double cellWidth = double.IsInfinity(availableSize.Width)
                ? (MinItemWidth > 0 ? MinItemWidth : 260.0)
                : Math.Max(0, (availableSize.Width - totalColSpacing) / actualCols);

            // Grow row heights to the tallest child's desired height at this cell width
            double rowHeight = 0;
            // Infinite height lets each child report its natural height at the chosen cell width.
            var measureSize = new Size(cellWidth, double.PositiveInfinity);
            foreach (var child in Children)
            {
                child.Measure(measureSize);
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            }

            // Total height is TIGHTLY packed — just enough to fit every row
            double totalRowSpacing = Math.Max(0, (actualRows - 1)) * RowSpacing;
            // With a row height of 100, 3 rows and spacing 10, the height is 300 + 20 = 320.
            double gridHeight = (rowHeight * actualRows) + totalRowSpacing;

            // With a finite width the panel claims all of it; only when unbounded does it report
            // the width of its cells plus their gaps.
            var width = double.IsInfinity(availableSize.Width)
                ? cellWidth * actualCols + totalColSpacing
                : availableSize.Width;

            return new Size(width, gridHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            int childCount = Children.Count;
            if (childCount == 0)
                return finalSize;

            // The column count is recomputed from the final width, which can differ from the
            // measured width, so it may not match the count used during measure.
            int actualCols = GetEffectiveColumns(finalSize.Width);
            int actualRows = Rows > 0 ? Rows : (int)Math.Ceiling(childCount / (double)actualCols);

            // Force all cells into a uniform grid with wrapping via calculated columns
            double totalColSpacing = Math.Max(0, (actualCols - 1)) * ColumnSpacing;
            double cellWidth = Math.Max(0, (finalSize.Width - totalColSpacing) / actualCols);

            // Find maximum height needed by children to keep a uniform grid height
            double rowHeight = 0;
            foreach (var child in Children)
            {
                // No child is measured again here; the row height comes from the DesiredSize
                // values left by MeasureOverride.
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            }

            for (int i = 0; i < childCount; i++)
            {
                var child = Children[i];
                // Index 4 with 3 columns gives column 1 and row 1, the middle cell of the second
                // row.
                int col = i % actualCols;
                int row = i / actualCols;

                double x = col * (cellWidth + ColumnSpacing);
                double y = row * (rowHeight + RowSpacing);

                child.Arrange(new Rect(x, y, cellWidth, rowHeight));
            }

            return finalSize;
        }
    }
}
