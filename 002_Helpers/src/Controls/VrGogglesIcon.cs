/*
 * A PathIcon that draws goggles as two closed figures on a 24x24 design grid: an outer frame with
 * rounded corners and a lower notch, and an inner lens outline inset about two units. The EvenOdd
 * fill rule turns the inner figure into a hole, leaving only the frame band painted. Scaling is
 * done by ApplyScale, which the constructor, Loaded, SizeChanged and changes to Width or Height
 * all call. It builds a fresh geometry with a scale-then-centre transform. _lastW and _lastH hold
 * the last applied size, so repeated calls at the same size return early.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace VallaTix.Controls
{
    /// <summary>
    /// VR Goggles icon drawn with proper ArcSegment sweeps so the
    /// rounded corners render correctly, on a 24x24 design grid.
    /// </summary>
    public class VrGogglesIcon : PathIcon
    {
        /// <summary>
        /// Each read builds a new, unscaled geometry; it does not return the instance's current
        /// Data.
        /// </summary>
        public static Geometry Geometry => CreateGogglesGeometry();

        /// <summary>
        /// -1 can never equal a target, which is always positive after the fallbacks, so the first
        /// call always applies a transform.
        /// </summary>
        private double _lastW = -1, _lastH = -1;

        public VrGogglesIcon()
        {
            // Before layout, Width is NaN and ActualWidth is 0, so the ApplyScale call at the end
            // of the constructor falls back to 24x24 and applies scale 1.
            Data = CreateGogglesGeometry();
            Loaded += (s, e) => ApplyScale();
            SizeChanged += (s, e) =>
            {
                // Zero sizes are skipped, because ApplyScale would treat them as "not given" and
                // fall back to Width or ActualWidth.
                if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
                {
                    ApplyScale(e.NewSize.Width, e.NewSize.Height);
                }
            };
            RegisterPropertyChangedCallback(FrameworkElement.WidthProperty,
                (s, e) => ApplyScale());
            RegisterPropertyChangedCallback(FrameworkElement.HeightProperty,
                (s, e) => ApplyScale());
            ApplyScale();
        }

        public void ApplyScale(double targetW = 0, double targetH = 0)
        {
            // Order of sources: the explicit argument, then an explicit positive Width, then
            // ActualWidth, and finally the 24-unit design size.
            if (targetW <= 0)
                targetW = (!double.IsNaN(Width) && Width > 0) ? Width : ActualWidth;
            if (targetH <= 0)
                targetH = (!double.IsNaN(Height) && Height > 0) ? Height : ActualHeight;

            if (targetW <= 0) targetW = 24;
            if (targetH <= 0) targetH = 24;

            // The 0.01 tolerance keeps small changes in reported size from replacing Data again.
            if (Math.Abs(_lastW - targetW) < 0.01 &&
                Math.Abs(_lastH - targetH) < 0.01)
                return;

            _lastW = targetW;
            _lastH = targetH;

            var fresh = CreateGogglesGeometry();
            // The smaller ratio keeps the icon square inside the target. For a 48x32 target the
            // scale is min(2, 1.333) = 1.333, giving 32x32 content, offsetX 8 and offsetY 0.
            double scale = Math.Min(targetW / 24.0, targetH / 24.0);
            double contentW = 24.0 * scale;
            double contentH = 24.0 * scale;
            double offsetX = (targetW - contentW) / 2.0;
            double offsetY = (targetH - contentH) / 2.0;

            var group = new TransformGroup();
            // The scale comes before the translation in the group, so the offsets are applied in
            // target pixels, not in design units.
            group.Children.Add(new ScaleTransform { ScaleX = scale, ScaleY = scale });
            if (Math.Abs(offsetX) > 0.001 || Math.Abs(offsetY) > 0.001)
            {
                group.Children.Add(new TranslateTransform { X = offsetX, Y = offsetY });
            }

            fresh.Transform = group;
            Data = fresh;
        }

        private static PathGeometry CreateGogglesGeometry()
        {
            // Under EvenOdd, points inside both figures are crossed twice and stay unfilled, so
            // the inner figure becomes the lens opening.
            var geom = new PathGeometry { FillRule = FillRule.EvenOdd };

            // Outer goggle frame
            var outer = new PathFigure
            {
                StartPoint = new Point(4, 5),
                IsClosed = true,
                IsFilled = true
            };
            // Top edge → right arc
            outer.Segments.Add(new LineSegment { Point = new Point(20, 5) });
            // A radius-3 arc from (20,5) to (23,8) rounds the top-right corner; the other outer
            // corners use the same radius.
            outer.Segments.Add(new ArcSegment
            {
                Point = new Point(23, 8),
                Size = new Size(3, 3),
                SweepDirection = SweepDirection.Clockwise
            });
            // Right edge → bottom-right arc
            outer.Segments.Add(new LineSegment { Point = new Point(23, 16) });
            outer.Segments.Add(new ArcSegment
            {
                Point = new Point(20, 19),
                Size = new Size(3, 3),
                SweepDirection = SweepDirection.Clockwise
            });
            // Bottom edge → right lens bottom arc (concave goggle cut)
            outer.Segments.Add(new LineSegment { Point = new Point(16.4, 19) });
            // From here the bottom edge rises into a notch: two radius-2.6 arcs at its sides, and
            // the nose arc between them.
            outer.Segments.Add(new ArcSegment
            {
                Point = new Point(14.3, 18),
                Size = new Size(2.6, 2.6),
                SweepDirection = SweepDirection.Clockwise
            });
            // Nose bridge — concave upward bow between the two lens
            // openings.
            outer.Segments.Add(new LineSegment { Point = new Point(12.8, 16) });
            // Counterclockwise sweeps the opposite way to the corner arcs, so this radius-1 arc
            // across the 1.6-unit gap bends the other way.
            outer.Segments.Add(new ArcSegment
            {
                Point = new Point(11.2, 16),
                Size = new Size(1, 1),
                SweepDirection = SweepDirection.Counterclockwise
            });
            outer.Segments.Add(new LineSegment { Point = new Point(9.7, 18) });
            outer.Segments.Add(new ArcSegment
            {
                Point = new Point(7.6, 19),
                Size = new Size(2.6, 2.6),
                SweepDirection = SweepDirection.Clockwise
            });
            // Bottom edge → left arc
            outer.Segments.Add(new LineSegment { Point = new Point(4, 19) });
            outer.Segments.Add(new ArcSegment
            {
                Point = new Point(1, 16),
                Size = new Size(3, 3),
                SweepDirection = SweepDirection.Clockwise
            });
            outer.Segments.Add(new LineSegment { Point = new Point(1, 8) });
            outer.Segments.Add(new ArcSegment
            {
                Point = new Point(4, 5),
                Size = new Size(3, 3),
                SweepDirection = SweepDirection.Clockwise
            });
            // The outer figure closes back at its start point (4,5).
            geom.Figures.Add(outer);

            // Inner lens hole (subtracted via EvenOdd fill rule)
            var inner = new PathFigure
            {
                StartPoint = new Point(4, 7),
                IsClosed = true,
                IsFilled = true
            };
            // Top edge → right arc
            inner.Segments.Add(new LineSegment { Point = new Point(20, 7) });
            // Inner corners use radius 1 and sit two units inside the outer edges: top 7 against
            // 5, right 21 against 23, bottom 17 against 19.
            inner.Segments.Add(new ArcSegment
            {
                Point = new Point(21, 8),
                Size = new Size(1, 1),
                SweepDirection = SweepDirection.Clockwise
            });
            // Right edge → bottom-right arc
            inner.Segments.Add(new LineSegment { Point = new Point(21, 16) });
            inner.Segments.Add(new ArcSegment
            {
                Point = new Point(20, 17),
                Size = new Size(1, 1),
                SweepDirection = SweepDirection.Clockwise
            });
            // Bottom edge → right lens concave (3-arc, matching outer)
            inner.Segments.Add(new LineSegment { Point = new Point(16.4, 17) });
            inner.Segments.Add(new ArcSegment
            {
                Point = new Point(15.5, 16.5),
                Size = new Size(1.2, 1.2),
                SweepDirection = SweepDirection.Clockwise
            });
            // The inner bridge reaches y 14 while the outer one sits at y 16, which keeps the band
            // between them two units tall.
            inner.Segments.Add(new LineSegment { Point = new Point(13.6, 14) });
            // A radius-2 counterclockwise arc across the 3.2-unit gap forms the lens edge above
            // the nose bridge.
            inner.Segments.Add(new ArcSegment
            {
                Point = new Point(10.4, 14),
                Size = new Size(2, 2),
                SweepDirection = SweepDirection.Counterclockwise
            });
            inner.Segments.Add(new LineSegment { Point = new Point(8.5, 16.5) });
            inner.Segments.Add(new ArcSegment
            {
                Point = new Point(7.6, 17),
                Size = new Size(1.2, 1.2),
                SweepDirection = SweepDirection.Clockwise
            });
            // Bottom edge → left arc
            inner.Segments.Add(new LineSegment { Point = new Point(4, 17) });
            inner.Segments.Add(new ArcSegment
            {
                Point = new Point(3, 16),
                Size = new Size(1, 1),
                SweepDirection = SweepDirection.Clockwise
            });
            inner.Segments.Add(new LineSegment { Point = new Point(3, 8) });
            inner.Segments.Add(new ArcSegment
            {
                Point = new Point(4, 7),
                Size = new Size(1, 1),
                SweepDirection = SweepDirection.Clockwise
            });
            // The order of the figures has no effect on the hole, since EvenOdd counts crossings
            // regardless of which figure comes first.
            geom.Figures.Add(inner);

            return geom;
        }
    }
}
