/*
 * Hides an element while the bound boolean is true and shows it otherwise, including for null or
 * non-boolean input. Hidden keeps the element's layout space reserved.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
#nullable enable
namespace Britetec.Tools;

public sealed class CancelVisibleConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        bool cancels = value is bool b && b;
        return !cancels ? Visibility.Visible : Visibility.Hidden;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
