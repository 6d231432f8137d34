using NLog;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Britetec.Tools
{
    /// <summary>
    /// Added: EcuSelection shows a vehicle type's logo from its name (ATVehicleType.TypeAsString,
    /// e.g. "CAR"). Like VehicleTypeEnumDictionaryEntryToLogoConverter, the logo is the application
    /// resource of that name; an unknown or missing name gives the "unitNoManufacturerLogo" resource.
    /// ATMethodImage shows a method's picto (ATMethod.Picto) through it.
    /// </summary>
    public sealed class StringDictionaryEntryToLogoConverter : IValueConverter
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            object logo = value is string name && name.Length > 0 ? Application.Current?.TryFindResource(name) : null;
            if (logo is ImageSource)
            {
                return logo;
            }
            Log.Trace("Logo of vehicle: '{0}' not found => Placeholder", value);
            return Application.Current?.TryFindResource("unitNoManufacturerLogo") as ImageSource;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
