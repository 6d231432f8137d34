/*
 * Joins exactly two bound strings with a single space, so "P0301" and "Misfire" give "P0301
 * Misfire". A null array or any other count throws ArgumentException, and a non-string element
 * throws on its cast.
 */
using NLog;
using System;
using System.Globalization;
using System.Windows.Data;
#nullable enable
namespace Britetec.Tools;

public sealed class DTCCodePlusLabelConverter : IMultiValueConverter
{
    public object Convert(object[]? values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values is { Length: 2, })
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1}", (string)values[0], (string)values[1]);
        }
        else
        {
            throw new ArgumentException("Must have a string array of two elements!");
        }
    }

    public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
