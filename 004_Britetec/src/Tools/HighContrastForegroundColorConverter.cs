/*
 * Chooses a readable foreground for a solid background brush: white when the background is dark,
 * otherwise the background brush itself.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace Britetec.Tools
{
    public sealed class HighContrastForegroundColorConverter : IValueConverter
    {
        #region Constructors
        public HighContrastForegroundColorConverter()
        { }
        #endregion Constructors

        #region Methods
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Brushes other than SolidColorBrush, and null, are passed through unchanged.
            if (!(value is SolidColorBrush))
                return value;

            var colorBrush = (SolidColorBrush)value;

            // Based on SRGB spec https://en.wikipedia.org/wiki/SRGB#The_reverse_transformation
            double luminance =
                0.2126 * colorBrush.Color.ScR +
                0.7152 * colorBrush.Color.ScG +
                0.0722 * colorBrush.Color.ScB;
            // For example, pure blue (ScB 1) gives 0.0722, below 0.2, so white is returned. Pure
            // green gives 0.7152, so the brush is returned as it is.
            bool highContrast = luminance < 0.2;

            return highContrast ? Brushes.White : colorBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        #endregion Methods
    }
}
