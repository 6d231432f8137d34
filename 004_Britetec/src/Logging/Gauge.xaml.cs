using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using NLog;
using Britetec.Tools;

namespace Britetec.Logging
{
    /// <summary>
    ///     Gauge class
    ///     The gauge contains its name, value, unit and also a progress bar that visualize the value.
    ///     If a threshold is reached, progress bar and background are highlighted
    ///     Minimum and maximum thresholds are configurable, by a function or by the /modal window
    ///     The gauge is associated to a mode 1 request. Its configuration gives all its properties :
    ///     - service mode (01 for instance).
    ///     - request (frequence, name, DID).
    ///     The response given by the ECU is filled in the gauge properties :
    ///     - length.
    ///     - value.
    ///     - unit.
    ///     - alert/warning thresholds.
    /// </summary>
    public sealed partial class Gauge : UserControl, IComparable<Gauge>
    {
        /// <summary>
        ///     Current NLogger
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        #region DEPENDENCY PROPERTIES

        /// <summary>
        ///     Value dependency property, same as TextValue
        /// </summary>
        private static readonly DependencyProperty ValueProperty =
          DependencyProperty.Register("Value", typeof(string), typeof(Gauge));

        /// <summary>
        ///     Label dependency property, same as TextLabel
        /// </summary>
        private static readonly DependencyProperty LabelProperty =
          DependencyProperty.Register("Label", typeof(string), typeof(Gauge));

        /// <summary>
        ///     Unit dependency property, same as TextUnit
        /// </summary>
        private static readonly DependencyProperty UnitProperty =
          DependencyProperty.Register("Unit", typeof(string), typeof(Gauge));

        /// <summary>
        ///     MinThresholdValue dependency property, same as MinLabel
        /// </summary>
        private static readonly DependencyProperty MinThresholdValueProperty =
          DependencyProperty.Register("MinThresholdValue", typeof(string), typeof(Gauge));

        /// <summary>
        ///     MinWarningThresholdValue dependency property, same as warningMinLabel
        /// </summary>
        private static readonly DependencyProperty MinWarningThresholdValueProperty =
          DependencyProperty.Register("MinWarningThresholdValue", typeof(string), typeof(Gauge));

        /// <summary>
        ///     MaxThresholdValue dependency property, same as MaxLabel
        /// </summary>
        private static readonly DependencyProperty MaxThresholdValueProperty =
          DependencyProperty.Register("MaxThresholdValue", typeof(string), typeof(Gauge));

        /// <summary>
        ///     MaxWarningThresholdValue dependency property, same as warningMaxLabel
        /// </summary>
        private static readonly DependencyProperty MaxWarningThresholdValueProperty =
          DependencyProperty.Register("MaxWarningThresholdValue", typeof(string), typeof(Gauge));

        /// <summary>
        ///     IsAlert dependency property, text of the alert threshold
        /// </summary>
        private static readonly DependencyProperty IsAlertProperty =
          DependencyProperty.Register("IsAlert", typeof(string), typeof(Gauge));

        /// <summary>
        ///     MinThresholdIsReached dependency property, same as MinThresholdIsReached
        /// </summary>
        private static readonly DependencyProperty MinThresholdIsReachedProperty =
          DependencyProperty.Register("MinThresholdIsReached", typeof(bool), typeof(Gauge));

        /// <summary>
        ///     MaxThresholdIsReached dependency property, same as MaxThresholdIsReached
        /// </summary>
        private static readonly DependencyProperty MaxThresholdIsReachedProperty =
          DependencyProperty.Register("MaxThresholdIsReached", typeof(bool), typeof(Gauge));

        /// <summary>
        ///     RefreshFrequency dependency property. Polling frequency (in ms) OBD request
        /// </summary>
        private static readonly DependencyProperty RefreshFrequencyProperty =
          DependencyProperty.Register("RefreshFrequency", typeof(int), typeof(Gauge));

        /// <summary>
        ///     Weight dependency property
        /// </summary>
        private static readonly DependencyProperty WeightProperty =
          DependencyProperty.Register("Weight", typeof(int), typeof(Gauge));

        /// <summary>
        ///     Id dependency property. Identifier of the gauge
        /// </summary>
        private static readonly DependencyProperty IdProperty =
          DependencyProperty.Register("Id", typeof(string), typeof(Gauge));

        /// <summary>
        ///     DID dependency property. Data identifier (on 2 bytes) of the OBD request
        /// </summary>
        private static readonly DependencyProperty DidProperty =
          DependencyProperty.Register("DID", typeof(ushort), typeof(Gauge));

        /// <summary>
        ///     IsMonitoring dependency property. Is the Gauge currently monitored
        /// </summary>
        private static readonly DependencyProperty IsMonitoringProperty =
          DependencyProperty.Register("IsMonitoring", typeof(bool), typeof(Gauge));

