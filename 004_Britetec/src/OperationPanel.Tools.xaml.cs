/*
 * Runs the operation panel's side work around flashing: watching supply voltage, blinking the help
 * button, resetting state when the panel is shown or hidden, saving and exporting logs and
 * identification data, offering special operations, and upgrading the interface firmware after a
 * failed write. OnIsVisibleChanged is the hub: it clears per-session state, starts or stops the
 * blink timer, cancels any running monitor and, for OBD or BOOT voltage sources, starts
 * PoweringSourcesMonitor on a long-running task that polls the interface every 300 ms and pushes
 * readings to the main window. When a write worker finishes with an error,
 * WriteFromBinBackgroundWorkerCompleted takes the newest MESSAGE log line through
 * FindMessageLogInWorker. It passes that line to CheckFirmwareUpgrade, which may flash the
 * interface, and then builds a zipped log archive through SendTelemetry. statusTitle and
 * statusMessage, set there, are later read by the log file name, the support dialog and the export
 * button.
 */
using IniParser;
using IniParser.Model;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Hardware.Exceptions;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Tools;

namespace Britetec
{
    /// <summary>
    ///     Interaction logic for OperationPanel.xaml
    /// </summary>
    public sealed partial class OperationPanel : UserControl, INotifyPropertyChanged
    {
        #region Methods

        #region Power related methods

        /// <summary>
        /// Polls until the token is cancelled or an error ends the loop. Each pass sleeps 300 ms,
        /// also when nothing was read, because the panel is hidden, the interface is not connected
        /// and ready, or the device mode is neither Master nor Slave. Readings are written to
        /// _mainWindow properties from this background thread.
        /// </summary>
        private void PoweringSourcesMonitor(CancellationToken token)
        {
            // Shared fields
            double oldVoltage = _mainWindow.Voltage;
            // Seeded from the main window so that the first poll only writes values that differ
            // from what is already shown.
            uint oldCurrent = _mainWindow.Current;
            bool? oldPowerState = _mainWindow.PowerState;

            if (LOG.IsDebugEnabled) LOG.Debug("PoweringSourcesMonitor started.");
            // Counts consecutive failed polls. Any successful poll sets it back to 0, so only five
            // failures in a row end the monitor.
            int retries = 0;
            while (!token.IsCancellationRequested)
            {
                // The interface flags, the panel's visibility and the protocol's voltage source
                // (IsVisible and CurrentProtocol are dependency properties) are read on the UI
                // thread because this loop runs on a long-running background task.
                string voltageSource = null;
                bool isVisible = false;
                // Dispatcher.Invoke blocks until the UI thread has run the lambda, so
                // voltageSource and isVisible are assigned before they are read below. A null
                // CurrentProtocol leaves voltageSource null, which falls to the default case of
                // the switch.
                bool isInterfaceReady = Dispatcher.Invoke(() =>
                {
                    voltageSource = CurrentProtocol?.Method.VoltageSource;
                    isVisible = IsVisible;
                    return MiddleWareProxy.IsConnected && MiddleWareProxy.IsReady;
                });
                if (LOG.IsTraceEnabled)
                    LOG.Trace("PoweringSourcesMonitor state - interface: {InterfaceState}, panel: {PanelState}.", isInterfaceReady ? "initialized" : "not initialized", isVisible ? "visible" : "hidden");

                if (isInterfaceReady && isVisible)
                {
                    if (MiddleWareProxy.DeviceMode == BritetecInterface.DeviceMode.Master
                        || MiddleWareProxy.DeviceMode == BritetecInterface.DeviceMode.Slave)
                    {
                        if (LOG.IsTraceEnabled) LOG.Trace("CurrentProtocol.VoltageSource: {VoltageSource}", voltageSource);
                        try
                        {
                            // Code within the switch handles three different voltage sources:
                            // Vbat -> vehicle battery voltage is measured - 0.0 - 16.0V, 0A, Off
                            // BootRel -> power and voltage source is via BOOT-REL
                            // anything else -> voltage is not measured - 0.0V, 0A, Off

                            double voltage;
                            uint current = 0;
                            bool powerState = false;
                            switch (voltageSource)
                            {
                                case ATMethod.VOLTAGE_SOURCE_OBD:
                                    // The reading is divided by 1000.0 into volts, e.g. 12500
                                    // becomes 12.5. Current and power state keep 0 and false for
                                    // this source.
                                    voltage = MiddleWareProxy.Interface.GetOBDVoltage() / 1000.0;
                                    break;
                                case ATMethod.VOLTAGE_SOURCE_BOOT:
                                    BritetecInterface.BootVoltageInfo bootVoltage = MiddleWareProxy.Interface.GetBootVoltage();
                                    voltage = bootVoltage.Voltage / 1000.0;
                                    current = bootVoltage.Current;
                                    powerState = bootVoltage.PowerState;
                                    // With no current flowing, a boot voltage under 4 V is shown
                                    // as 0. For example, 3.2 V at current 0 becomes 0, while 3.2 V
                                    // at current 150 stays 3.2.
                                    if (current == 0 && voltage < 4)
                                    {
                                        voltage = 0;
                                    }
                                    break;
                                default:
                                    voltage = 0;
                                    current = 0;
                                    powerState = false;
                                    break;
                            }

                            // value smaller than 0.5 is noise - set to 0
                            if (voltage < 0.5)
                            {
                                voltage = 0.0;
                            }

                            // Update Voltage and Current only, when changed
                            if (voltage != oldVoltage)
                            {
                                // Only changed values are written, so the main window's setters
                                // run just on a change. The comparison is an exact double
                                // comparison.
                                oldVoltage = voltage;
                                _mainWindow.Voltage = voltage;
                            }
                            if (current != oldCurrent)
                            {
                                oldCurrent = current;
                                _mainWindow.Current = current;
                            }
                            // oldPowerState is a bool? that may start as null, and null differs
                            // from false, so the first poll writes false even when the reading is
                            // off.
                            if (powerState != oldPowerState)
                            {
                                oldPowerState = powerState;
                                _mainWindow.PowerState = powerState;
                            }
                            // Reset retries counter
                            retries = 0;
                        }
                        catch (Exception ex)
                        {
                            // MiddleWareProxy or Interface is null, stop the monitor
                            if (MiddleWareProxy == null)
                            {
                                LOG.Warn("PoweringSourcesMonitor: MiddleWareProxy == null.");
                                break;
                            }

                            if (MiddleWareProxy.Interface == null)
                            {
                                LOG.Warn("PoweringSourcesMonitor: MiddleWareProxy.Interface == null.");
                                break;
                            }

                            // If the exception persist, set voltage to zero and stop the monitor
                            if (++retries == 5)
                            {
                                // Reached on the fifth consecutive failure. The full exception is
                                // logged once, and the break leads to the reset code after the
                                // loop.
                                _mainWindow.Voltage = 0.0f;
                                _mainWindow.Current = 0;
                                LOG.Error(ex, "PoweringSourcesMonitor exception when getting voltage {TryCount}.", retries);
                                break;
                            }

                            // Failures one to four only log the message, then the loop sleeps and
                            // tries again.
                            LOG.Error("PoweringSourcesMonitor error when getting voltage {TryCount} -> {Message}.", retries, ex.Message);
                        }
                    }
                }
                if (LOG.IsTraceEnabled) LOG.Trace("PoweringSourcesMonitor going to sleep.");
                Thread.Sleep(300);
            }

            // Runs however the loop ended, by cancellation or by a break, so the main window shows
            // no voltage, no current and an unknown power state.
            _mainWindow.Current = 0;
            _mainWindow.Voltage = 0.0f;
            _mainWindow.PowerState = null;
            if (LOG.IsDebugEnabled) LOG.Debug("PoweringSourcesMonitor stopped.");
        }

