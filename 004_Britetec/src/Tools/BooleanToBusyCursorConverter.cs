/*
 * Converts a boolean into a cursor. False gives the app-starting cursor, while true, null or any
 * non-boolean gives null, so the binding sets no cursor.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Input;
#nullable enable
namespace Britetec.Tools;

public sealed class BooleanToBusyCursorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool ignore && !ignore
            ? Cursors.AppStarting
            : null;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