        #endregion

        #region VARIABLES

        /// <summary>
        ///     Gauge base color
        /// </summary>
        private Brush brush_normal;

        /// <summary>
        ///     Gauge badge base color
        /// </summary>
        private Brush brush_critical;

        /// <summary>
        ///     Reference to main window
        /// </summary>
        private readonly MainWindow _mainWindow;

        /// <summary>
        ///     Boolean that tells if the gauge is used or not
        /// </summary>
        private bool _IsConfigured;

        #endregion

        #region CONSTRUCTOR

        /// <summary>
        ///     Constructor
        /// </summary>
        public Gauge(MainWindow parent)
        {
            // Kept so OnNewAlert can hand the main window to the alert dialog. A null parent fails
            // here instead of later.
            _mainWindow = parent ?? throw new ArgumentNullException(nameof(parent));

            // Card background brush
            brush_normal = TryFindResource("BackgroundSelected") as Brush;

            // Badge base brush
            brush_critical = TryFindResource("AccentColorBrush") as Brush;

            // Default Values
            Value = "--";
            // Empty strings instead of the null defaults, so the Unit and Label text blocks start
            // blank.
            Unit = string.Empty;
            Label = string.Empty;
            // Every gauge starts with weight 0, so gauges compare equal until a weight is set.
            Weight = 0;

            // badgedBorder and cardBorder stay null until this call, which is why every colour
            // method checks for null first. The defaults above are set on dependency properties,
            // so the bindings created here pick them up.
            InitializeComponent();
        }

        #endregion

        #region PROPERTIES

        /// <summary>
        ///     Change AlertLabel Gauge content
        ///     <param name="value">the new AlertLabel gauge text</param>
        /// </summary>
        public string AlertThresholdValue
        {
            private get => (string)GetValue(IsAlertProperty);
            set
            {
                // Invoke is synchronous. The caller blocks until the UI thread has stored the
                // value, and a call already on the UI thread runs inline. Every setter below
                // follows the same rule, so they may be called from any thread.
                Dispatcher.Invoke(() =>
                {
                    SetValue(IsAlertProperty, value);
                });

                // Runs after the new text is stored. Every change of the alert text, including
                // clearing it, puts the card background back to brush_normal.
                SetWarningThreshold();
            }
        }

        /// <summary>
        ///     Enable/Disable gauge monitoring
        /// </summary>
        public bool IsMonitoring
        {
            private get => (bool)GetValue(IsMonitoringProperty);
            set
            {
                Dispatcher.Invoke(() =>
                {
                    SetValue(IsMonitoringProperty, value);
                });
            }
        }

        /// <summary>
        ///     Change TexValue Gauge content
        ///     <param name="value">the new value gauge text</param>
        /// </summary>
        public string Value
        {
            // The getter is private, so from outside this property can only be set. Gauge.xaml
            // binds to the registered name "Value", which must not change.
            private get => (string)GetValue(ValueProperty);
            set
            {
                Dispatcher.Invoke(() =>
                {
                    SetValue(ValueProperty, value);
                });
            }
        }

        /// <summary>
        ///     Change TextLabel Gauge content
        ///     <param name="value">the new label gauge text</param>
        /// </summary>
        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set
            {
                Dispatcher.Invoke(() =>
                {
                    SetValue(LabelProperty, value);
                });
            }
        }

        /// <summary>
        ///     Change Unit Gauge content
        ///     <param name="value">the new unit gauge text</param>
        /// </summary>
        public string Unit
        {
            get => (string)GetValue(UnitProperty);
            set
            {
                Dispatcher.Invoke(() =>
                {
                    SetValue(UnitProperty, value);
                });
            }
        }

        /// <summary>
        ///     Change MinLabel Gauge content
        ///     <param name="value">the new min label gauge text</param>
        /// </summary>
        public string MinThresholdValue
        {
            get => (string)GetValue(MinThresholdValueProperty);
            set
            {
                Dispatcher.Invoke(() =>
                {
                    SetValue(MinThresholdValueProperty, value);
                });

                // Null or empty leaves the alert text as it was, so clearing the minimum does not
                // clear the alert. Otherwise the alert text is replaced, so whichever of Min or
                // Max was set last with a non-empty value wins. For example, Min set to 10 and
                // then Max to 90 leaves only the greater-than text with 90.
                if (!string.IsNullOrEmpty(value)) // Cannot make ATTools.Lessthan because undefined max value
                {
                    // The prefix comes from the resources, followed by the threshold text exactly
                    // as given.
                    AlertThresholdValue = Properties.Resources.AlertLessThan + value;
                }
            }
        }