        #endregion

        #region Voltage and Current display counter methods

        private void StartDispatcherTimer()
        {
            // Stopping first also puts HelpButton back to its default colours before a new blink
            // cycle starts. The timer is created once and reused, so Tick is subscribed only once.
            StopDispatcherTimer();
            
            if (_timer == null)
            {
                // Each tick toggles the colours, so with 500 ms one full white-and-colour cycle
                // takes one second. DispatcherTimer raises Tick on the dispatcher's thread, so
                // Timer_Tick can touch HelpButton directly.
                _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _timer.Tick += Timer_Tick;
            }
            _timer.Start();
        }
        
        /// <summary>
        /// Resets HelpButton even when no timer exists yet, so OnIsVisibleChanged can call it on
        /// every hide.
        /// </summary>
        private void StopDispatcherTimer()
        {
            // Always reset to default "Unlock" state
            HelpButton.SetResourceReference(BackgroundProperty, "HyperlinkColor");
            HelpButton.Foreground = Brushes.White;
            
            // Stop the timer
            if (_timer != null && _timer.IsEnabled)
            {
                _timer.Stop();
            }
        }

        /// <summary>
        /// Runs on both show and hide. Steps in order: clear session state, add a tile, handle the
        /// blink timer, cancel the old monitor, choose which readings are visible, and start a new
        /// monitor only if voltage or current is shown.
        /// </summary>
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Cleared on show and on hide, so the VIN, SW ID, ordered messages, redo worker and
            // export state of an earlier session do not carry over.
            VIN = string.Empty;
            SW_ID = string.Empty;
            orderedMessages.Clear();
            RedoOperationWorker = null;
            _mainWindow.RedoOperationWorkerButton = string.Empty;
            _mainWindow.ManualRedoOperationButton.IsEnabled = false;
            IsIdentExported = false;
            SaveXMLButton.IsEnabled = false;

            if (IsVisible)
            {
                if (LOG.IsDebugEnabled) LOG.Debug("Adding new operation tile, because panel is visible.");
                // Each time the panel becomes visible, a new tile is put at the top of the recent
                // list, and the list's tiles are laid out again with it first.
                _mainWindow.LatestPreparedVehicles.Insert(0, new ATVehicleTile(CurrentProtocol, MiddleWareProxy));
                _mainWindow.SplashScreen.CreateVehicleTiles();
                LoadMiniature();
                DebugBox.ScrollToEnd();
                IsSendingSupportRequest = false;
                SupportRequestSent = false;
            }

            if (IsVisible)
            {
                // Blinking starts only when the protocol method asks for it. On hide, the else
                // branch also restores the button's default colours.
                if (CurrentProtocol.Method.IsBlinkingHelp)
                {
                    if (LOG.IsDebugEnabled) LOG.Debug("Blink timer started");
                    StartDispatcherTimer();
                }
            }
            else
            {
                StopDispatcherTimer();
            }

            // The previous monitor's token is cancelled and its source disposed. The old loop only
            // notices at its next while check, after its current sleep.
            if (cancelTokenSource != null)
            {
                cancelTokenSource.Cancel();
                cancelTokenSource.Dispose();
                cancelTokenSource = null;
            }
            
