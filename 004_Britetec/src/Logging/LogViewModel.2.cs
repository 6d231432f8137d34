/*
 * Runs a live datalog session for a set of gauges. A sampling DispatcherTimer polls log data from
 * the middleware interface into a RecordSession, writes each gauge's newest sample to it, and
 * sorts the gauge into a near-threshold list or an over-threshold list. A 500 ms helper timer
 * reads those lists to blink gauges and play alert sounds; the two ticks share the lists and a
 * lock-guarded flag. The expected call order is PrepareSession, then AddDatalogMeasure and
 * RegisterGauge for each measure, then StartRecording or StartMonitoring, and finally StopSession
 * or FinishSession. Static fields keep the last protocol and the gauges that had thresholds, so a
 * later instance can restore those thresholds for the same ECU.
 */
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Hardware.Logs;
using Britetec.Hardware.Exceptions;
using Britetec.Models;
using Britetec.Tools;
using Britetec.Logging.WebApi;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using static Britetec.Local.PropertyList.LocalProperties;
using Britetec.Properties;
using static Britetec.Controllers.ProxyState;

namespace Britetec.Logging {
    public sealed class LogViewModel : DependencyObject {

        /// <summary>
        /// Protocol passed to the most recent StartRecording or StartMonitoring; RegisterGauge
        /// compares it with the new protocol to decide whether to copy saved thresholds.
        /// </summary>
        private static Models.ATProtocol prevProtocol = null;
        /// <summary>
        /// Gauges that had a max or min threshold when FinishSession ran. Entries are appended on
        /// every FinishSession and never removed, so the lists grow across sessions.
        /// </summary>
        private static List<Gauge> maxThresholds = new List<Gauge>();
        private static List<Gauge> minThresholds = new List<Gauge>();
        /// <summary>
        /// Guards mIsReachedMaxOrMinThresholdValueValue, which the sampling tick writes and the
        /// helper tick reads.
        /// </summary>
        private static readonly Object thresholdLock = new Object();

        public delegate void DatalogScriptStoppedHandler();
        private DatalogScriptStoppedHandler DatalogScriptStopped;
        public void AddScriptStoppedHandler(DatalogScriptStoppedHandler handler)
        {
            // Delegate.Combine appends the handler to the chain; adding the same handler twice
            // makes it run twice.
            DatalogScriptStopped = (DatalogScriptStoppedHandler)Delegate.Combine(DatalogScriptStopped, handler);
        }
        public void RemoveScriptStoppedHandler(DatalogScriptStoppedHandler handler)
        {
            // Delegate.Remove drops the last matching entry; removing the only handler leaves the
            // field null.
            DatalogScriptStopped = (DatalogScriptStoppedHandler)Delegate.Remove(DatalogScriptStopped, handler);
        }

        public delegate void MaxDurationLogSessionHandler();
        private MaxDurationLogSessionHandler MaxDurationLogSession;
        public void AddMaxDurationHandler(MaxDurationLogSessionHandler handler)
        {
            MaxDurationLogSession = (MaxDurationLogSessionHandler)Delegate.Combine(MaxDurationLogSession, handler);
        }
        public void RemoveMaxDurationHandler(MaxDurationLogSessionHandler handler)
        {
            MaxDurationLogSession = (MaxDurationLogSessionHandler)Delegate.Remove(MaxDurationLogSession, handler);
        }

        private static readonly Logger mLogger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The recording and monitoring properties are registered privately, so outside code can
        /// reach them only through the CLR wrappers below.
        /// </summary>
        private static readonly DependencyProperty isRecordingProperty = DependencyProperty.Register(nameof(IsRecording), typeof(bool), typeof(LogViewModel));

        private static readonly DependencyProperty isMonitoringProperty = DependencyProperty.Register(nameof(IsMonitoring), typeof(bool), typeof(LogViewModel));

        public static readonly DependencyProperty DurationProperty = DependencyProperty.Register(nameof(Duration), typeof(long), typeof(LogViewModel));

        public static readonly DependencyProperty SBLogsIsActiveProperty = DependencyProperty.Register(nameof(SBLogsIsActive), typeof(bool), typeof(LogViewModel));

        public static readonly DependencyProperty RespondingMeasureCountProperty = DependencyProperty.Register(nameof(RespondingMeasureCount), typeof(int), typeof(LogViewModel));

        public static readonly DependencyProperty IsGaugeCountProperty = DependencyProperty.Register(nameof(IsGaugeCount), typeof(int), typeof(LogViewModel));

