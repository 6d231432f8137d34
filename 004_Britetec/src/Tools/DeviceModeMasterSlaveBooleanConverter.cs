/*
 * Turns a bound DeviceMode into true when the device is running as Master or as Slave, and into
 * false for every other mode.
 */
using NLog;
using System;
using System.Globalization;
using System.Windows.Data;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Tools
{
    public sealed class DeviceModeMasterSlaveBooleanConverter : IValueConverter
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public DeviceModeMasterSlaveBooleanConverter()
        { }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value gives false, so controls bound to this stay disabled until a mode is
            // known.
            if (value != null)
            {
                DeviceMode mode = (DeviceMode)value;
                return mode == DeviceMode.Master
                    || mode == DeviceMode.Slave;
            }
            else
                return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
