/*
 * Turns a boolean into a height given as text. True gives "70", while false, null or any
 * non-boolean gives "0".
 */
using System;
using System.Globalization;
using System.Windows.Data;
#nullable enable
namespace Britetec.Tools;

public sealed class BooleanToHeightConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool ignore && ignore ? "70" : "0";

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