        private RecordSession mRecord;
        /// <summary>
        /// Countdown of consecutive empty polls: reset to 10 when PollLogs returns true and
        /// decremented toward 0 otherwise; at 0 SBLogsIsActive turns true.
        /// </summary>
        private int mStopCounter = 10;
        private readonly DispatcherTimer mUiTimer;
        private readonly DispatcherTimer mHelpTimer;
        private Dictionary<ushort, Gauge> mGauges;
        private List<Models.ATDatalogMeasure> mDatalogMeasures;
        private Stopwatch mStopwatch;
        /// <summary>
        /// Stopwatch time stored on each sampling tick that does not send the SB-logs telemetry; it
        /// is set to 0 after a send.
        /// </summary>
        private long mLastDatalogTime = 0;
        private long mStartTime = -1;
        /// <summary>
        /// Cleared after the first gauge sample of a session so the start-of-session telemetry goes
        /// out only once; only StartRecording sets it back to true.
        /// </summary>
        private bool mIsFirstPolling = true;
        /// <summary>
        /// Set by the sampling tick when any gauge is near or over its threshold on that tick; the
        /// helper tick blinks and plays sounds only while it is true.
        /// </summary>
        private bool mIsReachedMaxOrMinThresholdValueValue;

        private readonly MediaPlayer _maxThresholdPlayer;
        private readonly MediaPlayer _minThresholdPlayer;

        /// <summary>
        /// Gauges at or beyond their threshold limit; the helper timer blinks them on every tick.
        /// </summary>
        private List<Gauge> maxThresholdChanges;
        /// <summary>
        /// Gauges inside the 20 percent band just short of their threshold, whether the threshold
        /// is a max or a min; the helper timer blinks them slowly.
        /// </summary>
        private List<Gauge> minThresholdChanges;
        /// <summary>
        /// Helper-tick counter; its parity halves the blink rate of the near-threshold gauges.
        /// </summary>
        private int counter;
        /// <summary>
        /// Milliseconds left in a monitoring session, recomputed at the end of each sampling tick
        /// from mRecord.InfiniteTime minus the elapsed time.
        /// </summary>
        private long RemainingInfiniteTime;

        private MwProxy mMiddleWareProxy;

        /// <summary>
        /// Validates the arguments and builds the players and timers without starting them; a
        /// session begins only in StartRecording or StartMonitoring. The gauges dictionary and
        /// measures list are stored by reference, so PrepareSession and FinishSession clear the
        /// caller's own collections.
        /// </summary>
        public LogViewModel(MwProxy mwProxy, int samplingTimeMs, Dictionary<ushort, Gauge> gauges, List<Models.ATDatalogMeasure> measures)
        {
            MiddleWareProxy = mwProxy ?? throw new ArgumentNullException(nameof(mwProxy));
            if (samplingTimeMs <= 0)
            {
                throw new ArgumentException(nameof(samplingTimeMs));
            }
            mGauges = gauges ?? throw new ArgumentNullException(nameof(gauges));
            mDatalogMeasures = measures ?? throw new ArgumentNullException(nameof(measures));

            IsRecording = false;
            IsMonitoring = false;
            // Every gauge starts out in non-monitoring mode to match the two flags set just above.
            foreach (KeyValuePair<ushort, Gauge> s in mGauges)
                s.Value.IsMonitoring = IsMonitoring;

            maxThresholdChanges = new List<Gauge>();
            minThresholdChanges = new List<Gauge>();

            _maxThresholdPlayer = new MediaPlayer();
            // The alert sounds are opened from relative URIs, which resolve against the
            // application's location at run time.
            _maxThresholdPlayer.Open(new Uri("Resources/Sounds/maxThreshold.wav", UriKind.Relative));
            _maxThresholdPlayer.Volume = 0.5;

            _minThresholdPlayer = new MediaPlayer();
            _minThresholdPlayer.Open(new Uri("Resources/Sounds/minThreshold.wav", UriKind.Relative));
            _minThresholdPlayer.Volume = 0.5;

            mUiTimer = new DispatcherTimer();
            // The sampling interval fixes how often logs are polled and gauges are refreshed, and
            // it is also the step by which Duration and RemainingInfiniteTime count down.
            mUiTimer.Interval = TimeSpan.FromMilliseconds(samplingTimeMs);
            mUiTimer.Tick += OnUiTimer;

            mStopwatch = new Stopwatch();
            mLastDatalogTime = 0;

            mHelpTimer = new DispatcherTimer();
            // The helper timer runs at a fixed 500 ms no matter what the sampling interval is, so
            // blink speed stays the same.
            mHelpTimer.Interval = TimeSpan.FromMilliseconds(500);
            mHelpTimer.Tick += OnHelpTimer;
        }

