/*
 * Translates a DTC type keyword into localized text from the application resources. "current"
 * shows the confirmed label, and "pending" and "permanent" show their own labels. Null throws
 * InvalidOperationException and a non-string throws on the cast. Any other string comes back
 * prefixed, so "stored" gives "ERROR: stored".
 */
using NLog;
using System;
using System.Globalization;
using System.Windows.Data;
#nullable enable
namespace Britetec.Tools;

public sealed class DTCTypeToLocalizedStringConverter : IValueConverter
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value == null)
        {
            throw new InvalidOperationException("Expected a string for DTCType in the tuner schema!");
        }

        switch ((string)value)
        {
            case "current":
                return Properties.Resources.Confirmed;

            case "pending":
                return Properties.Resources.Pending;

            case "permanent":
                return Properties.Resources.Permanent;

            default:
                return "ERROR: " + (string)value;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
