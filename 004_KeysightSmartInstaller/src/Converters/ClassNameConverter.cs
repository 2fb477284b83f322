/*
 * One-way converter that gives the runtime type name of the bound value with every "ViewModel"
 * substring removed, so DestinationViewModel becomes "Destination".
 */
using System;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Keysight.SmartInstaller.Converters;

public class ClassNameConverter : IValueConverter
{
    /// <summary>
    /// One shared instance, since the converter holds no state.
    /// </summary>
    public static readonly ClassNameConverter Instance = new();
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value.GetType().Name.Replace("ViewModel", "");
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