        /// <summary>
        /// Runs every 500 ms. Over-threshold gauges toggle on every tick, while near-threshold
        /// gauges toggle only on even counter values, so their blink is half as fast. Sounds play
        /// only while recording: the max sound plays on every tick that has over-threshold gauges,
        /// and the min sound plays on even ticks only when no gauge is over its threshold, so the
        /// two sounds never overlap.
        /// </summary>
        private void OnHelpTimer(object sender, EventArgs e)
        {
            bool mIsReachedMaxOrMinThresholdValue;
            // Copies the flag under the lock and then works only from the local copy.
            lock (thresholdLock)
            {
                mIsReachedMaxOrMinThresholdValue = mIsReachedMaxOrMinThresholdValueValue;
            }
            if (mIsReachedMaxOrMinThresholdValue)
            {
                if (maxThresholdChanges.Count > 0)
                {
                    if (IsRecording)
                    {
                        // Rewinding to zero restarts the clip on every tick instead of letting a
                        // clip that is still playing run on.
                        _maxThresholdPlayer.Position = TimeSpan.FromSeconds(0);
                        _maxThresholdPlayer.Play();
                    }

                    foreach (Gauge maxThreshold in maxThresholdChanges)
                    {
                        maxThreshold.OnBlinking(LogViewModel.maxThresholdColor);
                    }
                    // The colour phase is static, so all instances share one blink phase.
                    LogViewModel.maxThresholdColor = !LogViewModel.maxThresholdColor;
                }

                // Slow blink min/max text of gauge doing use this method because the counter needed to synch max/min threshold text
                // To slow the blink is employed the condition:
                if (counter % 2 == 0)
                {
                    if (minThresholdChanges.Count > 0)
                    {
                        if (IsRecording)
                        {
                            if (maxThresholdChanges.Count == 0)
                            {
                                _minThresholdPlayer.Position = TimeSpan.FromSeconds(0);
                                _minThresholdPlayer.Play();
                            }
                        }

                        foreach (Gauge minThreshold in minThresholdChanges)
                        {
                            minThreshold.OnSlowBlinking(LogViewModel.minThresholdColor);
                        }
                    }
                    // The min phase also flips on even ticks when the list is empty, which keeps
                    // it in step with the counter.
                    LogViewModel.minThresholdColor = !LogViewModel.minThresholdColor;
                }
            }
            counter++;
        }
        private static bool maxThresholdColor = false;
        private static bool minThresholdColor = false;
        /// <summary>
        /// One sampling step. It first updates the SB-logs state from the previous polls and may
        /// send telemetry. It then polls new log data into mRecord and handles the session-end
        /// exceptions. Next it pushes the newest sample to each gauge and classifies the gauge
        /// against its threshold, and finally it updates the remaining-time values that the next
        /// tick's exception handling reads.
        /// </summary>
        private void OnUiTimer(object sender, EventArgs e)
        {
            if (LogViewModel.mLogger.IsTraceEnabled)
            {
                LogViewModel.mLogger.Trace("OnTimer");
            }

            // Reflects earlier ticks only, because mStopCounter changes after this line; about ten
            // empty polls in a row are needed before it becomes true.
            SBLogsIsActive = mStopCounter <= 0;

            // When SB logs are active, telemetry goes out only if more than 2000 ms have passed
            // since the stored mark; a send sets the mark to 0, so the next active tick compares
            // against the full elapsed time.
            if (SBLogsIsActive && (mStopwatch.ElapsedMilliseconds - mLastDatalogTime) > 2000)
            {
                this.mLastDatalogTime = 0;
                MiddleWareProxy.SendTelemetryAsync(Protocol, ATEcuList.DATALOG_OPERATION_NAME, Strings.DATALOG_SB_LOGS_JSON, null, null, true);
            }
            else
            {
                this.mLastDatalogTime = mStopwatch.ElapsedMilliseconds;
            }

            try
            {
                // A true result means new data arrived and restarts the empty-poll countdown;
                // false moves it one step toward 0.
                if (MiddleWareProxy.Interface.PollLogs(mRecord, 50))
                {
                    mStopCounter = 10;
                }
                else
                {
                    mStopCounter = (mStopCounter > 0 ? mStopCounter - 1 : 0);
                }
            }

            catch (LogSessionDurationExceededException)
            {
                // The max-duration handler is invoked without a null check, as are both handlers
                // below, so a handler must be added before a session starts.
                if (Duration <= 0)
                {
                    MaxDurationLogSession.Invoke();
                }
            }
            catch (ScriptNotRunningException)
            {
                LogViewModel.mLogger.Warn("MWAPI detects Datalog script was stopped");
                mStopCounter = (mStopCounter > 0 ? mStopCounter - 1 : 0);

                // The && pairs bind before ||, so this reads as (monitoring with 250 ms or less
                // left) or (recording with a Duration of 250 ms or less). Both values were set at
                // the end of the previous tick. For example, recording with Duration 200 ends as
                // max duration, while Duration 5000 is reported as a stopped script.
                if (IsMonitoring && (RemainingInfiniteTime <= 250) ||
                    IsRecording && (Duration <= 250))
                {
                    MaxDurationLogSession.Invoke();
                }
                else
                {
                    DatalogScriptStopped.Invoke();
                }
            }
            catch (Exception exception)
            {
                // After a general polling failure the tick goes on to refresh gauges from whatever
                // samples mRecord already holds.
                LogViewModel.mLogger.Error(exception, "Some data could not polled, (IsRecording property=");

                ATMessageBox.Show(Application.Current.MainWindow, Properties.Resources.DatalogError, MessageBoxButton.OK);
            }

            // Set when any gauge is near or over its threshold on this tick; the result is
            // published to the helper timer after the loop.
            bool isThresholdReached = false;

            foreach (KeyValuePair<ushort, Gauge> pair in this.mGauges)
            {
                Gauge mGauge = pair.Value;
                try
                {
                    // A gauge without a new sample is reset and removed from both blink lists by
                    // the else branch further down.
                    if (mRecord.HasNext(mGauge.DID))
                    {
                        PollingSample sample = mRecord.GetNext(mGauge.DID);
                        Models.ATDatalogMeasure measure = null;
                        // Linear search for the measure whose Did matches the sample. If none
                        // matches, the FailureException is caught by the general handler at the
                        // end of this loop body, and the gauge keeps its old value.
                        foreach (Models.ATDatalogMeasure item in mRecord.Measures())
                        {
                            if (item.Did == sample.MeasureId)
                            {
                                measure = item;
                                break;
                            }
                        }
                        if (measure == null)
                        {
                            throw new FailureException("No measure matches the polled sample.");
                        }

                        // The displayed, unit-dependent string is what the gauge shows, and it is
                        // also the text parsed for the threshold comparison.
                        string mValue = measure.GetDisplayedUnitDependentValue(sample.Value, true);

                        pair.Value.Value = mValue;

                        // All three start at 0. If TryParse fails it writes 0 to its out argument,
                        // so an unparsable value is compared as 0.
                        double mValueMax = 0;
                        double mValueMin = 0;
                        double providedMeasure = 0;

                        // A max threshold takes precedence; the min threshold is checked only when
                        // no max threshold text is set.
                        if (!String.IsNullOrEmpty(mGauge.MaxThresholdValue))
                        {
                            try
                            {
                                Double.TryParse(
                                    mValue,
                                    System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out providedMeasure
                                    );
                                Double.TryParse(
                                    mGauge.MaxThresholdValue,
                                    System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out mValueMax
                                    );
                            }
                            catch (Exception eMax)
                            {
                                String message = String.Empty;
                                if (mLogger.IsDebugEnabled)
                                {
                                    message = "ErrorMessage=" + eMax.Message;
                                }
                                mLogger.Warn(String.Format("Error parsing for measure with DID={0}. (value={1}, {2})", mGauge.DID, mValue, message));
                            }
                            // The near band is the top 20 percent below the max. With a max of
                            // "100": a value of 80 or less resets the gauge, 80 < v < 100 marks it
                            // near (slow blink), and 100 or more marks it over the threshold (fast
                            // blink) and sets MaxThresholdIsReached. An unparsable value of 0
                            // falls into reset.
                            if (providedMeasure <= (mValueMax - mValueMax / 5))
                            {
                                mGauge.OnReset();
                                minThresholdChanges.Remove(mGauge);
                                maxThresholdChanges.Remove(mGauge);
                            }
                            else if (((mValueMax - mValueMax / 5) < providedMeasure) && (providedMeasure < mValueMax))
                            {
                                if (mGauge.MaxThresholdValue != null)
                                {
                                    mGauge.OnThresholdReached();
                                    isThresholdReached = true;
                                    maxThresholdChanges.Remove(mGauge);
                                    if (!minThresholdChanges.Contains(mGauge))
                                    {
                                        minThresholdChanges.Add(mGauge);
                                    }
                                }
                            }
                            else if (mGauge.MaxThresholdValue != null)
                            {
                                // Over the limit: the gauge moves from the slow list to the fast
                                // list, and the Contains check keeps it from being added twice.
                                mGauge.OnWarningThresholdReached();
                                mGauge.MaxThresholdIsReached = true;
                                isThresholdReached = true;
                                minThresholdChanges.Remove(mGauge);
                                if (!maxThresholdChanges.Contains(mGauge))
                                {
                                    maxThresholdChanges.Add(mGauge);
                                }
                            }
                        }
                        else if (!String.IsNullOrEmpty(mGauge.MinThresholdValue))
                        {
                            try
                            {
                                Double.TryParse(
                                    mValue,
                                    System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out providedMeasure
                                    );
                                Double.TryParse(
                                    mGauge.MinThresholdValue,
                                    System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    out mValueMin
                                    );
                            }
                            catch (Exception eMin)
                            {
                                String message = String.Empty;
                                if (mLogger.IsDebugEnabled)
                                {
                                    message = "ErrorMessage=" + eMin.Message;
                                }
                                mLogger.Warn(String.Format("Error parsing for measure with DID={0}. (value={1}, {2})", mGauge.DID, mValue, message));
                            }
                            // Mirror of the max case with a 20 percent band above the min. With a
                            // min of "10": 12 or more resets the gauge, 10 < v < 12 marks it near,
                            // and 10 or less marks it over the threshold and sets
                            // MinThresholdIsReached.
                            if (providedMeasure >= (mValueMin + mValueMin / 5))
                            {
                                mGauge.OnReset();
                                minThresholdChanges.Remove(mGauge);
                                maxThresholdChanges.Remove(mGauge);
                            }
                            else if (((mValueMin + mValueMin / 5) > providedMeasure) && (providedMeasure > mValueMin))
                            {
                                if (mGauge.MinThresholdValue != null)
                                {
                                    mGauge.OnThresholdReached();
                                    isThresholdReached = true;
                                    maxThresholdChanges.Remove(mGauge);
                                    if (!minThresholdChanges.Contains(mGauge))
                                    {
                                        minThresholdChanges.Add(mGauge);
                                    }
                                }
                            }
                            else if (mGauge.MinThresholdValue != null)
                            {
                                mGauge.OnWarningThresholdReached();
                                mGauge.MinThresholdIsReached = true;
                                isThresholdReached = true;
                                minThresholdChanges.Remove(mGauge);
                                if (!maxThresholdChanges.Contains(mGauge))
                                {
                                    maxThresholdChanges.Add(mGauge);
                                }
                            }
                        }
                        else
                        {
                            // With no threshold set, the gauge is reset and removed from both
                            // blink lists every time it gets a sample.
                            mGauge.OnReset();
                            minThresholdChanges.Remove(mGauge);
                            maxThresholdChanges.Remove(mGauge);
                            mGauge.OnReset();
                        }

                        // Send telemetry data only one time.  FIRST MONITORING OR RECORDING OF DATALOG
                        if (mIsFirstPolling)
                        {
                            mIsFirstPolling = false;
                            // Telemetry is sent only when the displayed value equals one of the
                            // two temperature unit constants; each unit has its own message
                            // template filled with the DID and the raw sample value.
                            if (TEMP_UNIT_CELSIUS.Equals(mValue))
                            {
                                MiddleWareProxy.SendTelemetryAsync(Protocol, ATEcuList.DATALOG_OPERATION_NAME, String.Format(Strings.DATALOG_FIRST_MONITORING_RECORDING_MEASURE_LOGS_JSON, measure.Did, sample.Value), null, null, false);
                            }
                            else if (TEMP_UNIT_FAHRENHEIT.Equals(mValue))
                            {
                                MiddleWareProxy.SendTelemetryAsync(Protocol, ATEcuList.DATALOG_OPERATION_NAME, String.Format(Strings.DATALOG_FIRST_MONITORING_RECORDING_FAHRENHEIT_LOGS_JSON, measure.Did, sample.Value), null, null, false);
                            }

                        }
                    }
                    else
                    {
                        mGauge.OnReset();
                        minThresholdChanges.Remove(mGauge);
                        maxThresholdChanges.Remove(mGauge);
                        mGauge.OnReset();
                    }
                }
                catch (KeyNotFoundException)
                {
                    // A missing DID only logs an error, and the loop continues with the next
                    // gauge.
                    mLogger.Error(String.Format("DID {0} does not exist.", mGauge.DID));
                }
                catch (Exception error)
                {
                    LogViewModel.mLogger.Error(error, "One of the DIDS does not match any value.");
                }
            }

            // The flag is written once per tick after every gauge has been classified, so the
            // helper tick never sees a half-finished result.
            lock (thresholdLock)
            {
                mIsReachedMaxOrMinThresholdValueValue = isThresholdReached;
            }

            // Recording counts Duration down from MaxDurationValue; for example, 60000 ms allowed
            // with 12500 ms elapsed gives 47500. Monitoring counts RemainingInfiniteTime down
            // instead.
            if (!IsMonitoring && IsRecording)
            {
                Duration = mRecord.MaxDurationValue - mStopwatch.ElapsedMilliseconds;
            }
            else if (IsMonitoring && !IsRecording)
            {
                RemainingInfiniteTime = mRecord.InfiniteTime - mStopwatch.ElapsedMilliseconds;
            }
        }