        /// <summary>
        ///     Change warningMinLabel Gauge content
        ///     <param name="value">the new warning min label gauge text</param>
        /// </summary>
        public string MinWarningThresholdValue
        {
            get => (string)GetValue(MinWarningThresholdValueProperty);
            set
            {
                Dispatcher.Invoke(() =>
                {
                    SetValue(MinWarningThresholdValueProperty, value);
                });
            }
        }

        /// <summary>
        ///     Change MinThresholdIsReached Gauge content
        ///     <param name="value">the new MinThresholdIsReached gauge text</param>
        /// </summary>
        public bool MinThresholdIsReached
        {
            private get => (bool)GetValue(MinThresholdIsReachedProperty);
            set
            {
                Dispatcher.Invoke(() =>
                {
                    SetValue(MinThresholdIsReachedProperty, value);
                });
            }
        }

        /// <summary>
        ///     Change MaxLabel Gauge content
        ///     <param name="value">the new max label gauge text</param>
        /// </summary>
        public string MaxThresholdValue
        {
            get => (string)GetValue(MaxThresholdValueProperty);
            set
            {
                // The stored maximum is written before the alert text is updated, so the alert
                // update always follows the new value.
                Dispatcher.Invoke(() =>
                {
                    SetValue(MaxThresholdValueProperty, value);
                });

                // Same rule as the minimum: a non-empty maximum overwrites the alert text, and an
                // empty one leaves it unchanged.
                if (!string.IsNullOrEmpty(value)) // Cannot make ATTools.GreaterThan because undefined min value
                {
                    AlertThresholdValue = Properties.Resources.AlertGreaterThan + value;
                }
            }
        }

        /// <summary>
        ///     Change warningMaxLabel Gauge content
        ///     <param name="value">the new warning max label gauge text</param>
        /// </summary>
        public string MaxWarningThresholdValue
        {
            get => (string)GetValue(MaxWarningThresholdValueProperty);
            set
            {
                Dispatcher.Invoke(() =>
                {
                    SetValue(MaxWarningThresholdValueProperty, value);
                });
            }
        }

        /// <summary>
        ///     Change MaxThresholdIsReached Gauge content
        ///     <param name="value">the new MaxThresholdIsReached gauge text</param>
        /// </summary>
        public bool MaxThresholdIsReached
        {
            private get => (bool)GetValue(MaxThresholdIsReachedProperty);
            set
            {
                Dispatcher.Invoke(() =>
                {
                    SetValue(MaxThresholdIsReachedProperty, value);
                });
            }
        }

        /// <summary>
        ///     Polling frequency property
        ///     <param name="value">RefreshFrequency in ms</param>
        /// </summary>
        public int RefreshFrequency
        {
            private get => (int)GetValue(RefreshFrequencyProperty);
            set
            {
                Dispatcher.Invoke(() =>
                {
                    SetValue(RefreshFrequencyProperty, value);
                });
            }
        }

        /// <summary>
        ///     Weight gauge property
        ///     <param name="value">Gauge weight</param>
        /// </summary>
        public int Weight
        {
            private get => (int)GetValue(WeightProperty);
            set
            {
                Dispatcher.Invoke(() =>
                {
                    SetValue(WeightProperty, value);
                });
            }
        }

        /// <summary>
        ///     Id gauge property
        ///     <param name="value">Gauge identifier</param>
        /// </summary>
        public string Id
        {
            // Null until set, since the property is registered without a default.
            get => (string)GetValue(IdProperty);
            set
            {
                Dispatcher.Invoke(() =>
                {
                    SetValue(IdProperty, value);
                });
            }
        }

        /// <summary>
        ///     DID gauge property
        ///     <param name="value">DID</param>
        /// </summary>
        public ushort DID
        {
            // The property is registered without metadata, so the DID reads 0 until it is set.
            get => (ushort)GetValue(DidProperty);
            set
            {
                Dispatcher.Invoke(() =>
                {
                    SetValue(DidProperty, value);
                });
            }
        }

        /// <summary>
        ///     IsConfigured gauge property
        /// </summary>
        public bool IsConfigured
        {
            // A plain field rather than a dependency property. Reads and writes go through no
            // dispatcher, and no change notification reaches bindings.
            get => _IsConfigured;
            set => _IsConfigured = value;
        }

        #endregion

        /// <summary>
        ///     Compare the weight of two gauges
        /// </summary>
        /// <param name="other">The gauge to be compared to</param>
        /// <returns>method result</returns>
        public int CompareTo(Gauge other)
        {
            // Ascending by Weight, and other must not be null. Equal weights return 0, so their
            // relative order after a sort is not fixed by this method.
            return Weight.CompareTo(other.Weight);
        }

        /// <summary>
        ///     Set the Gauge badge color to normal
        /// </summary>
        public void SetMinNormalThreshold()
        {
            // Puts the badge back to brush_critical, with the same effect as
            // SetWarningThresholdReached.
            if (badgedBorder != null)
            {
                Dispatcher.Invoke(() =>
                {
                    badgedBorder.BadgeBackground = brush_critical;
                });
            }
        }

