/*
 * Maps an Expander's ExpandDirection to a rotation angle in degrees, optionally scaled by a
 * numeric converter parameter.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;

namespace Britetec.Tools
{
    public sealed class ExpanderRotateAngleConverter : IValueConverter
    {
        #region Constructors
        public ExpanderRotateAngleConverter()
        { }
        #endregion Constructors

        #region Methods
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double multiplier = 1; //might be needed for flipped images
            // A parameter that does not parse as a double falls back to 1. For example, "-1" turns
            // Left into -90 and Right into 90.
            if (parameter != null)
            {
                // TryParse here uses the current culture, so a decimal parameter such as "0.5"
                // depends on that culture's decimal separator.
                if (!double.TryParse((parameter as string).ToString(), out multiplier))
                {
                    multiplier = 1;
                }
            }
            switch (value)
            {
                case ExpandDirection.Left:
                    return 90 * multiplier;

                case ExpandDirection.Right:
                    return -90 * multiplier;

                // Up, Down and any other value give 0.0 and ignore the multiplier.
                default:
                    return 0.0;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        #endregion Methods
    }
}
