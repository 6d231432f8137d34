using Britetec.Controllers;
using Britetec.Exceptions;
using static Britetec.Hardware.BritetecInterface;
using Britetec.Logging;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Operations.Datalog;
using Britetec.Properties;
using Britetec.Tools;
using MaterialDesignThemes.Wpf;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Linq;

namespace Britetec
{

    public sealed partial class LogPanel : UserControl
    {

        /// <summary>
        /// Logger
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gauges fill a grid six columns wide: gauge index n goes to row n / 6 and column n % 6,
        /// so index 13 lands in row 2, column 1.
        /// </summary>
        private static readonly int COLUMNS_NUMBER = 6;

        /// <summary>
        /// Compared, case-sensitively, with the fetched datalog's Name to set IsOBDIIGeneric.
        /// </summary>
        private const string OBDII_GENERIC_DATALOG_NAME = "OBDII GENERIC";

        /// <summary>
        /// Level strings passed as the first argument of JSONTelemetryMsg.GetPlainJSON for the
        /// telemetry sent during a session.
        /// </summary>
        private const string TELEMETRY_LEVEL_INFO = "Info";

        private const string TELEMETRY_LEVEL_ERROR = "Error";

        #region "Events"

        /// <summary>
        /// Delegate to MainWindow
        /// </summary>
        public event RoutedEventHandler Back;

        #endregion

        #region "Properties"

        #region "Dependency properties"

        /// <summary>
        /// Registered without metadata, so each property starts at its type's default: null for the
        /// reference types, false, 0, and QUERYING for LogPanelState, the enum's first member.
        /// </summary>
        public static readonly DependencyProperty CurrentProtocolProperty = DependencyProperty.Register("CurrentProtocol", typeof(ATProtocol), typeof(LogPanel));
        public static readonly DependencyProperty LogPanelStateProperty = DependencyProperty.Register("LogPanelState", typeof(LOGPANEL_STATE), typeof(LogPanel));
        public static readonly DependencyProperty ActiveMeasureCountProperty = DependencyProperty.Register("ActiveMeasureCount", typeof(int), typeof(LogPanel));
        public static readonly DependencyProperty LogVMProperty = DependencyProperty.Register("LogVM", typeof(LogViewModel), typeof(LogPanel));
        public static readonly DependencyProperty RunLogIconKindProperty = DependencyProperty.Register("RunLogIconKind", typeof(PackIconKind), typeof(LogPanel));
        public static readonly DependencyProperty LogTitleProperty = DependencyProperty.Register("LogTitle", typeof(string), typeof(LogPanel));
        public static readonly DependencyProperty IsLogPanelVisibleProperty = DependencyProperty.Register("IsLogPanelVisible", typeof(bool), typeof(LogPanel));
        public static readonly DependencyProperty MiddleWareProxyProperty = DependencyProperty.Register("MiddleWareProxy", typeof(MwProxy), typeof(LogPanel));
        public static readonly DependencyProperty IsOBDIIGenericProperty = DependencyProperty.Register("IsOBDIIGeneric", typeof(bool), typeof(LogPanel));
        public static readonly DependencyProperty HasUploadedLastLogProperty = DependencyProperty.Register("HasUploadedLastLog", typeof(bool), typeof(LogPanel));

        #endregion

        /// <summary>
        /// Every measure the enabling worker reported as enabled, in the order received. The same
        /// list instance is passed to LogViewModel, and ClearTraceList empties it between sessions.
        /// </summary>
        private readonly List<ATDatalogMeasure> ResultsList;
        /// <summary>
        /// Recomputed in OnMeasuresEnabled as the number of measures left in the datalog after the
        /// enabled ones are removed; only reported in telemetry.
        /// </summary>
        private int MaxGaugeCount;
        /// <summary>
        /// Gauges keyed by the measure's IdDB. The instance is shared with LogViewModel, and
        /// OnMeasureUpdated reads it back to lay out the grid after each AddGauge call.
        /// </summary>
        private readonly Dictionary<ushort, Gauge> GaugeHashMap;
        /// <summary>
        /// Set right after the setup script succeeds to the datalog's full measure count, before
        /// enabled measures are removed from it, and later passed to the upload as measureCount.
        /// </summary>
        private int GaugeCounter;

        private readonly MainWindow associatedWindow;
        /// <summary>
        /// The datalog last fetched for CurrentProtocol. TryTearDownComms reads its TeardownScript,
        /// so it must be set before any teardown can run; BuildMeasureGauges nulls it before each
        /// fetch.
        /// </summary>
        private ATEcuDatalog latestAvailableDatalog;
        /// <summary>
        /// The MDF file of the last stopped recording. This panel disposes the previous stream
        /// before taking a new one from LogVM at each stop.
        /// </summary>
        private MemoryStream sessionMDFStream;
        /// <summary>
        /// Used only by the demo record toggle; real recordings use LogVM.IsRecording instead.
        /// </summary>
        private bool isLogPanelRecording;

        /// <summary>
        /// False again at each RunLogAsync, true once UploadLastLog has run; the Enter key handler
        /// reads it so a second press does not start a second upload.
        /// </summary>
        public bool HasUploadedLastLog
        {
            get
            {
                return (bool)GetValue(HasUploadedLastLogProperty);
            }
            private set
            {
                // Setters go through ATTools.InvokeOnDispatcher so that worker-thread code can assign
                // these properties; the getters call GetValue directly.
                ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(HasUploadedLastLogProperty, value));
            }
        }

