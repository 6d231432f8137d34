/*
 * Binding converter that turns an Expander's ExpandDirection into a rotation angle. Left gives 90,
 * Right gives -90 and every other direction gives 0; the first two are scaled by an optional
 * numeric converter parameter.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;

namespace Britetec.Tools
{
    public sealed class ExpanderRotateAngleConverter : IValueConverter
    {
        #region IValueConverter implementation

        public ExpanderRotateAngleConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // TryParse leaves 0 in the factor on failure, so the factor is reset to 1; parsing
            // uses the current culture, not the culture argument. With parameter "2" and Left the
            // result is 180.
            double dFactor = 1.0;
            var sFactor = parameter as string;
            if (sFactor != null)
                if (!Double.TryParse(sFactor, out dFactor))
                    dFactor = 1.0;

            if (value is ExpandDirection)
                switch ((ExpandDirection)value)
                {
                    case ExpandDirection.Left: return 90 * dFactor;
                    case ExpandDirection.Right: return -90 * dFactor;
                }

            return 0d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
