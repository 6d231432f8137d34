/*
 * Shows an element only while the bound DeviceMode is Slave, and collapses it for every other mode
 * or for null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Tools
{
    public sealed class DeviceModeToVisibilityConverter : IValueConverter
    {
        public DeviceModeToVisibilityConverter()
        { }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The null test runs first so that the cast is skipped for null. Collapsed, unlike
            // Hidden, removes the element from layout entirely.
            if (value != null && (DeviceMode)value == DeviceMode.Slave)
                return Visibility.Visible;
            else
                return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