        public MwProxy MiddleWareProxy
        {
            get { return mMiddleWareProxy; }
            private set { mMiddleWareProxy = value; }
        }

        public ATProtocol Protocol { get; set; }

        /// <summary>
        /// The getters below are private and read the dependency property directly, while the
        /// setters go through ATTools.ExecuteInUiContext with this object's Dispatcher.
        /// </summary>
        public bool IsRecording
        {
            private get => (bool)GetValue(isRecordingProperty);
            set
            {
                ATTools.ExecuteInUiContext(Dispatcher, () => SetValue(isRecordingProperty, value));
            }
        }

        public bool IsMonitoring
        {
            private get => (bool)GetValue(isMonitoringProperty);
            set
            {
                ATTools.ExecuteInUiContext(Dispatcher, () => SetValue(isMonitoringProperty, value));
            }
        }

        public long Duration
        {
            private get => (long)GetValue(DurationProperty);
            set
            {
                ATTools.ExecuteInUiContext(Dispatcher, () => SetValue(DurationProperty, value));
            }
        }

        /// <summary>
        /// Unlike the other properties, this setter calls SetValue directly; it is set only from
        /// the sampling tick, which runs on the dispatcher thread.
        /// </summary>
        public bool SBLogsIsActive
        {
            get => (bool)GetValue(SBLogsIsActiveProperty);
            set
            {
                SetValue(SBLogsIsActiveProperty, value);
            }
        }

