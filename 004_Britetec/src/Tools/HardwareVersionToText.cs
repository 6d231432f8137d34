/*
 * Formats a bound ATHardwareVersion as two lines of text, one for the bootloader version and one
 * for the firmware version.
 */
using Britetec.Models;
using Britetec.Properties;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Britetec.Tools
{
    public sealed class HardwareVersionToText : IValueConverter
    {
        public HardwareVersionToText()
        { }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && value is ATHardwareVersion)
            {
                ATHardwareVersion v = value as ATHardwareVersion;
                // The format string receives five arguments in order: the bootloader label, the
                // bootloader version, a newline, the firmware label and the firmware version.
                return string.Format(Resources.HardwareVersionFormat,
                    Resources.Bootloader, v.BootloaderVersion, System.Environment.NewLine, Resources.Firmware, v.FirmwareVersion);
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
