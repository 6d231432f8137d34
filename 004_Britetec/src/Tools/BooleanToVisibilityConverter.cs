/*
 * Two boolean-to-Visibility mappings. The plain one shows the element only for true and collapses
 * it otherwise. The inverted one shows it only for false and uses Hidden rather than Collapsed, so
 * the element keeps its layout space when the value is true, null or non-boolean.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
#nullable enable
namespace Britetec.Tools;

public sealed class BooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool ignore && ignore ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}

public sealed class BooleanToVisibilityConverterInverted : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool ignore && !ignore ? Visibility.Visible : Visibility.Hidden;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
