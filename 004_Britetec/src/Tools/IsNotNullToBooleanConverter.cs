/*
 * Returns true when the bound value is present and false for null. Values of any type are
 * accepted.
 */
using System;
using System.Windows.Data;

namespace Britetec.Tools
{
    public sealed class IsNotNullToBooleanConverter : IValueConverter
    {
        #region Constructors
        public IsNotNullToBooleanConverter()
        { }
        #endregion Constructors

        #region Methods
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value != null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        #endregion Methods
    }
}
