/*
 * Negates a bound bool for one-way bindings, such as enabling a control while a flag is false.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Britetec.Tools
{
    public sealed class InverseBooleanConverter : IValueConverter
    {
        #region Constructors
        public InverseBooleanConverter()
        { }
        #endregion Constructors

        #region Methods
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null or any non-bool value throws InvalidOperationException rather than returning a
            // default.
            if (!(value is bool))
            {
                throw new InvalidOperationException();
            }

            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        #endregion Methods
    }
}
