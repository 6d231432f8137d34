/*
 * Shows an element only when the bound value is a non-zero int, and collapses it otherwise.
 */
using Britetec.Models;
using NLog;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Britetec.Tools
{
    public sealed class IntToVisibilityConverter : IValueConverter
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        #region Constructors
        public IntToVisibilityConverter()
        { }
        #endregion Constructors

        #region Methods
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Negative ints also count as non-zero and show the element. Null and non-int values,
            // including other numeric types such as long, give Collapsed.
            if (value is int && (int)value != 0)
                return Visibility.Visible;
            else
                return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        #endregion Methods
    }
}
