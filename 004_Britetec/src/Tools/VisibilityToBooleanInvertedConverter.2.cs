/*
 * Converts a Visibility to a bool that is true when the element isn't shown (Hidden or Collapsed)
 * and false when Visible; only Convert is supported.
 */
using NLog;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Britetec.Tools
{
    public sealed class VisibilityToBooleanInvertedConverter : IValueConverter
    {
        // constants
        private static Logger m_Log = LogManager.GetCurrentClassLogger();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // check
            if (value is Visibility)
            {
                // A value of any other type, or a number cast to Visibility outside the three
                // named members, leaves this switch and reaches the throw below.
                switch ((Visibility)value)
                {
                    case Visibility.Hidden:
                    case Visibility.Collapsed:
                        return true;
                    case Visibility.Visible:
                        return false;
                }
            }

            // error
            throw new Exception("'value' type not supported for conversion");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
