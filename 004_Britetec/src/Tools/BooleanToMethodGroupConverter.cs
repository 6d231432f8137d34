/*
 * Picks a localized label from the application resources for a boolean: true shows the diagnostic
 * text and false the chiptuning text. Null or non-boolean input is logged as an error and shown as
 * a literal error string.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Britetec.Properties;
using NLog;
#nullable enable
namespace Britetec.Tools;

public sealed class BooleanToMethodGroupConverter : IValueConverter
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The type test alone would also reject null, so both checks together just guard the cast
        // below.
        if (value == null || !(value is bool))
        {
            Log.Error(@"This should never happen!");
            return @"Error!";
        }
        if ((bool)value)
        {
            return Resources.Diagnostic;
        }
        return Resources.Chiptuning;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