        public int RespondingMeasureCount
        {
            private get => (int)GetValue(RespondingMeasureCountProperty);
            set
            {
                ATTools.ExecuteInUiContext(Dispatcher, () => SetValue(RespondingMeasureCountProperty, value));
            }
        }

        public int IsGaugeCount
        {
            private get => (int)GetValue(IsGaugeCountProperty);
            set
            {
                ATTools.ExecuteInUiContext(Dispatcher, () => SetValue(IsGaugeCountProperty, value));
            }
        }

        /// <summary>
        /// Starts a recording session. mRecord must already exist, created by PrepareSession or
        /// AddDatalogMeasure. Leftover blink state is reset first. The stopwatch is restarted just
        /// before mRecord.Start(true), so elapsed time and the Duration countdown both begin at the
        /// start of recording. If anything in the try block throws, the method returns false before
        /// any timer starts or any flag changes. On success it sends one start-recording telemetry
        /// message.
        /// </summary>
        public bool StartRecording(ATProtocol deviceProtocol)
        {
            // Remembered statically so that gauges registered for the next session can restore
            // this protocol's thresholds.
            LogViewModel.prevProtocol = deviceProtocol;

            foreach (Gauge gauge in minThresholdChanges)
            {
                gauge.OnReset();
            }
            minThresholdChanges.Clear();

            foreach (Gauge gauge in maxThresholdChanges)
            {
                gauge.OnReset();
            }
            maxThresholdChanges.Clear();
            // Shows the full allowed duration until the first sampling tick starts counting it
            // down.
            Duration = mRecord.MaxDurationValue;

            try
            {
                // Memory slots on the interface are cleared before the record session starts
                // collecting.
                MiddleWareProxy.Interface.ResetMemorySlots();

                mStopwatch.Reset();
                mStopwatch.Start();

                mRecord.Start(true);
            }
            catch (Exception exception)
            {
                mLogger.Error(exception, "Could not start Datalog.");
                return false;
            }
            mIsFirstPolling = true;
            mUiTimer.Start();
            mHelpTimer.Start();
            IsRecording = true;
            IsMonitoring = false;
            lock (thresholdLock)
            {
                mIsReachedMaxOrMinThresholdValueValue = false;
            }
            counter = 0;
            foreach (KeyValuePair<ushort, Gauge> pair in this.mGauges)
                pair.Value.IsMonitoring = IsMonitoring;
            // The measure count comes from the list passed to the constructor, not from the
            // measures added to mRecord.
            RespondingMeasureCount = mDatalogMeasures.Count;
            IsGaugeCount = mGauges.Count;

            StringBuilder stringBuilder = new StringBuilder();
            // Builds a ", "-separated list and then trims the trailing separator. For example,
            // DIDs 12 and 40 become "12, 40". An empty list stays empty because the trim runs only
            // at length 2 or more.
            foreach (Models.ATDatalogMeasure measure in mDatalogMeasures)
            {
                stringBuilder.Append($"{measure.Did}, ");
            }
            if (stringBuilder.Length >= 2)
            {
                stringBuilder = stringBuilder.Remove(stringBuilder.Length - 2, 2);
            }
            string didMeasureList = stringBuilder.ToString();
            stringBuilder.Clear();
            foreach (KeyValuePair<ushort, Gauge> pair in this.mGauges)
            {
                stringBuilder.Append($"{pair.Value.DID}, ");
            }
            if (stringBuilder.Length >= 2)
            {
                stringBuilder = stringBuilder.Remove(stringBuilder.Length - 2, 2);
            }
            string didGaugeList = stringBuilder.ToString();
            var message = JsonConvert.SerializeObject(new
            {
                OperationName = Strings.DATALOG,
                SubSection = Strings.DATALOG_START_RECORDING_JSON,
                MeasureCount = RespondingMeasureCount,
                MeasuresResponding = didMeasureList,
                GaugeCount = IsGaugeCount,
                GaugesResponding = didGaugeList
            });
            // Sent with the blocking SendTelemetry rather than the async variant used elsewhere.
            MiddleWareProxy.SendTelemetry(Protocol, ATEcuList.DATALOG_OPERATION_NAME, message, null, true);

            return true;
        }

