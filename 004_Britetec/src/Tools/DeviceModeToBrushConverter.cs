/*
 * Picks a status brush for a bound DeviceMode. Most brushes are looked up by key in the
 * application resources on each call, and unlisted modes fall back to a fixed dark gray.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Tools
{
    public sealed class DeviceModeToBrushConverter : IValueConverter
    {
        public DeviceModeToBrushConverter()
        { }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any value that is not a DeviceMode throws instead of returning a default
            // brush.
            if (!(value is DeviceMode))
                throw new InvalidOperationException();

            Brush brush = null;

            if (value is DeviceMode mode)
            {
                switch (mode)
                {
                    case DeviceMode.Disconnected:
                        // The "as Brush" cast yields null, and so no brush, if the key is absent
                        // or holds something other than a Brush.
                        brush = Application.Current.Resources["MaterialDesignTextAreaBorder"] as Brush;
                        break;

                    case DeviceMode.Locked:
                        brush = Application.Current.Resources["ValidatedColor"] as Brush;
                        break;

                    // Master and Slave deliberately share the same fill brush; only the text
                    // converter tells them apart.
                    case DeviceMode.Master:
                        brush = Application.Current.Resources["DarkSlateGrayFillColor"] as Brush;
                        break;

                    case DeviceMode.Slave:
                        brush = Application.Current.Resources["DarkSlateGrayFillColor"] as Brush;
                        break;

                    case DeviceMode.Bootloader:
                        brush = Application.Current.Resources["NotValidatedColor"] as Brush;
                        break;

                    // Reached only by enum values that none of the five named cases match.
                    default:
                        brush = Brushes.DarkGray;
                        break;
                }
            }

            return brush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
