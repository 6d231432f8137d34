/*
 * Shows an element only while the bound device ID is a non-zero uint, and hides it otherwise.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Britetec.Tools
{
    public sealed class DeviceIDToVisibilityConverter : IValueConverter
    {
        public DeviceIDToVisibilityConverter()
        { }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is uint)		// Id == 0 represents no device is connected at all
                return (uint)value > 0 ? Visibility.Visible : Visibility.Hidden;	// 0: hide, otherwise: show
            else
                return Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
