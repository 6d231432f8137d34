/*
 * Runs scripted ECU operations from the panel, polls supply voltage and current while the panel is
 * shown, and exports identification data, console text and zipped telemetry logs. PerformOperation
 * builds a GenericScriptWorker and sets the middleware proxy's IsReady to false;
 * OperationWorker_OperationFinished sets it back to true, plays a sound and, on failure, writes a
 * telemetry archive and enables the ident export button. A visibility change resets per-vehicle
 * state, cancels any running voltage poll and picks which meters the main window shows from the
 * protocol's voltage source. When a meter is shown, it starts
 * OperationPanel_VoltageMeterFeature_FetchVoltage as a long-running task. The proxy's IsReady flag
 * is the shared gate: it is false during a script run and while a telemetry archive is written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Tools;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using NLog;
using static Britetec.Hardware.BritetecInterface;
using Britetec.Hardware;
using System.Windows.Interop;
using System.CodeDom;

namespace Britetec
{
    /// <summary>
    /// Interakční logika pro OperationPanel.xaml
    /// </summary>
    public sealed partial class OperationPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Forwards the click to the _CreateSupportRequest subscribers with this panel as sender;
        /// when there is no subscriber, the null-conditional call does nothing.
        /// </summary>
        private void OnCreateSupportRequestClick(object sender, RoutedEventArgs e)
        {
            _CreateSupportRequest?.Invoke(this, e);
        }

        public void PerformOperation(string operation, string nativeOpName, byte[] controllerMd, bool primary)
        {
            // Without controller data no worker is created, and the proxy's readiness and the
            // stored workers stay as they were.
            if (controllerMd == null) return;

            // The worker receives the proxy, this panel's dispatcher, the operation, the
            // controller bytes, the primary flag and the current protocol; nativeOpName becomes
            // its ScriptFilePath, and its print and message-box callbacks route back into this
            // panel.
            GenericScriptWorker performer =

                new GenericScriptWorker(MiddleWareProxy, this.Dispatcher, operation, controllerMd, primary, CurrentProtocol, false)

                {
                    DoPrintMessage = GenericScriptWorker_DoPrintMessage,
                    DoShowMsgBox = GenericScriptWorker_DoShowMsgBox,
                    ScriptFilePath = nativeOpName
                };
            // IsReady is set back to true only in OperationWorker_OperationFinished, so it stays
            // false for the whole run of this worker.
            MiddleWareProxy.IsReady = false; //zamezeni praci s API v primem rezimu
            performer.ProgressChanged += GenericScriptWorker_ProgressChanged;
            // The lambda forwards completion to OperationWorker_OperationFinished, which casts the
            // sender to AbstractEcuOperationWorker to read its name and log messages.
            performer.AddOperationFinishedHandler((sender, args) =>
            {
                this.OperationWorker_OperationFinished(sender, args);
            });
            // OperationWorker holds the running worker and is set to null when it finishes.
            OperationWorker = performer;

            // The same worker is also kept as the redo worker, which outlives completion until a
            // visibility change clears it.
            RedoOperationWorker = performer;

            // Both handlers are attached before RunWorkerAsync, so progress and completion events
            // from the start of the run are not missed.
            performer.RunWorkerAsync();
        }

        /// <summary>
        /// Polls the meter source about every 300 ms until the token is cancelled, until five reads
        /// in a row fail, or until the proxy or its interface is null; only changed values are
        /// written to the main window, and every exit path ends with current and voltage at zero
        /// and power state null.
        /// </summary>
        private void WaitReadVoltages(CancellationToken cancellationToken)
        {
            // Seeding from the main window's current values means a first reading equal to what is
            // already shown causes no write.
            double lastVoltage = _MainWindow.Voltage;
            uint lastCurrent = _MainWindow.Current;
            bool? lastState = _MainWindow.PowerState;
            _Logger.Debug("Fetching voltage and current started");
            // Counts consecutive failed reads; a successful read resets it to zero.
            int numberOfAttempts = 0;
            while (!cancellationToken.IsCancellationRequested)
            {

                // This loop runs on a background task, so the main window's visibility flags are
                // read through the dispatcher on the UI thread.
                bool supported = Dispatcher.Invoke(() => _MainWindow.IsVoltageVisible || _MainWindow.IsCurrentVisible);
                _Logger.Trace("Supported from _mainwindow:{0}, but this.visible was {1}", supported ? "yes" : "no", this.IsVisible ? "yes" : "no");
                // When neither meter is shown or the panel is hidden, the iteration reads nothing
                // and only sleeps, so the loop idles until cancelled.
                if (supported && this.IsVisible)
                {
                    // Only Simulator and Client device modes are read; in any other mode the loop
                    // idles the same way.
                    if (MiddleWareProxy.DeviceMode == DeviceMode.Simulator || MiddleWareProxy.DeviceMode == DeviceMode.Client)
                    {
                        _Logger.Trace("Voltage meter source: " + CurrentProtocol?.Method.VoltageSource);
                        try
                        {
                            double newVoltage;
                            uint newCurrent;
                            bool newState;

                            switch (CurrentProtocol?.Method.VoltageSource)
                            {
                                case ATMethod.VoltageSource_Obd2:
                                    // The raw reading is divided by 1000, so 12600 becomes 12.6;
                                    // OBD gives no current and no power state.
                                    newVoltage = MiddleWareProxy.Interface.GetOBDVoltage() / 1000d;
                                    newCurrent = 0; //there is no ampheremeter on the OBD
                                    newState = false; //no state
                                    break;

                                case ATMethod.VoltageSource_Internal:
                                    BootVoltageInfo info = MiddleWareProxy.Interface.GetBootVoltage();
                                    newVoltage = info.Voltage / 1000d;
                                    newCurrent = info.Current;
                                    newState = info.PowerState;
                                    // With zero current, an internal reading under 4 is treated as
                                    // no supply: 3500 gives 3.5 with current 0 and is forced to 0,
                                    // while 3500 with current 20 stays 3.5.
                                    if (newCurrent == 0 && newVoltage < 4d)
                                        newVoltage = 0;
                                    break;
                                default:
                                    newVoltage = 0; //no support for voltage
                                    newCurrent = 0;
                                    newState = false; //no voltage supply = no power!
                                    break;
                            }

                            // Applies to every source, so 0.3 becomes 0 while 0.5 is kept.
                            if (newVoltage < 0.5)
                                newVoltage = 0; //overrule a random noise
                            // Each value is written only when it differs from the last one read,
                            // so steady readings cause no repeated property writes.
                            if (newVoltage != lastVoltage)
                            {
                                lastVoltage = newVoltage;
                                _MainWindow.Voltage = newVoltage;
                            }
                            if (newCurrent != lastCurrent)
                            {
                                lastCurrent = newCurrent;
                                _MainWindow.Current = newCurrent;
                            }
                            // lastState is nullable and may start as null, so the first bool
                            // reading always differs from it and is written.
                            if (newState != lastState)
                            {
                                lastState = newState;
                                _MainWindow.PowerState = newState;
                            }
                            numberOfAttempts = 0;
                        }
                        catch (Exception ex)
                        {
                            // When the proxy or its interface is null, the loop ends at once
                            // without counting attempts; the clean-up after the loop still runs.
                            if (MiddleWareProxy == null)
                            {
                                _Logger.Warn("Middleware is null");
                                break;
                            }
                            if (MiddleWareProxy.Interface == null)
                            {
                                _Logger.Warn("Middleware interface is null");
                                break;
                            }
                            // The fifth failure in a row zeroes the meters, logs the exception and
                            // ends the loop; earlier failures are logged and retried after the
                            // sleep.
                            if (++numberOfAttempts == 5)
                            {
                                _MainWindow.Voltage = 0;
                                _MainWindow.Current = 0;
                                _Logger.Error(ex, "Could not read the probe source voltage (reason) - attempt {0}, aborting", numberOfAttempts);
                                break;
                            }
                            _Logger.Error("Could not read the probe source (reason: {0}) - attempt {1}, continuing", numberOfAttempts, ex.Message);
                        }
                    }
                }

                _Logger.Trace("Fetching voltage and current paused");
                // The same 300 ms sleep follows both reading and idle iterations, so cancellation
                // is noticed within about one interval.
                Thread.Sleep(300);
            }
            //clear the values
            _MainWindow.Current = 0;
            // Together with the current reset above, this leaves the meters at zero and the power
            // state unknown however the loop ended, whether by cancellation or a break.
            _MainWindow.Voltage = 0;
            _MainWindow.PowerState = null;

            _Logger.Debug("Fetching voltage and current stopped");
        }

        /// <summary>
        /// Stops first so the button is reset to its normal look, then reuses one timer: it is
        /// created once with a 500 ms interval and its Tick handler is attached only at creation,
        /// so repeated starts never add duplicate handlers.
        /// </summary>
        private void StartFlashingLightOnHelp()
        {
            StopFlashingLightOnHelp();
            if (_FlashingTimer == null)
            {
                _FlashingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _FlashingTimer.Tick += _FlashingTimer_Tick;
            }
            _FlashingTimer.Start();
        }

        private void StopFlashingLightOnHelp()
        {
            // Restores the theme paper background through a resource reference, so it follows
            // theme changes, and a white foreground; this runs even when no timer exists yet.
            AboutEdgeHelpButton.SetResourceReference(BackgroundProperty, "MaterialDesignPaper");
            AboutEdgeHelpButton.Foreground = Brushes.White;
            if (_FlashingTimer != null && _FlashingTimer.IsEnabled)
            {
                _FlashingTimer.Stop();
            }
        }

        /// <summary>
        /// Runs on both show and hide in a fixed order: reset per-vehicle state, start or stop the
        /// help flashing, cancel the old poll, set the meter flags, then start a new poll if any
        /// meter is shown.
        /// </summary>
        private void OperationPanel_VoltageMeterFeature_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // VIN, SW_ID, the queued VIN operations, the redo worker and the ident export state
            // are cleared on every visibility change, so nothing carries over to the next vehicle.
            VIN = String.Empty;
            SW_ID = String.Empty;
            _VinOperations.Clear();
            RedoOperationWorker = null;
            _MainWindow.RedoOperationWorkerButton = String.Empty;
            _MainWindow.deleteRedoBtn.IsEnabled = false;

            IsIdentExported = false;
            ExportIdentButton.IsEnabled = false;

            if (this.IsVisible)
            {
                if (_Logger.IsDebugEnabled)
                {
                    _Logger.Debug("Operation Panel visible refreshing protocol title");
                }
                // Records a tile built from the current protocol and proxy among the main window's
                // latest prepared vehicles, then refreshes the main content.
                _MainWindow.LatestPreparedVehicles.Add(0, new ATVehicleTile(CurrentProtocol, MiddleWareProxy));
                _MainWindow.contentControl.Refresh();
                ConsoleLog.ScrollToEnd();
                // Each time the panel is shown, the support-request flags start from not sending
                // and not sent.
                IsSendingSupportRequest = false;
                SupportRequestSent = false;
            }

            if (this.IsVisible)
            {
                // CurrentProtocol is dereferenced without a check here and in the switch below, so
                // it must be set whenever the panel becomes visible.
                if (CurrentProtocol.Method.IsBlinkingHelp)
                {
                    if (_Logger.IsDebugEnabled)
                    {
                        _Logger.Debug("Starting flashing light");
                    }
                    StartFlashingLightOnHelp();
                }
            }
            else
            {
                StopFlashingLightOnHelp();
            }

            //KILL the async thread
            if (_GetVoltageCancellationTokenSource != null)
            {
                // The previous poll is cancelled before a new one can start; its loop sees the
                // request at the top of its next iteration, and the field is set to null so a new
                // source is created below.
                _GetVoltageCancellationTokenSource.Cancel();
                _GetVoltageCancellationTokenSource.Dispose();
                _GetVoltageCancellationTokenSource = null; // to indicate it needs recreation next time
            }

            if (this.IsVisible)
            {
                // Obd2 shows voltage only with power state null; Internal shows voltage and
                // current with power state false until the first reading; any other source shows
                // no meters.
                switch (CurrentProtocol.Method.VoltageSource)
                {
                    case ATMethod.VoltageSource_Obd2:
                        _MainWindow.IsVoltageVisible = true;
                        _MainWindow.IsCurrentVisible = false;
                        _MainWindow.PowerState = null;
                        break;
                    case ATMethod.VoltageSource_Internal:
                        _MainWindow.IsVoltageVisible = true;
                        _MainWindow.IsCurrentVisible = true;
                        _MainWindow.PowerState = false;
                        break;
                    default:
                        _MainWindow.IsVoltageVisible = false;
                        _MainWindow.IsCurrentVisible = false;
                        _MainWindow.PowerState = null;
                        break;
                }
            }
            else
            {
                _MainWindow.IsVoltageVisible = false;
                _MainWindow.IsCurrentVisible = false;
                _MainWindow.PowerState = null;
            }
            //start async tasks from OperationPanel_VoltageMeterFeature_IsVisibleChanged>>FetchVoltage>>WaitReadVoltages
            if (_MainWindow.IsVoltageVisible || _MainWindow.IsCurrentVisible)
            {
                // A new source is created for each poll; this field is what the next visibility
                // change cancels.
                _GetVoltageCancellationTokenSource = new CancellationTokenSource();
                // LongRunning asks the default scheduler for a dedicated thread, which suits a
                // loop that spends most of its time sleeping.
                Task.Factory.StartNew(OperationPanel_VoltageMeterFeature_FetchVoltage, _GetVoltageCancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Gives keyboard focus to the help button once it has loaded.
        /// </summary>
        private void AboutEdgeHelpButton_Loaded(object sender, RoutedEventArgs e)
        {
            if (AboutEdgeHelpButton != null)
            {
                Keyboard.Focus(AboutEdgeHelpButton);
            }
        }

        /// <summary>
        /// Acts as a toggle: when an export is already marked, it only clears the flag and
        /// notifies; otherwise it writes the identification data as an INI file, sends telemetry
        /// and marks the export.
        /// </summary>
        private void OperationPanel_CreateSupportRequest(object sender, RoutedEventArgs e)
        {
            if (IsIdentExported)
            {
                IsIdentExported = false;
                // Raises the change by name so bindings on IsIdentExported update.
                _PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsIdentExported"));
                return;
            }

            if (_OperationsController.IdentificationData == null)
            {
                _Logger.Error("No identification data");
                return;
            }
            try
            {
                Directory.CreateDirectory(IdentFilesAbsolutePath);
                // The name comes from the current time and the brand, model, engine and method
                // names of the current protocol, placed by IdentFilesXmlLogFilenameFormat.
                String fileName = Path.Combine(IdentFilesAbsolutePath,
                    String.Format(IdentFilesXmlLogFilenameFormat, DateTime.Now, CurrentProtocol.Brand.Name, CurrentProtocol.Model.Name, CurrentProtocol.Engine.Name, CurrentProtocol.Method.Name));
                // FileMode.Create replaces a file of the same name, and FileShare.Read lets other
                // readers open it while it is being written.
                using (FileStream s = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                {
                    IniParser.StreamIniDataParser parser = new IniParser.StreamIniDataParser();
                    using (StreamWriter writer = new StreamWriter(s))
                    {
                        parser.WriteData(writer, _OperationsController.IdentificationData.SaveToIniData());
                    }
                }
                _Logger.Error("Identification data was saved to " + fileName);
            }
            catch (Exception ex)
            {
                _Logger.Error(ex, "HTTP communication error");
            }
            // The telemetry and the exported flag come after the try, so they follow even when the
            // file write threw and was only logged.
            MiddleWareProxy.SendTelemetryAsync(CurrentProtocol, "IDENTIFICATION", _OperationsController.IdentificationData.ToShortString(), null, null, true);
            IsIdentExported = true;
            _PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsIdentExported"));
        }

        /// <summary>
        /// Clears the running worker and the writing and cancelling flags, restores proxy readiness
        /// and sets progress to -1 before checking the result.
        /// </summary>
        private void OperationWorker_OperationFinished(object sender, RunWorkerCompletedEventArgs args)
        {
            OperationWorker = null;
            Writing = false;
            Cancelling = false;
            MiddleWareProxy.IsReady = true; //znovu mohou za provozu fungovat I/O operace           
            _MainWindow.ProgressValue = -1;
            // The sender is assumed to be an AbstractEcuOperationWorker; its English operation
            // name becomes the panel's last operation name, which file naming and support requests
            // use.
            AbstractEcuOperationWorker performer = sender as AbstractEcuOperationWorker;
            _OpName = performer.OperationNameEN;
            // Only an error without cancellation counts as failure; a cancelled run and a clean
            // run both play the success sound.
            if (args.Error != null && !args.Cancelled)
            {
                ShowOperationFailure();
                // The last operation message is kept so a support request can include it.
                _OperationResult = GetLastOperationLogMsgTextFromLog(performer.OperationLogMsgs);
                ExportIdentButton.IsEnabled = _MainWindow.IsSupportAvailable;
                // Export is enabled only when the main window reports support as available, and a
                // telemetry archive is written for the failed operation.
                AddTelemetry(performer.OperationNameEN);

                if (IsFailureSoundLoaded)
                {
                    FailureSoundPlayer.Position = new TimeSpan(); //hack for immediately replaying the sound
                    FailureSoundPlayer.Play();
                }
            }
            else
            {
                if (IsSuccessSoundLoaded)
                {
                    SuccessSoundPlayer.Position = new TimeSpan(); //hack for immediately replaying the sound
                    SuccessSoundPlayer.Play();
                }
            }
        }

        /// <summary>
        /// When the panel loads and focus sits on something other than the help button, focus is
        /// moved to the sender as a Button.
        /// </summary>
        private void OperationPanel_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender != null && AboutEdgeHelpButton != null)
            {
                if (Keyboard.FocusedElement != null && !Keyboard.FocusedElement.Equals(AboutEdgeHelpButton))
                {
                    Keyboard.Focus(sender as Button);
                }
            }
        }

        private void ConsoleLog_Loaded(object sender, RoutedEventArgs e)
        {
            // Scrolls the console to its newest text when it loads.
            ConsoleLog.ScrollToEnd();
        }

        /// <summary>
        /// Picks a file name by testing the last operation name case-insensitively, in order:
        /// ident, then main, then software ident; a name containing both the ident and main markers
        /// gets the ident format.
        /// </summary>
        private string GeneratePreferredFileName()
        {
            // This local holds the last operation name; when it is null the empty string matches
            // nothing and the console-log name is used.
            string vin = _OpName ?? String.Empty;

            string protocolname = FilenameCorrect(CurrentProtocol);
            // The VIN part gets a leading underscore only when a VIN is known, so the format never
            // gets a stray separator.
            string vinname = String.IsNullOrEmpty(VIN) ? String.Empty : "_" + FilenameCorrect(VIN);
            if (vin.IndexOf(DiagOps.doIdent, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return String.Format(IdentLogFilenameFormat, protocolname, vinname);
            }
            if (vin.IndexOf(DiagOps.doMain, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return String.Format(MainLogFilenameFormat, protocolname, vinname);
            }
            if (vin.IndexOf(DiagOps.doSW_IDENT, StringComparison.OrdinalIgnoreCase) >= 0 || vin.IndexOf(DiagOps.ReadSoftwareID, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // A ReadSoftwareID match is labelled SW_IDENT; a doSW_IDENT-only match keeps the
                // doSW_IDENT label.
                string opname = vin.IndexOf(DiagOps.ReadSoftwareID, StringComparison.OrdinalIgnoreCase) >= 0 ? DiagOps.SW_IDENT : DiagOps.doSW_IDENT;
                return String.Format(TxLogFilenameFormat, protocolname, opname, vinname);
            }
            // The fallback stamps the current time as 14 digits, year to second.
            return String.Format(ConsoleLogFilnameFormat, DateTime.Now.ToString("yyyyMMddHHmmss"));
        }

        /// <summary>
        /// Sends a telemetry event, then reopens the save dialog until the chosen path fits
        /// MainWindow.FileNameMaxLength or the user cancels, and writes only the console's last
        /// block as plain text.
        /// </summary>
        private void SaveLog_Click(object sender, RoutedEventArgs e)
        {
            _Logger.Info("Saving console log");
            try
            {
                if (_MainWindow == null)
                {
                    _Logger.Error("_mainwindow is null");
                    return;
                }
                MiddleWareProxy.SendTelemetryAsync(CurrentProtocol, "LOG", "SAVE", null, null, true);

                SaveFileDialog sfd = null;
                bool pathFits = false;
                while (!pathFits)
                {
                    sfd = new SaveFileDialog
                    {
                        FileName = GeneratePreferredFileName() + "_",
                        Filter = String.Format("{0}|*.*", Britetec.Properties.Resources.AllFiles),
                        OverwritePrompt = true
                    };
                    _Logger.Info("Opening save dialog");
                    _MainWindow.BusyIndicator.Visibility = Visibility.Visible;
                    bool? result = sfd.ShowDialog(Application.Current.MainWindow);
                    _Logger.Info("Save dialog result: {0}", result);
                    // A cancelled or closed dialog returns false or null; both hide the busy
                    // indicator and end the save.
                    if (!result.GetValueOrDefault())
                    {
                        _MainWindow.BusyIndicator.Visibility = Visibility.Collapsed;
                        return;
                    }

                    if (sfd.FileName.Length > MainWindow.FileNameMaxLength)
                    {
                        _Logger.Warn("Path to the file is too long: {0} chars - asking for another path", sfd.FileName.Length);
                        ATMessageBox.Show(Application.Current.MainWindow, Properties.Resources.FilePathTooLongErrorText, Properties.Resources.FilePathTooLongErrorTitle, MessageBoxButton.OK);

                        // A path that is too long is refused, and the dialog opens again with a
                        // fresh suggested name while the busy indicator stays visible.
                        continue;
                    }

                    pathFits = true;
                }
                _MainWindow.BusyIndicator.Visibility = Visibility.Collapsed;
                // Only the document's last block is saved; an empty document writes an empty file.
                var lastBlock = ConsoleLog.Document.Blocks.LastBlock;
                string text = lastBlock != null ? new TextRange(lastBlock.ElementStart, lastBlock.ElementEnd).Text : String.Empty;
                File.WriteAllText(sfd.FileName, text);
            }
            catch (IOException ioex)
            {
                // IO failures get their own localized message; any other exception is logged and
                // reported as unexpected.
                _Logger.Error(ioex, Britetec.Properties.Resources.CannotSaveFileIo);
                ATMessageBox.Show(Application.Current.MainWindow, Properties.Resources.CannotSaveFileIo, MessageBoxButton.OK);
            }
            catch (Exception ex)
            {
                _Logger.Error(ex, "An unexpected exception");
                ATMessageBox.Show(Application.Current.MainWindow, Properties.Resources.UnexpectedException, MessageBoxButton.OK);
            }
        }

        private void ClearLog_Click(object sender, RoutedEventArgs e)
        {
            // The last false argument is passed to ATMessageBox.Show as is; only an explicit Yes
            // clears the console.
            MessageBoxResult result = ATMessageBox.Show(Application.Current.MainWindow, Properties.Resources.AreYouSureYouWantToClearLog, Properties.Resources.Clear, MessageBoxButton.YesNo, false);
            if (result != MessageBoxResult.Yes) return;
            ClearConsole();
        }

        private void CheckIdentificationResults(List<string> messages, string title)
        {
            // An empty result list leaves any earlier identification data unchanged.
            if (messages.Count == 0)
            {
                _Logger.Warn("No identification results");
                return;
            }
            // Replaces the controller's identification data with one built from the messages, the
            // proxy, the current protocol and the title.
            _OperationsController.IdentificationData = new IdentData(MiddleWareProxy, messages, CurrentProtocol, title);
            if (_Logger.IsDebugEnabled)
            {
                _Logger.Debug("Identification data:" + _OperationsController.IdentificationData.ToShortString());
            }
        }

        private void messageWriter(BritetecInterface.ProgressType a, string message, bool f)
        {
            // Only writes the message to the debug log; the progress type and the flag are not
            // used.
            _Logger.Debug("messagewriter " + message);
        }

        private void OperationPanel_SupportRequest_Click(object sender, RoutedEventArgs e)
        {
            SupportButtonIsIndeterminate = true;
            _Logger.Info("File support request with brand={0}, model={1}, engine={2}, protocol={3}, operation={4}, MW device id: {5}",
                CurrentProtocol.Brand.Name, CurrentProtocol.Model.Name, CurrentProtocol.Engine.Fullname, CurrentProtocol.Method.FullName, _OpName, MiddleWareProxy.DeviceId);
            try
            {
                // The window receives the proxy, this panel, the main window, the protocol, the
                // last operation name, the method's full name and the last failure message; only
                // ArgumentException is caught here.
                SupportRequestWindow supportRequestWindow = new SupportRequestWindow();

                supportRequestWindow.Focus();
                supportRequestWindow.OpenWindow(MiddleWareProxy, this, _MainWindow, CurrentProtocol, _OpName, CurrentProtocol.Method.FullName, _OperationResult);
            }
            catch (ArgumentException argEx)
            {
                _Logger.Error("Unable to file support request: " + argEx.Message);
            }

        }

        /// <summary>
        /// extracts last operation log message
        /// </summary>
        /// <param name="OperationLogMsgs"></param>
        /// <returns></returns>
        private string GetLastOperationLogMsgTextFromLog(List<string> OperationLogMsgs)
        {
            // Scans from the newest message back; each is split on square brackets with empty
            // pieces dropped, and when the third piece is OPERATION the trimmed fourth is
            // returned, so "[a][b][OPERATION][ done ]" gives "done"; no match returns null.
            if (OperationLogMsgs.Count == 0)
            {
                return null;
            }

            for (int i = OperationLogMsgs.Count - 1; i >= 0; i--)
            {
                string[] split = OperationLogMsgs.ElementAt(i).Split(new char[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
                if (split[2].Equals("OPERATION"))
                {
                    return split[3].Trim();
                }
            }
            return null;
        }

        private void Miniature_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // When miniatures are turned off, a failed image load is expected and only logged at
            // info level.
            if (((App)Application.Current).DisableMiniatures)
            {
                _Logger.Info("Miniatures are disabled");
                return;
            }
            _Logger.Error("VIN state changed");
        }

        private void EcuInfoButton_Loaded(object sender, RoutedEventArgs e)
        {
            // Same focus rule as the panel's Loaded handler: focus moves to this button unless the
            // help button already has it.
            if (sender != null && AboutEdgeHelpButton != null)
            {
                if (Keyboard.FocusedElement != null && !Keyboard.FocusedElement.Equals(AboutEdgeHelpButton))
                {
                    Keyboard.Focus(sender as Button);
                }
            }
        }

        private void ShowEcuMissingLocationClick(object sender, RoutedEventArgs e)
        {
            // The telemetry is sent synchronously before the window opens, with the window that
            // contains this panel as its owner.
            MiddleWareProxy.SendTelemetry(CurrentProtocol, "PICTURE", "ECU_LOCATION_UNKNOWN", null, true);
            MissingEcuLocationWindow missingInfoWindow = new MissingEcuLocationWindow(CurrentProtocol);
            missingInfoWindow.OpenWindow(MiddleWareProxy, Window.GetWindow(this));
            missingInfoWindow.Focus();
        }

        /// <summary>
        /// Skipped in development mode; otherwise blocks proxy I/O and shows the app-starting
        /// cursor while a zip of the log is written, and the finally block restores both even when
        /// an exception escapes.
        /// </summary>
        private void AddTelemetry(string operationtype)
        {
            if (((App)Application.Current).DevelopmentMode)
            {
                _Logger.Info("Not submitting statistical operation log, because DEV MODE is enabled.");
                return;
            }
            try
            {
                MiddleWareProxy.IsReady = false;
                this.Cursor = Cursors.AppStarting;

                Directory.CreateDirectory(MainWindow.LogsPathAbsolute);

                // The long name combines time, device id, brand, ECU name, MCU, the lowercase
                // method name and the operation type, passed through FilenameCorrect.
                string filepath = Path.Combine(MainWindow.LogsPathAbsolute, FilenameCorrect(String.Format(TelemetryExportFilenameFormat, DateTime.Now, MiddleWareProxy.DeviceId,
                    CurrentProtocol.Brand, CurrentProtocol.Ecu.Name, CurrentProtocol.Method.Mcu, CurrentProtocol.Method.Name.ToLower(CultureInfo.InvariantCulture), operationtype)));
                try
                {
                    // Only called so that an overlong path throws PathTooLongException here; the
                    // result is discarded.
                    Path.GetFullPath(filepath);
                }
                catch (PathTooLongException)
                {
                    // The short fallback keeps only time, device id, ECU name and operation type,
                    // and the cut is reported through telemetry.
                    filepath = Path.Combine(MainWindow.LogsPathAbsolute, FilenameCorrect(String.Format(TelemetryExportShortFilenameFormat, DateTime.Now, MiddleWareProxy.DeviceId,
                   CurrentProtocol.Ecu.Name, operationtype)));
                    _Logger.Warn("File name is too long, cutting down, new path:" + filepath);
                    MiddleWareProxy.SendTelemetry("Log file name too long, cutting down: " + filepath, null, true);
                }

                //this ensures that the file will be really closed
                try
                {
                    // The archive is disposed before the stream, so the zip directory is written
                    // before the file is closed.
                    using (FileStream fs = new FileStream(filepath, FileMode.Create))
                    {
                        using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Create))
                        {
                            LogExporter gex = new LogExporter(archive, MiddleWareProxy);

                            // Exports run in this order: INI begin, ExportAnything(false), INI
                            // end, the console text, then finalize; null console content is
                            // exported as an empty string.
                            gex.ExportIniBegin();
                            gex.ExportAnything(false);
                            gex.ExportIniEnd();
                            string content = ConsoleContent != null ? ConsoleContent : String.Empty;
                            gex.ExportAnything(content);
                            gex.FinalizeExport();
                        }
                    }
                    if (_Logger.IsDebugEnabled)
                    {
                        _Logger.Debug("Log telemetry exported to {0}", filepath);
                    }
                    // Returns after a successful export; access and IO failures are only logged,
                    // while any other exception passes through the finally block to the caller.
                    return;
                }
                catch (UnauthorizedAccessException e)
                {
                    _Logger.Error(e, "ACCESS DENIED - cannot export log {0}", filepath);
                }
                catch (IOException e)
                {
                    _Logger.Error(e, "LOG EXPORT IO ERROR - cannot log {0}", filepath);
                }
            }
            finally
            {
                MiddleWareProxy.IsReady = true;
                this.Cursor = null;
            }
        }

        private void OperationPanel_VIN_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // An empty VIN is ignored; on a clipboard failure the error is logged, sent as
            // telemetry and shown in a snackbar, and no success message follows.
            if (String.IsNullOrEmpty(VIN)) { return; }
            try
            {
                System.Windows.Clipboard.SetText(VIN); //The clipboard requires COM apartment state set to STA
            }
            catch (Exception ex)
            {
                _Logger.Error("Unable to copy VIN to clipboard: " + ex.Message);
                MiddleWareProxy.SendTelemetryAsync(CurrentProtocol, "MOUSE", "Unable to copy VIN to clipboard: " + ex.Message, null, null, true);
                _MainWindow.SnackbarQueue.Enqueue("Unable to copy VIN to clipboard");
                return;
            }
            _Logger.Debug(String.Format("{0} {1}", VIN, Properties.Resources.SentToClipboard));
            _MainWindow.SnackbarQueue.Enqueue(String.Format("{0} {1}", VIN, Properties.Resources.SentToClipboard));
        }

        private void OperationPanel_SW_ID_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Same flow as the VIN handler, applied to SW_ID.
            if (String.IsNullOrEmpty(SW_ID)) { return; }
            try
            {
                System.Windows.Clipboard.SetText(SW_ID); //The clipboard requires COM apartment state set to STA
            }
            catch (Exception ex)
            {
                _Logger.Error("Unable to copy SW_ID to clipboard: " + ex.Message);
                MiddleWareProxy.SendTelemetryAsync(CurrentProtocol, "MOUSE", "Unable to copy SW_ID to clipboard: " + ex.Message, null, null, true);
                _MainWindow.SnackbarQueue.Enqueue("Unable to copy ECUSW_ID to clipboard");
                return;
            }
            _Logger.Debug(String.Format("{0} {1}", SW_ID, Properties.Resources.SentToClipboard));
            _MainWindow.SnackbarQueue.Enqueue(String.Format("{0} {1}", SW_ID, Properties.Resources.SentToClipboard));
        }
    }
}
