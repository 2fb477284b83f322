/*
 * Maps a ProgressState to a progress-bar value. Success and Failed both give 100. Indeterminate,
 * any other state, and any input that is not a ProgressState all give 0. Converting back always
 * throws NotSupportedException.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Keysight.SmartInstaller.Models;

namespace Keysight.SmartInstaller.Converters;

public class StateToValueConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is ProgressState state)
        {
            return state switch
            {
                ProgressState.Indeterminate => 0,
                ProgressState.Success
                or ProgressState.Failed => 100,
                _ => 0
            };
        }

        return 0;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
