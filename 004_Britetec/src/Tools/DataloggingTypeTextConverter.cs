/*
 * Builds the text for a datalogging channel type from two bound values. The first value selects
 * the shock-sensor text; otherwise the extension text is used, with the kHz suffix appended when
 * the second value is true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Britetec.Properties;

namespace Britetec.Tools
{
    public sealed class DataloggingTypeTextConverter : IMultiValueConverter
    {
        #region Variables
        /// <summary>
        /// These strings are read from the resources once, when the class is first used, so they
        /// keep the culture that was in effect at that moment.
        /// </summary>
        private static readonly string ShockSensor = Resources.ShockSensor;
        private static readonly string Extension = Resources.Extension1;
        private static readonly string HighFrequency = Resources.Khz;
        #endregion

        #region Constructors
        public DataloggingTypeTextConverter()
        { }
        #endregion Constructors

        #region Methods
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The first value is unboxed directly, so it must be a bool. The second may still be
            // DependencyProperty.UnsetValue while its binding resolves, and that case counts as
            // false.
            var isLambdaProbeType = (bool)values[0];
            var isHighFrequencyMode = values[1] != DependencyProperty.UnsetValue && (bool)values[1];

            if (isLambdaProbeType)
                return ShockSensor;
            else
                return isHighFrequencyMode ? Extension + HighFrequency : Extension;
        }

        /// <summary>
        /// The conversion is one-way; writing back throws.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        #endregion Methods
    }
}