        /// <summary>
        ///     Set the Gauge badge color to warning (orange)
        /// </summary>
        public void SetMinWarningThreshold()
        {
            if (badgedBorder != null)
            {
                Dispatcher.Invoke(() =>
                {
                    badgedBorder.BadgeBackground = Brushes.Orange;
                });
            }
        }

        /// <summary>
        ///     Set the Gauge badge color to alert (red)
        /// </summary>
        public void SetMaxWarningThreshold()
        {
            if (badgedBorder != null)
            {
                Dispatcher.Invoke(() =>
                {
                    badgedBorder.BadgeBackground = Brushes.Red;
                });
            }
        }

        /// <summary>
        /// true paints the card background orange, and false restores brush_normal. Only the
        /// background changes, never the badge.
        /// </summary>
        public void SetMinNormalThreshold(bool isActive)
        {
            // The check is on badgedBorder but the write is to cardBorder. Both are created by
            // InitializeComponent, so one check covers both.
            if (badgedBorder != null)
            {
                if (!isActive)
                {
                    // Background normal color
                    Dispatcher.Invoke(() =>
                    {
                       cardBorder.Background = brush_normal;
                    });
                }
                else
                {
                    // Background warning color (orange)
                    Dispatcher.Invoke(() =>
                    {
                        cardBorder.Background = Brushes.Orange;
                    });
                }
            }
        }

        /// <summary>
        ///     Initialize gauge values
        /// </summary>
        public void SetInitialValues()
        {
            MinThresholdValue = string.Empty;
            MinWarningThresholdValue = string.Empty;
            MaxThresholdValue = string.Empty;
            MaxWarningThresholdValue = string.Empty;
            // This line is the only one here that clears the alert text, because the empty
            // threshold assignments above skip the alert update. It must stay last, or a later
            // non-empty threshold would overwrite the cleared text.
            AlertThresholdValue = string.Empty;
        }

        /// <summary>
        ///     Set the Gauge background to normal color
        /// </summary>
        public void SetWarningThreshold()
        {
            // Only the card background is reset, and the badge colour is left as it is.
            if (badgedBorder != null)
            {
                Dispatcher.Invoke(() =>
                {
                    cardBorder.Background = brush_normal;
                });
            }
        }

        /// <summary>
        ///     Set the Gauge badge color to its base color
        /// </summary>
        public void SetWarningThresholdReached()
        {
            if (badgedBorder != null)
            {
                Dispatcher.Invoke(() =>
                {
                    badgedBorder.BadgeBackground = brush_critical;
                });
            }
        }

        /// <summary>
        ///     Set the Gauge background to normal or alert color
        /// </summary>
        public void SetMaxNormalThreshold(bool isActive)
        {
            // true paints the card background red, and false restores brush_normal. A later call
            // to either background method overwrites the colour this one set.
            if (badgedBorder != null)
            {
                if (!isActive)
                {
                    // Background normal color
                    Dispatcher.Invoke(() =>
                    {
                        cardBorder.Background = brush_normal;
                    });
                }
                else
                {
                    // Background alert color (red)
                    Dispatcher.Invoke(() =>
                    {
                        cardBorder.Background = Brushes.Red;
                    });
                }
            }
        }

        // Added: the names under which LogViewModel puts the gauge in its threshold states:
        // normal, warning entered (orange badge), alarm entered (red badge), the fast alarm
        // blink (red card) and the slow warning blink (orange card).
        public void StopFlashing()
        {
            SetWarningThreshold();
            SetWarningThresholdReached();
        }

        public void StartFlashing() => SetMinWarningThreshold();

        public void SetMaxThreshold() => SetMaxWarningThreshold();

        public void StartFlashing(bool isOn) => SetMaxNormalThreshold(isOn);

        public void Blink(bool isOn) => SetMinNormalThreshold(isOn);

        /// <summary>
        /// Open a dialog box in order to create a new alert for this gauge
        /// </summary>
        private void OnNewAlert(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // A new dialog is created on each call and given the main window and this gauge.
                AlertSettingWindow value = new AlertSettingWindow();

                value.ShowSettings(_mainWindow, this);
                value.Focus();
            }
            catch (System.ArgumentException exception)
            {
                // Only ArgumentException is caught and logged, and any other exception from the
                // dialog propagates to the caller.
                Logger.Error("Error new alert : " + exception.Message);
            }
        }

        /// <summary>
        /// Reload brushes from resources
        /// </summary>
        public void RefreshBrushes()
        {
            // Card background brush
            brush_normal = TryFindResource("BackgroundSelected") as Brush;

            // Badge base brush
            brush_critical = TryFindResource("AccentColorBrush") as Brush;
        }
    }
}
