/*
 * Upper-cases a bound string with invariant-culture rules, so the result doesn't change with the
 * user's culture; null passes through as null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Britetec.Tools
{
    // make output string completely upper case
    public sealed class UpperCaseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // check
            if (value == null)
            {
                return null;
            }

            // convert value (to string)?
            if (value is not string)
            {
                // A non-string value is replaced by a string converter parameter, so an int bound
                // with parameter "id" shows "ID"; with no string parameter it throws.
                if (parameter is string)
                {
                    // convert from parameter instead?
                    value = parameter;
                }
                else
                {
                    throw new InvalidOperationException("Invalid type for conversion (Expected = string).");
                }
            }

            // execute
            return (value as string).ToUpper(CultureInfo.InvariantCulture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
