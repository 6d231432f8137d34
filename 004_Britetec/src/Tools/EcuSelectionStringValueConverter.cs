/*
 * Joins four bound ECU selection values into a three-line label, followed by the localized fuel
 * name.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Britetec.Tools
{
    public sealed class EcuSelectionStringValueConverter : IMultiValueConverter
    {
        #region Constructors
        public EcuSelectionStringValueConverter()
        { }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// At least four values must be supplied, or indexing throws. A null entry or one that is
        /// not a string becomes empty text rather than failing.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            string productionYear = values[0] as string ?? string.Empty;
            string ecuModel       = values[1] as string ?? string.Empty;
            string ecuIdentifier   = values[2] as string ?? string.Empty;
            // The raw fuel value is passed through FuelConverterHelper to get its localized name
            // before it is appended after " (".
            string fuel           = FuelConverterHelper.ConvertFuelHelper(values[3] as string ?? string.Empty);
            return productionYear + Environment.NewLine + ecuModel + Environment.NewLine + ecuIdentifier + " (" + fuel;
        }

        /// <summary>
        /// The conversion is one-way; the exception carries the localized one-way message.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException(Britetec.Properties.Resources.OneWayConvertOnly);
        }
        #endregion Methods
    }
}
