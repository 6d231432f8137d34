using System;
using System.Windows.Data;

namespace Britetec.Tools
{
    // Moved here from Converters.cs, whose other two classes repeat the built LogPanelState
    // converters and stay out of the build.
    public sealed class MCUFuelNameStringValueConverter : IMultiValueConverter
    {
        public MCUFuelNameStringValueConverter()
        {

        }

        /// <summary>
        /// values must hold at least two entries, or indexing throws. Entries that are null or not
        /// strings, such as an unset binding value, become empty strings. For example, "ECU1" with
        /// fuel F gives "ECU1 | " + the translation of F + " (quick access)".
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string MCUName = values[0] as string;
            if (MCUName == null)
                MCUName = String.Empty;
            string FuelName = values[1] as string ?? string.Empty;
            return MCUName + " | " + FuelConverterHelper.ConvertFuelHelper(FuelName)+" (quick access)";
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
