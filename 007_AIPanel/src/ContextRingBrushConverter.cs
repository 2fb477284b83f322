using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace AIPanel
{
    /// <summary>
    /// Maps a context-window usage fraction to the ring's stroke colour. The fraction
    /// itself stays bound independently (to the arc geometry), so this converter's only
    /// job is the colour — keeping concerns separate rather than threading extra state
    /// through the geometry conversion.
    /// </summary>
    [ValueConversion(typeof(double), typeof(Brush))]
    public class ContextRingBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The thresholds and colours live in ContextUsagePolicy.
            double f = value is double d ? d : 0;
            RingColor c = ContextUsagePolicy.Color(f);
            var brush = new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B));
            // Frozen so the brush can be shared and used across threads without change tracking.
            brush.Freeze();
            return brush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
