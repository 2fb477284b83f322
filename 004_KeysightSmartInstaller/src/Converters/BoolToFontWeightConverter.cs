/*
 * Avalonia binding converter that turns a bool into a font weight and works one way only.
 */
using System;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Keysight.SmartInstaller.Converters;

public class BoolToFontWeightConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Any value that is not a bool, including null, falls through to Regular, so an unset
        // binding shows normal text.
        if (value is bool b)
        {
            return b ? FontWeight.Bold : FontWeight.Regular;
        }
        return FontWeight.Regular;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
