/*
 * Formats a bound ATHardwareVersion as a short label that contains only its firmware version.
 */
using Britetec.Models;
using Britetec.Properties;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Britetec.Tools
{
    public sealed class HardwareVersionToShortText : IValueConverter
    {
        public HardwareVersionToShortText()
        { }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, or any value that is not an ATHardwareVersion, gives an empty string instead
            // of throwing.
            if (value != null && value is ATHardwareVersion)
            {
                ATHardwareVersion v = value as ATHardwareVersion;
                return string.Format(Resources.HardwareVersionShortFormat, v.FirmwareVersion);
            }
            else
                return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
