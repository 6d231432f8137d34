/*
 * Maps a LogPanel state plus a string ConverterParameter to a WPF Visibility, so one state value
 * can show or hide different panel parts depending on the key each binding passes. A source that
 * is not a handled LOGPANEL_STATE throws, and ConvertBack is not supported.
 */
using System;
using System.Windows;
using System.Windows.Data;

using NLog;

namespace Britetec.Tools
{

    public sealed class LogPanelStateToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public LogPanelStateToVisibilityConverter()
        {
        }

        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        public object Convert(object source, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (null == source)
            {
                throw new ArgumentNullException("source");
            }

            // The parameter is required; a missing ConverterParameter throws instead of defaulting
            // to hidden.
            if (null == parameter)
            {
                throw new ArgumentNullException("parameter");
            }

            if (source is global::Britetec.LogPanel.LOGPANEL_STATE)
            {
                // parameter.Equals compares by value when the parameter is a string; a key that
                // matches no listed name, or a parameter that is not a string, falls through to
                // Collapsed.
                switch ((global::Britetec.LogPanel.LOGPANEL_STATE)source)
                {
                    // In QUERYING only "VisibleQuerying" is visible.
                    case global::Britetec.LogPanel.LOGPANEL_STATE.QUERYING:
                        if (parameter.Equals("VisibleQuerying"))
                            return Visibility.Visible;
                        if (parameter.Equals("Querying"))
                            return Visibility.Collapsed;
                        if (parameter.Equals("VisibleQueryingControls"))
                            return Visibility.Collapsed;
                        if (parameter.Equals("Gauges"))
                            return Visibility.Collapsed;
                        if (parameter.Equals("VisibleQueryingGauges"))
                            return Visibility.Collapsed;
                        if (parameter.Equals("Summary"))
                            return Visibility.Collapsed;
                        if (parameter.Equals("VisibleCDAGauge"))
                            return Visibility.Collapsed;
                        return Visibility.Collapsed;
                    // In GAUGES, "Querying", "VisibleQueryingControls", "Gauges" and
                    // "VisibleQueryingGauges" are visible; "Querying", "VisibleQueryingControls"
                    // and "VisibleQueryingGauges" give the same result in all three states.
                    case global::Britetec.LogPanel.LOGPANEL_STATE.GAUGES:
                        if (parameter.Equals("VisibleQuerying"))
                            return Visibility.Collapsed;
                        if (parameter.Equals("Querying"))
                            return Visibility.Visible;
                        if (parameter.Equals("VisibleQueryingControls"))
                            return Visibility.Visible;
                        if (parameter.Equals("Gauges"))
                            return Visibility.Visible;
                        if (parameter.Equals("VisibleQueryingGauges"))
                            return Visibility.Visible;
                        if (parameter.Equals("Summary"))
                            return Visibility.Collapsed;
                        if (parameter.Equals("VisibleCDAGauge"))
                            return Visibility.Collapsed;
                        return Visibility.Collapsed;
                    // SUMMARY matches GAUGES except that "Summary" is visible and "Gauges" is
                    // collapsed; "VisibleCDAGauge" is collapsed in every state.
                    case global::Britetec.LogPanel.LOGPANEL_STATE.SUMMARY:
                        if (parameter.Equals("VisibleQuerying"))
                            return Visibility.Collapsed;
                        if (parameter.Equals("Querying"))
                            return Visibility.Visible;
                        if (parameter.Equals("VisibleQueryingControls"))
                            return Visibility.Visible;
                        if (parameter.Equals("Gauges"))
                            return Visibility.Collapsed;
                        if (parameter.Equals("VisibleQueryingGauges"))
                            return Visibility.Visible;
                        if (parameter.Equals("Summary"))
                            return Visibility.Visible;
                        if (parameter.Equals("VisibleCDAGauge"))
                            return Visibility.Collapsed;
                        return Visibility.Collapsed;
                }
            }

            // Reached when the source is not a LOGPANEL_STATE or is a state value with no case
            // above.
            throw new ArgumentOutOfRangeException("source");
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException("LogPanelStateToVisibilityConverter.ConvertBack has not been implemented.");
        }
    }
}