        /// <summary>
        /// Same setup as StartRecording, but it calls mRecord.Start(false), also sets
        /// RemainingInfiniteTime, and sends no telemetry. It leaves mIsFirstPolling as it is, so
        /// the first-sample telemetry goes out only once per instance unless a recording restarts
        /// it.
        /// </summary>
        public bool StartMonitoring(ATProtocol deviceProtocol)
        {
            LogViewModel.prevProtocol = deviceProtocol;

            foreach (Gauge gauge in minThresholdChanges)
            {
                gauge.OnReset();
            }
            minThresholdChanges.Clear();

            foreach (Gauge gauge in maxThresholdChanges)
            {
                gauge.OnReset();
            }
            maxThresholdChanges.Clear();
            Duration = mRecord.MaxDurationValue;
            RemainingInfiniteTime = mRecord.InfiniteTime;

            try
            {
                MiddleWareProxy.Interface.ResetMemorySlots();

                mStopwatch.Reset();
                mStopwatch.Start();

                mRecord.Start(false);
            }
            catch (Exception exception)
            {
                mLogger.Error(exception, "Could not start Datalog.");
                return false;
            }
            mUiTimer.Start();
            mHelpTimer.Start();
            IsRecording = false;
            IsMonitoring = true;
            lock (thresholdLock)
            {
                mIsReachedMaxOrMinThresholdValueValue = false;
            }
            counter = 0;
            foreach (KeyValuePair<ushort, Gauge> pair in this.mGauges)
                pair.Value.IsMonitoring = IsMonitoring;
            RespondingMeasureCount = mDatalogMeasures.Count;
            IsGaugeCount = mGauges.Count;
            return true;
        }

