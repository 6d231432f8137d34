/*
 * A modal dialog edits one gauge's alert threshold, either an upper or a lower limit, together
 * with a warning level. ShowSettings copies the gauge's current threshold into the bound
 * AlertValue and WarningValue, dims the main window with its blur overlay, and blocks in
 * ShowDialog. While the dialog is open, the text boxes and radio buttons are edited and the
 * warning level is re-derived on focus loss. The commit button writes the entered strings back to
 * the gauge and closes the dialog only when every parse succeeds. Closing always hides the overlay
 * again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using NLog;

using Britetec.Logging;
using Britetec.Tools;

namespace Britetec {
    //file:AlertSettingWindow.cs
    public sealed partial class AlertSettingWindow : Window {

        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Bound for the upper-limit branch of the commit: values above 999999 or below -999999 are
        /// rejected as invalid.
        /// </summary>
        private static int MAX_VALUE = 999999;

        #region binding
        public static readonly DependencyProperty AlertValueProperty =
            DependencyProperty.Register(nameof(AlertValue), typeof(string), typeof(AlertSettingWindow));

        /// <summary>
        /// The setter marshals through the window's Dispatcher because dependency property values
        /// may only be set on the thread that owns the window.
        /// </summary>
        public string AlertValue {
            private set {
                ATTools.InvokeOnDispatcher(Dispatcher, () => {
                    SetValue(AlertValueProperty, value);
                });
            }
            get {
                return (string)GetValue(AlertValueProperty);
            }
        }

        public static readonly DependencyProperty WarningValueProperty =
            DependencyProperty.Register(nameof(WarningValue), typeof(string), typeof(AlertSettingWindow));

        public string WarningValue {
            private set {
                ATTools.InvokeOnDispatcher(Dispatcher, () => {
                    SetValue(WarningValueProperty, value);
                });
            }
            get {
                return (string)GetValue(WarningValueProperty);
            }
        }
        #endregion

        /// <summary>
        /// Set by ShowSettings; the button and focus handlers dereference it, so they assume
        /// ShowSettings ran first.
        /// </summary>
        private Gauge g;

        public AlertSettingWindow() {
            // Assigned before InitializeComponent so that bindings created while the XAML loads
            // resolve against this window's AlertValue and WarningValue.
            DataContext = this;
            InitializeComponent();
            Closing += AlertSettingWindow_Closing;
        }

        public void ShowSettings(Window o, Gauge g) {
            Owner = o ?? throw new ArgumentNullException("owner null");
            this.g = g ?? throw new ArgumentNullException("gauge null");
            alertGauge.Text = this.g.Label;
            alertUnit.Content = alertMinMaxUnit.Content = g.Unit;
            // A non-empty upper threshold takes precedence; the lower threshold is only consulted
            // when the upper one is empty.
            if (!string.IsNullOrEmpty(g.MaxThresholdValue)) {
                alertMaxTriangelRadioButton.IsChecked = true;
                try {
                    double d = Convert.ToDouble(g.MaxThresholdValue);
                    AlertValue = g.MaxThresholdValue;
                    // The warning level sits 20% inside the alert: for an upper limit of 100 it is
                    // 100 - 20 = 80. An unparsable stored value blanks both fields instead.
                    WarningValue = Convert.ToString(d - (d / 5));
                } catch (Exception) {
                    AlertValue = string.Empty;
                    WarningValue = string.Empty;
                }
            } else if (!string.IsNullOrEmpty(g.MinThresholdValue)) {
                alertMinTriangelRadioButton.IsChecked = true;
                try {
                    double d = Convert.ToDouble(g.MinThresholdValue);
                    AlertValue = g.MinThresholdValue;
                    // For a lower limit the warning lies above the alert: 50 becomes 50 + 10 = 60.
                    WarningValue = Convert.ToString(d + (d / 5));
                } catch (Exception) {
                    AlertValue = string.Empty;
                    WarningValue = string.Empty;
                }
            } else {
                AlertValue = string.Empty;
                WarningValue = string.Empty;
            }

            (Application.Current.MainWindow as MainWindow).blurOverlay.Visibility = Visibility.Visible;
            // ShowDialog does not return until the window closes, so nothing after it runs while
            // the dialog is open.
            alertMaximum.Focus();
            // Blocks until the dialog closes; the Closing handler collapses the overlay again,
            // which was made visible just above.
            ShowDialog();
        }

        private void AlertSettingWindow_Closing(object sender, EventArgs e) {
            (Application.Current.MainWindow as MainWindow).blurOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Resets the gauge through SetInitialValues and stops its flashing without closing the
        /// dialog. The radio state is left on the upper-limit option.
        /// </summary>
        private void DefaultTrianglesButton_Click(object sender, RoutedEventArgs e) {
            AlertValue = string.Empty;
            WarningValue = string.Empty;
            g.SetInitialValues();
            g.StopFlashing();
            alertMinTriangelRadioButton.IsChecked = false;
            alertMaxTriangelRadioButton.IsChecked = true;
        }

        /// <summary>
        /// Writes thresholds to the gauge and closes the dialog. On any parse or range failure it
        /// marks alertMaximum red, logs the error and returns, leaving the dialog open.
        /// </summary>
        private void CommitTrianglesButton_Click(object sender, RoutedEventArgs e) {
            g.StopFlashing();
            // Text that is blank or whitespace in both boxes clears all four thresholds on the
            // gauge.
            if (alertMaximum.Text.Trim().Length == 0 && alertMinimum.Text.Trim().Length == 0) { // no value, unset values
                g.MaxThresholdValue = string.Empty;
                g.MaxWarningThresholdValue = string.Empty;
                g.MinThresholdValue = string.Empty;
                g.MinWarningThresholdValue = string.Empty;
            } else {
                // alertMaximum holds the alert value and alertMinimum the warning value for either
                // direction. Only the chosen direction is stored; the other direction's pair is
                // cleared after both parses succeed.
                if (alertMaxTriangelRadioButton.IsChecked.Value) {
                    try {
                        double d = Convert.ToDouble(alertMaximum.Text);

                        if (d > MAX_VALUE || d < -MAX_VALUE) {
                            throw new Exception();
                        }
                        g.MaxThresholdValue = alertMaximum.Text;
                    } catch (Exception e2) {
                        log.Error("Not valid max value '{0}' for '{1}'. Message: '{2}'", alertMaximum.Text, g.Label, log.IsDebugEnabled ? ". Message: " + e2.Message : string.Empty);
                        alertMaximum.BorderBrush = Brushes.Red;
                        g.MaxWarningThresholdValue = string.Empty;
                        return;
                    }

                    // If this second parse fails, MaxThresholdValue has already been assigned by
                    // the step above.
                    try {
                        double d = Convert.ToDouble(alertMinimum.Text);

                        if (d > MAX_VALUE || d < -MAX_VALUE) {
                            throw new Exception();
                        }
                        g.MaxWarningThresholdValue = alertMinimum.Text;
                    } catch (Exception e2) {
                        log.Error("Not valid max min value '{0}' for '{1}'. Message: '{2}'", alertMinimum.Text, g.Label, log.IsDebugEnabled ? ". Message: " + e2.Message : string.Empty);
                        alertMaximum.BorderBrush = Brushes.Red;
                        g.MaxWarningThresholdValue = string.Empty;
                        return;
                    }
                    g.MinThresholdValue = string.Empty;
                    g.MinWarningThresholdValue = string.Empty;
                } else {
                    // In this branch each value is only parsed; no MAX_VALUE range check is
                    // applied.
                    try {
                        double d = Convert.ToDouble(alertMaximum.Text);
                        g.MinThresholdValue = alertMaximum.Text;
                    } catch (Exception e2) {
                        log.Error("Not valid min value '{0}' for '{1}'. Message: '{2}'", alertMaximum.Text, g.Label, log.IsDebugEnabled ? ". Message: " + e2.Message : string.Empty);
                        alertMaximum.BorderBrush = Brushes.Red;
                        g.MinWarningThresholdValue = string.Empty;
                        return;
                    }

                    try {
                        double d = Convert.ToDouble(alertMinimum.Text);
                        g.MinWarningThresholdValue = alertMinimum.Text;
                    } catch (Exception e2) {
                        log.Error("Not valid min warning value '{0}' for '{1}'. Message: '{2}'", alertMinimum.Text, g.Label, log.IsDebugEnabled ? ". Message: " + e2.Message : string.Empty);
                        alertMaximum.BorderBrush = Brushes.Red;
                        g.MinWarningThresholdValue = string.Empty;
                        return;
                    }
                    g.MaxThresholdValue = string.Empty;
                    g.MaxWarningThresholdValue = string.Empty;
                }
            }
            // Reached only after every parse in the chosen branch succeeded, or after the
            // clear-all case.
            Close();
        }

        /// <summary>
        /// Recomputes the suggested warning level from the typed alert value using the same 20%
        /// rule as ShowSettings, for example 200 giving 160 in upper mode. Empty text changes
        /// nothing, and unparsable text only logs a warning, leaving WarningValue as it was.
        /// </summary>
        private void AlertMaximum_LostFocus(object sender, RoutedEventArgs e) {
            try {
                if (!string.IsNullOrEmpty(alertMaximum.Text)) {
                    if (alertMaxTriangelRadioButton.IsChecked.Value) {
                        double d = Convert.ToDouble(alertMaximum.Text);
                        WarningValue = Convert.ToString(d - (d / 5));
                    } else {
                        double d = Convert.ToDouble(alertMaximum.Text);
                        WarningValue = Convert.ToString(d + (d / 5));
                    }
                }
            } catch (Exception e2) {
                log.Warn("Not valid value '{0}' for '{1}'. Message: '{2}'", alertMaximum.Text, g.Label, log.IsDebugEnabled ? ". Message: " + e2.Message : string.Empty);
            }
        }

        /// <summary>
        /// Switching direction empties both boxes. The null checks cover the handler running before
        /// the named controls are assigned, as can happen while InitializeComponent is still
        /// building the window.
        /// </summary>
        private void AlertTrianglesRadioButton_Checked(object sender, RoutedEventArgs e) {
            if (alertMaximum != null) {
                alertMaximum.Text = string.Empty;
            }
            if (alertMinimum != null) {
                alertMinimum.Text = string.Empty;
            }
        }
    }
}
