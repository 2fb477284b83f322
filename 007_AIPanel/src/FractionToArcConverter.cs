using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace AIPanel
{
    /// <summary>
    /// Converts a 0-1 fraction into the geometry drawn on the context gauge. The same converter serves
    /// both the grey track and the usage fill, chosen by <c>ConverterParameter</c>: a value with no
    /// mode (or <c>fill</c>) draws a leading arc from the top proportional to the fraction, while
    /// <c>remaining</c> draws the unused portion — from that arc's end to the 12 o'clock mark — which
    /// is what makes the gauge a "tank" that empties as the window fills rather than merely an arc
    /// filling with it. The diameter and stroke inset are optional further segments of the same
    /// parameter string, defaulting to 16 and <see cref="StrokeInset"/>.
    /// </summary>
    [ValueConversion(typeof(double), typeof(Geometry))]
    public class FractionToArcConverter : IValueConverter
    {
        public const double StrokeInset = 2;

        /// <summary>
        /// Any non-zero fraction below this still sweeps this far, so a small usage stays visible
        /// rather than collapsing to nothing.
        /// </summary>
        private const double MinVisibleSweep = 0.04;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double f = value is double d ? d : 0;
            if (double.IsNaN(f)) f = 0;
            // NaN becomes 0 and values outside 0..1 are clamped, so overflowing usage draws a full
            // ring.
            f = Math.Clamp(f, 0, 1);

            string spec = (parameter ?? string.Empty).ToString() ?? string.Empty;
            // Parameter form "diameter,mode,inset", e.g. "24,remaining,3"; missing or unparsable
            // parts take their defaults.
            string[] parts = spec.Split(',');
            double diameter = ParseDouble(parts[0], 16);
            bool remaining = parts.Length > 1 && string.Equals(parts[1].Trim(), "remaining", StringComparison.OrdinalIgnoreCase);
            double stroke = parts.Length > 2 ? ParseDouble(parts[2], StrokeInset) : StrokeInset;

            if (remaining)
            {
                // At f == 0 the whole ring is unused, so the track is a full circle.
                return BuildArc(diameter, stroke, f, endFraction: 1);
            }

            // With the 0.04 floor a 1% usage sweeps about 14 degrees; exactly 0 draws nothing.
            double sweep = f > 0 ? Math.Max(f, MinVisibleSweep) : 0;
            return BuildArc(diameter, stroke, startFraction: 0, endFraction: sweep);
        }

        /// <summary>
        /// Builds a stroked arc from <c>startFraction</c> to <c>endFraction</c> of a full clockwise sweep
        /// beginning at 12 o'clock, with a small caller-supplied inset so the stroke isn't clipped at the
        /// panel edges. ArcSegment takes only two endpoints (not start + sweep), so the start point is
        /// computed explicitly and both endpoints are projected onto the circle.
        /// </summary>
        private static Geometry BuildArc(double diameter, double strokeInset, double startFraction, double endFraction)
        {
            double sweep = endFraction - startFraction;
            if (sweep <= 0) return Geometry.Empty;

            // For the default 16 diameter and inset 2, r is 6.
            double r = diameter / 2 - strokeInset;
            if (r <= 0) return Geometry.Empty;

            var center = new Point(diameter / 2, diameter / 2);

            // A single ArcSegment cannot draw a full circle, since its start and end would
            // coincide.
            if (sweep >= 1)
            {
                return new EllipseGeometry(center, r, r);
            }

            double startDeg = startFraction * 360.0;
            double endDeg = endFraction * 360.0;
            // Subtracting 90 degrees moves angle zero from 3 o'clock to 12 o'clock; with screen y
            // pointing down, rising angles run clockwise.
            double startRad = (startDeg - 90.0) * Math.PI / 180.0;
            double endRad = (endDeg - 90.0) * Math.PI / 180.0;

            var start = new Point(center.X + r * Math.Cos(startRad), center.Y + r * Math.Sin(startRad));
            var end = new Point(center.X + r * Math.Cos(endRad), center.Y + r * Math.Sin(endRad));

            var figure = new PathFigure { StartPoint = start, IsClosed = false };
            figure.Segments.Add(new ArcSegment(
                end,
                new Size(r, r),
                0,
                sweep > 0.5,
                SweepDirection.Clockwise,
                isStroked: true));

            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            geometry.Freeze();
            return geometry;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();

        private static double ParseDouble(object value, double fallback)
        {
            if (value is double d) return d;
            if (value is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double result)) return result;
            return fallback;
        }
    }
}
