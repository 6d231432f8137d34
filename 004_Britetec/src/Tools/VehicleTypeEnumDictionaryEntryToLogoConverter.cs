/*
 * Picks a logo for a VehicleType by looking up an application resource whose key is the value's
 * ToString() text. The resource "unitNoManufacturerLogo" is the fallback for null input or a
 * missing key.
 */
using Britetec.Models;
using NLog;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Britetec.Tools
{
    public sealed class VehicleTypeEnumDictionaryEntryToLogoConverter : IValueConverter
    {
        // constants
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Read once, when the class is first used, so Application.Current and its resources must
        /// exist by then; if the key is absent or isn't an ImageSource, the fallback itself is
        /// null.
        /// </summary>
        private static readonly ImageSource NO_MANUFACTURER_LOGO = Application.Current.TryFindResource("unitNoManufacturerLogo") as ImageSource;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // check
            if (value == null)
            {
                return NO_MANUFACTURER_LOGO;
            }
            if (value is not VehicleType)
            {
                throw new InvalidOperationException("Invalid type for conversion (Expected = VehicleType, Is = " + (value != null ? value.ToString() : null));
            }

            // get logo
            object ret = Application.Current.TryFindResource(value.ToString());
            if (ret != null)
            {
                // found
                Log.Trace("Logo of vehicle: '{0}' found.", value.ToString());
                // A resource found under the key but of another type gives null here, not the
                // fallback.
                return ret as ImageSource;
            }
            else
            {
                Log.Error("Failed to get logo of vehicle: " + value.ToString());
            }

            // execute
            Log.Trace("Logo of vehicle: '{0}' not found => Placeholder", value.ToString());
            return NO_MANUFACTURER_LOGO;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
