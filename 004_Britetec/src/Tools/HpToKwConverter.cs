/*
 * One-way binding converter that formats a positive int horsepower through
 * EnginePower.ConvertHpToKW with the binding's culture. Values that are not int, or are zero or
 * negative, give an empty string, and ConvertBack throws.
 */
using System;
using System.Windows.Data;

namespace Britetec.Tools
{
    public sealed class HpToKwConverter : IValueConverter //usado solo en vehicle info
    {
        #region IValueConverter implementation

        public HpToKwConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            int horsePowers;
            if (value is int)
            {
                horsePowers = (int)value;

                // Zero and negative horsepower fall through to the empty string, so a field
                // holding 0 shows blank.
                if (horsePowers > 0)
                    return string.Format(culture, "{0}", EnginePower.ConvertHpToKW(horsePowers));
            }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException("not implemented");
        }

        #endregion
    }
}
