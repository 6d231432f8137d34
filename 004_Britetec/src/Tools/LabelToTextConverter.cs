/*
 * Combines bound values into label text. When the third value is true, the first two are joined
 * with a space; otherwise the first value is returned as it is, without being converted to a
 * string. ConvertBack always throws, so only one-way bindings work.
 */
using System;
using System.Windows;
using System.Windows.Data;

using NLog;

namespace Britetec.Tools
{
    public sealed class LabelToTextConverter : IMultiValueConverter
    {

        /// <summary>
        /// Default constructor.
        /// </summary>
        public LabelToTextConverter()
        {
        }

        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values == null || values.Length < 3)
            {
                throw new InvalidOperationException("LabelToTextConverter requires at least 3 arguments.");
            }

            // System.Convert.ToBoolean treats null as false and parses "True"/"False" strings; for
            // example ("Speed", "rpm", true) gives "Speed rpm".
            if (System.Convert.ToBoolean(values[2]))
            {
                return string.Format("{0} {1}", values[0], values[1]);
            }
            return values[0];
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException("LabelToTextConverter.ConvertBack has not been implemented.");
        }

    }   // LabelToTextConverter
}
