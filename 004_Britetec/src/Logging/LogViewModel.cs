/*
 * Runs a live datalog session on the connected hardware and shows it in WPF gauges. Measures go
 * into a RecordSession, which StartRecording or StartMonitoring starts. A refresh timer then polls
 * the hardware, writes each new sample to its gauge and sorts the gauge into a normal, warning or
 * alarm list from its thresholds. A second 500 ms timer reads a shared alarm flag and flashes
 * those gauges, playing sounds while recording. AddDatalogMeasure or Clear must create the session
 * before any start call; StopRecording keeps the samples for GetMDFFileAsStream and UploadAsync,
 * while AbortRecording drops them. Static lists and the last started protocol carry thresholds
 * over so AddGauge can restore them.
 */
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Logs;
using Britetec.Models;
using Britetec.Properties;
using Britetec.Tools;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace Britetec.Logging
{
    /// <summary>
    /// Because this derives from DependencyObject, its dependency properties belong to the thread
    /// that created it. Most setters therefore go through ATTools.InvokeOnDispatcher, while the
    /// getters read the value directly.
    /// </summary>
    public sealed class LogViewModel : DependencyObject
    {
        #region variables privées

        private static readonly Logger LOG = LogManager.GetCurrentClassLogger();

        public delegate void DatalogScriptStoppedHandler();
        public delegate void MaxDurationLogSessionHandler();

        /// <summary>
        /// Raised from the refresh tick when the hardware reports its logging script is not running
        /// and neither time limit is within 250 ms of its end. It is invoked without a null check,
        /// so a handler must be attached before a session starts.
        /// </summary>
        public event DatalogScriptStoppedHandler DatalogScriptStopped;
        /// <summary>
        /// Raised from the refresh tick when the hardware reports the session duration was exceeded
        /// while Duration is 0 or less, or when the script stops near a time limit. It is invoked
        /// without a null check as well.
        /// </summary>
        public event MaxDurationLogSessionHandler MaxDurationLogSessionReached;

        /// <summary>
        /// Null until AddDatalogMeasure or Clear creates it. StartRecording, StartMonitoring,
        /// StopRecording, AbortRecording and the refresh tick all dereference it.
        /// </summary>
        private RecordSession _session = null;
        /// <summary>
        /// Snapshot of the samples taken by StopRecording just before the session's samples are
        /// cleared. GetMDFFileAsStream reads it.
        /// </summary>
        private SamplesDescriptor _recording = null;

        /// <summary>
        /// Ticks every refreshRate milliseconds and runs OnSBLogsTimerTick, which polls the
        /// hardware and updates the gauges.
        /// </summary>
        private readonly DispatcherTimer _refreshValuesTimer;
        /// <summary>
        /// Ticks every 500 ms and runs OnTimerTick, which only flashes gauges and plays sounds from
        /// the lists the refresh tick maintains.
        /// </summary>
        private readonly DispatcherTimer _sbLogsProtectionTimer;

        /// <summary>
        /// Keyed by the did passed to AddGauge. The caller passes this dictionary in and holds the
        /// same instance.
        /// </summary>
        private Dictionary<ushort, Gauge> _gauges;
        private List<ATDatalogMeasure> _measures;
        private readonly Stopwatch _stopwatch;
        private long _elapsedPrevious = 0;
        /// <summary>
        /// Countdown of poll attempts with no data. A successful poll sets it to 10, every failed
        /// poll or script-stopped report lowers it by one, and it never goes below 0.
        /// </summary>
        private int _keepAlive = 10;
        /// <summary>
        /// Sent as DataSize with the upload and its telemetry. It starts at -1.
        /// </summary>
        private long _datalogDataSize = -1;
        /// <summary>
        /// Makes the refresh tick send the user-mode telemetry only for the first gauge that gets a
        /// sample after the constructor or StartRecording.
        /// </summary>
        private bool _isFirstRecord = true;
        /// <summary>
        /// Static, so it holds the protocol of the last session started by any instance. AddGauge
        /// compares new gauges against it before restoring saved thresholds.
        /// </summary>
        private static ATProtocol _protocolDB = null;
        /// <summary>
        /// Static lists that StopRecording appends to. AddGauge copies threshold values from them
        /// by gauge Id.
        /// </summary>
        private static List<Gauge> _gaugesWithMaxThreshold = new List<Gauge>();
        private static List<Gauge> _gaugesWithMinThreshold = new List<Gauge>();
        /// <summary>
        /// Static lock guarding _alarmActivation, which the refresh tick writes and the flash tick
        /// reads.
        /// </summary>
        private static readonly object alarmActivationObject = new object();
        private bool _alarmActivation = false;
        private readonly MediaPlayer _sbLogsAlarmSound;
        private readonly MediaPlayer _backLightAlarmSound;
        /// <summary>
        /// Despite their names, these lists hold states. The first holds gauges in alarm, past
        /// their max or below their min threshold. The second holds gauges in the warning band of
        /// either threshold. After the refresh tick handles a gauge, it is in at most one of them.
        /// </summary>
        private List<Gauge> _gaugesWithMaxThresholdReached;
        private List<Gauge> _gaugesWithMinThresholdReached;
        /// <summary>
        /// Counts flash ticks. Warning gauges only blink on even values, so they change phase every
        /// second instead of every 500 ms.
        /// </summary>
        private int _flashCounter = 0;

        #endregion

        #region variables d'instances publiques

        /// <summary>
        /// Protocol used for all telemetry sent during a session. Clear sets it.
        /// </summary>
        private ATProtocol _protocol;

        /// <summary>
        /// Monitoring time left, in the stopwatch's milliseconds. The script-stopped handler
        /// compares it against 250.
        /// </summary>
        private long _monitoringRemaining;

        //variable d'instances publiques
        private MwProxy _middleWareProxy;

        #endregion

        #region Properties

        public ATProtocol Protocol
        {
            get => _protocol;
            set => _protocol = value;
        }

        public MwProxy MiddleWareProxy
        {
            get => _middleWareProxy;
            private set => _middleWareProxy = value;
        }

        #endregion

        #region MvvmProperties

        /// <summary>
        /// Static flash phases shared by all instances. OnTimerTick toggles them and passes them to
        /// the gauges so the gauges alternate between two looks.
        /// </summary>
        private static bool isWBLogsFlashed = false;
        private static bool isSBLogsFlashed = false;

        private static readonly DependencyProperty IsRecordingProperty =
            DependencyProperty.Register("IsRecording", typeof(bool), typeof(LogViewModel));

        /// <summary>
        /// Read on the dispatcher thread only, like GetIsRecording, which readers in this class
        /// use.
        /// </summary>
        public bool IsRecording
        {
            get => GetIsRecording();
            set
            {
                // The value reaches the dependency property through the dispatcher, so readers on
                // the dispatcher thread see it only once that call has run.
                ATTools.InvokeOnDispatcher(Dispatcher, () =>
                {
                    SetValue(IsRecordingProperty, value);
                });
            }
        }

        private static readonly DependencyProperty IsMonitoringProperty =
            DependencyProperty.Register("IsMonitoring", typeof(bool), typeof(LogViewModel));

        public bool IsMonitoring
        {
            get => GetIsMonitoring();
            set
            {
                ATTools.InvokeOnDispatcher(Dispatcher, () =>
                {
                    SetValue(IsMonitoringProperty, value);
                });
            }
        }

        public static readonly DependencyProperty DurationProperty =
            DependencyProperty.Register("Duration", typeof(long), typeof(LogViewModel));

        /// <summary>
        /// Remaining recording time. It is set to MaxDurationValue at start and counted down by the
        /// refresh tick. Only GetDuration reads it inside the class.
        /// </summary>
        public long Duration
        {
            set
            {
                ATTools.InvokeOnDispatcher(Dispatcher, () =>
                {
                    SetValue(DurationProperty, value);
                });
            }
        }

        public static readonly DependencyProperty SBLogsIsActiveProperty =
            DependencyProperty.Register("SBLogsIsActive", typeof(bool), typeof(LogViewModel));

        /// <summary>
        /// Not marshalled. It is only written from the refresh tick, which a DispatcherTimer runs
        /// on the dispatcher thread. It is true once _keepAlive has reached 0.
        /// </summary>
        public bool SBLogsIsActive
        {
            get => (bool)GetValue(SBLogsIsActiveProperty);
            set => SetValue(SBLogsIsActiveProperty, value);
        }

        public static readonly DependencyProperty RespondingMeasureCountProperty =
            DependencyProperty.Register("RespondingMeasureCount", typeof(int), typeof(LogViewModel));

        /// <summary>
        /// Number of measures in the shared list, set at start and reset by Clear. StartRecording
        /// reads it back for telemetry.
        /// </summary>
        public int RespondingMeasureCount
        {
            set
            {
                ATTools.InvokeOnDispatcher(Dispatcher, () =>
                {
                    SetValue(RespondingMeasureCountProperty, value);
                });
            }
        }

        public static readonly DependencyProperty IsGaugeCountProperty =
            DependencyProperty.Register("IsGaugeCount", typeof(int), typeof(LogViewModel));

        /// <summary>
        /// Number of gauges in the shared dictionary, set the same way as RespondingMeasureCount.
        /// </summary>
        public int IsGaugeCount
        {
            set
            {
                ATTools.InvokeOnDispatcher(Dispatcher, () =>
                {
                    SetValue(IsGaugeCountProperty, value);
                });
            }
        }


        #endregion

        #region Constructeur

        /// <summary>
        /// Keeps the caller's dictionary and list by reference rather than copying them. It creates
        /// the timers without starting them; StartRecording or StartMonitoring starts them.
        /// </summary>
        public LogViewModel(MwProxy mw, int refreshRate,
             Dictionary<ushort, Gauge> gauges, List<ATDatalogMeasure> measures)
        {
            // On stock les dépendances
            MiddleWareProxy = mw ?? throw new ArgumentNullException("mw");
            // refreshRate is a period in milliseconds and must be positive. For example, 100 makes
            // the refresh tick run ten times a second.
            if (refreshRate <= 0)
            {
                throw new ArgumentException("refreshRate");
            }
            _gauges = gauges ?? throw new ArgumentNullException("gauges");
            _measures = measures ?? throw new ArgumentNullException("measures");

            // On initialise les flags de contrôle de la vue
            IsRecording = false;
            IsMonitoring = false;
            // Gives every gauge supplied at construction the current monitoring flag, which is
            // false here.
            foreach (var gauge in _gauges)
            {
                gauge.Value.IsMonitoring = GetIsMonitoring();
            }

            _gaugesWithMaxThresholdReached = new List<Gauge>();
            _gaugesWithMinThresholdReached = new List<Gauge>();


            // Both alarm sounds are loaded from application resources at half volume. OnTimerTick
            // rewinds each one to zero before every play.
            _sbLogsAlarmSound = new MediaPlayer();
            _sbLogsAlarmSound.Open(new Uri("pack://application:,,,/Resources/SBAlarm1.mp3"));
            _sbLogsAlarmSound.Volume = 0.5;

            _backLightAlarmSound = new MediaPlayer();
            _backLightAlarmSound.Open(new Uri("pack://application:,,,/Resources/WB1.mp3"));
            _backLightAlarmSound.Volume = 0.5;

            // On crée les timers qui vont :
            //    - rafraichir les valeurs
            //    - vérifier la présence de l'autotuniste
            _refreshValuesTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(refreshRate)
            };
            // The refresh-rate timer drives polling and value updates, and the fixed 500 ms timer
            // below drives flashing. Their handler names read the other way round.
            _refreshValuesTimer.Tick += OnSBLogsTimerTick;

            _stopwatch = new Stopwatch();
            _elapsedPrevious = 0;

            _sbLogsProtectionTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _sbLogsProtectionTimer.Tick += OnTimerTick;
        }

        #endregion

        #region Méthodes

        /// <summary>
        /// The first call creates the session on the proxy's interface. Later calls add to the same
        /// session until Clear replaces it.
        /// </summary>
        public void AddDatalogMeasure(ATDatalogMeasure measure)
        {
            // Sanity check
            if (measure == null)
            {
                throw new ArgumentNullException("measure");
            }

            // Si pas encore fait, on initialise le RecordSession
            if (_session == null)
            {
                _session = new RecordSession(MiddleWareProxy.Interface);
            }

            _session.AddMeasure(measure);
        }

        /// <summary>
        /// Registers a gauge under did, fills its identity and display fields from the measure, and
        /// may restore thresholds saved by an earlier StopRecording.
        /// </summary>
        public void AddGauge(Gauge gauge, ushort did, ATDatalogMeasure measure,
            ATProtocol protocol)
        {
            // sanity check
            if (gauge == null)
            {
                throw new ArgumentNullException("gauge");
            }
            if (measure == null)
            {
                throw new ArgumentNullException("measure");
            }
            if (did < 0)
            {
                throw new ArgumentOutOfRangeException("did");
            }

            // Dictionary.Add throws ArgumentException if did is already registered, and in that
            // case the gauge fields below are left unset.
            _gauges.Add(did, gauge);
            // For example, a measure with IdDB 42 gives the Id "did_42", which is the key used to
            // match saved thresholds.
            gauge.Id = string.Format("did_{0}", measure.IdDB);
            gauge.DID = measure.Did;
            gauge.Label = measure.Label;
            gauge.Unit = measure.GetUserCustomUnitDisplay();
            gauge.Weight = measure.Weight;

            // Thresholds are restored only when the last started protocol matches this one on
            // brand, model, engine and ECU ids and on the method MCU. If _protocolDB is set and
            // protocol is null, this throws.
            if (_protocolDB != null &&
                _protocolDB.Brand.Id == protocol.Brand.Id &&
                _protocolDB.Model.Id == protocol.Model.Id &&
                _protocolDB.Engine.Id == protocol.Engine.Id &&
                _protocolDB.Ecu.Id == protocol.Ecu.Id &&
                _protocolDB.Method.Mcu == protocol.Method.Mcu)
            {
                // The static lists collect entries on every StopRecording, so several may share an
                // Id. The last match in list order wins.
                foreach (var item in _gaugesWithMaxThreshold)
                {
                    if (item.Id.Equals(gauge.Id))
                    {
                        gauge.MaxThresholdValue = item.MaxThresholdValue;
                        gauge.MaxWarningThresholdValue = item.MaxWarningThresholdValue;
                    }
                }

                foreach (var item in _gaugesWithMinThreshold)
                {
                    if (item.Id.Equals(gauge.Id))
                    {
                        gauge.MinThresholdValue = item.MinThresholdValue;
                        gauge.MinWarningThresholdValue = item.MinWarningThresholdValue;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing until a session exists.
        /// </summary>
        public void DisplayRawData()
        {
            if (_session != null)
            {
                _session.ShowRawFormatSamples();
            }
        }

        /// <summary>
        /// Returns false without contacting the proxy when the stream is null or empty. Any
        /// exception from the upload or the telemetry is logged and turns into false, so callers
        /// only see the boolean.
        /// </summary>
        public async Task<bool> UploadAsync(ATProtocol protocol, MemoryStream recordedLogs,
            int username, int datalogId, string comment, string vin, string platform = null)
        {
            // sanity check
            if (recordedLogs == null || recordedLogs.Length == 0)
            {
                LOG.Error("There is no log to send.");
                return false;
            }

            try
            {
                await MiddleWareProxy.UploadDatalogs(
                    protocol,
                    recordedLogs,
                    username,
                    datalogId,
                    _datalogDataSize,
                    comment,
                    vin,
                    platform);

                // Built only after UploadDatalogs has completed without throwing. FileSize comes
                // from the current session, so _session must still exist here.
                string attributes = JsonConvert.SerializeObject(new
                {
                    MethodId = protocol.Method.Id,
                    UserId = username,
                    DatalogId = datalogId,
                    DataSize = _datalogDataSize,
                    FileSize = _session.RawDataSize,
                    UserUUID = string.Format("RobOSD_{0}", MiddleWareProxy.DeviceId),
                    DateTime = DateTime.UtcNow
                });
                MiddleWareProxy?.SendTelemetryAsync(protocol, ATEcuList.DATALOG_OPERATION_NAME, attributes, null, null, true);
            }
            catch (CouldNotSendDatalogsException e)
            {
                // This exception carries its own message, so only the message is logged. Other
                // exceptions are logged with their stack below.
                LOG.Error(e.Message);
                return false;
            }
            catch (Exception e)
            {
                LOG.Error(e, "Failed to upload the datalogs");
                return false;
            }

            return true;
        }

        #endregion

        #region Méthodes privées

        private bool GetIsRecording()
        {
            return (bool)GetValue(IsRecordingProperty);
        }

        private bool GetIsMonitoring()
        {
            return (bool)GetValue(IsMonitoringProperty);
        }

        private long GetDuration()
        {
            return (long)GetValue(DurationProperty);
        }

        private int GetRespondingMeasureCount()
        {
            return (int)GetValue(RespondingMeasureCountProperty);
        }

        private int GetIsGaugeCount()
        {
            return (int)GetValue(IsGaugeCountProperty);
        }

        /// <summary>
        /// Runs every 500 ms. Gauges in alarm change flash phase on every tick, and gauges in
        /// warning blink on every other tick.
        /// </summary>
        private void OnTimerTick(object trigger, EventArgs args)
        {
            bool isAlarmStarted;

            // The flag is copied under the lock and then used outside it, so the lists below are
            // read without holding it.
            lock (alarmActivationObject)
            {
                isAlarmStarted = _alarmActivation;
            }

            if (isAlarmStarted)
            {
                // Alarm gauges flash, and the alarm sound plays on each tick while recording;
                // while monitoring they flash silently.
                if (_gaugesWithMaxThresholdReached.Count > 0)
                {
                    if (GetIsRecording())
                    {
                        _backLightAlarmSound.Position = new TimeSpan(0);
                        _backLightAlarmSound.Play();
                    }

                    foreach (var gauge in _gaugesWithMaxThresholdReached)
                    {
                        gauge.StartFlashing(isWBLogsFlashed);
                    }

                    // Toggled once per tick, so with the 500 ms interval a gauge spends 500 ms in
                    // each look.
                    isWBLogsFlashed = !isWBLogsFlashed;
                }

                // Example: counters 0, 2 and 4 run this block and 1, 3 and 5 skip it, so warning
                // gauges change phase once a second.
                if (_flashCounter % 2 == 0)
                {
                    if (_gaugesWithMinThresholdReached.Count > 0)
                    {
                        // The warning sound plays only when no gauge is in alarm, so the two
                        // sounds never start on the same tick.
                        if (GetIsRecording() && _gaugesWithMaxThresholdReached.Count == 0)
                        {
                            _sbLogsAlarmSound.Position = new TimeSpan(0);
                            _sbLogsAlarmSound.Play();
                        }

                        foreach (var gauge in _gaugesWithMinThresholdReached)
                        {
                            gauge.Blink(isSBLogsFlashed);
                        }
                    }

                    isSBLogsFlashed = !isSBLogsFlashed;
                }
            }
            // Increments even when no alarm is active, so the parity at the next alarm depends on
            // how many ticks have passed.
            _flashCounter++;
        }

        /// <summary>
        /// Each tick checks for silence, polls the hardware into the session, turns the polling
        /// result into events, then updates every gauge and the alarm flag, and finally counts down
        /// the active time limit.
        /// </summary>
        private void OnSBLogsTimerTick(object trigger, EventArgs args)
        {
            if (LOG.IsTraceEnabled)
            {
                LOG.Trace("Keep-alive verification!");
            }

            // Uses _keepAlive from earlier ticks, before this tick's poll. Starting from 10, it
            // takes 10 unsuccessful polls in a row before this becomes true.
            SBLogsIsActive = _keepAlive <= 0;

            // Every tick that sends nothing sets _elapsedPrevious to the current time, so the gap
            // measured here is the time since the previous tick. After a send it drops to 0, so
            // the next gap is the whole elapsed time.
            if (SBLogsIsActive && _stopwatch.ElapsedMilliseconds - _elapsedPrevious > 2000)
            {
                _elapsedPrevious = 0;

                MiddleWareProxy.SendTelemetryAsync(
                    Protocol,
                    ATEcuList.DATALOG_OPERATION_NAME,
                    "Log@autotuner attempts to poll ECU data but ECU did not respond",
                    null, null, true);
            }
            else
            {
                _elapsedPrevious = _stopwatch.ElapsedMilliseconds;
            }

            try
            {
                // On vérifie que l'autotuneur est toujours en train d'utiliser
                // l'application.
                // S'il a été trop longtemps à l'arrêt, on considère qu'il a
                // oublié de stopper l'enregistrement.
                if (MiddleWareProxy.Interface.PollLogs(_session, 50))
                {
                    // Any poll that returns true restores the full budget of 10.
                    _keepAlive = 10;
                }
                else
                {
                    _keepAlive = _keepAlive > 0 ? _keepAlive - 1 : 0;
                }
            }
            catch (LogSessionDurationExceededException)
            {
                // The duration event is raised only once Duration has been counted down to 0 or
                // below. Otherwise the exception is ignored for this tick.
                if (GetDuration() <= 0)
                {
                    MaxDurationLogSessionReached();
                }
            }
            //Attrape l'exception de type ScriptNotRunningException
            catch (ScriptNotRunningException)
            {
                LOG.Warn("Le mode d'enregistrement semble s'être arrêté sur l'autotuner");
                _keepAlive = _keepAlive > 0 ? _keepAlive - 1 : 0;
                // A script that stops within 250 ms of the active limit is treated as the session
                // reaching its maximum duration rather than as an unexpected stop. For example, a
                // Duration of 200 counts as the limit.
                if ((GetIsMonitoring() && _monitoringRemaining <= 250) ||
                    (GetIsRecording() && GetDuration() <= 250))
                {
                    MaxDurationLogSessionReached();
                }
                else
                {
                    DatalogScriptStopped();
                }
            }
            catch (Exception e)
            {
                // The timer keeps running after this, so a failure that repeats shows the box
                // again on later ticks.
                LOG.Error(e, "Erreur de traitement du RD2");
                ATMessageBox.Show(Application.Current.MainWindow,
                    Resources.DatalogError,
                    MessageBoxButton.OK);
            }

            // Set when any gauge is in warning or alarm on this tick. It then becomes the flag the
            // flash tick reads.
            bool isThresholded = false;

            // Each gauge has its own try block, so a failure on one gauge is logged and the loop
            // continues with the rest.
            foreach (var kvp in _gauges)
            {
                var gauge = kvp.Value;
                try
                {
                    // Gauges use the DID copied from their measure in AddGauge. A gauge with no
                    // new sample falls to the branch at the end, which resets it.
                    if (_session.HasNext(gauge.DID))
                    {
                        // On récupère la valeur physique de la mesure à l'aide du processor
                        var sample = _session.GetNext(gauge.DID);
                        // On cherche son unité
                        ATDatalogMeasure datalogMeasure = null;
                        // Linear search over the session's measures for the sample's measure id.
                        // It needs the measure for unit conversion.
                        foreach (var otherMeasure in _session.Measures())
                        {
                            if (otherMeasure.Did == sample.MeasureId)
                            {
                                datalogMeasure = otherMeasure;
                                break;
                            }
                        }

                        // assertion
                        if (datalogMeasure == null)
                        {
                            // Caught by the general handler below, which logs it and moves on to
                            // the next gauge.
                            throw new FailureException("Gauge not found! Programmer error!");
                        }

                        // On récupère la valeur calculée en fonction des préférences
                        String valueDependingOnPreferences =
                            datalogMeasure.GetDisplayedUnitDependentValue(sample.Value, true);

                        // On met à jour l'affichage
                        kvp.Value.Value = valueDependingOnPreferences;

                        // Seuil minimum de la jauge converti en double
                        double maxGaugeB = 0;

                        // Both stay 0 if their strings don't parse, because TryParse sets its
                        // output to 0 on failure.
                        double currentValue = 0;

                        double thresholdValueB = 0;

                        //Test si définition Max var en string
                        if (!string.IsNullOrEmpty(gauge.MaxThresholdValue))
                        {
                            // When MaxThresholdValue is set, only the max rules apply and any min
                            // threshold on the same gauge is ignored.
                            try
                            {
                                double.TryParse(valueDependingOnPreferences,
                                    NumberStyles.Any,
                                    CultureInfo.InvariantCulture,
                                    out currentValue);

                                double.TryParse(
                                    gauge.MaxThresholdValue,
                                    NumberStyles.Any,
                                    CultureInfo.InvariantCulture,
                                    out thresholdValueB);
                            }
                            catch (Exception e)
                            {
                                string message = string.Empty;
                                if (LOG.IsDebugEnabled)
                                {
                                    message = "\n   Message : " + e.Message;
                                }
                                LOG.Warn(
                                    string.Format("Could not parse the value of the gauge with the DID {0} and value :{1}{2}",
                                        gauge.DID,
                                        valueDependingOnPreferences,
                                        message));
                            }

                            //Si la valeur actuelle de mesure est inférieure à 80 % du MAX Threshold Value
                            // alors on applique couleur jauge normal et on la retire des listes
                            // de protection
                            if (currentValue <= thresholdValueB - (thresholdValueB / 5))
                            {

                                // With MaxThresholdValue "100" the band edge is 100 - 100/5 = 80.
                                // A value of 75 lands here, 90 goes to the warning branch, and 100
                                // or more goes to the alarm branch, because the warning test is
                                // strict at both ends. A value that doesn't parse counts as 0.
                                gauge.StopFlashing();

                                _gaugesWithMaxThresholdReached.Remove(gauge);

                                _gaugesWithMinThresholdReached.Remove(gauge);
                            }
                            //Si la valeur actuelle de mesure est comprise entre 80 % du MAX Threshold Value
                            // et le MAX Threshold Value, la jauge passe en état d'avertissement
                            else if (thresholdValueB - (thresholdValueB / 5) < currentValue &&
                                 currentValue < thresholdValueB)
                            {
                                // In the warning band the gauge moves from the alarm list to the
                                // warning list, so the flash tick blinks it instead of flashing
                                // it.
                                if (gauge.MaxThresholdValue != null)
                                {
                                    gauge.StartFlashing();
                                    isThresholded = true;

                                    // On enlève la jauge de l'état d'alarme
                                    _gaugesWithMaxThresholdReached.Remove(gauge);

                                    // On remet la jauge en état d'attente dans la liste de protection
                                    if (!_gaugesWithMinThresholdReached.Contains(gauge))
                                    {
                                        _gaugesWithMinThresholdReached.Add(gauge);
                                    }
                                }
                            }
                            //si la valeur actuelle est supérieure au MAX Threshold Value alors on enregistre les jauges
                            // en couleur ROUGE et on place la jauge en état d'alarme
                            else if (gauge.MaxThresholdValue != null)
                            {
                                // Alarm: the gauge is marked as past its max and moved from the
                                // warning list to the alarm list, which the flash tick flashes on
                                // every tick.
                                gauge.SetMaxThreshold();
                                gauge.MaxThresholdIsReached = true;
                                isThresholded = true;

                                // On désactive le niveau de protection minimum en cours
                                _gaugesWithMinThresholdReached.Remove(gauge);

                                // On place la jauge en état d'alarme si non deja fait
                                if (!_gaugesWithMaxThresholdReached.Contains(gauge))
                                {
                                    _gaugesWithMaxThresholdReached.Add(gauge);
                                }
                            }
                        }
                        //Test si définition Min var en string
                        else if (!string.IsNullOrEmpty(gauge.MinThresholdValue))
                        {
                            try
                            {
                                // Same parsing as the max case. An unparsable string again leaves
                                // 0.
                                double.TryParse(valueDependingOnPreferences,
                                    NumberStyles.Any,
                                    CultureInfo.InvariantCulture,
                                    out currentValue);

                                double.TryParse(gauge.MinThresholdValue,
                                    NumberStyles.Any,
                                    CultureInfo.InvariantCulture,
                                    out maxGaugeB);
                            }
                            catch (Exception e)
                            {
                                string message = string.Empty;
                                if (LOG.IsDebugEnabled)
                                {
                                    message = "\n   Message : " + e.Message;
                                }
                                LOG.Warn(
                                    string.Format("Could not parse the value of the gauge with the DID {0} and value :{1}{2}",
                                        gauge.DID,
                                        valueDependingOnPreferences,
                                        message));
                            }

                            //Si la valeur actuelle de mesure est supérieure à 120 % du MIN Threshold Value
                            // alors on applique couleur jauge normal et on la retire des listes
                            // de protection
                            if (currentValue >= maxGaugeB + (maxGaugeB / 5))
                            {
                                // With MinThresholdValue "50" the band edge is 50 + 50/5 = 60. A
                                // value of 65 lands here, 55 goes to warning, and 50 or less goes
                                // to alarm.
                                gauge.StopFlashing();

                                _gaugesWithMaxThresholdReached.Remove(gauge);
                                _gaugesWithMinThresholdReached.Remove(gauge);
                            }
                            //Si la valeur actuelle de mesure est comprise entre le MIN Threshold Value
                            // et 120 % du MIN Threshold Value, la jauge passe en état d'avertissement
                            else if (maxGaugeB + (maxGaugeB / 5) > currentValue &&
                                     currentValue > maxGaugeB)
                            {
                                // Warning band above the min threshold: same list moves as the max
                                // warning band.
                                if (gauge.MinThresholdValue != null)
                                {
                                    gauge.StartFlashing();
                                    isThresholded = true;

                                    // On remet la jauge en état d'attente dans la liste de protection
                                    _gaugesWithMaxThresholdReached.Remove(gauge);
                                    if (!_gaugesWithMinThresholdReached.Contains(gauge))
                                    {
                                        _gaugesWithMinThresholdReached.Add(gauge);
                                    }
                                }
                            }
                            //si la valeur actuelle est inférieure au MIN Threshold Value alors on enregistre les
                            // jauges en couleur ROUGE et on place la jauge en état d'alarme
                            else if (gauge.MinThresholdValue != null)
                            {
                                // Below the min threshold the gauge gets the same alarm marking
                                // and the same alarm list as a max alarm, and is flagged with
                                // MinThresholdIsReached.
                                gauge.SetMaxThreshold();
                                gauge.MinThresholdIsReached = true;
                                isThresholded = true;

                                // On désactive le niveau de protection minimum en cours
                                _gaugesWithMinThresholdReached.Remove(gauge);

                                // On place la jauge en état d'alarme si non deja fait
                                if (!_gaugesWithMaxThresholdReached.Contains(gauge))
                                {
                                    _gaugesWithMaxThresholdReached.Add(gauge);
                                }
                            }
                        }
                        else
                        {
                            // A gauge with no threshold is taken out of both lists so it can't
                            // keep flashing from an earlier state.
                            gauge.StopFlashing();

                            _gaugesWithMaxThresholdReached.Remove(gauge);
                            _gaugesWithMinThresholdReached.Remove(gauge);
                            gauge.StopFlashing();
                        }

                        // Cleared on the first gauge that has a sample, whatever its value.
                        // Telemetry is sent only when that first value reads exactly "Active" or
                        // "Inactive".
                        if (_isFirstRecord)
                        {
                            _isFirstRecord = false;
                            if ("Active".Equals(valueDependingOnPreferences))
                            {
                                MiddleWareProxy.SendTelemetryAsync(Protocol, ATEcuList.DATALOG_OPERATION_NAME,
                                    string.Format(
                                        "USER_MODE: \"{0}\" state set to \"{1}\"", datalogMeasure.Did,
                                        sample.Value), null, null, false);
                            }
                            else if ("Inactive".Equals(valueDependingOnPreferences))
                            {
                                MiddleWareProxy.SendTelemetryAsync(Protocol, ATEcuList.DATALOG_OPERATION_NAME,
                                    string.Format(
                                        "USER_MODE: \"{0}\" state set to \"{1}\"", datalogMeasure.Did,
                                        sample.Value), null, null, false);
                            }
                        }
                    }
                    else
                    {
                        // No new sample this tick, so the gauge is reset and removed from both
                        // lists. isThresholded stays unchanged for it.
                        gauge.StopFlashing();
                        _gaugesWithMaxThresholdReached.Remove(gauge);
                        _gaugesWithMinThresholdReached.Remove(gauge);
                        gauge.StopFlashing();
                    }
                }
                //récupération de l'exception en cas d'absence d'une jauge dans la liste des
                // jauges paramétrées utilisées
                catch (KeyNotFoundException)
                {
                    // A missing processor for this measure shows up as a KeyNotFoundException from
                    // the session calls. It is logged with the gauge's DID.
                    LOG.Error(string.Format("Processor for measure '{0}' can't be found.", gauge.DID));
                }
                catch (Exception e)
                {
                    LOG.Error(e, "Couldn't convert value!");
                }
            }

            // Replaces the previous tick's flag. If no gauge is in warning or alarm now, flashing
            // stops being driven on the next flash tick.
            lock (alarmActivationObject)
            {
                _alarmActivation = isThresholded;
            }


            // Only the active mode's limit is counted down. For example, a MaxDurationValue of
            // 600000 with 599800 elapsed gives a Duration of 200, which falls within the 250
            // margin used above.
            if (!GetIsMonitoring() && GetIsRecording())
            {
                Duration = _session.MaxDurationValue - _stopwatch.ElapsedMilliseconds;
            }
            else if (GetIsMonitoring() && !GetIsRecording())
            {
                // Monitoring counts down its own limit, InfiniteTime, and leaves Duration alone.
                _monitoringRemaining = _session.InfiniteTime - _stopwatch.ElapsedMilliseconds;
            }
        }
        #endregion

        /// <summary>
        /// Requires a session, because _session is dereferenced before the try. Returns false
        /// without starting the timers if resetting memory or starting the session throws.
        /// </summary>
        public bool StartRecording(ATProtocol protocol)
        {
            // Remembered for the next AddGauge calls, so thresholds saved earlier are restored
            // only for the same protocol.
            _protocolDB = protocol;

            foreach (var gauge in _gaugesWithMaxThresholdReached)
            {
                gauge.StopFlashing();
            }
            _gaugesWithMaxThresholdReached.Clear();

            foreach (var gauge in _gaugesWithMinThresholdReached)
            {
                gauge.StopFlashing();
            }
            _gaugesWithMinThresholdReached.Clear();

            // Duration starts at the full limit. The refresh tick then subtracts the stopwatch
            // time from it.
            Duration = _session.MaxDurationValue;
            try
            {
                // On s'assure que la mémoire soit bien vide.
                MiddleWareProxy.Interface.ResetMemorySlots();
                // The stopwatch restarts from zero just before the session starts, so elapsed time
                // lines up with the session.
                _stopwatch.Reset();
                _stopwatch.Start();
                _session.Start(true);
            }
            catch (Exception e)
            {
                LOG.Error(e, "Échec du démarrage de l'enregistrement");
                return false;
            }

            // Resetting this makes the user-mode telemetry fire again for this recording.
            _isFirstRecord = true;
            _refreshValuesTimer.Start();
            _sbLogsProtectionTimer.Start();

            // The flags are raised only after the timers start, and the alarm state and flash
            // parity are reset so a new session starts quiet.
            IsRecording = true;
            IsMonitoring = false;
            lock (alarmActivationObject)
            {
                _alarmActivation = false;
            }
            _flashCounter = 0;

            foreach (var kvp in _gauges)
            {
                kvp.Value.IsMonitoring = GetIsMonitoring();
            }
            // Both counts come from the shared collections and are read back below for the start
            // telemetry.
            RespondingMeasureCount = _measures.Count;
            IsGaugeCount = _gauges.Count;

            StringBuilder bld = new StringBuilder();
            foreach (var measure in _measures)
            {
                bld.Append(string.Format("{0}, ", measure.Did));
            }
            // Trims the trailing separator, e.g. "12, 34, " becomes "12, 34". An empty list
            // gives an empty string.
            if (bld.Length >= 2)
            {
                bld = bld.Remove(bld.Length - 2, 2);
            }
            string respondingMeasureString = bld.ToString();

            bld.Clear();
            // The same StringBuilder is reused after Clear to build the gauges' DID list, with the
            // same trailing-separator trim.
            foreach (var kvp in _gauges)
            {
                bld.Append(string.Format("{0}, ", kvp.Value.DID));
            }
            if (bld.Length >= 2)
            {
                bld = bld.Remove(bld.Length - 2, 2);
            }
            string configuredMeasureString = bld.ToString();

            // Summary sent once per recording start. Monitoring sends no such summary.
            string infos = JsonConvert.SerializeObject(new
            {
                Datalog_Type = "Record",
                Firmware_Version = MiddleWareProxy.GetHardwareVersion().FirmwareVersion.ToString(),
                Responding_Measure_Count = GetRespondingMeasureCount(),
                Responding_Measure_List = respondingMeasureString,
                Gauge_Count = GetIsGaugeCount(),
                Configured_Measure_List = configuredMeasureString,
            });
            MiddleWareProxy.SendTelemetry(
                Protocol, ATEcuList.DATALOG_OPERATION_NAME, infos, null, true);

            return true;
        }

        /// <summary>
        /// Same start sequence as StartRecording, but it starts the session with false, resets the
        /// monitoring limit, and sends no start telemetry. It does not reset _isFirstRecord.
        /// </summary>
        public bool StartMonitoring(ATProtocol protocol)
        {
            _protocolDB = protocol;

            foreach (var gauge in _gaugesWithMaxThresholdReached)
            {
                gauge.StopFlashing();
            }
            _gaugesWithMaxThresholdReached.Clear();

            foreach (var gauge in _gaugesWithMinThresholdReached)
            {
                gauge.StopFlashing();
            }
            _gaugesWithMinThresholdReached.Clear();

            Duration = _session.MaxDurationValue;
            // Monitoring counts down from the session's InfiniteTime instead of its maximum
            // duration.
            _monitoringRemaining = _session.InfiniteTime;
            try
            {
                // On s'assure que la mémoire soit bien vide.
                MiddleWareProxy.Interface.ResetMemorySlots();
                _stopwatch.Reset();
                _stopwatch.Start();
                _session.Start(false);
            }
            catch (Exception e)
            {
                LOG.Error(e, "Échec du démarrage de l'enregistrement");
                return false;
            }

            _refreshValuesTimer.Start();
            _sbLogsProtectionTimer.Start();
            IsRecording = false;
            IsMonitoring = true;
            lock (alarmActivationObject)
            {
                _alarmActivation = false;
            }
            _flashCounter = 0;

            foreach (var kvp in _gauges)
            {
                kvp.Value.IsMonitoring = GetIsMonitoring();
            }
            RespondingMeasureCount = _measures.Count;
            IsGaugeCount = _gauges.Count;

            return true;
        }

        /// <summary>
        /// Saves threshold-bearing gauges into the static lists, stops every flash, timer,
        /// stopwatch and session, keeps the samples for GetMDFFileAsStream, and empties the gauge
        /// and measure collections.
        /// </summary>
        public void StopRecording()
        {
            // On stocke les flags de seuil d'alarme de la vue principale
            foreach (var kvp in _gauges)
            {
                // Gauges are appended on every stop without checking for existing entries, so the
                // same Id can appear several times.
                if (!string.IsNullOrEmpty(kvp.Value.MaxThresholdValue))
                {
                    _gaugesWithMaxThreshold.Add(kvp.Value);
                }
                if (!string.IsNullOrEmpty(kvp.Value.MinThresholdValue))
                {
                    _gaugesWithMinThreshold.Add(kvp.Value);
                }
            }

            // On arrête dans tous les cas l'enregistrement.
            foreach (var gauge in _gaugesWithMaxThresholdReached)
            {
                gauge.StopFlashing();
            }
            _gaugesWithMaxThresholdReached.Clear();

            foreach (var gauge in _gaugesWithMinThresholdReached)
            {
                gauge.StopFlashing();
            }
            _gaugesWithMinThresholdReached.Clear();

            // Both timers stop before the session, so no tick polls a stopped session.
            _refreshValuesTimer.Stop();
            _sbLogsProtectionTimer.Stop();
            _stopwatch.Stop();
            _session.Stop();
            IsRecording = false;
            IsMonitoring = false;
            lock (alarmActivationObject)
            {
                _alarmActivation = false;
            }
            _flashCounter = 0;

            foreach (var kvp in _gauges)
            {
                kvp.Value.IsMonitoring = GetIsMonitoring();
            }
            // The stopwatch has already stopped, so this records the recording time left at the
            // moment of the stop.
            Duration = _session.MaxDurationValue - _stopwatch.ElapsedMilliseconds;
            // Clearing the collections here empties the caller's collections too, because they are
            // shared by reference. The recorded samples are kept for GetMDFFileAsStream first.
            _gauges.Clear();
            _measures.Clear();
            // The snapshot must be taken before ClearSamples empties the session.
            _recording = SamplesDescriptor.FromSamples(_session.RecordedSamples());
            _session.ClearSamples();
        }

        /// <summary>
        /// Added: the last stopped recording as the datalog file to upload, or null when it holds
        /// no sample.
        /// </summary>
        public MemoryStream GetMDFFileAsStream()
        {
            // Null before any StopRecording and when the last recording caught no sample.
            if (_recording == null || _recording.Sample.Count == 0)
            {
                return null;
            }
            return _recording.ToStream();
        }

        /// <summary>
        /// Replaces the session with a fresh one on the same interface after clearing the hardware
        /// memory slots. It resets both time limits and the flags, and sets the protocol used for
        /// telemetry. The timers are left as they are.
        /// </summary>
        public void Clear(ATProtocol protocol)
        {
            foreach (var gauge in _gaugesWithMaxThresholdReached)
            {
                gauge.StopFlashing();
            }
            _gaugesWithMaxThresholdReached.Clear();

            foreach (var gauge in _gaugesWithMinThresholdReached)
            {
                gauge.StopFlashing();
            }
            _gaugesWithMinThresholdReached.Clear();

            _stopwatch.Reset();
            _gauges.Clear();
            _measures.Clear();

            // The memory slots are cleared before the new session is created, so the new session
            // starts from empty slots.
            MiddleWareProxy.Interface.ResetMemorySlots();
            _session = new RecordSession(MiddleWareProxy.Interface);

            Duration = _session.MaxDurationValue;
            _monitoringRemaining = _session.InfiniteTime;
            IsRecording = false;
            IsMonitoring = false;
            foreach (var kvp in _gauges)
            {
                kvp.Value.IsMonitoring = GetIsMonitoring();
            }

            // The collections were just emptied, so both counts become 0.
            RespondingMeasureCount = _measures.Count;
            IsGaugeCount = _gauges.Count;

            Protocol = protocol;
        }

        /// <summary>
        /// Stops everything like StopRecording but drops the samples without taking a snapshot, so
        /// GetMDFFileAsStream still returns the previous stopped recording, if any. Thresholds
        /// aren't saved, and the gauge and measure collections are kept.
        /// </summary>
        public void AbortRecording()
        {
            _refreshValuesTimer.Stop();
            _sbLogsProtectionTimer.Stop();
            _stopwatch.Stop();
            _session.Stop();
            // Remaining time is set to 0 instead of being computed from the stopwatch.
            Duration = 0;
            _session.ClearSamples();
            IsRecording = false;
            IsMonitoring = false;
            lock (alarmActivationObject)
            {
                _alarmActivation = false;
            }
            _flashCounter = 0;
            foreach (var kvp in _gauges)
            {
                kvp.Value.IsMonitoring = GetIsMonitoring();
            }
        }
    }
}
