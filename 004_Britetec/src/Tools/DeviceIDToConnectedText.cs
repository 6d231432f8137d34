/*
 * Turns a bound device ID into a status line that names the connected interface ID, or into the
 * not-connected text.
 */
using Britetec.Properties;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Britetec.Tools
{
    public sealed class DeviceIDToConnectedText : IValueConverter
    {
        public DeviceIDToConnectedText()
        { }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a uint above zero counts as connected: 7 gives the format string filled with 7,
            // while 0, null or any other type gives the not-connected text.
            if (value is uint dev && dev > 0)
                return string.Format(Resources.ConnectedToAutotunerInterfaceId, dev);
            else
                return Resources.NotConnectedToATInterface;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
