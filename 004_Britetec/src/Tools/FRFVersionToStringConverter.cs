/*
 * Compares the available version number with the installed one and returns localized text: same
 * version, new version available, or downgrade available.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Britetec.Tools
{
    public sealed class FRFVersionToStringConverter : IMultiValueConverter
    {
        #region Constructors
        public FRFVersionToStringConverter()
        {
        }
        #endregion Constructors

        #region Methods
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Two non-null values are required, in the order available, then installed. Anything
            // less throws rather than producing text.
            if (values == null || values.Length < 2 || values[0] == null || values[1] == null)
            {
                throw new InvalidOperationException();
            }

            int available;
            int installed;
            try
            {
                // Each value is converted with System.Convert.ToInt32, so strings and other
                // numeric types are accepted. A conversion failure is rethrown as
                // ArgumentException with the localized invalid-version message and the original
                // exception as the inner exception.
                available = System.Convert.ToInt32(values[0]);
            }
            catch (Exception ex)
            {
                throw new ArgumentException(Properties.Resources.FrfVersionNotValid, ex);
            }
            try
            {
                installed = System.Convert.ToInt32(values[1]);
            }
            catch (Exception ex)
            {
                throw new ArgumentException(Properties.Resources.FrfVersionNotValid, ex);
            }

            // For example, available 5 and installed 3 gives the new-version text, while available
            // 3 and installed 5 gives the downgrade text.
            if (available == installed)
                return Properties.Resources.VersionSame;
            else if (available > installed)
                return Properties.Resources.NewVersionAvailable;
            else
                return Properties.Resources.DowngradeAvailable;
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException(Properties.Resources.OneWayConvertOnly);
        }
        #endregion Methods
    }
}
