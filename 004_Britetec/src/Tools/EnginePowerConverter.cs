using Britetec.Properties;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Britetec.Tools
{
    /// <summary>
    /// This class converts the values by the provided specified format
    /// </summary>
    public sealed class EnginePowerConverter : IValueConverter
    {
        #region Constructors
        /// <summary>
        /// Class constructor.
        /// </summary>
        public EnginePowerConverter()
        { }
        #endregion Constructors

        #region Methods

        /// <summary>
        /// Converts the bound binary value to text, for rendering by the GUI.
        /// </summary>
        /// <param name="value">The text value.</param>
        /// <param name="targetType">The type that the value should be convert to.</param>
        /// <param name="parameter">Additional converter parameters.</param>
        /// <param name="culture">The selected language.</param>
        /// <returns>A text value.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Zero, negative, null and non-int values give empty text instead of a zero power.
            int val;
            if (value is int intVal && intVal > 0)
                val = intVal;
            else
                return string.Empty;

            // Argument 0 is hp and argument 1 is kW, formatted with the binding culture. For
            // example, 150 hp gives 150 and 110 kW, because 110.32 rounds to 110.
            return string.Format(culture, Resources.EnginePowerFormat, val, EnginePower.ConvertHpToKW(val));
        }

        /// <summary>
        /// Not implemented! Converts the GUI text input to a bound value that can be stored in the objects.
        /// </summary>
        /// <param name="value">The value that is produced by the binding target.</param>
        /// <param name="targetType">The type to convert to.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>An object containing the binary data representation.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion Methods
    }
}
