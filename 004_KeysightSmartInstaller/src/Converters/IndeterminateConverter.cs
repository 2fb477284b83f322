/*
 * One-way converter that gives true only when the bound value is ProgressState.Indeterminate. Any
 * other state, null, or a value that is not a ProgressState gives false.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Keysight.SmartInstaller.Models;

namespace Keysight.SmartInstaller.Converters;

public class IndeterminateConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is ProgressState l && l == ProgressState.Indeterminate;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
