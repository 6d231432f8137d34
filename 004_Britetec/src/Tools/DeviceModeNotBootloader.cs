/*
 * Turns a bound DeviceMode into true for every mode except Bootloader, for use on bindings that
 * enable controls.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Tools
{
    public sealed class DeviceModeNotBootloader : IValueConverter
    {
        public DeviceModeNotBootloader()
        { }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value gives false, so a device with an unknown mode is treated like one in
            // the bootloader.
            if (value != null)
                return (DeviceMode)value != DeviceMode.Bootloader;
            else
                return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
