/*
 * Two WPF value converters turn the log panel's LOGPANEL_STATE into UI values: one gives a bool
 * for IsEnabled, the other a Visibility picked by a converter parameter that names the bound
 * element, either a GAUGE_TYPE name, LogSummaryPanel.SYMBOL or "Querying". Both throw on a null or
 * non-state value instead of returning a fallback. Neither supports ConvertBack, so bindings that
 * use them must be one-way.
 */
using Autotuner.Gauges;
using System;
using System.Windows;
using System.Windows.Data;

using ILogger = NLog.ILogger;
using LogManager = NLog.LogManager;
using MahApps.Metro.Controls;

namespace Britetec.Tools
{
    /// <summary>
    /// Enables controls only in the GAUGES and SUMMARY states; QUERYING and any other state give
    /// false.
    /// </summary>
    public sealed class LogPanelStateToIsEnabledConverter : IValueConverter
    {
        private static readonly ILogger LOGGER = LogManager.GetCurrentClassLogger();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            if (!(value is LogPanel.LOGPANEL_STATE))
            {
                throw new ArgumentException("Value is not LOGPANEL_STATE");
            }

            // The boxed value is unboxed once per comparison; for example GAUGES yields true and
            // QUERYING yields false.
            return ((LogPanel.LOGPANEL_STATE)value == LogPanel.LOGPANEL_STATE.GAUGES ||
                    (LogPanel.LOGPANEL_STATE)value == LogPanel.LOGPANEL_STATE.SUMMARY);
        }

        /// <summary>
        /// Throws, so a TwoWay or OneWayToSource binding with this converter fails as soon as the
        /// target pushes a value back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Maps a state plus an element name to Visible or Collapsed, so each state shows its own set
    /// of elements from the same bindings.
    /// </summary>
    public sealed class LogPanelStateToVisibilityConverter : IValueConverter
    {
        private static readonly ILogger LOGGER = LogManager.GetCurrentClassLogger();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // The parameter picks which element is being asked about, so it is required and a null
            // throws before the state is looked at.
            if (parameter == null)
            {
                throw new ArgumentNullException(nameof(parameter));
            }

            if (value is LogPanel.LOGPANEL_STATE)
            {
                // Each case compares the parameter with strings through Equals, so the parameter
                // must be passed as a string; a GAUGE_TYPE value passed directly matches no branch
                // and ends as Collapsed.
                switch ((LogPanel.LOGPANEL_STATE)value)
                {
                    // While querying, only the GL_TEXTBOX element is visible; a parameter naming
                    // GL_NUMERIC, for example, gives Collapsed.
                    case LogPanel.LOGPANEL_STATE.QUERYING:
                    {
                        if (parameter.Equals(GAUGE_TYPE.GL_TEXTBOX.ToString()))
                        {
                            return Visibility.Visible;
                        }
                        else if (parameter.Equals(GAUGE_TYPE.GL_NUMERIC.ToString()))
                        {
                            return Visibility.Collapsed;
                        }
                        else if (parameter.Equals(GAUGE_TYPE.GL_SLIDER.ToString()))
                        {
                            return Visibility.Collapsed;
                        }
                        else if (parameter.Equals(GAUGE_TYPE.GL_PROGRESS.ToString()))
                        {
                            return Visibility.Collapsed;
                        }
                        else if (parameter.Equals(GAUGE_TYPE.GL_VIEWBOX.ToString()))
                        {
                            return Visibility.Collapsed;
                        }
                        else if (parameter.Equals(LogSummaryPanel.SYMBOL))
                        {
                            return Visibility.Collapsed;
                        }
                        else if (parameter.Equals("Querying"))
                        {
                            return Visibility.Collapsed;
                        }

                        // Any parameter not listed above also falls through to Collapsed.
                        return Visibility.Collapsed;
                    }
                    // The gauges state shows the viewbox, progress, slider and numeric gauges and
                    // hides the textbox, the summary symbol and the "Querying" element.
                    case LogPanel.LOGPANEL_STATE.GAUGES:
                    {
                        if (parameter.Equals(GAUGE_TYPE.GL_VIEWBOX.ToString()))
                        {
                            return Visibility.Visible;
                        }
                        else if (parameter.Equals(GAUGE_TYPE.GL_PROGRESS.ToString()))
                        {
                            return Visibility.Visible;
                        }
                        else if (parameter.Equals(GAUGE_TYPE.GL_SLIDER.ToString()))
                        {
                            return Visibility.Visible;
                        }
                        else if (parameter.Equals(GAUGE_TYPE.GL_NUMERIC.ToString()))
                        {
                            return Visibility.Visible;
                        }
                        else if (parameter.Equals(GAUGE_TYPE.GL_TEXTBOX.ToString()))
                        {
                            return Visibility.Collapsed;
                        }
                        else if (parameter.Equals(LogSummaryPanel.SYMBOL))
                        {
                            return Visibility.Collapsed;
                        }
                        else if (parameter.Equals("Querying"))
                        {
                            return Visibility.Collapsed;
                        }

                        return Visibility.Collapsed;
                    }
                    // The summary state shows the summary symbol together with the progress,
                    // slider and numeric gauges, and hides the textbox and viewbox.
                    case LogPanel.LOGPANEL_STATE.SUMMARY:
                    {
                        if (parameter.Equals(LogSummaryPanel.SYMBOL))
                        {
                            return Visibility.Visible;
                        }
                        else if (parameter.Equals(GAUGE_TYPE.GL_PROGRESS.ToString()))
                        {
                            return Visibility.Visible;
                        }
                        else if (parameter.Equals(GAUGE_TYPE.GL_SLIDER.ToString()))
                        {
                            return Visibility.Visible;
                        }
                        else if (parameter.Equals(GAUGE_TYPE.GL_NUMERIC.ToString()))
                        {
                            return Visibility.Visible;
                        }
                        else if (parameter.Equals(GAUGE_TYPE.GL_TEXTBOX.ToString()))
                        {
                            return Visibility.Collapsed;
                        }
                        else if (parameter.Equals(GAUGE_TYPE.GL_VIEWBOX.ToString()))
                        {
                            return Visibility.Collapsed;
                        }
                        else if (parameter.Equals("Querying"))
                        {
                            return Visibility.Collapsed;
                        }

                        return Visibility.Collapsed;
                    }
                }
            }

            // Reached when the value is not a LOGPANEL_STATE, or when it is a state that has no
            // case above.
            throw new ArgumentOutOfRangeException("value is not LOGPANEL_STATE");
        }

        /// <summary>
        /// Throws, so this converter can only serve one-way bindings, like the enabled-state
        /// converter above.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
