/*
 * Drives a WPF datalogging screen: it asks the ECU which measures can be logged, enables them
 * through a chain of background workers, shows them as gauges, records a session and uploads it
 * with a user description. Showing the control starts the chain, which runs VIN fetch,
 * QueryEcuForDatalogs, DatalogSetupWorker, DatalogMeasureEnablingWorker, then gauges and
 * LogVM.Start. Failures along the way go to the generic-error, cancellation or critical-error
 * handlers, which mostly raise BackClick. LOGPANEL_STATE decides what the Start button does,
 * because Cleanup branches on it and on LogVM's recording flag. The gauge dictionary and measure
 * list are shared with LogViewModel, and property setters marshal to the UI thread because Cleanup
 * usually runs on a thread-pool thread.
 */
namespace Britetec
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using Britetec.Controllers;
    using Britetec.Exceptions;
    using Britetec.Hardware.AutotunerInterface;
    using Britetec.Logging;
    using Britetec.Models;
    using Britetec.Operations.Datalog;
    using Britetec.Tools;
    using NLog;

    /// <summary>
    /// Interaction logic for LogPanel.xaml.
    /// </summary>
    public sealed partial class LogPanel : UserControl
    {
        /// <summary>
        /// Screen phases. QUERYING covers finding and enabling measures and any reset. GAUGES
        /// starts once enabled measures are shown. SUMMARY follows a stopped recording that waits
        /// for upload. When no recording is active, Cleanup chooses its action from this value, and
        /// the demo animation loop keeps running only while it is GAUGES.
        /// </summary>
        public enum LOGPANEL_STATE
        {
            QUERYING,
            GAUGES,
            SUMMARY,
        }

        /// <summary>
        /// Set after an upload attempt in StopLog_Click returns and cleared at the start of
        /// RestartDatalogSesion. While it is true, Return in the description box does not start
        /// another upload.
        /// </summary>
        public bool HasUploadedLastLog
        {
            private set
            {
                // The setter goes through Dispatcher.Invoke so worker threads can call it. When
                // the caller is already on the UI thread, Invoke runs the delegate inline.
                this.Dispatcher.Invoke(delegate
                  {
                      this.SetValue(HasUploadedLastLogProperty, value);
                  });
            }

            get => (bool)this.GetValue(HasUploadedLastLogProperty);
        }

        /// <summary>
        /// True when the fetched datalog's Name equals the OBDIIGeneric constant. It is reset to
        /// false on every visibility change.
        /// </summary>
        public bool IsOBDIIGeneric
        {
            private set
            {
                this.Dispatcher.Invoke(delegate
                  {
                      this.SetValue(IsOBDIIGenericProperty, value);
                  });
            }

            get => (bool)this.GetValue(IsOBDIIGenericProperty);
        }

        /// <summary>
        /// Assigned once in the constructor. The panel clears and sets the proxy's IsReady flag
        /// around each ECU worker and sends all telemetry through it.
        /// </summary>
        public MwProxy MiddleWareProxy
        {
            private set
            {
                this.Dispatcher.Invoke(delegate
                  {
                      this.SetValue(MiddleWareProxyProperty, value);
                  });
            }

            // The getter is marshalled as well, because Cleanup and the worker completion handlers
            // read the proxy off the UI thread.
            get => this.Dispatcher.Invoke(() => (MwProxy)this.GetValue(MiddleWareProxyProperty));
        }

        public string LogTitle
        {
            set
            {
                this.Dispatcher.Invoke(delegate
                 {
                     this.SetValue(LogTitleProperty, value);
                 });
            }

            private get => (string)this.GetValue(LogTitleProperty);
        }

        /// <summary>
        /// Holds the view model built in the constructor, which is also the DataContext. The getter
        /// is marshalled because Cleanup reads LogVM's recording and monitoring flags from a
        /// thread-pool thread.
        /// </summary>
        public LogViewModel LogVM
        {
            set
            {
                this.Dispatcher.Invoke(delegate
                  {
                      this.SetValue(LogVMProperty, value);
                  });
            }

            private get => this.Dispatcher.Invoke(() => (LogViewModel)this.GetValue(LogVMProperty));
        }

        /// <summary>
        /// Icon of the Start button: Autorenew for the record look, StopCircleOutline while a
        /// running session can be stopped.
        /// </summary>
        public MaterialDesignThemes.Wpf.PackIconKind RunLogIconKind
        {
            set
            {
                this.Dispatcher.Invoke(delegate
                {
                    this.SetValue(RunLogIconKindProperty, value);
                });
            }

            private get => (MaterialDesignThemes.Wpf.PackIconKind)this.GetValue(RunLogIconKindProperty);
        }

        /// <summary>
        /// Number of measures enabled in the current session. It goes up by one per enabled
        /// measure, is set to six in demo mode and is zeroed by ResetMeasures. It is passed to the
        /// upload as the adjusted size.
        /// </summary>
        public int ActiveMeasureCount
        {
            set
            {
                this.Dispatcher.Invoke(delegate
                 {
                     this.SetValue(ActiveMeasureCountProperty, value);
                 });
            }

            private get => (int)this.GetValue(ActiveMeasureCountProperty);
        }

        /// <summary>
        /// Mirrors the control's IsVisible. It is updated first thing in LogPanel_IsVisibleChanged.
        /// </summary>
        public bool IsLogPanelVisible
        {
            set
            {
                this.Dispatcher.Invoke(delegate
                 {
                     this.SetValue(IsLogPanelVisibleProperty, value);
                 });
            }

            private get => (bool)this.GetValue(IsLogPanelVisibleProperty);
        }

        /// <summary>
        /// Vehicle protocol for the session, and it must be set before the panel is shown. If it is
        /// null, LogPanel_IsVisibleChanged throws FailureException, and QueryEcuForDatalogs throws
        /// ArgumentNullException, which its own catch turns into the critical-error path.
        /// </summary>
        public ATProtocol CurrentProtocol
        {
            set
            {
                this.Dispatcher.Invoke(delegate
                      {
                          this.SetValue(CurrentProtocolProperty, value);
                      });
            }

            private get => this.Dispatcher.Invoke(() => (ATProtocol)this.GetValue(CurrentProtocolProperty));
        }

        /// <summary>
        /// Marshalled in both directions because the demo animation loop and Cleanup read the state
        /// off the UI thread.
        /// </summary>
        public LOGPANEL_STATE LogPanelState
        {
            set
            {
                this.Dispatcher.Invoke(delegate
                      {
                          this.SetValue(LogPanelStateProperty, value);
                      });
            }

            private get => this.Dispatcher.Invoke(() => (LOGPANEL_STATE)this.GetValue(LogPanelStateProperty));
        }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Raised to leave the panel. Most error paths and a refused instructions dialog raise it,
        /// mostly with null arguments.
        /// </summary>
        public event RoutedEventHandler BackClick;

        /// <summary>
        /// Gauges per row. The gauge at position 7 goes to row 7 / 6 = 1, column 7 % 6 = 1.
        /// </summary>
        private static readonly int horizontalMax = 6;

        private static readonly string OBDIIGeneric = "OBD-II Generic";

        /// <summary>
        /// Registered without metadata, so each property holds its type's default (null, false, 0,
        /// or QUERYING for the enum) until the constructor assigns it.
        /// </summary>
        public static readonly DependencyProperty CurrentProtocolProperty = DependencyProperty.Register(nameof(CurrentProtocol), typeof(ATProtocol), typeof(LogPanel));
        public static readonly DependencyProperty LogPanelStateProperty = DependencyProperty.Register(nameof(LogPanelState), typeof(LOGPANEL_STATE), typeof(LogPanel));
        public static readonly DependencyProperty ActiveMeasureCountProperty = DependencyProperty.Register(nameof(ActiveMeasureCount), typeof(int), typeof(LogPanel));
        public static readonly DependencyProperty LogVMProperty = DependencyProperty.Register(nameof(LogVM), typeof(LogViewModel), typeof(LogPanel));
        public static readonly DependencyProperty RunLogIconKindProperty = DependencyProperty.Register(nameof(RunLogIconKind), typeof(MaterialDesignThemes.Wpf.PackIconKind), typeof(LogPanel));
        public static readonly DependencyProperty LogTitleProperty = DependencyProperty.Register(nameof(LogTitle), typeof(string), typeof(LogPanel));
        public static readonly DependencyProperty IsLogPanelVisibleProperty = DependencyProperty.Register(nameof(IsLogPanelVisible), typeof(bool), typeof(LogPanel));
        public static readonly DependencyProperty MiddleWareProxyProperty = DependencyProperty.Register(nameof(MiddleWareProxy), typeof(MwProxy), typeof(LogPanel));
        public static readonly DependencyProperty IsOBDIIGenericProperty = DependencyProperty.Register(nameof(IsOBDIIGeneric), typeof(bool), typeof(LogPanel));
        public static readonly DependencyProperty HasUploadedLastLogProperty = DependencyProperty.Register(nameof(HasUploadedLastLog), typeof(bool), typeof(LogPanel));

        /// <summary>
        /// Every measure enabled for this session, gauge or not. The same list instance is handed
        /// to LogViewModel, so it is cleared in place and never replaced.
        /// </summary>
        private readonly List<ATDatalogMeasure> datalogMeasures;

        /// <summary>
        /// Counts the measures left in the datalog after enabling. That count goes into the
        /// "Measure Not Enabled" telemetry.
        /// </summary>
        private int rotorCount;

        /// <summary>
        /// Gauges keyed by measure IdDB. The dictionary is shared with LogViewModel, and AddGauge
        /// lays out whatever it holds after LogVM.SetGauge.
        /// </summary>
        private readonly Dictionary<ushort, Gauge> gauge;

        // counted number of measures found in datalogscript
        private int sdlcDefineCount;

        /// <summary>
        /// Owning window. It supplies the back-navigation hook, the recent-vehicle lists and the
        /// snackbar, and it owns the dialogs.
        /// </summary>
        private readonly MainWindow parent;
        /// <summary>
        /// Result of the latest datalog query: the setup script, the measures and the teardown
        /// script that StopCom runs. It is set to null before each query.
        /// </summary>
        private ATEcuDatalog setupTearDownScripts;

        // Datalog recording data is stored in a memory stream
        private MemoryStream memStream;

        /// <summary>
        /// Used only in demo mode: true while the Start button shows the Stop look.
        /// </summary>
        private bool ecuCheck;

        // logged vehicle vin
        private string vinNumber;

        /// <summary>
        /// Initializes a new instance of the <see cref="LogPanel"/> class.
        /// </summary>
        public LogPanel(MainWindow parent, MwProxy middleWareProxy)
        {
            // Both dependencies are required. A null argument throws before any state is built.
            this.parent = parent ?? throw new ArgumentNullException(nameof(parent));
            this.MiddleWareProxy = middleWareProxy ?? throw new ArgumentNullException(nameof(middleWareProxy));

            // The collections are created before LogViewModel so it receives the same instances
            // that the panel later fills and clears.
            this.gauge = new Dictionary<ushort, Gauge>();
            this.datalogMeasures = new List<ATDatalogMeasure>();
            this.ActiveMeasureCount = 0;
            this.LogVM = new LogViewModel(middleWareProxy, 250, this.gauge, this.datalogMeasures);
            // The view model's events drive Cleanup. A stopped script takes the abort path, and a
            // maximum-duration signal takes the restart path.
            this.LogVM.DatalogScriptStopped += this.AbortDatalog;
            this.LogVM.MaxDurationLogSession += this.StopDatalog;
            this.DataContext = this.LogVM;
            this.LogPanelState = LOGPANEL_STATE.QUERYING;
            this.RunLogIconKind = MaterialDesignThemes.Wpf.PackIconKind.Autorenew;
            this.IsLogPanelVisible = false;
            // The parent calls BackClickOption before navigating back, so the panel can reset
            // itself first.
            this.parent.BackClickOptionRequested += this.BackClickOption;

            // InitializeComponent runs last, so named elements such as Start and Resend do not
            // exist during the assignments above. None of those setters touch them.
            this.InitializeComponent();
        }

        /// <summary>
        /// Handler for LogVM.DatalogScriptStopped. It runs Cleanup with abortLogging on a
        /// thread-pool thread and keeps Start disabled until Cleanup returns, so it cannot be
        /// pressed again meanwhile.
        /// </summary>
        private async void AbortDatalog()
        {
            this.Start.IsEnabled = false;
            await Task.Run(() => this.Cleanup(false, true));
            this.Start.IsEnabled = true;
        }

        /// <summary>
        /// Handler for LogVM.MaxDurationLogSession, with the same pattern as AbortDatalog but
        /// passing restartDatalogSession. An active recording ends in the summary view; if only
        /// gauges were shown, the panel is left after a message.
        /// </summary>
        private async void StopDatalog()
        {
            this.Start.IsEnabled = false;
            await Task.Run(() => this.Cleanup(true, false));
            this.Start.IsEnabled = true;
        }

        /// <summary>
        /// Ignored while the panel is hidden. When monitoring has already stopped, the view is
        /// reset to the start state before the parent's own back action runs.
        /// </summary>
        private void BackClickOption(MainWindow.BackClickCallBackHandler actualBackClick)
        {
            if (!this.IsVisible)
            {
                return;
            }

            if (!this.LogVM.IsMonitoring)
            {
                this.SetupForStartLoggingView();
            }

            actualBackClick();
        }

        /// <summary>
        /// Clears the memory stream and prepares datalog views for future start logging button clicks
        /// Also cleans up ECU.
        /// </summary>
        private void Cleanup(bool restartDatalogSession, bool abortLogging)
        {
            // restartDatalogSession is set only by the max-duration event and abortLogging only by
            // the stopped-script event; the Start button and the showing of the panel pass
            // neither. Most callers run this on a thread-pool thread, so every control change goes
            // through Dispatcher.Invoke. Any exception is logged and swallowed so the awaiting
            // caller still re-enables Start.
            try
            {
                // A running recording takes priority over the state switch. Stopping it ends in
                // the SUMMARY view whichever flags were passed.
                if (this.LogVM.IsRecording)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        this.Start.IsEnabled = false;
                    });

                    // Stop recording memory stream
                    this.LogVM.StopRecording();

                    // The previous session's stream is disposed before the field is replaced, so
                    // only one stream is held between sessions.
                    if (this.memStream != null)
                    {
                        this.memStream.Dispose();
                    }

                    // The stream stored here is the one StopLog_Click later uploads.
                    this.memStream = this.LogVM.GetMemoryStreamCopy();

                    // A null stream is reported and BackClick is raised, but execution continues,
                    // so the teardown and the summary view below still run. StopLog_Click later
                    // refuses to upload a null stream.
                    if (this.memStream == null)
                    {
                        Logger.Error("Datalog memory stream was NULL.");
                        ATMessageBox.ShowAsync(this.Dispatcher, Properties.Resources.DatalogMemStreamNullSuggest, MessageBoxButton.OK);
                        this.Dispatcher.Invoke(() =>
                        {
                            this.BackClick?.Invoke(null, null);
                        });
                    }

                    // StopCom starts the ECU teardown on a worker and returns before it finishes.
                    this.StopCom();

                    if (restartDatalogSession)
                    {
                        Logger.Warn($"Restarting log session");
                    }
                    else if (abortLogging)
                    {
                        Logger.Warn($"Aborting logging session");
                        // Only the abort path tells the user; the restart path only logs.
                        _ = ATMessageBox.Show(this.Dispatcher, Properties.Resources.EcuNotResponding, MessageBoxButton.OK);
                    }

                    // When complete, view changes to upload screen
                    this.Dispatcher.Invoke(() =>
                    {
                        // Switches to the summary look: the record style with "new log" text, exit
                        // enabled, and focus in the description box so Return can start the
                        // upload.
                        this.Resend.Text = Properties.Resources.NewLog.ToUpper();
                        this.Start.Style = (Style)this.FindResource("LogPanelStartButtonStyle");
                        this.RunLogIconKind = MaterialDesignThemes.Wpf.PackIconKind.Autorenew;
                        this.LogPanelState = LOGPANEL_STATE.SUMMARY;
                        this.ExitLog.IsEnabled = true;
                        _ = this.LogDescription.Focus();
                        _ = Keyboard.Focus(this.LogDescription);
                    });

                    this.MiddleWareProxy.IsReady = true;

                    // Start stays disabled here. The async callers re-enable it once Cleanup
                    // returns.
                    this.Dispatcher.Invoke(() =>
                      {
                          this.Start.IsEnabled = false;
                      });
                }
                else
                {
                    switch (this.LogPanelState)
                    {
                        case LOGPANEL_STATE.GAUGES:
                            // From the gauge screen, a restart or abort request stops monitoring,
                            // tears down the ECU session and leaves the panel after a message. The
                            // restart case also sends telemetry and reports that the maximum
                            // duration was reached.
                            if (restartDatalogSession || abortLogging)
                            {
                                this.LogVM.StopMonitoring();
                                this.MiddleWareProxy.IsReady = true;
                                this.StopCom();
                                if (restartDatalogSession)
                                {
                                    Logger.Warn($"Restarting log session");
                                    _ = this.MiddleWareProxy.SendTelemetryAsync(this.CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME, this.LogVM.IsMonitoring ? "Only Monitor " : "Monitor and Record ", null, null, true);
                                    _ = ATMessageBox.Show(this.Dispatcher, Properties.Resources.DatalogMaxDurationReached, MessageBoxButton.OK);
                                    this.Dispatcher.Invoke(() =>
                                    {
                                        this.ExitLog.IsEnabled = true;
                                        this.BackClick?.Invoke(null, null);
                                    });
                                }
                                else if (abortLogging)
                                {
                                    Logger.Warn($"Aborting logging session");
                                    _ = ATMessageBox.Show(this.Dispatcher, Properties.Resources.EcuNotResponding, MessageBoxButton.OK);
                                    this.Dispatcher.Invoke(() =>
                                    {
                                        this.BackClick?.Invoke(null, null);
                                    });
                                }
                            }
                            else
                            {
                                // Neither flag set, meaning Start was pressed while gauges are
                                // shown. The button takes the Stop look, exit is disabled and
                                // monitoring restarts with the current protocol. The next press
                                // takes the recording branch above only if LogVM then reports
                                // IsRecording.
                                this.MiddleWareProxy.IsReady = false;
                                this.Dispatcher.Invoke(() =>
                                {
                                    this.Resend.Text = Properties.Resources.Stop.ToUpper();
                                    this.Start.Style = (Style)this.FindResource("LogPanelStopButtonStyle");
                                    this.RunLogIconKind = MaterialDesignThemes.Wpf.PackIconKind.StopCircleOutline;
                                    this.ExitLog.IsEnabled = false;
                                });

                                // Any running monitoring is stopped first, so StartMonitoring
                                // begins from a stopped state.
                                if (this.LogVM.IsMonitoring)
                                {
                                    this.LogVM.StopMonitoring();
                                }

                                // Restart Monitoring
                                this.LogVM.StartMonitoring(this.CurrentProtocol);
                                this.MiddleWareProxy.IsReady = false;
                            }

                            break;
                        case LOGPANEL_STATE.SUMMARY:
                            // From the summary screen the view is reset to QUERYING and the ECU is
                            // queried again. That reruns the whole setup and enabling chain for a
                            // new log.
                            this.Dispatcher.Invoke(() =>
                            {
                                this.SetupForStartLoggingView();
                                this.LogPanelState = LOGPANEL_STATE.QUERYING;
                                this.Resend.Text = Properties.Resources.Record.ToUpper();
                                this.ExitLog.IsEnabled = true;
                                this.QueryEcuForDatalogs();
                            });
                            break;
                        case LOGPANEL_STATE.QUERYING:
                            // In QUERYING only the ready flag and the exit button are touched.
                            this.MiddleWareProxy.IsReady = false;
                            this.Dispatcher.Invoke(() =>
                                {
                                    this.ExitLog.IsEnabled = true;
                                });
                            break;
                        default:
                            // Reached only for a value outside the three enum members, such as a
                            // cast integer.
                            Logger.Error($"Should Never arrive here! (this.LogPanelState = {this.LogPanelState.ToString()})");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Exception in LogPanel.cs, Cleanup()");
            }
        }

        /// <summary>
        /// The returned bool is discarded because RestartDatalogSesion reports its own problems.
        /// </summary>
        private async void Start_Click(object sender, RoutedEventArgs e)
        {
            _ = await this.RestartDatalogSesion();
        }

        /// <summary>
        /// The VIN is cleared before the request so the previous vehicle's VIN does not carry into
        /// this session; the callback supplies the new one.
        /// </summary>
        private void FetchVin()
        {
            this.vinNumber = null;
            this.MiddleWareProxy.FetchVin(this.Dispatcher, this.OnVinFetched);
        }

        /// <summary>
        /// The ECU query starts only when the VIN arrives, so the whole setup chain waits for the
        /// fetch.
        /// </summary>
        private void OnVinFetched(string vin)
        {
            this.vinNumber = vin;
            this.QueryEcuForDatalogs();
        }

        /// <summary>
        /// async void, so callers cannot await it, and its exceptions go to one of three handlers
        /// below: generic datalog error, cancellation, or anything else. In demo mode the ECU is
        /// skipped and dummy gauges are built.
        /// </summary>
        public async void QueryEcuForDatalogs()
        {
            if (((App)Application.Current).IsDemoMode)
            {
                this.GaugesSetup();
                return;
            }

            try
            {
                if (this.CurrentProtocol == null)
                {
                    throw new ArgumentNullException(nameof(this.CurrentProtocol));
                }

                // Telemetry brackets the query: one message with the vehicle before it and one
                // with the found count after it.
                string json = JSONTelemetryMsg.ToJsonString("Datalog Query", string.Format("Vehicle: {0}", this.CurrentProtocol.ToFullString()));
                this.MiddleWareProxy.SendTelemetry(this.CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME, json, null, true);

                this.setupTearDownScripts = null;
                try
                {
                    // Any failure of the server call, or of the debug dump below, is wrapped as a
                    // Querying error. That routes it to HandleDatalogGenericErrors, which offers a
                    // retry, not to the critical-error path.
                    this.setupTearDownScripts = await this.MiddleWareProxy.ServerMgr.GetAvailableDataLogsAsync(this.CurrentProtocol);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug($"Compiled script\n{this.setupTearDownScripts.GetMeasuresAsString()}");
                    }

                    json = JSONTelemetryMsg.ToJsonString("Datalog Query", string.Format("Found: {0} measures", this.setupTearDownScripts.DisabledMeasureCount));
                    this.MiddleWareProxy.SendTelemetry(this.CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME, json, null, true);
                }
                catch (Exception ex)
                {
                    throw new GenericDatalogException(GenericDatalogException.DatalogExceptionType.Querying, Properties.Resources.ErrorDatalogDownload, ex);
                }

                this.IsOBDIIGeneric = LogPanel.OBDIIGeneric.Equals(this.setupTearDownScripts.Name);

                if (this.setupTearDownScripts != null)
                {
                    string measuresJson = JSONTelemetryMsg.ToJsonString("Datalog Query", string.Format("Initializing number of measures: {0} for protocol: {1}", this.setupTearDownScripts.Measures.Count, this.CurrentProtocol.ToFullString()));
                    this.MiddleWareProxy.SendTelemetry(this.CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME, measuresJson, null, true);

                    // An empty measure list counts as a failed query. A datalog with 0 measures
                    // ends in the generic error dialog.
                    if (this.setupTearDownScripts.Measures.Count == 0)
                    {
                        Logger.Error($"Datalog has no measures for {this.CurrentProtocol.ToFullString()}");
                        throw new GenericDatalogException(GenericDatalogException.DatalogExceptionType.QueryingFailed, string.Format($"Datalog has no measures for {this.CurrentProtocol.ToFullString()}"));
                    }

                    // Hands off to the setup worker. This method returns while the worker
                    // continues in the background.
                    this.HandleDatalogQueryFoundMeasures(this.setupTearDownScripts);
                }
                else
                {
                    throw new GenericDatalogException(GenericDatalogException.DatalogExceptionType.QueryingFailed, string.Format("Cannot determine datalog measures for {0}", this.CurrentProtocol.ToFullString()));
                }
            }
            catch (GenericDatalogException gde)
            {
                this.HandleDatalogGenericErrors(gde);
            }
            catch (OperationCanceledException oce)
            {
                this.HandleDatalogOperationCancelledExcepton(oce);
            }
            catch (Exception e)
            {
                // Any other exception is logged and its message sent as telemetry. A generic error
                // is shown, and BackClick leaves the panel.
                Logger.Error(e, Properties.Resources.ErrorDatalogDownload);
                string json = JSONTelemetryMsg.ToJsonString("Exception(s) during Querying: ", string.Format("A critical error occurred: {0}", e.Message));
                this.MiddleWareProxy.SendTelemetry(this.CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME, json, null, true);

                ATMessageBox.ShowAsync(this.parent.Dispatcher, Properties.Resources.Error, MessageBoxButton.OK);
                this.Dispatcher.Invoke(() =>
                {
                    this.BackClick?.Invoke(null, null);
                });
            }
        }

        /// <summary>
        /// Each listed type sends the same "Exception(s) during Querying" telemetry with the
        /// vehicle. A type outside the list is logged, and the telemetry call still receives the
        /// empty string.
        /// </summary>
        private void HandleDatalogGenericErrors(GenericDatalogException gde)
        {
            Logger.Error(gde.Message);
            string json = string.Empty;
            switch (gde.Type)
            {
                case GenericDatalogException.DatalogExceptionType.Querying:
                    json = JSONTelemetryMsg.ToJsonString("Exception(s) during Querying: ", string.Format("Vehicle: {0}", this.CurrentProtocol.ToFullString()));
                    break;
                case GenericDatalogException.DatalogExceptionType.QueryingFailed:
                    json = JSONTelemetryMsg.ToJsonString("Exception(s) during Querying: ", string.Format("Vehicle: {0}", this.CurrentProtocol.ToFullString()));
                    break;
                case GenericDatalogException.DatalogExceptionType.NoMeasures:
                    json = JSONTelemetryMsg.ToJsonString("Exception(s) during Querying: ", string.Format("Vehicle: {0}", this.CurrentProtocol.ToFullString()));
                    break;
                case GenericDatalogException.DatalogExceptionType.DatalogSetupFailed:
                    json = JSONTelemetryMsg.ToJsonString("Exception(s) during Querying: ", string.Format("Vehicle: {0}", this.CurrentProtocol.ToFullString()));
                    break;
                case GenericDatalogException.DatalogExceptionType.TeardownFailed:
                    json = JSONTelemetryMsg.ToJsonString("Exception(s) during Querying: ", string.Format("Vehicle: {0}", this.CurrentProtocol.ToFullString()));
                    break;
                default:
                    Logger.Error("Not Implemented - Exception Type");
                    break;
            }

            this.MiddleWareProxy.SendTelemetry(this.CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME, json, null, true);
            // The dialog's result decides what follows. A true DialogResult re-queries the ECU
            // from the start; false, null, or a dialog that was not displayed raises BackClick.
            GenericErrorDatalog gdl = new GenericErrorDatalog(this.CurrentProtocol, gde);

            bool resendDLCanceled = false;
            if (gdl.DisplayGenericErrorDialog(this.MiddleWareProxy, this.parent))
            {
                resendDLCanceled = gdl.DialogResult.GetValueOrDefault();
            }

            _ = gdl.Focus();

            if (resendDLCanceled)
            {
                // The retry goes back through QueryEcuForDatalogs. Because that method is async
                // void, this call returns at its first await, and later failures arrive here
                // again.
                this.QueryEcuForDatalogs();
                return;
            }

            this.Dispatcher.Invoke(() =>
            {
                this.BackClick?.Invoke(null, null);
            });
        }

        /// <summary>
        /// Handles cancellation during setup: the exception text is logged and sent, the user is
        /// told, and the panel is left. No retry is offered.
        /// </summary>
        private void HandleDatalogOperationCancelledExcepton(OperationCanceledException oce)
        {
            Logger.Error(string.Format("Datalog Setup Cancelled, user action: {0}", oce));
            this.MiddleWareProxy.SendTelemetry(this.CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME, string.Format("Datalog Setup Cancelled, user action: {0}", oce), null, true);

            ATMessageBox.ShowAsync(this.parent.Dispatcher, Properties.Resources.DatalogSetupCancelledMsg, MessageBoxButton.OK);
            this.Dispatcher.Invoke(() =>
            {
                this.BackClick?.Invoke(null, null);
            });
        }

        /// <summary>
        /// Starts the setup script for the queried datalog and marks the proxy not ready while it
        /// runs. The completion lambda captures measuresResult so the enabling step works on the
        /// same datalog.
        /// </summary>
        private void HandleDatalogQueryFoundMeasures(ATEcuDatalog measuresResult)
        {
            DatalogSetupWorker datalogSetupWorker
                = new DatalogSetupWorker(this.MiddleWareProxy, this.Dispatcher, measuresResult.SetupScript, this.CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME)
                {
                    DoPrintMessage = this.PrintMessage,
                };
            this.MiddleWareProxy.IsReady = false;
            // The completion callback is registered before RunWorkerAsync starts the worker.
            datalogSetupWorker.DoFinishMessage((sender, completedArgs) => this.EnablingDatalogDefinesCompletedEvent(sender, completedArgs, measuresResult));
            datalogSetupWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Progress sink for every worker. Only a non-empty message is logged at Info; the progress
        /// type, details and error flag are ignored and nothing reaches the UI.
        /// </summary>
        private void PrintMessage(ProgressType progressType, string message, string details, bool isError)
        {
            if (!string.IsNullOrEmpty(message))
            {
                Logger.Info("Datalog message: " + message);
            }
        }

        /// <summary>
        /// Showing the panel starts a session and hiding it stops one. IsOBDIIGeneric is cleared in
        /// both cases so the previous vehicle's flag does not linger.
        /// </summary>
        private void LogPanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            bool isVisible = (bool)e.NewValue;
            this.IsLogPanelVisible = isVisible;
            this.IsOBDIIGeneric = false;

            if (isVisible)
            {
                Logger.Info("Log panel shown");
                if (((App)Application.Current).IsDemoMode)
                {
                    // Demo mode skips the vehicle list, the instructions and the VIN.
                    // QueryEcuForDatalogs then builds dummy gauges.
                    this.ResetMeasures();
                    this.QueryEcuForDatalogs();
                    return;
                }

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("Preparing datalog session");
                }

                // Thrown out of the event handler, so nothing below runs without a protocol.
                if (this.CurrentProtocol == null)
                {
                    throw new FailureException(nameof(this.CurrentProtocol));
                }

                // The vehicle is inserted at index 0 of the prepared list, then the recent-vehicle
                // view is refreshed.
                this.parent.LatestPreparedVehicles.InsertVehicle(0, new ATVehicleTile(this.CurrentProtocol, this.MiddleWareProxy));
                this.parent.RecentVehicles.Refresh();
                this.ResetMeasures();

                bool instructionsAccepted = false;
                // The instructions dialog is skipped when the application is configured to skip
                // it. Otherwise the user must accept it, and a false or missing dialog result
                // counts as refusal.
                if (((App)Application.Current).NoDatalogInstructions)
                {
                    instructionsAccepted = true;
                }
                else
                {
                    try
                    {
                        DisclaimerDatalog disclaimer = new DisclaimerDatalog();
                        if (disclaimer.DisplayDisclaimerDialog(this.MiddleWareProxy, this.parent))
                        {
                            instructionsAccepted = disclaimer.DialogResult.GetValueOrDefault();
                        }

                        _ = disclaimer.Focus();
                    }
                    catch (ArgumentException ex)
                    {
                        Logger.Error("Datalog instructions could not be displayed: " + ex.Message);
                        // An ArgumentException whose message mentions Height is taken as the
                        // dialog not fitting on screen, so a zoom hint is shown. Other
                        // ArgumentExceptions are only logged and count as refusal below.
                        if (ex.Message.Contains("Height"))
                        {
                            _ = ATMessageBox.Show(this.parent, string.Format("{0} {1}", Properties.Resources.CannotDisplayDatalogging, Properties.Resources.ZoomDisplayTooLargeError), MessageBoxButton.OK);
                            this.BackClick?.Invoke(this, null);
                        }
                    }
                }

                // Refusing the instructions leaves the panel before any VIN fetch or ECU traffic.
                if (!instructionsAccepted)
                {
                    this.BackClick?.Invoke(this, null);
                    return;
                }

                // The VIN fetch starts the ECU query from its callback, while the lines below
                // reset the screen to QUERYING with the record look. Cleanup with no flags takes
                // its QUERYING branch unless a recording is still active.
                this.FetchVin();
                this.LogPanelState = LOGPANEL_STATE.QUERYING;
                this.Resend.Text = Properties.Resources.Record.ToUpper();
                this.RunLogIconKind = MaterialDesignThemes.Wpf.PackIconKind.Autorenew;
                this.Cleanup(false, false);

                if (this.LogVM == null)
                {
                    throw new FailureException("LogVM has value null");
                }

                this.SetupForStartLoggingView();
                return;
            }

            Logger.Info("Log panel hidden");
            // Setting QUERYING here also ends the demo animation loop, which checks for GAUGES.
            // Any running session is then stopped: recording ends, gauges and measures are removed
            // and a teardown starts. Failures are only logged so the view reset below still
            // happens.
            this.LogPanelState = LOGPANEL_STATE.QUERYING;
            try
            {
                if (this.LogVM.IsRecording || this.LogVM.IsMonitoring)
                {
                    this.LogVM.StopRecording();
                    this.ResetMeasures();
                    this.StopCom();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Stopping the datalog session failed");
            }

            // Restores the record look so the panel reopens in its start state.
            this.Resend.Text = Properties.Resources.Record.ToUpper();
            this.RunLogIconKind = MaterialDesignThemes.Wpf.PackIconKind.Autorenew;
            this.Start.Style = (Style)this.FindResource("LogPanelStartButtonStyle");
        }

        private void ToggleDemoRecording()
        {
            if (this.LogPanelState != LOGPANEL_STATE.GAUGES)
            {
                return;
            }

            if (!this.ecuCheck)
            {
                this.ecuCheck = true;
                this.Resend.Text = Properties.Resources.Stop.ToUpper();
                this.Start.Style = (Style)this.FindResource("LogPanelStopButtonStyle");
                this.RunLogIconKind = MaterialDesignThemes.Wpf.PackIconKind.StopCircleOutline;
                this.ExitLog.IsEnabled = false;
                return;
            }

            this.ecuCheck = false;
            this.Resend.Text = Properties.Resources.Record.ToUpper();
            this.Start.Style = (Style)this.FindResource("LogPanelStartButtonStyle");
            this.RunLogIconKind = MaterialDesignThemes.Wpf.PackIconKind.Autorenew;
            this.ExitLog.IsEnabled = true;
        }

        /// <summary>
        /// Event handler called when the datalog setup script has been executed.
        /// </summary>
        /// <param name="sender">the object whose thread has completed.</param>
        /// <param name="completedArgs">the result of the setup script.</param>
        /// <param name="datalog">the datalog whose measures are enabled next.</param>
        private void EnablingDatalogDefinesCompletedEvent(object sender, RunWorkerCompletedEventArgs completedArgs, ATEcuDatalog datalog)
        {
            // On success the file importer is set and the measure count stored for the upload,
            // then a second worker enables the measures. On error or cancellation the ECU is torn
            // down, the view reset and a DatalogSetupFailed error raised, which brings up the
            // retry dialog.
            try
            {
                if (completedArgs.Error == null && !completedArgs.Cancelled)
                {
                    Logger.Info("Datalog setup script completed");

                    this.LogVM.SetSdlcFileImporter(this.CurrentProtocol);

                    // The count is taken before enabling because the enabling completion removes
                    // enabled entries from datalog.Measures. For example, 40 defined and 32
                    // enabled uploads as 40 and 32.
                    this.sdlcDefineCount = datalog.Measures.Count;

                    DatalogMeasureEnablingWorker datalogEnablingWorker
                        = new DatalogMeasureEnablingWorker(this.MiddleWareProxy, this.Dispatcher, datalog.Measures, ATEcuList.DATALOG_OPERATION_NAME)
                        {
                            DoPrintMessage = this.PrintMessage,
                        };

                    datalogEnablingWorker.DoFinishMessage((workerSender, e) => this.DatalogMeasuresEnabledCompletedEvent(workerSender, e, datalog));
                    datalogEnablingWorker.RunWorkerAsync();
                }
                else
                {
                    this.StopCom();
                    this.SetupForStartLoggingView();
                    throw new GenericDatalogException(GenericDatalogException.DatalogExceptionType.DatalogSetupFailed, string.Format("Datalog Setup failed for: {0}", this.CurrentProtocol.ToFullString()));
                }

                // Checks that every gauge also has an entry in datalogMeasures. Here the counts
                // are compared just after the enabling worker is started.
                if (this.datalogMeasures.Count < this.gauge.Count)
                {
                    throw new FailureException();
                }
            }
            catch (Exception e)
            {
                // Errors are dispatched by type: a GenericDatalogException goes to the retry
                // dialog, cancellation to its handler, and anything else to the critical-error
                // path that leaves the panel.
                if (e is GenericDatalogException gde)
                {
                    this.HandleDatalogGenericErrors(gde);
                }
                else if (e is OperationCanceledException oce)
                {
                    this.HandleDatalogOperationCancelledExcepton(oce);
                }
                else
                {
                    Logger.Error(e, Properties.Resources.ErrorDatalogDownload);
                    this.MiddleWareProxy.SendTelemetry(this.CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME, string.Format("A critical error occurred: {0}", e.Message), null, true);

                    ATMessageBox.ShowAsync(this.parent.Dispatcher, Properties.Resources.Error, MessageBoxButton.OK);
                    this.Dispatcher.Invoke(() =>
                    {
                        this.BackClick?.Invoke(null, null);
                    });
                }
            }
        }

        /// <summary>
        /// Runs when the measure enabling worker has completed.
        /// </summary>
        private void DatalogMeasuresEnabledCompletedEvent(object sender, RunWorkerCompletedEventArgs e, ATEcuDatalog datalog)
        {
            try
            {
                if (e.Error == null && !e.Cancelled)
                {
                    Logger.Info($"datalogEnablingWorker: whether it has ended or not checks completed");

                    // If Result is not a measure list, the cast yields null. The screen does not
                    // switch to GAUGES, and every defined measure is reported as not enabled.
                    List<ATDatalogMeasure> newMeasures = e.Result as List<ATDatalogMeasure>;
                    if (newMeasures != null)
                    {
                        StringBuilder msg = new StringBuilder("DID's: [");
                        foreach (ATDatalogMeasure measure in newMeasures)
                        {
                            if (msg.Length > 1)
                            {
                                _ = msg.Append(',');
                            }

                            _ = msg.Append(string.Format("{0}", measure.Did));

                            // add to gauge if measure is a gauge
                            if (measure.IsGauge)
                            {
                                this.AddGauge(measure.IdDB, measure);
                            }

                            // then add it to the datalogMeasures list (all measures)
                            this.datalogMeasures.Add(measure);
                            // ActiveMeasureCount grows once per enabled measure, gauges included.
                            // When both start at zero it matches datalogMeasures.Count after this
                            // loop.
                            this.ActiveMeasureCount = this.ActiveMeasureCount + 1;

                            // The view model receives each definition individually, besides
                            // sharing the list.
                            this.LogVM.AddMeasureDefinition(measure);

                            // Removing each enabled measure by IdDB leaves datalog.Measures
                            // holding only the measures that were not enabled, and the loop below
                            // reports those.
                            _ = datalog.Measures.Remove(measure.IdDB);
                        }

                        _ = msg.Append(']');

                        string json = JSONTelemetryMsg.ToJsonString("Measure Success", $"Found {newMeasures.Count} measures", new Dictionary<string, string>() { { "DIDs", msg.ToString() } });
                        this.MiddleWareProxy.SendTelemetry(this.CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME, json, null, true);

                        // A result list with no measures counts as failure: teardown, view reset
                        // and a TeardownFailed error to the retry dialog.
                        if (this.datalogMeasures.Count == 0)
                        {
                            this.StopCom();
                            this.SetupForStartLoggingView();
                            throw new GenericDatalogException(GenericDatalogException.DatalogExceptionType.TeardownFailed, string.Format("Datalog measures failed for: {0}", this.CurrentProtocol.ToFullString()));
                        }

                        // The screen switches to GAUGES and LogVM starts only when at least one
                        // measure was enabled.
                        this.LogPanelState = LOGPANEL_STATE.GAUGES;
                        this.LogVM.Start(this.CurrentProtocol);
                    }

                    StringBuilder unfoundMsg = new StringBuilder("DID's: [");
                    // rotorCount is reset and incremented per leftover measure. With 40 defined
                    // and 32 enabled, 8 are reported.
                    this.rotorCount = 0;
                    foreach (KeyValuePair<ushort, ATDatalogMeasure> unfoundMeasure in datalog.Measures)
                    {
                        if (unfoundMsg.Length > 1)
                        {
                            _ = unfoundMsg.Append(',');
                        }

                        _ = unfoundMsg.Append(string.Format("{0}", unfoundMeasure.Value.Did));

                        this.rotorCount++;
                        Logger.Info(string.Format("Did {0} = Not Found in gauge list", unfoundMeasure.Value.Did));
                    }

                    _ = unfoundMsg.Append(']');
                    string unfoundJson = JSONTelemetryMsg.ToJsonString("Measure Not Enabled", $"Found {this.rotorCount} measures", new Dictionary<string, string>() { { "DIDs", unfoundMsg.ToString() } });
                    this.MiddleWareProxy.SendTelemetry(this.CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME, unfoundJson, null, true);
                }
                else
                {
                    // A failed or cancelled enabling worker triggers teardown and a view reset,
                    // then NoMeasures is raised.
                    this.StopCom();
                    this.SetupForStartLoggingView();
                    throw new GenericDatalogException(GenericDatalogException.DatalogExceptionType.NoMeasures, "Datalog measures failed");
                }

                if (this.datalogMeasures.Count < this.gauge.Count)
                {
                    throw new FailureException();
                }
            }
            catch (Exception ex)
            {
                if (ex is GenericDatalogException gde)
                {
                    this.HandleDatalogGenericErrors(gde);
                }
                else if (ex is OperationCanceledException oce)
                {
                    this.HandleDatalogOperationCancelledExcepton(oce);
                }
                else
                {
                    Logger.Error(ex, Properties.Resources.ErrorDatalogDownload);
                    this.MiddleWareProxy.SendTelemetry(this.CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME, string.Format("A critical error occurred: {0}", ex.Message), null, true);

                    ATMessageBox.ShowAsync(this.parent.Dispatcher, Properties.Resources.Error, MessageBoxButton.OK);
                    this.Dispatcher.Invoke(() =>
                    {
                        this.BackClick?.Invoke(null, null);
                    });
                }
            }

            // Runs after every outcome, success or handled error, and marks the proxy ready again.
            this.MiddleWareProxy.IsReady = true;
        }

        /// <summary>
        /// Used only in demo mode. It builds gauges from a fixed table of label, unit, base value,
        /// range and rate, places them in rows of horizontalMax, switches to GAUGES and animates
        /// them on a background task.
        /// </summary>
        private void GaugesSetup()
        {
            // create dummy gauges
            try
            {
                Random random = new Random();
                (string, string, double, double, double)[] gaugesDummies = new (string, string, double, double, double)[]
                {
                    ("RPM", "rpm", 3200, 1800, 1.2),
                    ("Vitesse", "km/h", 0, 12, 2.5),
                    ("Vitesse du Véhicule [AD06]", "km/h", 2.5, 6, 0.4),
                    ("Moteur Électrique Ventilateur Refroidissement", "km/h", 88, 8, 0.15),
                    ("Section a évaporation", "km/h", 38, 10, 0.3),
                    ("Temp. eau moteur", "km/h", 35, 35, 1.8),
                    ("Altitude", "m", 45, 40, 1.5),
                    ("Capteur de pression admission non corrigé", "bars", 0.8, 1.2, 1.6),
                    ("Ouverture papillon des gaz voie 2 du capteur", "%", 1, 0.15, 3d),
                    ("Tension Clavier Accélérateur 1 *", "V", 13.8, 0.6, 0.2),
                    ("Voltage Sonde O2 Post-Catalyseur Banc 1 - Capteur 2", "mV", 12, 8, 1d),
                    ("Courant Assistance Direction", "bars", 800, 400, 0.9),
                };

                // Only the first six table rows are used, which fills exactly one row of six
                // columns.
                int gaugeCount = 6;
                (string lbl, string un, double value, double mid, double amp)[] gaugesList
                    = gaugesDummies.Take(gaugeCount).ToArray();

                int p = 0;
                List<(Gauge g, double value, double mid, double amp, double phase)> rotor = new List<(Gauge, double, double, double, double)>();
                foreach ((string lbl, string un, double value, double mid, double amp) in gaugesList)
                {
                    Gauge gau = new Gauge(this.parent)
                    {
                        Label = lbl,
                        Unit = un,
                        Value = value.ToString($"F" + LogViewModel.VALUES_DECIMAL_FIXED_TO),
                        Weight = p, // for sorting
                    };
                    // Each gauge is its own DataContext, so its bindings read its Label, Unit and
                    // Value.
                    gau.DataContext = gau;

                    int vert = p / LogPanel.horizontalMax;
                    int horiz = p % LogPanel.horizontalMax;
                    gau.SetValue(Grid.RowProperty, vert);
                    gau.SetValue(Grid.ColumnProperty, horiz);
                    _ = this.g.Children.Add(gau);

                    // init animation yields sinusoids displaced by a random phase
                    double phase = random.NextDouble() * Math.PI * 2;
                    // The tuple fields go positionally into AnimateGaugeValue, where mid acts as
                    // the swing range and amp as the angular speed.
                    rotor.Add((gau, value, mid, amp, phase));

                    p++;
                }

                this.ActiveMeasureCount = gaugeCount;
                this.LogPanelState = LOGPANEL_STATE.GAUGES;
                // Each pass checks state and visibility on the UI thread, so the loop ends once
                // the panel is hidden or leaves GAUGES. A pass updates every gauge on the UI
                // thread and then waits 200 ms while time advances by 0.1.
                _ = Task.Run(async () =>
                {
                    const double TIME_STEP = 0.1;
                    double time = 0;

                    while (this.Dispatcher.Invoke(() => this.LogPanelState == LOGPANEL_STATE.GAUGES && this.IsVisible))
                    {
                        foreach ((Gauge g, double value, double mid, double amp, double phase) in rotor)
                        {
                            await this.Dispatcher.InvokeAsync(() =>
                            {
                                AnimateGaugeValue(g, value, mid, amp, phase);
                            });
                        }

                        time += TIME_STEP;
                        await Task.Delay(200);
                    }

                    void AnimateGaugeValue(Gauge animatedGauge, double baseValue, double range, double speed, double offset)
                    {
                        // sinusoids displaced by a random phase
                        try
                        {
                            // Worked RPM example: base 3200, range 1800, speed 1.2. Each pass
                            // moves the angle by 0.12 radians, the sine term swings ±1800 and the
                            // noise adds up to ±90, and the clamp keeps the value within 1400 to
                            // 5000.
                            double newValue = baseValue + (range * Math.Sin((time * speed) + offset)) + ((random.NextDouble() - 0.5) * range * 0.1);
                            newValue = Math.Max(baseValue - range, Math.Min(baseValue + range, newValue));

                            // Rounded to one decimal, then formatted with the decimal count
                            // LogViewModel uses for real values. Any exception in one update is
                            // swallowed so the loop keeps running.
                            animatedGauge.Value = Math.Round(newValue, 1).ToString($"F" + LogViewModel.VALUES_DECIMAL_FIXED_TO);
                        }
                        catch
                        {
                        }
                    }
                });
            }
            catch (Exception e)
            {
                Logger.Error(e, "Demo gauges setup failed");
            }
        }

        /// <summary>
        /// Creates a gauge for one enabled measure on the UI thread and lets LogVM configure it
        /// through SetGauge. The whole layout is then rebuilt from this.gauge in sorted order.
        /// </summary>
        private void AddGauge(ushort id, ATDatalogMeasure defn)
        {
            this.Dispatcher.Invoke(() =>
              {
                  Gauge gau = new Gauge(this.parent)
                  {
                      IsMonitoring = this.LogVM.IsMonitoring,
                  };
                  gau.DataContext = gau;

                  this.LogVM.SetGauge(gau, id, defn, this.CurrentProtocol);

                  // relayout gauges in grid according to weight
                  int p = 0;
                  List<Gauge> gaugeSortedList = new List<Gauge>(this.gauge.Values);
                  // Sort uses Gauge's own comparison. Clearing and re-adding keeps positions
                  // contiguous, so the seventh sorted gauge lands at row 1, column 0.
                  gaugeSortedList.Sort();

                  this.g.Children.Clear();
                  foreach (Gauge sortedGauge in gaugeSortedList)
                  {
                      int vert = p / LogPanel.horizontalMax;
                      int horiz = p % LogPanel.horizontalMax;
                      sortedGauge.SetValue(Grid.RowProperty, vert);
                      sortedGauge.SetValue(Grid.ColumnProperty, horiz);
                      _ = this.g.Children.Add(sortedGauge);
                      p++;
                  }
              });
        }

        /// <summary>
        /// Opens the configured support URL with Process.Start. It is also called after each
        /// successful upload.
        /// </summary>
        public static void SupportUrl()
        {
            System.Diagnostics.Process.Start(Properties.Settings.Default.SupportUrl);
        }

        private void HelpUrl(object sender, RoutedEventArgs e)
        {
            SupportUrl();
        }

        /// <summary>
        /// Buttons and the proxy stay locked and the wait cursor shows during the upload. The
        /// finally block restores them and puts focus on Start whatever the outcome.
        /// </summary>
        private async void StopLog_Click(object sender, RoutedEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.AppStarting;

            try
            {
                this.Upload.IsEnabled = false;
                this.Start.IsEnabled = false;
                this.MiddleWareProxy.IsReady = false;
                // A null stream means Cleanup stored no recording, so the user is told, the
                // description is cleared and the locks are released.
                if (this.memStream == null)
                {
                    Logger.Error($"Datalog memory stream was NULL.");
                    ATMessageBox.ShowAsync(this.parent.Dispatcher, Properties.Resources.DatalogError, MessageBoxButton.OK);
                    this.Dispatcher.Invoke(() =>
                    {
                        this.LogDescription.Text = string.Empty;
                    });

                    this.Start.IsEnabled = true;
                    this.MiddleWareProxy.IsReady = true;
                    return;
                }

                // The description is trimmed, and a null or empty text becomes an empty string.
                string userDescription = string.IsNullOrEmpty(this.LogDescription.Text) ? string.Empty : this.LogDescription.Text.Trim();
                string serverResponse = string.Empty;

                // sdlcDefineCount (measures in the script) and ActiveMeasureCount (measures
                // enabled) are passed as the two size arguments.
                _ = await this.UploadToServer(this.CurrentProtocol, this.memStream, this.sdlcDefineCount, this.ActiveMeasureCount, userDescription, serverResponse);
                // Set once UploadToServer returns, which happens after success, a declined retry
                // or a finished retry. A later Return press therefore does not upload again.
                this.HasUploadedLastLog = true;
            }
            finally
            {
                this.Start.IsEnabled = true;
                this.MiddleWareProxy.IsReady = true;
                Mouse.OverrideCursor = null;
                _ = this.Start.Focus();
                _ = Keyboard.Focus(this.Start);
            }
        }

        /// <summary>
        /// Hides and shows the gauge grid so that it repaints its view.
        /// </summary>
        public void FixDisplay()
        {
            // Hiding the gauges around the refresh forces a fresh layout: each gauge is refreshed
            // and UpdateLayout runs before they are shown again.
            this.g.Visibility = Visibility.Hidden;
            this.Dispatcher.Invoke(() =>
            {
                foreach (KeyValuePair<ushort, Gauge> gaugeEntry in this.gauge)
                {
                    gaugeEntry.Value.Refresh();
                }

                this.g?.UpdateLayout();
            });
            this.g.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Clears the hint background when the box loses focus; GotKeyboardFocus below sets it to
        /// the theme's SecondaryHueMidBrush.
        /// </summary>
        private void OnLogDescription_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                MaterialDesignThemes.Wpf.HintAssist.SetBackground(sender as TextBox, new SolidColorBrush(Colors.Transparent));
            });
        }

        private void OnLogDescription_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                MaterialDesignThemes.Wpf.HintAssist.SetBackground(sender as TextBox, this.TryFindResource("SecondaryHueMidBrush") as Brush);
            });
        }

        /// <summary>
        /// Return uploads unless the last log was already uploaded. Space offers a restart only
        /// when the box is empty and the user confirms; otherwise the keystroke goes to the text
        /// box. Other keys return untouched.
        /// </summary>
        private async void OnLogDescription_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    if (this.HasUploadedLastLog)
                    {
                        break;
                    }

                    // User pressed the enter button in the log description.
                    // Initiate an upload
                    this.StopLog_Click(null, null);
                    // StopLog_Click is async void, so the upload is still running when the key is
                    // marked handled.
                    e.Handled = true;

                    break;
                case Key.Space:
                    // User pressed the space button in the log description
                    // Ask to resend datalog if text is empty
                    if (this.LogDescription.Text.Length != 0 ||
                      ATMessageBox.Show(this.Dispatcher, string.Format(Properties.Resources.RestartDatalogWarningMsg, Environment.NewLine), MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    {
                        break;
                    }

                    // The space is marked handled only after the restart finishes; a declined
                    // dialog leaves it to the text box.
                    _ = await this.RestartDatalogSesion();
                    e.Handled = true;

                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Shared by the Start button and the Space shortcut. It clears HasUploadedLastLog, toggles
        /// the look in demo mode, and otherwise runs Cleanup with no flags off the UI thread while
        /// Start is disabled. It returns false only when LogVM is missing.
        /// </summary>
        public async Task<bool> RestartDatalogSesion()
        {
            this.HasUploadedLastLog = false;

            if (((App)Application.Current).IsDemoMode)
            {
                this.ToggleDemoRecording();
                return true;
            }

            if (this.LogVM == null)
            {
                Logger.Error("LogVM has value null");
                ATMessageBox.ShowAsync(this.parent.Dispatcher, Properties.Resources.DatalogError, MessageBoxButton.OK);
                return false;
            }

            this.Start.IsEnabled = false;
            await Task.Run(() => this.Cleanup(false, false));
            this.Start.IsEnabled = true;
            return true;
        }

        /// <summary>
        /// Returns the panel to its start state: gauges and measures cleared, description emptied,
        /// upload enabled and focused, state QUERYING with the record icon. It touches controls
        /// directly, so it belongs on the UI thread, and Cleanup wraps it in Dispatcher.Invoke.
        /// </summary>
        private void SetupForStartLoggingView()
        {
            this.ResetMeasures();
            this.LogVM.Protocol = this.CurrentProtocol; // LogVM calls upon Protocol properties to query for datalog files
            this.LogVM.Duration = 0L; // Previous measurements duration must be cleared
            this.LogDescription.Text = string.Empty;
            this.Upload.IsEnabled = true;
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this.LogDescription), this.LogDescription);
            this.LogPanelState = LOGPANEL_STATE.QUERYING;
            this.RunLogIconKind = MaterialDesignThemes.Wpf.PackIconKind.Autorenew;
            // The file importer is set again when setup completes in
            // EnablingDatalogDefinesCompletedEvent.
            this.LogVM.SetSdlcFileImporter(this.CurrentProtocol);
        }

        /// <summary>
        /// On success it queues a snackbar, clears the description, re-enables Start and the proxy,
        /// and opens the support page. On failure the user may retry, which calls this method again
        /// with the same arguments. The returned value is true on every path.
        /// </summary>
        private async Task<bool> UploadToServer(ATProtocol vehicle, MemoryStream dataStream, int dlsize, int adjustedDlSize, string userDescription, string serverResponse)
        {
            // vinNumber is read at upload time, so it is the VIN fetched when the panel was last
            // shown.
            bool isUploaded = await this.LogVM.ProcessAndUploadDatalog(vehicle, dataStream, dlsize, adjustedDlSize, userDescription, serverResponse, this.vinNumber);
            if (isUploaded)
            {
                this.parent.SnackbarQueue.Enqueue(string.Format(Properties.Resources.DatalogUploadSuccessful));
                this.Dispatcher.Invoke(() =>
                {
                    this.LogDescription.Text = string.Empty;
                });
                this.Start.IsEnabled = true;
                this.MiddleWareProxy.IsReady = true;
                this.HelpUrl(null, null);
                return true;
            }

            Logger.Error("Datalog upload failed.");
            // Declining the retry ends the upload attempt. The stream stays in memStream until the
            // next recording replaces it.
            if (ATMessageBox.Show(
                    this.parent,
                    string.Format("{0}{1}{2}{1}{3}", Properties.Resources.DatalogUploadFailed, Environment.NewLine, Properties.Resources.LogWillBeLost, Properties.Resources.DoYouWantToRetry),
                    MessageBoxButton.YesNo)
                != MessageBoxResult.Yes)
            {
                return true;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Retrying datalog upload");
            }

            _ = await this.UploadToServer(vehicle, dataStream, dlsize, adjustedDlSize, userDescription, serverResponse); // Retry loading data log
            return true;
        }

        /// <summary>
        /// Empties the gauge layout, the shared gauge dictionary and the measure list in place, and
        /// zeroes ActiveMeasureCount so the counter matches the emptied collections.
        /// </summary>
        private void ResetMeasures()
        {
            if (this.g != null)
            {
                this.g.Children.Clear();
            }

            if (this.gauge != null)
            {
                this.gauge.Clear();
            }

            this.datalogMeasures.Clear();
            this.ActiveMeasureCount = 0;
        }

        /// <summary>
        /// <para>This functions will send a reset message messages to the ecu.</para>
        /// </summary>
        private void StopCom()
        {
            // Runs the queried datalog's teardown script on a background worker and returns at
            // once; the proxy stays not ready until StopCom_Completed. Any failure while building
            // or starting the worker, including when no datalog has been queried yet, is only
            // logged, so callers carry on.
            try
            {
                DatalogTearDownWorker datalogTearDownher
                    = new DatalogTearDownWorker(this.MiddleWareProxy, this.Dispatcher, this.setupTearDownScripts.TeardownScript, this.CurrentProtocol, ATEcuList.DATALOG_OPERATION_NAME)
                    {
                        DoPrintMessage = this.PrintMessage,
                    };
                this.MiddleWareProxy.IsReady = false;
                datalogTearDownher.DoFinishMessage(this.StopCom_Completed);
                datalogTearDownher.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"StopCom() has been triggered");
            }
        }

        /// <summary>
        /// Marks the proxy ready once teardown ends, whether it succeeded, failed or was cancelled.
        /// Only success is logged.
        /// </summary>
        private void StopCom_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null && !e.Cancelled)
            {
                Logger.Info("BackGround Datalog recording thread ended you may want to stop any other thread");
            }

            this.MiddleWareProxy.IsReady = true;
        }
    }
}
