/*
 * Builds a "version from year" caption for a WPF multi-binding out of two values, a version and a
 * starting year, joined by the localized Resources.From word.
 */
using Britetec.Properties;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Britetec.Tools
{
    /// <summary>
    /// «Версия с ...»
    /// </summary>
    public sealed class VersionFromYearStartStringConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2)
            {
                throw new InvalidOperationException("Requires 2 input values - Version and StartingYear");
            }

            var onlyYear = $"{Resources.From} {values[1]}";
            var complete = $"{values[0]} {Resources.From} {values[1]}";

            // Only a non-blank string year yields text, and a blank or non-string version leaves
            // just the year part; ("2.1", "2015") gives "2.1 {From} 2015", ("", "2015") and (null,
            // "2015") give "{From} 2015", and an int year gives an empty string.
            return values[0] is string ? (((string)values[0]).Trim().Length == 0 && values[1] is string && ((string)values[1]).Trim().Length > 0) ? onlyYear : (values[1] is string && ((string)values[1]).Trim().Length > 0) ? complete : string.Empty : (values[1] is string && ((string)values[1]).Trim().Length > 0) ? onlyYear : string.Empty;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotImplementedException($"The method or operation is not implemented.");
    }
}
