using System;
using System.Globalization;
using System.Windows.Data;

namespace Britetec.Tools
{
    /// <summary>
    /// This class converts the values by the provided specified format
    /// </summary>
    public sealed class IntToStringBadgeConverter : IValueConverter
    {
        #region Constructors
        /// <summary>
        /// Class constructor.
        /// </summary>
        public IntToStringBadgeConverter()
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
            // Null and non-int values throw instead of falling back, so the binding must always
            // supply an int.
            if (value == null)
                throw new InvalidOperationException($"{nameof(value)} is null");
            if (!(value is int))
                throw new InvalidOperationException($"{nameof(value)} is not an int, is {value}");

            // Zero becomes an empty string so no badge number shows. Any other int, negatives
            // included, is returned boxed as is and formatted by the binding: 3 shows 3, 0 shows
            // nothing.
            if ((int)value == 0)
                return string.Empty;
            else
                return value;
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