        /// <summary>
        /// Ends a session for good. First, every gauge that has thresholds is saved to the static
        /// lists for RegisterGauge to restore later. Blink state is then reset, timers and the
        /// stopwatch are stopped, and the gauges, measures and samples are cleared. Duration is
        /// computed after the stopwatch stops, so it keeps the remaining time at the moment the
        /// session ended.
        /// </summary>
        public void FinishSession()
        {
            foreach (var pair in this.mGauges)
            {
                if (!String.IsNullOrEmpty(pair.Value.MaxThresholdValue))
                {
                    // The Gauge object itself is saved, not a copy of its threshold values.
                    LogViewModel.maxThresholds.Add(pair.Value);
                }
                if (!String.IsNullOrEmpty(pair.Value.MinThresholdValue))
                {
                    LogViewModel.minThresholds.Add(pair.Value);
                }
            }
            foreach (Gauge gauge in minThresholdChanges)
            {
                gauge.OnReset();
            }
            minThresholdChanges.Clear();

            foreach (Gauge gauge in maxThresholdChanges)
            {
                gauge.OnReset();
            }
            maxThresholdChanges.Clear();
            mUiTimer.Stop();
            mHelpTimer.Stop();
            mStopwatch.Stop();
            mRecord.Stop();

            IsRecording = false;
            IsMonitoring = false;
            lock (thresholdLock)
            {
                mIsReachedMaxOrMinThresholdValueValue = false;
            }
            counter = 0;
            foreach (KeyValuePair<ushort, Gauge> pair in this.mGauges)
                pair.Value.IsMonitoring = IsMonitoring;
            Duration = mRecord.MaxDurationValue - mStopwatch.ElapsedMilliseconds;
            // These Clear calls empty the dictionary and list given to the constructor, since the
            // fields hold those same objects.
            this.mGauges.Clear();
            this.mDatalogMeasures.Clear();
            mRecord.ClearSamples();
        }

        /// <summary>
        /// Resets everything for a new session: blink state, stopwatch, gauges, measures and memory
        /// slots. It replaces mRecord with a fresh RecordSession, so measures added earlier are
        /// dropped and must be added again after this call. The counts are taken from the
        /// collections just cleared and stay at zero until a start method sets them again.
        /// </summary>
        public void PrepareSession(ATProtocol deviceProtocol)
        {
            foreach (Gauge gauge in minThresholdChanges)
            {
                gauge.OnReset();
            }
            minThresholdChanges.Clear();

            foreach (Gauge gauge in maxThresholdChanges)
            {
                gauge.OnReset();
            }
            maxThresholdChanges.Clear();
            mStopwatch.Reset();
            this.mGauges.Clear();
            this.mDatalogMeasures.Clear();
            mMiddleWareProxy.Interface.ResetMemorySlots();

            // From here on, AddDatalogMeasure adds to this new session instead of creating one.
            mRecord = new RecordSession(MiddleWareProxy.Interface);
            Duration = mRecord.MaxDurationValue;
            RemainingInfiniteTime = mRecord.InfiniteTime;

            IsRecording = false;
            IsMonitoring = false;
            foreach (KeyValuePair<ushort, Gauge> pair in this.mGauges)
                pair.Value.IsMonitoring = IsMonitoring;
            RespondingMeasureCount = mDatalogMeasures.Count;
            IsGaugeCount = mGauges.Count;
            // Protocol is the one used by later telemetry calls; prevProtocol changes only when a
            // session starts.
            Protocol = deviceProtocol;
        }

        /// <summary>
        /// Stops polling and timers but, unlike FinishSession, keeps the gauges and measures, saves
        /// no thresholds and leaves the gauges' blink state as it is. Duration is set to 0 and the
        /// collected samples are cleared.
        /// </summary>
        public void StopSession()
        {
            mUiTimer.Stop();
            mHelpTimer.Stop();
            mStopwatch.Stop();
            mRecord.Stop();

            Duration = 0;
            mRecord.ClearSamples();
            IsRecording = false;
            IsMonitoring = false;
            lock (thresholdLock)
            {
                mIsReachedMaxOrMinThresholdValueValue = false;
            }
            counter = 0;
            foreach (KeyValuePair<ushort, Gauge> pair in this.mGauges)
                pair.Value.IsMonitoring = IsMonitoring;
        }

