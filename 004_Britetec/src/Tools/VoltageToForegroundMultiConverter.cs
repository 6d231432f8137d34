/*
 * Picks a foreground style for a voltage reading in a WPF multi-binding, taking the style objects
 * from the application resources by key.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Britetec.Tools
{
    /// <inheritdoc />
    public sealed class VoltageToForegroundMultiConverter : IMultiValueConverter
    {
        /// <inheritdoc />
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var result = 0.0;

            // More than two inputs, or any input that is neither a double nor a bool, falls back
            // to a plain black brush.
            if (values.Length > 2)
            {
                return Brushes.Black;
            }

            for (var i = 0; i < values.Length; i++)
            {
                switch (values[i])
                {
                    // Запрос от параметра напряжения
                    case double _:
                        // With several doubles the last one wins; bool inputs are accepted but do
                        // not affect the result.
                        result = (double)values[i];
                        break;
                    case bool _:
                        break;
                    default:
                        return Brushes.Black;
                }
            }

            // If no double arrived, result stays 0.0 and gets the bad style. Below 11 or above 15
            // is bad, 11 up to 11.5 is warning, and 11.5 through 15 is good, so 11.2 gives
            // warning.
            return result < 11 || result > 15
                ? Application.Current.Resources["BadForegroundStyle"]
                : result < 11.5
                    ? Application.Current.Resources["WarningForegroundStyle"]
                    : Application.Current.Resources["GoodForegroundStyle"];
        }

        /// <inheritdoc />
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotImplementedException($"VoltageToForegroundMultiConverter.ConvertBack not used");
    }
}
