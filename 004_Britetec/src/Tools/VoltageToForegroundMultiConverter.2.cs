/*
 * Picks a status brush from a voltage in a multi-binding of up to two values, a double plus an
 * ignored bool. Below 11 or above 15 is red, 11 up to below 11.5 is orange, and 11.5 to 15 is
 * green.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Britetec.Tools
{
    public sealed class VoltageToForegroundMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // execute
            double voltage = 0.0;
            // More than two values, or any value that is neither double nor bool (such as null),
            // returns black without checking the voltage.
            if (values.Length > 2)
            {
                return Brushes.Black;
            }
            for (int i = 0; i < values.Length; ++i)
            {
                if (values[i] is double)
                {
                    voltage = (double)values[i];
                }
                else if (values[i] is bool)
                {

                }
                else
                {
                    return Brushes.Black;
                }
            }
            // With no double among the values the voltage stays 0.0 and shows red; with two
            // doubles, the later one is used.
            if (voltage < 11 || voltage > 15) // invalid
            {
                return Application.Current.Resources["StatusRedBrush"];
            }
            else if (voltage < 11.5) // < low
            {
                return Application.Current.Resources["StatusOrangeBrush"];
            }
            else // valid
            {
                return Application.Current.Resources["StatusGreenBrush"];
            }
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
