/*
 * Maps a bound boolean to one of two check-box brush resources, and falls back to black when the
 * chosen resource is missing. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
#nullable enable
namespace Britetec.Tools;

public sealed class BooleanToBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        Brush? result = (value is bool && (bool)value)
            ? Application.Current.TryFindResource("CheckBoxOnColor") as Brush
            : Application.Current.TryFindResource("CheckBoxOffColor") as Brush;
        // TryFindResource gives null when the key is missing, and the cast gives null when the
        // resource is not a Brush, so black keeps the binding from receiving null.
        return result ?? Brushes.Black;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
