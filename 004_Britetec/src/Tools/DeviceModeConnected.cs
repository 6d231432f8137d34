/*
 * Turns a bound DeviceMode into a bool that is true for every mode except Disconnected, for use on
 * enabling bindings.
 */
using NLog;
using System;
using System.Globalization;
using System.Windows.Data;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Tools
{
    public sealed class DeviceModeConnected : IValueConverter
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public DeviceModeConnected()
        { }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null counts as not connected. Any non-null value must be a DeviceMode for the cast
            // to succeed.
            if (value != null)
                return (DeviceMode)value != DeviceMode.Disconnected;
            else
                return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
