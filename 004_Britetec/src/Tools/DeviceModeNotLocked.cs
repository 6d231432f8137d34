/*
 * Turns a bound DeviceMode into true for every mode except Locked, for use on bindings that enable
 * controls.
 */
using NLog;
using System;
using System.Globalization;
using System.Windows.Data;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Tools
{
    public sealed class DeviceModeNotLocked : IValueConverter
    {
        public DeviceModeNotLocked()
        { }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value gives false, which differs from DeviceModeNotLockedVisibilityConverter,
            // where null leaves the element visible.
            if (value != null)
                return (DeviceMode)value != DeviceMode.Locked;
            else
                return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
