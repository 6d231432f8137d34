/*
 * Picks a DTC foreground brush from two bound values, a uint occurrence count and a bool current
 * flag, which are matched by type in any order. More than two values, or any value of another type
 * including null, gives black. A missing value keeps its default of zero or null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
#nullable enable
namespace Britetec.Tools;

public sealed class CurrentToForegroundMultiConverter : IMultiValueConverter
{
    public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        uint occurrents = 0;
        bool? current = null;
        if (values.Length > 2)
        {
            return Brushes.Black;
        }
        for (int i = 0; i < values.Length; ++i)
        {
            if (values[i] is uint val)
            {
                occurrents = val;
            }
            else if (values[i] is bool val2)
            {
                current = val2;
            }
            else
            {
                return Brushes.Black;
            }
        }

        // When current is true, counts from 1 to 1799 choose the current-active brush, while 0 or
        // 1800 and above choose the active brush. When current is false or absent, any positive
        // count gives the active brush and zero gives the plain one. For example, current true
        // with a count of 5 gives current-active.
        return current == true
            ? occurrents switch
            {
                >= 1800 => Application.Current.Resources["SimpleDtcActiveForeground"],
                > 0 => Application.Current.Resources["SimpleDtcCurrentActiveForeground"],
                _ => Application.Current.Resources["SimpleDtcActiveForeground"],
            }
            : occurrents switch
            {
                > 0 => Application.Current.Resources["SimpleDtcActiveForeground"],
                _ => Application.Current.Resources["SimpleDtcForeground"],
            };
    }

    public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
