/*
 * One-way converter that maps a ProgressState to a brush. Indeterminate, Failed and Success each
 * get a fixed solid brush, and every other state or non-state value gets a transparent brush.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Keysight.SmartInstaller.Models;

namespace Keysight.SmartInstaller.Converters;

public class StateToBrushConverter : IValueConverter
{
    /// <summary>
    /// The brushes are built once and shared by every conversion, so none is allocated per call.
    /// </summary>
    private static readonly IBrush IndeterminateBrush = new SolidColorBrush(Color.Parse("#346EE3"));
    private static readonly IBrush FailedBrush = new SolidColorBrush(Color.Parse("#e74c3c"));
    private static readonly IBrush SuccessBrush = new SolidColorBrush(Color.Parse("#2ecc71"));

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is ProgressState l)
        {
            return l switch
            {
                ProgressState.Indeterminate => IndeterminateBrush,
                ProgressState.Failed => FailedBrush,
                ProgressState.Success => SuccessBrush,
                _ => Brushes.Transparent
            };
        }

        return Brushes.Transparent;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
