/*
 * Three converters map a boolean to Visibility and use Collapsed, so a hidden element takes no
 * layout space. The first shows the element unless the value is exactly false, so null or
 * non-boolean input stays visible. The other two share identical logic: visible only for false,
 * and collapsed for true, null or anything else.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
#nullable enable
namespace Britetec.Tools;

public sealed class BooleanToVisibilityCollapseConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool ignore && !ignore ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}

public sealed class BooleanToVisibilityCollapseConverterInverted : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool ignore && !ignore ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}

/// <summary>
/// Behaves exactly like the class above: only a false value makes the element visible.
/// </summary>
public sealed class BooleanToVisibilityCollapsedConverterInverted : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool ignore && !ignore ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