        /// <summary>
        /// Reset to false on every visibility change and set again from the fetched datalog's name
        /// in BuildMeasureGauges.
        /// </summary>
        public bool IsOBDIIGeneric
        {
            get
            {
                return (bool)GetValue(IsOBDIIGenericProperty);
            }
            private set
            {
                ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(IsOBDIIGenericProperty, value));
            }
        }

        /// <summary>
        /// Assigned once in the constructor; the private setter keeps outside code from swapping
        /// the proxy during a session.
        /// </summary>
        public MwProxy MiddleWareProxy
        {//normally doesn't ever change
            get
            {
                return (MwProxy)GetValue(MiddleWareProxyProperty);
            }
            private set
            {
                ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(MiddleWareProxyProperty, value));
            }
        }

        /// <summary>
        /// Write-only from outside this class: the getter is private, so only bindings and this
        /// panel read it.
        /// </summary>
        public string LogTitle
        {
            private get
            {
                return (string)GetValue(LogTitleProperty);
            }
            set
            {
                ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(LogTitleProperty, value));
            }
        }

        /// <summary>
        /// Created in the constructor and also set as DataContext there, so XAML bindings resolve
        /// against the view model rather than the panel.
        /// </summary>
        public LogViewModel LogVM
        {
            private get
            {
                return (LogViewModel)GetValue(LogVMProperty);
            }
            set
            {
                ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(LogVMProperty, value));
            }
        }

        public PackIconKind RunLogIconKind
        {
            private get
            {
                return (PackIconKind)GetValue(RunLogIconKindProperty);
            }
            set
            {
                ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(RunLogIconKindProperty, value));
            }
        }

        /// <summary>
        /// Reset to 0 by ClearTraceList, increased by one per enabled measure in OnMeasuresEnabled,
        /// and set to 6 by the demo gauges; sent with the upload.
        /// </summary>
        public int ActiveMeasureCount
        {
            private get
            {
                return (int)GetValue(ActiveMeasureCountProperty);
            }
            set
            {
                ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(ActiveMeasureCountProperty, value));
            }
        }

        /// <summary>
        /// Mirrors the control's IsVisible value for bindings; set first thing in OnVisibleChanged.
        /// </summary>
        public bool IsLogPanelVisible
        {
            private get
            {
                return (bool)GetValue(IsLogPanelVisibleProperty);
            }
            set
            {
                ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(IsLogPanelVisibleProperty, value));
            }
        }

        public ATProtocol CurrentProtocol
        {//normally doesn't ever change
            private get
            {
                return (ATProtocol)GetValue(CurrentProtocolProperty);
            }
            set
            {
                ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(CurrentProtocolProperty, value));
            }
        }


        /// <summary>
        /// Chooses the branch StartAbortStopRecording takes whenever nothing is recording; see
        /// LOGPANEL_STATE for what each value means.
        /// </summary>
        public LOGPANEL_STATE LogPanelState
        {
            private get
            {
                return (LOGPANEL_STATE)GetValue(LogPanelStateProperty);
            }
            set
            {
                ATTools.InvokeOnDispatcher(Dispatcher, () => SetValue(LogPanelStateProperty, value));
            }
        }
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="aw"></param>
        /// <param name="middleWareProxy"></param>
        public LogPanel(MainWindow aw, MwProxy middleWareProxy)
        {
            // Both arguments are required; a null one throws before any field is assigned or any
            // handler is registered.
            associatedWindow = aw ?? throw new ArgumentNullException(nameof(aw));
            MiddleWareProxy = middleWareProxy ?? throw new ArgumentNullException(nameof(middleWareProxy));

            GaugeHashMap = new Dictionary<ushort, Gauge>();
            ResultsList = new List<ATDatalogMeasure>();
            ActiveMeasureCount = 0;
            // The view model gets the proxy, the value 250 and the two shared collections, so
            // gauges and results it adds are seen by this panel without copying.
            LogVM = new LogViewModel(middleWareProxy, 250, GaugeHashMap, ResultsList);

            // Both view model events are raised when a session ends by itself, and both handlers
            // route the stop through StartAbortStopRecording with a reason flag.
            LogVM.DatalogScriptStopped += OnDatalogScriptStopped;
            LogVM.MaxDurationLogSessionReached += OnMaxDurationReached;
            DataContext = LogVM;

            // Initial UI state: waiting for a query, play icon shown, panel marked hidden until
            // OnVisibleChanged reports otherwise.
            LogPanelState = LOGPANEL_STATE.QUERYING;
            RunLogIconKind = PackIconKind.PlayCircleOutline;
            IsLogPanelVisible = false;

            // Registered before InitializeComponent; OnBackClicked returns at once while the panel
            // is not visible, so an early click does nothing here.
            associatedWindow.RegisterForBackClickEvent(OnBackClicked);
            // Creates the named XAML elements such as RunImage, GaugesPanel and Query; the steps
            // above this line must not touch them, as they are null until it runs.
            InitializeComponent();
        }

        /// <summary>
        /// Called by MainWindow on each back click. A hidden panel returns without calling the
        /// callback; a visible one resets to the query view unless monitoring is active, and then
        /// lets the window continue.
        /// </summary>
        private void OnBackClicked(MainWindow.BackClickCallBackHandler callback)
        {
            if (!IsVisible)
            {
                return;
            }
            if (!LogVM.IsMonitoring)
            {
                SwitchToQuery();
            }
            callback();
        }

        #region "Control events"

        /// <summary>
        /// The datalog script stopped on its own: the ECU is no longer responding
        /// </summary>
        private async void OnDatalogScriptStopped()
        {
            RunImage.IsEnabled = false;
            // The ECU stopped answering. Queued on the UI thread, the only one that may read the
            // panel's and the view model's properties; the button is disabled until it finishes.
            await Dispatcher.InvokeAsync(() => StartAbortStopRecording(false, true));
            RunImage.IsEnabled = true;
        }

        /// <summary>
        /// The log session reached its maximum duration
        /// </summary>
        private async void OnMaxDurationReached()
        {
            RunImage.IsEnabled = false;
            // Stops with the max-duration flag, queued on the UI thread; the button is disabled
            // meanwhile.
            await Dispatcher.InvokeAsync(() => StartAbortStopRecording(true, false));
            RunImage.IsEnabled = true;
        }

        /// <summary>
        /// Start, stop or restart the log depending on the panel state
        /// </summary>
        private async void RunLog(object sender, RoutedEventArgs e)
        {
            await RunLogAsync();
        }

        /// <summary>
        /// Shared by the record button and the Space key. Returns false only when no view model
        /// exists; in demo mode it only toggles the button's look, and otherwise it clears the
        /// uploaded flag and lets the panel state decide what the press does.
        /// </summary>
        public async Task<bool> RunLogAsync()
        {
            HasUploadedLastLog = false;
            if ((Application.Current as App).IsDemoMode)
            {
                ToggleDemoRecording();
                return true;
            }
            if (LogVM == null)
            {
                Logger.Error("Assertion failure, LogViewModel is null, Can't run this panel");
                ATMessageBox.Show(associatedWindow.Dispatcher, Properties.Resources.DatalogError, MessageBoxButton.OK);
                return false;
            }

            RunImage.IsEnabled = false;
            // Queued on the UI thread: StartAbortStopRecording reads dependency properties, which
            // throw on any other thread.
            await Dispatcher.InvokeAsync(() => StartAbortStopRecording(false, false));
            RunImage.IsEnabled = true;
            return true;
        }

        /// <summary>
        /// Gets the available datalog for the current vehicle and starts building the gauges
        /// </summary>
        public async void BuildMeasureGauges()
        {
            if ((Application.Current as App).IsDemoMode)
            {
                BuildMockDemoMeasureGauges();
                return;
            }
            try
            {
                // A missing protocol throws ArgumentNullException, which lands in the generic
                // catch below: error box, then Back.
                if (CurrentProtocol == null)
                {
                    throw new ArgumentNullException(nameof(CurrentProtocol));
                }
                string jsonOperationDatalogStatus1Begin = JSONTelemetryMsg.GetPlainJSON(TELEMETRY_LEVEL_INFO,
                    string.Format("Building datalog gauges for: {0}", CurrentProtocol.ToFullString()));

                MiddleWareProxy.SendTelemetry(CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME, jsonOperationDatalogStatus1Begin);
                // Cleared before the fetch so a failed fetch cannot leave an older vehicle's
                // datalog, and its teardown script, in place.
                latestAvailableDatalog = null;
                try
                {
                    latestAvailableDatalog = await MiddleWareProxy.ServerMgr.GetAvailableDataLogsAsync(CurrentProtocol);
                    if (Logger.IsDebugEnabled)
                    {//Performance
                        Logger.Debug("Measures:" + latestAvailableDatalog.GetMeasuresAsString());
                    }
                    jsonOperationDatalogStatus1Begin = JSONTelemetryMsg.GetPlainJSON(TELEMETRY_LEVEL_INFO,
                        string.Format("Datalog disabled measure count: {0}", latestAvailableDatalog.DisabledMeasureCount));

                    MiddleWareProxy.SendTelemetry(CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME, jsonOperationDatalogStatus1Begin);
                }
                catch (Exception exc)
                {
                    // Any failure of the fetch, a cancellation included, is wrapped here, so it
                    // reaches OnDatalogException as DATALOG_CANT_BUILD rather than the
                    // OperationCanceledException catch below.
                    throw new GenericDatalogException(GenericDatalogException.DatalogExceptionType.DATALOG_CANT_BUILD, "Cannot get the available datalogs", exc);
                }
                IsOBDIIGeneric = OBDII_GENERIC_DATALOG_NAME.Equals(latestAvailableDatalog.Name);

                if (latestAvailableDatalog != null)
                {
                    string jsonOperationDatalogStatus2A = JSONTelemetryMsg.GetPlainJSON(TELEMETRY_LEVEL_INFO,
                        string.Format("Datalog measure count: {0} for {1}", latestAvailableDatalog.Measures.Count, CurrentProtocol.ToFullString()));
                    MiddleWareProxy.SendTelemetry(CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME, jsonOperationDatalogStatus2A);

                    // A datalog with no measures counts as unsupported: OnDatalogException reports
                    // it and offers a retry.
                    if (latestAvailableDatalog.Measures.Count == 0)
                    {
                        Logger.Error("Datalog measure count is zero for: " + CurrentProtocol.ToFullString());
                        throw new GenericDatalogException(GenericDatalogException.DatalogExceptionType.DATALOG_NONSUPPORTED, string.Format("Datalog measure count is zero for: "
                            + CurrentProtocol.ToFullString()));
                    }

                    // Starts the setup worker and returns at once; the session continues in
                    // OnDatalogSetupCompleted and then OnMeasuresEnabled.
                    InitRuntimeDatalog(latestAvailableDatalog);
                }
                else
                {
                    throw new GenericDatalogException(GenericDatalogException.DatalogExceptionType.DATALOG_NONSUPPORTED, string.Format("No datalog available for: {0}",
                        CurrentProtocol.ToFullString()));
                }
            }
            catch (GenericDatalogException exception)
            {
                OnDatalogException(exception);
            }
            catch (OperationCanceledException exception)
            {
                OnDatalogCanceled(exception);
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Datalog error");

                string jsonOperationDatalogStatus99 = JSONTelemetryMsg.GetPlainJSON(TELEMETRY_LEVEL_ERROR,
                    string.Format("Datalog exception: {0}", exception.Message));
                MiddleWareProxy.SendTelemetry(CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME, jsonOperationDatalogStatus99);

                ATMessageBox.Show(associatedWindow.Dispatcher, Properties.Resources.Error, MessageBoxButton.OK);
                // Back is raised on the UI thread with a null sender, as every error path here
                // does.
                ATTools.InvokeOnDispatcher(Dispatcher, () => Back?.Invoke(null, null));
            }
        }

        /// <summary>
        /// Handle the demo record button, only the visual state changes
        /// </summary>
        private void ToggleDemoRecording()
        {
            if (LogPanelState != LOGPANEL_STATE.GAUGES)
            {
                return;
            }
            if (!isLogPanelRecording)
            {
                isLogPanelRecording = true;
                DownloadText.Text = Properties.Resources.Stop.ToUpper();
                RunImage.Style = (Style)FindResource("RecordingBtn");
                RunLogIconKind = PackIconKind.Stop;
                BackBtn.IsEnabled = false;
            }
            else
            {
                isLogPanelRecording = false;
                DownloadText.Text = Properties.Resources.Record.ToUpper();
                RunImage.Style = (Style)FindResource("DownloadBtn");
                RunLogIconKind = PackIconKind.PlayCircleOutline;
                BackBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Displays animated fake gauges for the demo mode
        /// </summary>
        private void BuildMockDemoMeasureGauges()
        {
            Gauge myGauge;
            try
            {
                Random random = new Random();

                //Name, Unit, Base, Amplitude, Frequency
                (string name, string unit, double baseVal, double amp, double freq)[] demoMeasures =
                {
                    ("RPM_MAP", "rpm", 3200.0, 1800.0, 1.2),
                    ("AD", "%", 0.0, 12.0, 2.5),
                    ("LTFT", "%", 2.5, 6.0, 0.4),
                    ("ECT", "°C", 88.0, 8.0, 0.15),
                    ("IAT", "°C", 38.0, 10.0, 0.3),
                    ("CLT", "%", 35.0, 35.0, 1.8),
                    ("AP_IN_CFTYP", "kPa", 45.0, 40.0, 1.5),
                    ("TPS", "bar", 0.8, 1.2, 1.6),
                    ("AIRMAS_SP", "a", 1.0, 0.15, 3.0),
                    ("AIR_IN_CFTYP", "b", 13.8, 0.6, 0.2),
                    ("PW", "u", 12.0, 8.0, 1.0),
                    ("SSP", "bar", 8.0e2, 4.0e2, 0.9),
                };

                // Only the first six of the twelve table entries are turned into gauges, so
                // exactly one grid row of six is filled.
                int nInfoToAnimate = 6;
                var infoAnimate = demoMeasures.Take(nInfoToAnimate).ToArray();

                int w = 0;
                var infoGauges = new List<(Gauge gauge, double baseVal, double amp, double freq, double phase)>();
                foreach (var (name, unit, baseVal, amp, freq) in infoAnimate)
                {
                    myGauge = new Gauge(associatedWindow);
                    // Each gauge is its own DataContext, so its XAML binds to its own Label, Unit
                    // and Value.
                    myGauge.DataContext = myGauge;
                    myGauge.Label = name;
                    myGauge.Unit = unit;
                    myGauge.Value = baseVal.ToString("F1");
                    // Weight follows table order; the same index gives the grid cell, so the six
                    // gauges fill row 0, columns 0 to 5.
                    myGauge.Weight = w;
                    int rowN = w / COLUMNS_NUMBER;
                    int colN = w % COLUMNS_NUMBER;
                    myGauge.SetValue(Grid.RowProperty, rowN);
                    myGauge.SetValue(Grid.ColumnProperty, colN);
                    GaugesPanel.Children.Add(myGauge);

                    // A random start phase per gauge keeps the six waves from moving in step.
                    double initialPhase = random.NextDouble() * Math.PI * 2; // Random phase [0 to 2π]
                    infoGauges.Add((myGauge, baseVal, amp, freq, initialPhase));
                    w++;
                }

                ActiveMeasureCount = nInfoToAnimate;
                LogPanelState = LOGPANEL_STATE.GAUGES;

                // Thread to animate the sine oscillation (display a fake datalog).
                _ = Task.Run(async () =>
                {
                    double timeSpan = 0;
                    while (await Dispatcher.InvokeAsync(() => LogPanelState == LOGPANEL_STATE.GAUGES && IsVisible))
                    {
                        foreach (var (gauge, baseVal, amp, freq, phase) in infoGauges)
                        {
                            await Dispatcher.InvokeAsync(() =>
                            {
                                try
                                {
                                    // Base plus sine plus noise of up to ±5% of the amplitude. For
                                    // ECT (base 88, amplitude 8) at angle 0 this gives 88 ± 0.4;
                                    // the clamp below then keeps every value within base ±
                                    // amplitude, here 80 to 96.
                                    double val = baseVal + amp * Math.Sin(timeSpan * freq + phase) + (random.NextDouble() - 0.5) * amp * 0.1;

                                    // Clamp in bounds
                                    val = Math.Max(baseVal - amp, Math.Min(baseVal + amp, val));
                                    // Exceptions inside one update are swallowed so one bad tick
                                    // cannot end the loop.
                                    gauge.Value = Math.Round(val, 1).ToString("F1");
                                }
                                catch { }
                            });
                        }
                        // Each 200 ms pass advances time by 0.1, so the angle moves by 0.1 × freq
                        // per pass; at freq 1.2 a full cycle takes about 52 passes, roughly 10.5
                        // seconds.
                        timeSpan += 0.1; // Animation Speed
                        await Task.Delay(200);
                    }
                });
            }
            catch (Exception e)
            {
                Logger.Error(e, "Animation Error");
            }
        }

        /// <summary>
        /// When an ecu parameter/measure is enabled, reflect that state in the Gauge UX component
        /// </summary>
        /// <param name="idDB"></param>
        /// <param name="datalog"></param>
        private void OnMeasureUpdated(ushort idDB, ATDatalogMeasure datalog)
        {
            ATTools.InvokeOnDispatcher(Dispatcher, () =>
            {
                Gauge gauge = new Gauge(associatedWindow);
                gauge.DataContext = gauge;
                // A new gauge takes the view model's current monitoring flag so it matches gauges
                // added earlier.
                gauge.IsMonitoring = LogVM.IsMonitoring;
                LogVM.AddGauge(gauge, idDB, datalog, CurrentProtocol);

                Gauge[] gaugeArray = new Gauge[GaugeHashMap.Count];
                GaugeHashMap.Values.CopyTo(gaugeArray, 0);

                //Reorder all gauges
                var listSortedGauges = new List<Gauge>(GaugeHashMap.Values);
                // List.Sort uses Gauge's own default comparison; the grid order after each
                // addition follows it, not the order measures were enabled in.
                listSortedGauges.Sort();

                // Clearing and re-adding every gauge is what moves earlier gauges to their new
                // cells when a new gauge sorts before them.
                GaugesPanel.Children.Clear();
                int nG = 0;
                foreach (Gauge gauge1 in listSortedGauges)
                {
                    int rowN = nG / COLUMNS_NUMBER;
                    int colN = nG % COLUMNS_NUMBER;
                    gauge1.SetValue(Grid.RowProperty, rowN);
                    gauge1.SetValue(Grid.ColumnProperty, colN);
                    GaugesPanel.Children.Add(gauge1);
                    nG++;
                }
            });
        }

        /// <summary>
        /// While the notes box has keyboard focus its hint gets the theme's mid primary brush;
        /// losing focus sets it back to transparent.
        /// </summary>
        private void Query_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ATTools.InvokeOnDispatcher(Dispatcher, () => HintAssist.SetBackground(sender as TextBox, TryFindResource("PrimaryHueMidBrush") as Brush));
        }

        private void Query_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ATTools.InvokeOnDispatcher(Dispatcher, () => HintAssist.SetBackground(sender as TextBox, new SolidColorBrush(Colors.Transparent)));
        }

        /// <summary>
        /// Static so other code can open the same fixed page; Process.Start hands the address to
        /// the system's default handler.
        /// </summary>
        public static void Anchor_Hyperlink_RequestNavigate()
        {
            Process.Start("https://www.vendor.example/privacy");
        }

        private void Anchor_Hyperlink_RequestNavigate(object sender, RoutedEventArgs e)
        {
            Anchor_Hyperlink_RequestNavigate();
        }

        /// <summary>
        /// Clears the view model's data for the current protocol; does nothing if no view model
        /// exists.
        /// </summary>
        private void ResetLogClick(object sender, RoutedEventArgs e)
        {
            if (LogVM == null)
            {
                return;
            }
            LogVM.Clear(CurrentProtocol);
        }

        #endregion

        /// <summary>
        /// On success: snackbar message, notes box cleared, record button and proxy re-enabled, and
        /// the fixed page opened. On failure the user is asked to retry; each Yes calls this method
        /// again with the same arguments and stream, and another failure asks again.
        /// </summary>
        private async Task<bool> SaveDatalogToWebAsync(ATProtocol protocol, MemoryStream sessionMDFStream, int measureCount, int activeMeasureCount,
            string notes, string legacyDatalogPath)
        {
            if (await LogVM.UploadAsync(protocol, sessionMDFStream, measureCount, activeMeasureCount, notes, legacyDatalogPath))
            {
                associatedWindow.SnackbarQueue.Enqueue(string.Format(Properties.Resources.DatalogUploadSuccessful));
                ATTools.InvokeOnDispatcher(Dispatcher, () => Query.Text = string.Empty);
                RunImage.IsEnabled = true;
                MiddleWareProxy.IsReady = true;
                Anchor_Hyperlink_RequestNavigate(null, null);
                return true;
            }

            Logger.Error("Error uploading datalog");
            if (ATMessageBox.Show(associatedWindow, string.Format("{0}{1}{2}{3}", Properties.Resources.DatalogUploadFailed, Environment.NewLine, Properties.Resources.LogWillBeLost, Properties.Resources.DoYouWantToRetry),
                MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Retrying log upload");
                }
                // The retry reuses the same MemoryStream, so the stream must not be disposed or
                // replaced while this chain is running.
                await SaveDatalogToWebAsync(protocol, sessionMDFStream, measureCount, activeMeasureCount, notes, legacyDatalogPath);
            }
            return true;
        }

        /// <summary>
        /// Passed to each worker as DoPrintMessage; only a non-empty message is logged, and the
        /// progress type, info and flag are ignored.
        /// </summary>
        private void PrintConsoleFeedback(ProgressType progressType, string message, string info, bool flag)
        {
            if (!string.IsNullOrEmpty(message))
            {
                Logger.Info("Feedback from client:" + message);
            }
        }

        /// <summary>
        /// Preview handler, so it sees Enter and Space before the notes box does. Enter uploads
        /// unless the last log was already uploaded. Space restarts only when the notes box is
        /// empty and the user confirms; otherwise e.Handled stays false and the key types a normal
        /// space.
        /// </summary>
        private async void Query_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    {
                        if (HasUploadedLastLog)
                        {//Already clicked to upload
                            break;
                        }
                        DownloadClick(null, null);
                        e.Handled = true;
                    }
                    break;
                case Key.Space:
                    {
                        // Short-circuit order matters: the confirmation dialog is shown only when
                        // the notes box is empty.
                        if (Query.Text.Length != 0 || MessageBoxResult.Yes != ATMessageBox.Show(Dispatcher, string.Format(Properties.Resources.RestartDatalogWarningMsg, Environment.NewLine), MessageBoxButton.YesNo))
                        {
                            break;
                        }
                        await RunLogAsync();
                        e.Handled = true;
                    }
                    break;
            }

        }

        /// <summary>
        /// Puts the panel back into QUERYING: empties gauges and results, resets the view model's
        /// protocol and duration, clears the notes and puts keyboard focus in the notes box.
        /// </summary>
        private void SwitchToQuery()
        {
            ClearTraceList();
            LogVM.Protocol = CurrentProtocol;
            LogVM.Duration = 0;
            Query.Text = string.Empty;
            QueryButton.IsEnabled = true;
            // Sets logical focus inside the notes box's focus scope, so it is also restored when
            // the window regains focus.
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(Query), Query);
            LogPanelState = LOGPANEL_STATE.QUERYING;
            RunLogIconKind = PackIconKind.PlayCircleOutline;
            LogVM.Clear(CurrentProtocol);
        }

        /// <summary>
        /// Entered after a recording stops. The button now reads as a new-log action, and focus
        /// goes to the notes box so the user can type notes and press Enter to upload.
        /// </summary>
        private void SwitchToLogSummary()
        {
            DownloadText.Text = Properties.Resources.NewLog.ToUpper();
            RunImage.Style = (Style)FindResource("DownloadBtn");
            RunLogIconKind = PackIconKind.PlayCircleOutline;
            LogPanelState = LOGPANEL_STATE.SUMMARY;
            BackBtn.IsEnabled = true;
            Query.Focus();
            Keyboard.Focus(Query);
        }

        /// <summary>
        /// Reset the GaugesPanel with cleared materials
        /// </summary>
        private void ClearTraceList()
        {
            if (GaugesPanel != null)
            {
                GaugesPanel.Children.Clear();
            }
            if (GaugeHashMap != null)
            {
                GaugeHashMap.Clear();
            }
            ResultsList.Clear();
            ActiveMeasureCount = 0;
        }

        #region "Members MainWindow calls"

        // Added: the names under which MainWindow's key and theme handlers reach this panel's
        // upload button, record button and redraw.
        internal Button UploadButton => QueryButton;
        internal Button RestartButton => RunImage;
        /// <summary>
        /// Forwards to RefreshGauges.
        /// </summary>
        public void SetFileGraphView() => RefreshGauges();

        /// <summary>
        /// The side log button and Ctrl+L: shows this panel for the datalog vehicle it holds (demo
        /// mode needs none); before one is chosen, the window's warning for the same case.
        /// </summary>
        public void ShowLogPanel()
        {
            if (CurrentProtocol == null && !(Application.Current as App).IsDemoMode)
            {
                ATMessageBox.ShowWarning(associatedWindow, Properties.Resources.SelectEcuHintEcuOperation, MessageBoxButton.OK);
                return;
            }
            associatedWindow.RenderTarget(this);
        }

        #endregion

        /// <summary>
        /// Redraws all the gauges
        /// </summary>
        public void RefreshGauges()
        {
            GaugesPanel.Visibility = Visibility.Hidden;
            ATTools.InvokeOnDispatcher(Dispatcher, () =>
            {
                foreach (KeyValuePair<ushort, Gauge> pair in GaugeHashMap)
                {
                    pair.Value.RefreshBrushes();
                }
                GaugesPanel?.UpdateLayout();
            });
            GaugesPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Click handler of the upload button, also reached from the Enter key with null arguments.
        /// </summary>
        private async void DownloadClick(object sender, RoutedEventArgs e)
        {
            await UploadLastLog();
        }

        /// <summary>
        /// Upload the recorded log with the notes entered by the user
        /// </summary>
        public async Task UploadLastLog()
        {
            Mouse.OverrideCursor = Cursors.AppStarting;
            try
            {
                QueryButton.IsEnabled = false;
                RunImage.IsEnabled = false;
                MiddleWareProxy.IsReady = false;
                if (sessionMDFStream == null)
                {
                    Logger.Error("Assertion failure, MDF was null");
                    ATMessageBox.Show(associatedWindow.Dispatcher, Properties.Resources.DatalogError, MessageBoxButton.OK);
                    ATTools.InvokeOnDispatcher(Dispatcher, () => Query.Text = string.Empty);
                    RunImage.IsEnabled = true;
                    MiddleWareProxy.IsReady = true;
                    return;
                }
                // Notes are trimmed; an empty notes box sends an empty string.
                string note = string.IsNullOrEmpty(Query.Text) ? string.Empty : Query.Text.Trim();
                // An empty string is passed as the legacy datalog path.
                string call = string.Empty;

                // GaugeCounter is the datalog's total measure count and ActiveMeasureCount the
                // enabled count, so the upload reports both.
                await SaveDatalogToWebAsync(CurrentProtocol, sessionMDFStream, GaugeCounter, ActiveMeasureCount, note, call);
                HasUploadedLastLog = true;
            }
            finally
            {
                RunImage.IsEnabled = true;
                MiddleWareProxy.IsReady = true;
                Mouse.OverrideCursor = null;
                RunImage.Focus();
                Keyboard.Focus(RunImage);
            }

        }

        /// <summary>
        /// Handle visibility changes from hidden to shown and back
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            bool visible = (bool)e.NewValue;
            IsLogPanelVisible = visible;
            IsOBDIIGeneric = false;
            if (visible)
            {
                Logger.Info("Log panel is visible: Setting up a new log UI...");
                if ((Application.Current as App).IsDemoMode)
                {
                    // Demo mode skips the disclaimer, the protocol check and the recent-vehicle
                    // list and just rebuilds the fake gauges.
                    ClearTraceList();
                    BuildMeasureGauges();
                    return;
                }
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Sending new log request");
                }
                if (CurrentProtocol == null)
                {
                    // Outside demo mode a visible panel needs a protocol; without one this throws
                    // out of the WPF event handler.
                    throw new FailureException(nameof(CurrentProtocol));
                }
                // The vehicle goes to the front of the window's recent list, then Update is called
                // on the list.
                associatedWindow.LatestPreparedVehicles.Insert(0, new ATVehicleTile(CurrentProtocol, MiddleWareProxy));
                associatedWindow.LatestPreparedVehicles.Update();
                ClearTraceList();

                bool skipDataLogDisclaimer = false;
                // With NoDatalogInstructions set the disclaimer is skipped and counts as accepted.
                if ((Application.Current as App).NoDatalogInstructions)
                {
                    skipDataLogDisclaimer = true;
                }
                else
                {
                    try
                    {
                        DisclaimerDatalog disclaimerPanel = new DisclaimerDatalog();
                        // The dialog result is read only when ShowWindow returns true; a null
                        // result counts as not accepted.
                        if (disclaimerPanel.ShowWindow(MiddleWareProxy, (Window)associatedWindow))
                        {
                            skipDataLogDisclaimer = disclaimerPanel.DialogResult.GetValueOrDefault();
                        }
                        disclaimerPanel.Focus();
                    }
                    catch (ArgumentException error)
                    {
                        Logger.Error("BUG ArgumentException:" + error.Message);
                        // Only an ArgumentException whose message contains "Format" shows the
                        // display-too-large message; any other is just logged, and
                        // skipDataLogDisclaimer stays false.
                        if (error.Message.Contains("Format"))
                        {
                            ATMessageBox.Show((Window)associatedWindow, string.Format("{0}{1}", Properties.Resources.CannotDisplayDatalogging, Properties.Resources.ZoomDisplayTooLargeError),
                                MessageBoxButton.OK);
                            Back?.Invoke(this, null);
                        }
                    }
                }
                // Without acceptance the panel raises Back and builds nothing.
                if (!skipDataLogDisclaimer)
                {
                    Back?.Invoke(this, null);
                    return;
                }
                // Returns at its first await; the gauges appear later from the worker handlers,
                // which then set GAUGES.
                BuildMeasureGauges();
                LogPanelState = LOGPANEL_STATE.QUERYING;
                DownloadText.Text = Properties.Resources.Record.ToUpper();
                RunLogIconKind = PackIconKind.PlayCircleOutline;
                // With nothing recording and the state just set to QUERYING, this takes the
                // QUERYING branch: proxy marked busy and Back enabled while setup runs.
                StartAbortStopRecording(false, false);
                if (LogVM == null)
                {
                    throw new FailureException(nameof(LogVM) + " is null");
                }
                SwitchToQuery();
            }
            else
            {
                Logger.Info("Log panel hidden: Aborting log without teardown but reverting gauges...");
                LogPanelState = LOGPANEL_STATE.QUERYING;
                try
                {
                    // Stops and clears only an active session; exceptions are logged so the button
                    // reset below always runs.
                    if (LogVM.IsRecording || LogVM.IsMonitoring)
                    {
                        LogVM.StopRecording();
                        ClearTraceList();
                        TryTearDownComms();
                    }
                }
                catch (Exception exc)
                {
                    Logger.Error(exc, "Error");
                }
                DownloadText.Text = Properties.Resources.Record.ToUpper();
                RunLogIconKind = PackIconKind.PlayCircleOutline;
                RunImage.Style = (Style)FindResource("DownloadBtn");
            }
        }


        #region "Private 'logic'"

        /// <summary>
        /// Stops a running recording, or starts/stops monitoring depending on the panel state
        /// </summary>
        private void StartAbortStopRecording(bool maxDurationReached, bool ecuNotResponding)
        {
            try
            {
                if (LogVM.IsRecording)
                {
                    // The button is disabled during the stop; RunLogAsync and the two event
                    // handlers enable it again after their awaited call returns.
                    ATTools.InvokeOnDispatcher(Dispatcher, () => RunImage.IsEnabled = false);
                    LogVM.StopRecording();

                    if (sessionMDFStream != null)
                    {
                        // The previous recording's stream is disposed before the new one replaces
                        // it, so an unuploaded older log is lost at this point.
                        sessionMDFStream.Dispose();
                    }
                    sessionMDFStream = LogVM.GetMDFFileAsStream();
                    // A null stream shows an error and raises Back, but the teardown and summary
                    // steps below still run.
                    if (sessionMDFStream == null)
                    {
                        Logger.Error("Assertion error, MDF was null");
                        ATMessageBox.Show(Dispatcher, "The datalog file could not be created.", MessageBoxButton.OK);
                        ATTools.InvokeOnDispatcher(Dispatcher, () => Back?.Invoke(null, null));
                    }
                    TryTearDownComms();
                    if (maxDurationReached)
                    {
                        Logger.Warn("Datalog max duration reached");
                    }
                    else if (ecuNotResponding)
                    {
                        Logger.Warn("Datalog script stopped while recording, ECU not responding");
                        ATMessageBox.Show(Dispatcher, Properties.Resources.EcuNotResponding, MessageBoxButton.OK);
                    }
                    ATTools.InvokeOnDispatcher(Dispatcher, () => SwitchToLogSummary());
                    // Raised here while the teardown worker started above may still be running;
                    // its completion handler raises IsReady again when it ends.
                    MiddleWareProxy.IsReady = true;
                    ATTools.InvokeOnDispatcher(Dispatcher, () => RunImage.IsEnabled = false);
                }
                else
                {
                    switch (LogPanelState)
                    {
                        case LOGPANEL_STATE.GAUGES:
                            {
                                // Non-short-circuit OR on two bools; it gives the same result as
                                // || since both sides are plain fields.
                                if (maxDurationReached | ecuNotResponding)
                                {
                                    // Monitoring ended by itself: the session is aborted and the
                                    // full teardown script runs, then the user is sent back with a
                                    // message.
                                    LogVM.AbortRecording();
                                    MiddleWareProxy.IsReady = true;
                                    //Full teardown
                                    TryTearDownComms();
                                    if (maxDurationReached)
                                    {
                                        Logger.Warn("Datalog max duration reached");
                                        // Fire-and-forget: the returned task is discarded, so a
                                        // telemetry failure does not hold up the message and Back.
                                        _ = MiddleWareProxy.SendTelemetryAsync(CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME,
                                            LogVM.IsMonitoring ? "Datalog max duration reached while monitoring" : "Datalog max duration reached");
                                        ATMessageBox.Show(Dispatcher, Properties.Resources.DatalogMaxDurationReached, MessageBoxButton.OK);
                                        ATTools.InvokeOnDispatcher(Dispatcher, () =>
                                        {
                                            BackBtn.IsEnabled = true;
                                            Back?.Invoke(null, null);
                                        });
                                    }
                                    else if (ecuNotResponding)
                                    {
                                        Logger.Warn("Datalog script stopped while monitoring, ECU not responding");
                                        ATMessageBox.Show(Dispatcher, Properties.Resources.EcuNotResponding, MessageBoxButton.OK);
                                        ATTools.InvokeOnDispatcher(Dispatcher, () => Back?.Invoke(null, null));
                                    }
                                }
                                else
                                {//We're starting
                                    // Set to false before the UI update and again after
                                    // StartRecording, so the proxy stays not ready while
                                    // recording.
                                    MiddleWareProxy.IsReady = false;
                                    ATTools.InvokeOnDispatcher(Dispatcher, () =>
                                    {
                                        DownloadText.Text = Properties.Resources.Stop.ToUpper();
                                        RunImage.Style = (Style)FindResource("RecordingBtn");
                                        RunLogIconKind = PackIconKind.Stop;
                                        BackBtn.IsEnabled = false;
                                    });
                                    // Monitoring is aborted before StartRecording so only one
                                    // session runs on the connection at a time.
                                    if (LogVM.IsMonitoring)
                                    {
                                        LogVM.AbortRecording();
                                    }
                                    LogVM.StartRecording(CurrentProtocol);
                                    MiddleWareProxy.IsReady = false;
                                }
                            }
                            break;

                        // The button in SUMMARY means "new log": reset to the query view and run
                        // the whole fetch, setup and enabling chain again.
                        case LOGPANEL_STATE.SUMMARY:
                            {//NEXT
                                ATTools.InvokeOnDispatcher(Dispatcher, () =>
                                {
                                    SwitchToQuery();
                                    LogPanelState = LOGPANEL_STATE.QUERYING;
                                    DownloadText.Text = Properties.Resources.Record.ToUpper();
                                    BackBtn.IsEnabled = true;
                                    BuildMeasureGauges();
                                });
                            }
                            break;

                        // Recording cannot start yet, since the measures are not enabled; this
                        // only keeps the proxy busy and lets the user leave.
                        case LOGPANEL_STATE.QUERYING:
                            {//Allow start
                                MiddleWareProxy.IsReady = false;
                                ATTools.InvokeOnDispatcher(Dispatcher, () => BackBtn.IsEnabled = true);
                            }
                            break;

                        // Reached only by a value outside the three enum members, which only a
                        // cast can produce.
                        default:
                            Logger.Error("TODO DEBUG:" + LogPanelState.ToString() + ".");
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error");
            }
        }

        /// <summary>
        /// Starts the datalog's teardown script on a worker. If latestAvailableDatalog is null,
        /// reading TeardownScript throws before the worker exists; the catch logs it, and IsReady
        /// is left unchanged.
        /// </summary>
        private void TryTearDownComms()
        {
            try
            {
                DatalogTearDownWorker teardown = new DatalogTearDownWorker(MiddleWareProxy, Dispatcher,
                    latestAvailableDatalog.TeardownScript, CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME)
                {
                    DoPrintMessage = new AbstractOperationWorker.PrintMessageDelegate(PrintConsoleFeedback)
                };
                // Lowered before the worker starts; TearDown_RunWorkerCompleted raises it again
                // whether the script succeeds, fails or is cancelled.
                MiddleWareProxy.IsReady = false;
                teardown.RunWorkerCompleted += TearDown_RunWorkerCompleted;
                teardown.RunWorkerAsync();
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Setup error");
            }
        }

        #endregion

        /// <summary>
        /// Handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TearDown_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null && !e.Cancelled)
            {
                Logger.Info("Feedback from client: Datalog teardown procedure done");
            }

            MiddleWareProxy.IsReady = true;
        }


        /// <summary>
        /// Handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DownloadException(object sender, ExceptionRoutedEventArgs e)
        {
            if ((Application.Current as App).DisableMiniatures)
            {
                Logger.Info("Downloading of miniature disabled by user (drained drive).");
                return;
            }
            Logger.Error("Error upon miniature image decoding.");
        }

        /// <summary>
        /// Runs the datalog setup script, then enables the measures
        /// </summary>
        /// <param name="datalog"></param>
        private void InitRuntimeDatalog(ATEcuDatalog datalog)
        {
            DatalogSetupWorker setup = new DatalogSetupWorker(MiddleWareProxy, Dispatcher, datalog.SetupScript, CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME)
            {
                DoPrintMessage = new AbstractOperationWorker.PrintMessageDelegate(PrintConsoleFeedback)
            };
            MiddleWareProxy.IsReady = false;
            setup.RunWorkerCompleted += (sender, e) => OnDatalogSetupCompleted(datalog, e);
            setup.RunWorkerAsync();
        }

        /// <summary>
        /// Second step. On success it clears the view model, stores the total measure count in
        /// GaugeCounter and starts the enabling worker. On failure or cancellation it tears down,
        /// resets to the query view and throws DATALOG_RESPONSE_EXCEPTION, which the catch routes
        /// to the retry dialog.
        /// </summary>
        private void OnDatalogSetupCompleted(ATEcuDatalog datalog, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Error == null && !e.Cancelled)
                {
                    Logger.Info("Feedback from client: Datalog setup procedure done");
                    LogVM.Clear(CurrentProtocol);
                    GaugeCounter = datalog.Measures.Count;
                    DatalogMeasureEnablingWorker enabling = new DatalogMeasureEnablingWorker(MiddleWareProxy, Dispatcher, datalog.Measures, ATEcuList.DATALOG_OPERATION_NAME)
                    {
                        DoPrintMessage = new AbstractOperationWorker.PrintMessageDelegate(PrintConsoleFeedback)
                    };
                    enabling.RunWorkerCompleted += (sender, args) => OnMeasuresEnabled(datalog, args);
                    enabling.RunWorkerAsync();
                }
                else
                {
                    TryTearDownComms();
                    SwitchToQuery();
                    throw new GenericDatalogException(GenericDatalogException.DatalogExceptionType.DATALOG_RESPONSE_EXCEPTION,
                        string.Format("Datalog setup failed for: {0}", CurrentProtocol.ToFullString()));
                }
                // A FailureException here goes to HandleDatalogWorkerException's generic branch:
                // error box, then Back.
                if (ResultsList.Count < GaugeHashMap.Count)
                {
                    throw new FailureException();
                }
            }
            catch (Exception error)
            {
                HandleDatalogWorkerException(error);
            }
        }

        /// <summary>
        /// Third step. Each enabled measure is added to ResultsList and the view model, and gets a
        /// gauge if it is a gauge measure; then the panel enters GAUGES and monitoring starts.
        /// Measures left in the datalog are reported as not enabled. IsReady is raised at the end
        /// on every path.
        /// </summary>
        private void OnMeasuresEnabled(ATEcuDatalog datalog, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Error == null && !e.Cancelled)
                {
                    Logger.Info("Feedback from client: Datalog measures enabling procedure done");
                    // If the worker's result is not a measure list, no gauge is built and the
                    // state stays unchanged, but the not-enabled report below still runs.
                    if (e.Result is List<ATDatalogMeasure> enabledMeasures)
                    {
                        StringBuilder enabled = new StringBuilder("[");
                        foreach (ATDatalogMeasure measure in enabledMeasures)
                        {
                            // Length > 1 means something follows the opening bracket; two measures
                            // with Did 12 and 261 give "[0x000C,0x0105]".
                            if (enabled.Length > 1)
                            {
                                enabled.Append(',');
                            }
                            enabled.Append(string.Format("0x{0:X4}", measure.Did));
                            // Only gauge measures get a tile; every enabled measure, gauge or not,
                            // is recorded and counted.
                            if (measure.IsGauge)
                            {
                                OnMeasureUpdated(measure.IdDB, measure);
                            }
                            ResultsList.Add(measure);
                            ActiveMeasureCount = ActiveMeasureCount + 1;
                            LogVM.AddDatalogMeasure(measure);
                            // Removing each enabled measure by IdDB leaves datalog.Measures
                            // holding only the ones that were not enabled, which the loop below
                            // counts.
                            datalog.Measures.Remove(measure.IdDB);
                        }
                        enabled.Append(']');
                        string jsonOperationDatalogStatus2 = JSONTelemetryMsg.GetPlainJSON(TELEMETRY_LEVEL_ERROR,
                            string.Format("Datalog measures enabled: {0}", enabledMeasures.Count),
                            new Dictionary<string, string>() { { "data", enabled.ToString() } });
                        MiddleWareProxy.SendTelemetry(CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME, jsonOperationDatalogStatus2);

                        // No measure enabled: tear down, reset, and throw
                        // DATALOG_NO_MEASURE_ENABLED to the retry dialog.
                        if (ResultsList.Count == 0)
                        {
                            TryTearDownComms();
                            SwitchToQuery();
                            throw new GenericDatalogException(GenericDatalogException.DatalogExceptionType.DATALOG_NO_MEASURE_ENABLED,
                                string.Format("No datalog measure could be enabled for: {0}", CurrentProtocol.ToFullString()));
                        }
                        // GAUGES is set before monitoring starts; it is the state in which the
                        // record button starts a recording.
                        LogPanelState = LOGPANEL_STATE.GAUGES;
                        LogVM.StartMonitoring(CurrentProtocol);
                    }

                    StringBuilder sb = new StringBuilder("[");
                    // Counts the measures that were not enabled; with 20 measures and 17 enabled,
                    // 3 remain and MaxGaugeCount is 3.
                    MaxGaugeCount = 0;
                    foreach (KeyValuePair<ushort, ATDatalogMeasure> pair in datalog.Measures)
                    {
                        if (sb.Length > 1)
                        {
                            sb.Append(',');
                        }
                        sb.Append(string.Format("0x{0:X4}", pair.Value.Did));
                        MaxGaugeCount = MaxGaugeCount + 1;
                        Logger.Info(string.Format("Measure not enabled: 0x{0:X4}", pair.Value.Did));
                    }
                    sb.Append(']');
                    string txt = JSONTelemetryMsg.GetPlainJSON(TELEMETRY_LEVEL_INFO,
                        string.Format("Datalog measures queried: {0}", MaxGaugeCount),
                        new Dictionary<string, string>() { { "data", sb.ToString() } });
                    MiddleWareProxy.SendTelemetry(CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME, txt);
                }
                else
                {
                    TryTearDownComms();
                    SwitchToQuery();
                    throw new GenericDatalogException(GenericDatalogException.DatalogExceptionType.DATALOG_APPEARS_ENABLE, "Datalog measures enabling failed");
                }
                // A FailureException here goes to the generic error path: message box, then Back.
                if (ResultsList.Count < GaugeHashMap.Count)
                {
                    throw new FailureException();
                }
            }
            catch (Exception error)
            {
                HandleDatalogWorkerException(error);
            }
            MiddleWareProxy.IsReady = true;
        }

        /// <summary>
        /// Routes worker-step errors the same way BuildMeasureGauges' catch blocks do: typed
        /// datalog errors to the retry dialog, cancellations to the cancel message, anything else
        /// to a generic error and Back.
        /// </summary>
        private void HandleDatalogWorkerException(Exception error)
        {
            if (error is GenericDatalogException datalogException)
            {
                OnDatalogException(datalogException);
            }
            else if (error is OperationCanceledException canceledException)
            {
                OnDatalogCanceled(canceledException);
            }
            else
            {
                Logger.Error(error, "Datalog error");
                MiddleWareProxy.SendTelemetry(CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME, string.Format("Datalog exception: {0}", error.Message));
                ATMessageBox.Show(associatedWindow.Dispatcher, Properties.Resources.Error, MessageBoxButton.OK);
                ATTools.InvokeOnDispatcher(Dispatcher, () => Back?.Invoke(null, null));
            }
        }

        /// <summary>
        /// Load the vehicle miniature picture
        /// </summary>
        private async void LoadMiniatures(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((Application.Current as App).DisableMiniatures || CurrentProtocol?.Model.Name == null)
                {
                    return;
                }
                // Uses the proxy's cancellation token, so cancelling the proxy's operations also
                // stops this load.
                await ATTools.LoadModelMiniatureAsync(Dispatcher, MiddleWareProxy, CurrentProtocol.Model, MiddleWareProxy.tokenSource.Token);
            }
            catch (Exception y)
            {
                Logger.Error(y, "Error");
            }
        }

        /// <summary>
        /// Logs and reports the cancellation, tells the user, then raises Back on the UI thread.
        /// </summary>
        private void OnDatalogCanceled(OperationCanceledException exception)
        {
            Logger.Error(string.Format("Datalog canceled: {0}", exception));
            MiddleWareProxy.SendTelemetry(CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME, string.Format("Datalog operation canceled: {0}", exception));
            ATMessageBox.Show(associatedWindow.Dispatcher, "The datalog was canceled.", MessageBoxButton.OK);
            ATTools.InvokeOnDispatcher(Dispatcher, () => Back?.Invoke(null, null));
        }

        /// <summary>
        /// Sends a telemetry message chosen by the error type (an unknown type sends an empty
        /// string), then shows the error dialog. Retry runs the full BuildMeasureGauges chain
        /// again; otherwise the panel raises Back.
        /// </summary>
        private void OnDatalogException(GenericDatalogException exception)
        {
            Logger.Error(exception.Message);
            string jsonExceptionSample = string.Empty;
            switch (exception.Type)
            {
                case GenericDatalogException.DatalogExceptionType.DATALOG_CANT_BUILD:
                    {
                        jsonExceptionSample = JSONTelemetryMsg.GetPlainJSON(TELEMETRY_LEVEL_ERROR,
                            string.Format("Cannot build log file for: {0}", CurrentProtocol.ToFullString()));
                    }
                    break;

                case GenericDatalogException.DatalogExceptionType.DATALOG_NONSUPPORTED:
                    {
                        jsonExceptionSample = JSONTelemetryMsg.GetPlainJSON(TELEMETRY_LEVEL_ERROR,
                            string.Format("Datalog not supported for: {0}", CurrentProtocol.ToFullString()));
                    }
                    break;

                case GenericDatalogException.DatalogExceptionType.DATALOG_APPEARS_ENABLE:
                    {
                        jsonExceptionSample = JSONTelemetryMsg.GetPlainJSON(TELEMETRY_LEVEL_ERROR,
                            string.Format("Datalog measures enabling failed for: {0}", CurrentProtocol.ToFullString()));
                    }
                    break;

                case GenericDatalogException.DatalogExceptionType.DATALOG_RESPONSE_EXCEPTION:
                    {
                        jsonExceptionSample = JSONTelemetryMsg.GetPlainJSON(TELEMETRY_LEVEL_ERROR,
                            string.Format("Datalog setup failed for: {0}", CurrentProtocol.ToFullString()));
                    }
                    break;

                case GenericDatalogException.DatalogExceptionType.DATALOG_NO_MEASURE_ENABLED:
                    {
                        jsonExceptionSample = JSONTelemetryMsg.GetPlainJSON(TELEMETRY_LEVEL_ERROR,
                            string.Format("Datalog BUG, zero measures enabled, check DATALOG content: {0}", CurrentProtocol.ToFullString()));
                    }
                    break;

                default:
                    {
                        Logger.Error("ASSERTION FAILURE: unknown datalog exception type");
                    }
                    break;
            }
            MiddleWareProxy.SendTelemetry(CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME, jsonExceptionSample);

            GenericErrorDatalog errorPanel = new GenericErrorDatalog(CurrentProtocol, exception);
            bool retry = false;
            // Retry happens only when the dialog was shown and returned true; a null result counts
            // as no.
            if (errorPanel.ShowDialog(MiddleWareProxy, (Window)associatedWindow))
            {
                retry = errorPanel.DialogResult.GetValueOrDefault();
            }
            errorPanel.Focus();
            if (retry)
            {
                BuildMeasureGauges();
                return;
            }
            ATTools.InvokeOnDispatcher(Dispatcher, () => Back?.Invoke(null, null));
        }


        /// <summary>
        /// Panel phases: QUERYING while a datalog is being prepared or no session is ready, GAUGES
        /// once measures are enabled and monitoring or recording, SUMMARY after a recording stopped
        /// and before a new log.
        /// </summary>
        public enum LOGPANEL_STATE
        {
            QUERYING,

            GAUGES,

            SUMMARY
        }
    }
}
