/*
 * Maps a bound DeviceMode to Visible for every mode except Locked, which gives Hidden.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Tools
{
    public sealed class DeviceModeNotLockedVisibilityConverter : IValueConverter
    {
        public DeviceModeNotLockedVisibilityConverter()
        { }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null mode leaves the element visible. Hidden, unlike Collapsed, keeps the
            // element's layout space so the surrounding layout does not shift.
            if (value != null)
            {
                DeviceMode val = (DeviceMode)value;
                return val != DeviceMode.Locked ? Visibility.Visible : Visibility.Hidden;
            }
            else
                return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