            if (IsVisible)
            {
                // The voltage source selects what the main window shows. OBD shows voltage only
                // with PowerState null, BOOT shows voltage and current with PowerState false, and
                // any other source shows nothing.
                switch (CurrentProtocol.Method.VoltageSource)
                {
                    case ATMethod.VOLTAGE_SOURCE_OBD:
                        _mainWindow.IsVoltageVisible = true;
                        _mainWindow.IsCurrentVisible = false;
                        _mainWindow.PowerState = null;
                        break;
                    case ATMethod.VOLTAGE_SOURCE_BOOT:
                        _mainWindow.IsVoltageVisible = true;
                        _mainWindow.IsCurrentVisible = true;
                        _mainWindow.PowerState = false;
                        break;
                    default:
                        _mainWindow.IsVoltageVisible = false;
                        _mainWindow.IsCurrentVisible = false;
                        _mainWindow.PowerState = null;
                        break;
                }
            }
            else
            {
                _mainWindow.IsVoltageVisible = false;
                _mainWindow.IsCurrentVisible = false;
                _mainWindow.PowerState = null;
            }

            // A hidden panel, or a protocol with no measured source, returns here, so no monitor
            // runs after the cancel above.
            if (!_mainWindow.IsVoltageVisible && !_mainWindow.IsCurrentVisible)
            {
                return;
            }
            cancelTokenSource = new CancellationTokenSource();
            // LongRunning gives the loop its own thread, since it blocks in Thread.Sleep. The
            // token is also passed to StartNew, so a cancel before the task starts keeps it from
            // running.
            Task.Factory.StartNew(() => PoweringSourcesMonitor(cancelTokenSource.Token), cancelTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        #endregion

        #region UI event methods

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Puts keyboard focus on HelpButton when the panel loads. The LostFocus handlers below
            // then keep focus on their buttons unless it moves to HelpButton.
            if (HelpButton != null) Keyboard.Focus(HelpButton);
        }

        /// <summary>
        /// Works as a toggle. When IsIdentExported is already set, a click only clears it and
        /// raises PropertyChanged. Otherwise the current identification data is written as an INI
        /// file to DesktopPath and the flag is set.
        /// </summary>
        private void ExportIdentButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (IsIdentExported)
            {
                IsIdentExported = false;
                OnPropertyChanged("IsIdentExported");
                return;
            }
            if (operations.IdentificationData == null)
            {
                LOG.Error("Failed to export identification: Identification data is null.");
                return;
            }
            try
            {
                Directory.CreateDirectory(DesktopPath);
                // The name is the local time as yyyyMMdd.HHmmssfffff followed by brand, model,
                // engine and method names. FileMode.Create overwrites a file that has the same
                // name.
                string filename = Path.Combine(DesktopPath, $"{DateTime.Now:yyyyMMdd.HHmmssfffff} - {CurrentProtocol.Brand.Name} - {CurrentProtocol.Model.Name} - {CurrentProtocol.Engine.Name} - {CurrentProtocol.Method.Name}.ini");
                using (FileStream specFile = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                {
                    StreamIniDataParser parser = new StreamIniDataParser();
                    // Disposing the StreamWriter flushes the INI text and closes the FileStream
                    // before the outer using ends.
                    using (StreamWriter streamWriter = new StreamWriter(specFile)) parser.WriteData(streamWriter, operations.IdentificationData.ToIniData());
                }
                LOG.Error("Identification was exported to: " + filename);
            }
            catch (Exception ex)
            {
                LOG.Error(ex, "Failed to export ident file.");
            }
            // Runs after the try/catch, so telemetry is sent and the flag set whether or not the
            // file was written.
            MiddleWareProxy.SendTelemetryAsync(CurrentProtocol, "Export", operations.IdentificationData.GetIdentRequestString());
            IsIdentExported = true;
            OnPropertyChanged("IsIdentExported");
        }

        #endregion

        #region Write method

        /// <summary>
        /// Completion handler of a write worker: it unlocks the UI, marks the interface ready and
        /// hides progress with -1. Only a run with an error that was not cancelled takes the
        /// failure path; any other run plays the success sound.
        /// </summary>
        private void WriteFromBinBackgroundWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Operation finished - unlock UI
            OperationWorker = null;
            Writing = false;
            Cancelling = false;

            MiddleWareProxy.IsReady = true;
            _mainWindow.ProgressValue = -1;
            AbstractEcuOperationWorker worker = sender as AbstractEcuOperationWorker;
            // statusTitle holds the English name of the last finished operation. GetLogFileName
            // and the support dialog read it later.
            statusTitle = worker.OperationNameEN;

            if (e.Error != null && !e.Cancelled)
            {
                // Failure steps in order: schedule SAM, take the newest MESSAGE line as
                // statusMessage, check it for a firmware upgrade, enable the export button, build
                // the log archive and play the sound. If CheckFirmwareUpgrade throws, the later
                // steps do not run.
                ScheduleSamAfterFailure();
                statusMessage = FindMessageLogInWorker(worker.OperationLogMsgs);
                CheckFirmwareUpgrade(statusMessage);
                // new button to export ident data
                SaveXMLButton.IsEnabled = _mainWindow.IsSupportAvailable;
                SendTelemetry(worker.OperationNameEN);
                if (IsFailureSoundLoaded)
                {
                    // Rewinding to 0 makes a player that has already played start again from the
                    // beginning.
                    FailureSoundPlayer.Position = TimeSpan.FromMilliseconds(0);
                    FailureSoundPlayer.Play();
                }
            }
            else
            {
                if (IsSuccessSoundLoaded)
                {
                    SuccessSoundPlayer.Position = TimeSpan.FromMilliseconds(0);
                    SuccessSoundPlayer.Play();
                }
            }
        }
        #endregion

        #region Powering button

        private void BtnPowering_OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Focus is pulled back to this button unless it moved to HelpButton, or there is no
            // target.
            if (sender == null || HelpButton == null || Keyboard.FocusedElement == null || Keyboard.FocusedElement.Equals(HelpButton))
            {
                return;
            }