        /// <summary>
        /// Adds the measure to mRecord and creates the record session first if none exists yet, so
        /// measures can be added before PrepareSession.
        /// </summary>
        public void AddDatalogMeasure(Models.ATDatalogMeasure measure)
        {
            if (measure == null)
            {
                throw new ArgumentNullException(nameof(measure));
            }

            if (mRecord == null)
            {
                mRecord = new RecordSession(MiddleWareProxy.Interface);
            }
            mRecord.AddMeasure(measure);
        }

        /// <summary>
        /// Adds the gauge under the given key and copies its identity, label, unit and weight from
        /// the measure. Dictionary.Add throws if the key is already present. The gauge's DID is
        /// taken from the measure, and the sampling tick looks up samples by that DID, not by the
        /// dictionary key.
        /// </summary>
        public void RegisterGauge(Gauge gauge, ushort did, Models.ATDatalogMeasure measure, Models.ATProtocol protocol)
        {
            if (gauge == null)
            {
                throw new ArgumentNullException(nameof(gauge));
            }
            if (measure == null)
            {
                throw new ArgumentNullException(nameof(measure));
            }

            if (did < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(did));
            }

            this.mGauges.Add(did, gauge);

            gauge.Id = $"{measure.IdDB}";
            gauge.DID = measure.Did;
            gauge.Label = measure.Label;
            gauge.Unit = measure.GetUserCustomUnitDisplay();
            gauge.Weight = measure.Weight;

            // Thresholds are restored only when the previous session's protocol matches on brand,
            // model, engine and ECU ids and on the method's Mcu; otherwise the gauge keeps
            // whatever thresholds it already has.
            if ((LogViewModel.prevProtocol != null) && (LogViewModel.prevProtocol.Brand.Id == protocol.Brand.Id) && (LogViewModel.prevProtocol.Model.Id == protocol.Model.Id) && (LogViewModel.prevProtocol.Engine.Id == protocol.Engine.Id) && (LogViewModel.prevProtocol.Ecu.Id == protocol.Ecu.Id) && (LogViewModel.prevProtocol.Method.Mcu == protocol.Method.Mcu))
            {
                // Matching is by Id, which is the measure's IdDB as a string. Because the saved
                // lists accumulate, the last matching entry is the one that takes effect.
                foreach (Gauge gaugeThreshold in LogViewModel.maxThresholds)
                {
                    if (gaugeThreshold.Id.Equals(gauge.Id))
                    {
                        gauge.MaxThresholdValue = gaugeThreshold.MaxThresholdValue;
                        gauge.MaxWarningThresholdValue = gaugeThreshold.MaxWarningThresholdValue;
                    }
                }
                foreach (Gauge gaugeThreshold in LogViewModel.minThresholds)
                {
                    if (gaugeThreshold.Id.Equals(gauge.Id))
                    {
                        gauge.MinThresholdValue = gaugeThreshold.MinThresholdValue;
                        gauge.MinWarningThresholdValue = gaugeThreshold.MinWarningThresholdValue;
                    }
                }
            }
        }

        public void ShowRawSamples()
        {
            if (mRecord != null)
            {
                mRecord.ShowRawFormatSamples();
            }
        }

        /// <summary>
        /// Returns false without calling the middleware when the stream is null or empty. Otherwise
        /// it awaits the upload and then fires telemetry with method, model, session code, size and
        /// timestamp, without awaiting it. It returns true only when the upload finished without an
        /// exception; any failure is logged and gives false.
        /// </summary>
        public async Task<bool> UploadDatalogsAsync(ATProtocol ecuProtocol, MemoryStream datalogStream, int modelCode, int sessionCode, string fileName, string checksum, string notes)
        {
            if (datalogStream == null || datalogStream.Length == 0)
            {
                mLogger.Error("No Datalogs to send");
                return false;
            }

            try
            {
                // The session start time passed here is the mStartTime field, sent both to the
                // upload and as SessionDate in the telemetry.
                await MiddleWareProxy.UploadDatalogs(ecuProtocol, datalogStream, modelCode, sessionCode, mStartTime, fileName, checksum, notes);

                string message = JsonConvert.SerializeObject(new
                {
                    MethodId = ecuProtocol.Method.Id,
                    SessionId = modelCode,
                    FileId = sessionCode,
                    SessionDate = mStartTime,
                    RawDataSize = mRecord.RawDataSize,
                    DeviceID = $"{this.mMiddleWareProxy.DeviceId}",
                    Timestamp = DateTime.UtcNow
                });
                mMiddleWareProxy?.SendTelemetryAsync(ecuProtocol, ATEcuList.DATALOG_OPERATION_NAME, message, null, null, true);
            }
            catch (CouldNotSendDatalogsException notSentEx)
            {
                // This upload failure logs only the exception message; every other exception is
                // logged with the full exception.
                mLogger.Error(notSentEx.Message);
                return false;
            }
            catch (Exception ex)
            {
                mLogger.Error(ex, "Cannot parse server response to retrieve fileId to send datalogs.");
                return false;
            }

            return true;
        }
    }
}
