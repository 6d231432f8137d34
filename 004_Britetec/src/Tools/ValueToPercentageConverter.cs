/*
 * Shows any bound value followed by a percent sign, so 42 becomes "42%" and null becomes an empty
 * string; string.Format here uses the current culture, not the culture argument.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Britetec.Tools
{
    public sealed class ValueToPercentageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // check
            if (value == null)
            {
                return string.Empty;
            }

            // execute
            return string.Format("{0}%", value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