            // Focus stays on the button, so keyboard navigation leaves it only for HelpButton.
            Keyboard.Focus(sender as Button);
        }

        #endregion

        #region Log clear button methods

        private void RtbLog_OnScrollChanged(object sender, RoutedEventArgs e)
        {
            // Every scroll change jumps back to the end, so the log keeps showing its newest
            // lines.
            DebugBox.ScrollToEnd();
        }

        private string GetLogFileName()
        {
            // The name is chosen by substrings of statusTitle, tested in order, and the first
            // match wins. For example, "Ecu_Read_users" contains both "Read_users" and "_Read" and
            // gives brand + "_ReadUsers".
            string operationName = statusTitle ?? string.Empty;
            string brand = GetProtocolFileName(CurrentProtocol);
            // An empty VIN adds nothing. Otherwise the VIN without diacritics is appended after an
            // underscore, e.g. "_ABC".
            string regNo = string.IsNullOrEmpty(VIN) ? string.Empty : $"_{RemoveDiacritics(VIN)}";

            if (operationName.IndexOf("Read_users", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                //auly
                return string.Format("{0}_ReadUsers{1}", brand, regNo);
            }
            if (operationName.IndexOf("Special_Tool", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                //stavitec
                return string.Format("{0}_SpecialTool{1}", brand, regNo);
            }
            // "Read_VIN" gives mode CS and any other "_Read" gives RB. With brand "X" and VIN
            // "ABC", "Ecu_Read" becomes "X_RB_ABC".
            if (operationName.IndexOf("_Read", StringComparison.OrdinalIgnoreCase) >= 0 || operationName.IndexOf("Read_VIN", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // file uploaded after reading a binary, new format
                string mode = operationName.IndexOf("Read_VIN", StringComparison.OrdinalIgnoreCase) >= 0 ? "CS" : "RB";

                return string.Format("{0}_{1}{2}", brand, mode, regNo);

            }

            // The fallback holds neither brand nor VIN. Its time uses dots instead of colons,
            // which Windows does not allow in file names.
            return string.Format("Log_{0}", DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss"));
        }

        /// <summary>
        /// Sends telemetry, then shows save dialogs until the user cancels or picks a path short
        /// enough. Only the last block of DebugBox's document is written, as plain text.
        /// </summary>
        private void BtnSaveLog_OnClick(object sender, RoutedEventArgs e)
        {
            LOG.Info("Saving log.");

            try
            {
                // If the button is clicked faster than the main window is loaded,
                // app crashes with: System.NullReferenceException: Object reference not set to an instance of an object.
                // Therefore, as workaround return if the main window variable is null.
                if (_mainWindow == null)
                {
                    LOG.Error("Main window variable is null");
                    return;
                }
                MiddleWareProxy.SendTelemetryAsync(CurrentProtocol, "SaveLog", "N/A");
                SaveFileDialog saveFileDialog = null;
                bool isValidFilePath = false;
                while (!isValidFilePath)
                {
                    // A new dialog is built on each pass, so after a path that is too long the
                    // user starts again from the generated default name.
                    saveFileDialog = new SaveFileDialog
                    {
                        FileName = GetLogFileName() + ".logual",
                        Filter = string.Format("Log files (*.logual)|*.logual|{0}|*.*", Properties.Resources.AllFiles),
                        OverwritePrompt = true
                    };
                    LOG.Info("Showing save file dialog.");
                    // The blur overlay stays visible during the dialog and the too-long message
                    // box. It is hidden on cancel and after a valid path.
                    _mainWindow.blurOverlay.Visibility = Visibility.Visible;
                    bool? result = saveFileDialog.ShowDialog(Application.Current.MainWindow);
                    LOG.Info("Returned save file dialog result {SaveFileDialog}", result);
                    if (result == null || result == false)
                    {
                        _mainWindow.blurOverlay.Visibility = Visibility.Collapsed;
                        return;
                    }

                    // Paths longer than MainWindow.MaxPathLength trigger a message box, and
                    // continue reopens the dialog.
                    if (saveFileDialog.FileName.Length > MainWindow.MaxPathLength)
                    {
                        LOG.Warn("Chosen path is too long! Path length: {Length}", saveFileDialog.FileName.Length);
                        ATMessageBox.Show(Application.Current.MainWindow, Properties.Resources.FilePathTooLongErrorText, Properties.Resources.FilePathTooLongErrorTitle, MessageBoxButton.OK);
                        continue;
                    }
                    isValidFilePath = true;
                    break;
                }

                _mainWindow.blurOverlay.Visibility = Visibility.Collapsed;
                // Only the document's last Block is saved. An empty document gives an empty file,
                // and File.WriteAllText overwrites any existing file.
                TextRange textRange = DebugBox.Document.Blocks.LastBlock is Block lastBlock ? new TextRange(lastBlock.ElementStart, lastBlock.ElementEnd) : null;
                string textData = textRange?.Text ?? string.Empty;
                File.WriteAllText(saveFileDialog.FileName, textData);
            }
            catch (IOException ex)
            {
                // IOException gets its own message. Any other exception gets the generic
                // unexpected-error message.
                LOG.Error(ex, "Cannot save log file.");
                ATMessageBox.Show(Application.Current.MainWindow, Properties.Resources.CannotSaveFileIo, MessageBoxButton.OK);
            }
            catch (Exception ex)
            {
                LOG.Error(ex, "Cannot save log file due to unexpected exception");
                ATMessageBox.Show(Application.Current.MainWindow, Properties.Resources.UnexpectedException, MessageBoxButton.OK);
            } 
        }

        private void BtnClearLog_OnClick(object sender, RoutedEventArgs e)
        {
            // The log is cleared only on an explicit Yes. Any other result leaves it as it is.
            MessageBoxResult result = ATMessageBox.Show(Application.Current.MainWindow, Properties.Resources.AreYouSureYouWantToClearLog, Properties.Resources.Clear, MessageBoxButton.YesNo, false);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }
            ClearDebugBox();
        }

        #region User identification methods

        private void ReadUsers(List<string> operationLogMessage, string operationName)
        {
            // An empty log keeps the existing IdentificationData. Otherwise it is replaced by data
            // built from these lines, which ExportIdentButton_OnClick later writes.
            if (operationLogMessage.Count == 0)
            {
                LOG.Warn("Nothing in working log message.");
                return;
            }

            operations.IdentificationData = new IdentData(MiddleWareProxy, operationLogMessage, CurrentProtocol, operationName);
            if (LOG.IsDebugEnabled) LOG.Debug("Operation log message: " + operations.IdentificationData.GetIdentRequestString());
        }

        private void OperationWorker_WriteProgressChanged(int percent)
        {
            // Subscribed to TransferProgressEvent during firmware flashing. It only logs the
            // percent and does not move ProgressValue.
            LOG.Debug("OperationWorker_WriteProgressChanged: " + percent);
        }

        #endregion

        #region Support button methods

        private void BtnSupport_OnClickAsync(object sender, RoutedEventArgs e)
        {
            // The support dialog gets statusTitle and statusMessage, which are set by the last
            // failed write. Only ArgumentException is caught here; other exceptions propagate.
            SupportButtonIsIndeterminate = true;

            LOG.Info($"User wants support for: {CurrentProtocol.Brand.Name} - {CurrentProtocol.Model.Name} - {CurrentProtocol.Engine.Fullname} - {CurrentProtocol.Method.FullName} - {statusTitle} - {MiddleWareProxy.DeviceId}");
            try
            {
                SupportRequestWindow support = new SupportRequestWindow();
                support.Focus();
                if (support.ShowSupportDialog(MiddleWareProxy, this, _mainWindow, CurrentProtocol, statusTitle, CurrentProtocol.Method.FullName, statusMessage))
                {
                    support.DialogResult.GetValueOrDefault();
                }
            }
            catch (ArgumentException exception)
            {
                LOG.Error("Reopening operation failed: " + exception.Message);
            }
        }

        #endregion

        #region Operation button methods

        private string FindMessageLogInWorker(List<string> operationLogMessage)
        {
            if (operationLogMessage.Count == 0)
            {
                return null;
            }
            for (int i = operationLogMessage.Count - 1; i >= 0; --i)
            {
                // Example: "[12:00:01] MESSAGE Bad checksum" splits into "12:00:01" and " MESSAGE
                // Bad checksum", giving "Bad checksum". A message text containing a bracket is cut
                // at it: "[t] MESSAGE a[b]" gives "a".
                string[] strings = operationLogMessage.ElementAt(i).Split(new[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
                // Each entry reads "[time] TYPE message", as AbstractOperationWorker.AddMsgToLog
                // writes it. The scan runs from the newest entry back, so the last MESSAGE entry
                // wins, and null comes back when there is none.
                if (strings.Length > 1 && strings[1].StartsWith(" MESSAGE ", StringComparison.Ordinal))
                {
                    return strings[1].Substring(" MESSAGE ".Length).Trim();
                }
            }
            return null;
        }
        #endregion

        #endregion

        private void StreamMiniature_OnMediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // With miniatures disabled, a media failure is expected and only logged at Info level.
            if (((Application.Current) as App).DisableMiniatures)
            {
                LOG.Info("Stream miniatures are disabled.");
                return;
            }

            LOG.Error("Stream miniature event subscription");
        }

        private void BtnSpecialOperations_OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Same focus rule as BtnPowering_OnLostFocus: focus returns to this button unless it
            // moved to HelpButton.
            if (sender == null || HelpButton == null || Keyboard.FocusedElement == null || Keyboard.FocusedElement.Equals(HelpButton))
            {
                return;
            }

            Keyboard.Focus(sender as Button);
        }

        private void BtnSpecialOperations_Click(object sender, RoutedEventArgs args)
        {
            // Marker matching in OfferOperations uses string.Contains, which is ordinal and
            // case-sensitive, so only keys containing "Special" exactly are listed.
            OfferOperations("Special", "special operations");
        }

        /// <summary>
        /// The special operations' dialog (and ECU info's): the protocol's operations whose key
        /// contains <paramref name="marker"/>; the chosen one runs through PerformSpecialOperation.
        /// </summary>
        private void OfferOperations(string marker, string name)
        {
            // Clears keyboard focus, so the LostFocus handlers do not pull focus back while the
            // dialog is open.
            Keyboard.Focus(null);
            LOG.Info("Opening " + name + ".");
            // Resets export and support state and disables the export button before the checks
            // below, so this also happens when the method returns early.
            IsIdentExported = false;
            SupportRequestSent = false;
            SaveXMLButton.IsEnabled = false;

            if (operations == null)
            {
                LOG.Error("Opening " + name + " failed - operations variable was null - this method should not be called");
                return;
            }

            // When the battery check fails, no dialog opens.
            if (!_batteryManager.CheckBatteryVoltage(MiddleWareProxy))
            {
                return;
            }

            ActionDialog actionDialog = new ActionDialog();
            // Only keys containing the marker are offered. The key is captured in each loop
            // iteration, so each action runs its own operation.
            foreach (string operationKey in CurrentProtocol.Method.Operations.Keys)
            {
                if (operationKey.Contains(marker))
                {
                    // The operation key is passed as the first three arguments, together with the
                    // matching operation and the protocol.
                    ATProtocolAction action = new ATProtocolAction(operationKey, operationKey, operationKey, CurrentProtocol.Method.Operations[operationKey], CurrentProtocol);
                    action.AddActionPerformHandler(delegate { PerformSpecialOperation(operationKey); });
                    actionDialog.AddAction(action);
                }
            }
            // Title and action text are always SpecialOpsWindowTitle, whatever name was passed.
            actionDialog.Title = Properties.Resources.SpecialOpsWindowTitle;
            actionDialog.ActionText = Properties.Resources.SpecialOpsWindowTitle;
            actionDialog.Owner = Window.GetWindow(this);
            // A null selection performs nothing.
            actionDialog.GetSelection(MiddleWareProxy, Application.Current.MainWindow)?.Perform();
        }

        private void BtnMissingEcuLocation_OnClick(object sender, RoutedEventArgs e)
        {
            // Uses the synchronous SendTelemetry before the window is shown, unlike the Async
            // calls elsewhere in this class.
            MiddleWareProxy.SendTelemetry(CurrentProtocol, "MissingEcuLocation", "N/A");
            MissingEcuLocationWindow missingEcuLocationWindow = new MissingEcuLocationWindow(CurrentProtocol);
            missingEcuLocationWindow.ShowWindow(MiddleWareProxy, Window.GetWindow(this));
            missingEcuLocationWindow.Focus();
        }

        /// <summary>
        /// Builds a zip of logs in MainWindow.TempAutotunerDirectory and does nothing in
        /// development mode. For the whole run the interface is marked not ready and the
        /// AppStarting cursor is shown. The finally block restores both, even when an exception
        /// propagates.
        /// </summary>
        private void SendTelemetry(string operationName)
        {
            if (((Application.Current) as App).DevelopmentMode)
            {
                LOG.Info("Development mode - operation log archive is not created.");
                return;
            }

            try
            {
                MiddleWareProxy.IsReady = false;
                Cursor = Cursors.AppStarting;
                Directory.CreateDirectory(MainWindow.TempAutotunerDirectory);
                // Name parts: local time, device id, brand, ECU, MCU, lowercased method name and
                // operation name, with diacritics removed from all of them.
                string archivePath = Path.Combine(MainWindow.TempAutotunerDirectory, RemoveDiacritics(string.Format("{0:yyyyMMdd-HHmmss}_{1}_{2}_{3}_{4}_{5}_{6}.zip", DateTime.Now, MiddleWareProxy.DeviceId, CurrentProtocol.Brand, CurrentProtocol.Ecu.Name, CurrentProtocol.Method.Mcu, CurrentProtocol.Method.Name.ToLower(CultureInfo.InvariantCulture), operationName)));
                try
                {
                    // GetFullPath serves as a length probe. On PathTooLongException the name drops
                    // brand, MCU and method and is reported through telemetry.
                    Path.GetFullPath(archivePath);
                }
                catch (PathTooLongException)
                {
                    archivePath = Path.Combine(MainWindow.TempAutotunerDirectory, RemoveDiacritics(string.Format("{0:yyyyMMdd-HHmmss}_{1}_{2}_{3}.zip", DateTime.Now, MiddleWareProxy.DeviceId, CurrentProtocol.Ecu.Name, operationName)));
                    LOG.Warn("Operation log archive path too long, using shortened path: " + archivePath);
                    MiddleWareProxy.SendTelemetry("Operation log archive path shortened: " + archivePath);
                }

                try
                {
                    // FileMode.Create overwrites. The ZipArchive is disposed before the
                    // FileStream, so the archive is completed before the file closes.
                    using (FileStream archiveFile = new FileStream(archivePath, FileMode.Create))
                    using (ZipArchive archive = new ZipArchive(archiveFile, ZipArchiveMode.Create))
                    {
                        LogExporter exporter = new LogExporter(archive, MiddleWareProxy);
                        exporter.ExportActiveLogFiles();
                        exporter.ExportCANHistory(false);
                        exporter.ExportLiveProcessLogs();
                        // A null ConsoleContent is added as an empty report.
                        string consoleContent = ConsoleContent ?? string.Empty;
                        exporter.AddActiveErrorReport(consoleContent);
                        exporter.ExportProcessLogsFromLogCarouselAndErrs();
                    }
                    if (LOG.IsDebugEnabled) LOG.Debug("Operation log archive created: {Path}", archivePath);
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Only UnauthorizedAccessException and IOException are logged here. Other
                    // exceptions pass through the outer finally and propagate.
                    LOG.Error(ex, "Access denied when creating operation log archive {Path}.", archivePath);
                }
                catch (IOException ex)
                {
                    LOG.Error(ex, "Cannot create operation log archive {Path}.", archivePath);
                }
            }
            finally
            {
                MiddleWareProxy.IsReady = true;
                Cursor = null;
            }
        }

        private void Vin_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // An empty VIN does nothing, so there is no clipboard call and no snackbar.
            if (string.IsNullOrEmpty(VIN))
            {
                return;
            }
            try
            {
                // Clipboard.SetText throws when the clipboard cannot be opened. The catch logs the
                // error, sends telemetry and shows a failure snackbar, and return skips the
                // success snackbar.
                Clipboard.SetText(VIN);
            }
            catch (Exception ex)
            {
                LOG.Error("Copying VIN to clipboard failed: " + ex.Message);
                MiddleWareProxy.SendTelemetryAsync(CurrentProtocol, "CopyVin", "Copying VIN to clipboard failed: " + ex.Message);
                _mainWindow.SnackbarQueue.Enqueue("Copying to clipboard failed.");
                return;
            }
            LOG.Debug(string.Format("{0} {1}", VIN, Properties.Resources.SentToClipboard));
            _mainWindow.SnackbarQueue.Enqueue(string.Format("{0} {1}", VIN, Properties.Resources.SentToClipboard));
        }

        private void SwId_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Same flow as Vin_OnMouseDown. The success snackbar shows the SW ID without the "SW
            // ID" prefix that the log line has.
            if (string.IsNullOrEmpty(SW_ID))
            {
                return;
            }
            try
            {
                Clipboard.SetText(SW_ID);
            }
            catch (Exception ex)
            {
                LOG.Error("Copying SW ID to clipboard failed: " + ex.Message);
                MiddleWareProxy.SendTelemetryAsync(CurrentProtocol, "CopySwId", "Copying SW ID to clipboard failed: " + ex.Message);
                _mainWindow.SnackbarQueue.Enqueue("Copying to clipboard failed.");
                return;
            }
            LOG.Debug(string.Format("SW ID {0} {1}", SW_ID, Properties.Resources.SentToClipboard));
            _mainWindow.SnackbarQueue.Enqueue(string.Format("{0} {1}", SW_ID, Properties.Resources.SentToClipboard));
        }

        private void CheckFirmwareUpgrade(string message)
        {
            string upgradeMarker = "FIRMWARE_UPGRADE_NEEDED";
            // Acts only when the message contains FIRMWARE_UPGRADE_NEEDED. For any other message,
            // or a null or empty one, nothing happens.
            if (string.IsNullOrEmpty(message) || !message.Contains(upgradeMarker))
            {
                return;
            }

            // The user sees the notice before any version is fetched. Its result is checked only
            // after the target versions are chosen.
            MessageBoxResult result = ATMessageBox.Show(Dispatcher, Properties.Resources.UpgradeFirmwareNeededDescription, Properties.Resources.UpgradeFirmwareNeeded, MessageBoxButton.OK);
            ATHardwareVersion latestVersion;
            try
            {
                // Failure to fetch the latest version, or a null current version, ends in
                // UnlockFatalException.
                latestVersion = MiddleWareProxy.GetLatestHardwareVersion();
            }
            catch (Exception ex)
            {
                LOG.Fatal(ex, "Latest hardware version could not be retrieved.");
                throw new UnlockFatalException(Properties.Resources.LatestFirmwareCouldNotBeRetrieved);
            }

            ATHardwareVersion currentVersion = MiddleWareProxy.GetHardwareVersion();
            if (currentVersion == null)
            {
                LOG.Fatal("Interface did not return its hardware version.");
                throw new UnlockFatalException(Properties.Resources.InterfaceNotResponding);
            }

            if (LOG.IsDebugEnabled)
            {
                LOG.Debug("Current hardware version: {Version}", currentVersion.ToString());
                LOG.Debug("Latest hardware version: {Version}", latestVersion.ToString());
            }

            // Equal versions need no upgrade.
            if (latestVersion.Equals(currentVersion))
            {
                return;
            }

            LOG.Info("Interface firmware is not up to date.");
            ATHardwareVersionPart bootloaderVersion;
            // A latest part of 0.0.0 is replaced by the current part, so that part counts as up to
            // date and is not downloaded. Example: latest bootloader 0.0.0 and firmware 2.1.0
            // against current 1.4.0 and 2.0.0 flash only the firmware.
            if (latestVersion.BootloaderVersion.Equals(new ATVersion(0, 0, 0)))
            {
                bootloaderVersion = currentVersion.BootloaderVersion;
            }
            else
            {
                bootloaderVersion = latestVersion.BootloaderVersion;
            }
            ATHardwareVersionPart firmwareVersion;
            if (latestVersion.FirmwareVersion.Equals(new ATVersion(0, 0, 0)))
            {
                firmwareVersion = currentVersion.FirmwareVersion;
            }
            else
            {
                firmwareVersion = latestVersion.FirmwareVersion;
            }

            if (result != MessageBoxResult.OK)
            {
                LOG.Info("User declined the firmware upgrade.");
                // Declining is accepted only when the device mode is None. In any other mode it is
                // fatal.
                if (MiddleWareProxy.DeviceMode != BritetecInterface.DeviceMode.None)
                {
                    LOG.Fatal("Firmware upgrade declined, interface cannot continue.");
                    throw new UnlockFatalException();
                }
                LOG.Info("Firmware upgrade declined, continuing.");
                return;
            }

            // Files go to an InterfaceUpgrade folder under the temp path, named by version, e.g.
            // "firmware_" + version + ".bin".
            string upgradeDirectory = Path.Combine(Path.GetTempPath(), "InterfaceUpgrade");
            Directory.CreateDirectory(upgradeDirectory);
            string bootloaderFile = null;
            string firmwareFile = null;

            if (!bootloaderVersion.Equals(currentVersion.BootloaderVersion))
            {
                LOG.Info("Bootloader upgrade is needed.");
                bootloaderFile = Path.Combine(upgradeDirectory, string.Format("bootloader_{0}.bin", bootloaderVersion));
                // The download dialog runs on the UI thread through Dispatcher.Invoke. A download
                // that does not finish is fatal.
                if (!Dispatcher.Invoke(() => DownloadBootloader(bootloaderFile)))
                {
                    LOG.Fatal("Bootloader could not be downloaded.");
                    throw new UnlockFatalException();
                }
            }

            if (!firmwareVersion.Equals(currentVersion.FirmwareVersion))
            {
                LOG.Info("Firmware upgrade is needed.");
                firmwareFile = Path.Combine(upgradeDirectory, string.Format("firmware_{0}.bin", firmwareVersion));
                if (!Dispatcher.Invoke(() => DownloadFirmware(firmwareFile)))
                {
                    LOG.Fatal("Firmware could not be downloaded.");
                    throw new UnlockFatalException();
                }
            }

            // Both stay null when each chosen part equals the current one, and then nothing is
            // flashed.
            if (bootloaderFile == null && firmwareFile == null)
            {
                return;
            }

            // Flashing order: switch to bootloader mode, subscribe to progress, write the
            // bootloader to block 0, write the firmware to block 1, reset the interface, show
            // success.
            _mainWindow.ProgressValue = 0;
            if (LOG.IsDebugEnabled) LOG.Debug("Starting interface upgrade.");
            try
            {
                if (LOG.IsDebugEnabled) LOG.Debug("Switching interface to bootloader mode.");
                MiddleWareProxy.BootloaderMode();
                MiddleWareProxy.Interface.TransferProgressEvent += OperationWorker_WriteProgressChanged;

                if (bootloaderFile != null)
                {
                    _mainWindow.ProgressValue = 0;
                    if (LOG.IsDebugEnabled) LOG.Debug("Flashing bootloader.");
                    LOG.Info("Upgrading bootloader from {OldVersion} to {NewVersion}.", currentVersion.BootloaderVersion, bootloaderVersion);
                    MiddleWareProxy.Interface.FlashBlock(0, File.ReadAllBytes(bootloaderFile));
                    if (LOG.IsDebugEnabled) LOG.Debug("Flashing finished.");
                    LOG.Info("Bootloader upgraded to {Version}.", bootloaderVersion);
                }

                if (firmwareFile != null)
                {
                    _mainWindow.ProgressValue = 0;
                    if (LOG.IsDebugEnabled) LOG.Debug("Flashing firmware.");
                    LOG.Info("Upgrading firmware from {OldVersion} to {NewVersion}.", currentVersion.FirmwareVersion, firmwareVersion);
                    MiddleWareProxy.Interface.FlashBlock(1, File.ReadAllBytes(firmwareFile));
                    LOG.Info("Firmware upgraded to {Version}.", firmwareVersion);
                }

                if (LOG.IsDebugEnabled) LOG.Debug("Flashing finished.");
                MiddleWareProxy.Reset();
                ATMessageBox.Show(Dispatcher, Properties.Resources.SuccessfulUpgrade, MessageBoxButton.OK);
            }
            catch (InterfaceCommandException ex)
            {
                // InterfaceCommandException is caught first, so its message also carries the
                // command and code. Other interface errors are prefixed with InterfaceError.
                throw new UnlockException(string.Format("{0} (command: {1}, code: {2})", ex.Message, ex.Command, ex.Code));
            }
            catch (InterfaceException ex)
            {
                throw new UnlockException(string.Format("{0}: {1}", Properties.Resources.InterfaceError, ex.Message));
            }
            finally
            {
                // After a download, both files are deleted on every path out of the try. A failed
                // delete is only logged.
                if (bootloaderFile != null)
                {
                    try
                    {
                        File.Delete(bootloaderFile);
                    }
                    catch (Exception ex)
                    {
                        LOG.Error(ex, "Cannot delete upgrade file {File}.", bootloaderFile);
                    }
                }
                if (firmwareFile != null)
                {
                    try
                    {
                        File.Delete(firmwareFile);
                    }
                    catch (Exception ex)
                    {
                        LOG.Error(ex, "Cannot delete upgrade file {File}.", firmwareFile);
                    }
                }
                // The handler is removed only if Interface still exists. ProgressValue -1 hides
                // progress again.
                if (MiddleWareProxy.Interface != null)
                {
                    MiddleWareProxy.Interface.TransferProgressEvent -= OperationWorker_WriteProgressChanged;
                }
                _mainWindow.ProgressValue = -1;
            }
        }

        /// <summary>
        /// Once the support schedule is fetched, the export button follows whether support is
        /// available.
        /// </summary>
        private void OnSamScheduled()
        {
            // Posted through the dispatcher, so the button is set on the UI thread whichever
            // thread runs the callback.
            ATTools.InvokeOnDispatcher(Dispatcher, () => SaveXMLButton.IsEnabled = _mainWindow.IsSupportAvailable);
        }

        private bool DownloadBootloader(string file) => DownloadToFile(MiddleWareProxy.GetLatestBootloaderUri(), file);

        private bool DownloadFirmware(string file) => DownloadToFile(MiddleWareProxy.GetLatestFirmwareUri(), file);

        private bool DownloadToFile(Uri uri, string file)
        {
            // Modal download dialog owned by the panel's window. The result is its
            // DownloadFinished flag.
            var dialog = new DownloadDialog(Window.GetWindow(this), uri, file, Path.GetFileName(file));
            dialog.ShowDialog();
            return dialog.DownloadFinished;
        }

        /// <summary>
        /// Blinks the help button: white and the theme's colour in turn.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            // Reference comparison against Brushes.White, which only the else branch sets. After
            // StopDispatcherTimer the background is a resource brush, so the first tick turns the
            // button white.
            if (HelpButton.Background == Brushes.White)
            {
                HelpButton.SetResourceReference(BackgroundProperty, "PrimaryHueMidBrush");
                HelpButton.Foreground = Brushes.White;
            }
            else
            {
                HelpButton.Background = Brushes.White;
                HelpButton.SetResourceReference(ForegroundProperty, "PrimaryHueMidBrush");
            }
        }

        private void ScheduleSamAfterFailure()
        {
            // Returns early without a main window or SAM proxy.
            if (_mainWindow == null || _mainWindow.SamProxy == null)
            {
                return;
            }
            // A fetch is requested only while SAM uses its default schedule. OnSamScheduled then
            // updates the export button.
            if (_mainWindow.SamProxy.IsUsingDefaultSchedule)
            {
                LOG.Info("SAM uses the default schedule, scheduling it after the failed operation.");
                Action callback = OnSamScheduled;
                _mainWindow.SamProxy.TryFetchSchedule(3, callback);
            }
        }

        #endregion
    }
}
