/*
 * Converts a LogPanel state to a bool for enabling controls: true for GAUGES or SUMMARY, false for
 * any other state value. ConvertBack always throws, so only one-way bindings work.
 */
using System;
using System.Windows.Data;

using NLog;

namespace Britetec.Tools
{

    public sealed class LogPanelStateToIsEnabledConverter : IValueConverter
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public LogPanelStateToIsEnabledConverter()
        {
        }

        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        public object Convert(object source, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (null == source)
            {
                throw new ArgumentNullException("source");
            }

            // A source of the wrong type throws ArgumentException instead of yielding false, so
            // the binding source must be a LOGPANEL_STATE.
            if (!(source is global::Britetec.LogPanel.LOGPANEL_STATE))
            {
                throw new ArgumentException("Source expected to be of type LOGPANEL_STATE");
            }

            return (global::Britetec.LogPanel.LOGPANEL_STATE) (source) == global::Britetec.LogPanel.LOGPANEL_STATE.GAUGES || ((global::Britetec.LogPanel.LOGPANEL_STATE) source) == global::Britetec.LogPanel.LOGPANEL_STATE.SUMMARY;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException("LogPanelStateToIsEnabledConverter.ConvertBack has not been implemented.");
        }
    }
}
