/*
 * The exact negation of DeviceModeMasterSlaveBooleanConverter: true unless the bound DeviceMode is
 * Master or Slave.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Tools
{
    public sealed class DeviceModeMasterSlaveBooleanConverterInverted : IValueConverter
    {
        public DeviceModeMasterSlaveBooleanConverterInverted()
        { }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                DeviceMode mode = (DeviceMode)value;
                return !(mode == DeviceMode.Master || mode == DeviceMode.Slave);
            }
            // A null mode gives true, which mirrors the false that the non-inverted converter
            // returns for null.
            return true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
