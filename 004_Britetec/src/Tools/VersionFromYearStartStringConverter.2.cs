/*
 * Joins a first and a second bound value around the resource text Resources.From. When the second
 * value is a non-blank string, the result is "<first> From <second>" if the first is a non-blank
 * string, and "From <second>" otherwise. Any other input gives an empty string.
 */
using Britetec.Properties;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Britetec.Tools
{
    public sealed class VersionFromYearStartStringConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // check
            if (values == null ||
                values.Length < 2)
            {
                // Fewer than two bound values, or a null array, throws instead of returning empty.
                throw new InvalidOperationException("Invalid value/arguments count.");
            }
            if (values[0] is string)
            {
                if (((string)values[0]).Trim().Length == 0 && // empty version ?
                    values[1] is string && ((string)values[1]).Trim().Length > 0)
                { // valid start year ?
                  // execute
                    return string.Format("{0} {1}", Resources.From, values[1]);
                }
                else
                {
                    // Reached when the first value isn't blank or the second is invalid: ("2.1",
                    // "2015") gives "2.1 <From> 2015", while ("2.1", " ") falls through to the
                    // empty result.
                    if (values[1] is string && ((string)values[1]).Trim().Length > 0)
                    { // valid start year ?
                      // execute
                        return string.Format("{0} {1} {2}", values[0], Resources.From, values[1]);
                    }
                }
            }
            else if (values[1] is string && ((string)values[1]).Trim().Length > 0)
            { // valid start year ?
              // execute
                return string.Format("{0} {1}", Resources.From, values[1]);
            }

            // error
            return string.Empty;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
