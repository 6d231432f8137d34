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

        private void PoweringSourcesMonitor(CancellationToken token)
        {
            // Shared fields
            double oldVoltage = MainWindow.Voltage;
            uint oldCurrent = MainWindow.Current;
            bool? oldPowerState = MainWindow.PowerState;

            if (Logger.IsDebugEnabled) Logger.Debug("PoweringSourcesMonitor started.");
            int retries = 0;
            while (!token.IsCancellationRequested)
            {
                // The interface flags are read on the UI thread because this loop runs on a
                // long-running background task.
                bool isInterfaceReady = Dispatcher.Invoke(() => MainWindow.IsComInitialized && !MainWindow.IsProgrammingMode);
                if (Logger.IsTraceEnabled)
                    Logger.Trace("PoweringSourcesMonitor state - interface: {InterfaceState}, panel: {PanelState}.", isInterfaceReady ? "initialized" : "not initialized", IsVisible ? "visible" : "hidden");

                // When the interface is busy or the panel is hidden, the loop only sleeps. The
                // last shown values stay as they were, and the retry count is neither reset nor
                // increased.
                if (isInterfaceReady && IsVisible)
                {
                    if (MiddleWareProxy.DeviceMode == AutotunerInterface.DeviceMode.Service
                        || MiddleWareProxy.DeviceMode == AutotunerInterface.DeviceMode.Normal)
                    {
                        if (Logger.IsTraceEnabled) Logger.Trace("CurrentProtocol.VoltageSource: {VoltageSource}", CurrentProtocol?.Method.VoltageSource);
                        try
                        {
                            // Code within the switch handles three different voltage sources:
                            // Vbat -> vehicle battery voltage is measured - 0.0 - 16.0V, 0A, Off
                            // BootRel -> power and voltage source is via BOOT-REL
                            // anything else -> voltage is not measured - 0.0V, 0A, Off

                            double voltage;
                            uint current = 0;
                            bool powerState = false;
                            switch (CurrentProtocol?.Method.VoltageSource)
                            {
                                case "Vbat":
                                    // The OBD reading is in millivolts, so a value of 12600
                                    // becomes 12.6 V.
                                    voltage = MiddleWareProxy.Interface.GetOBDVoltage() / 1000.0;
                                    break;
                                case "BootRel":
                                    AutotunerInterface.BootVoltageInfo bootVoltage = MiddleWareProxy.Interface.GetBootVoltage();
                                    voltage = bootVoltage.Voltage / 1000.0;
                                    current = bootVoltage.Current;
                                    powerState = bootVoltage.PowerState;
                                    // With no current flowing, a BOOT-REL reading under 4 V is
                                    // treated as no supply, so 3.2 V at 0 A shows as 0 V. Any
                                    // current at all keeps the reading as it is.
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
                                oldVoltage = voltage;
                                MainWindow.Voltage = voltage;
                            }
                            if (current != oldCurrent)
                            {
                                oldCurrent = current;
                                MainWindow.Current = current;
                            }
                            if (powerState != oldPowerState)
                            {
                                oldPowerState = powerState;
                                MainWindow.PowerState = powerState;
                            }
                            // Reset retries counter
                            retries = 0;
                        }
                        catch (Exception ex)
                        {
                            // MiddleWareProxy or Interface is null, stop the monitor
                            if (MiddleWareProxy == null)
                            {
                                Logger.Warn("PoweringSourcesMonitor: MiddleWareProxy == null.");
                                break;
                            }

                            if (MiddleWareProxy.Interface == null)
                            {
                                Logger.Warn("PoweringSourcesMonitor: MiddleWareProxy.Interface == null.");
                                break;
                            }

                            // If the exception persist, set voltage to zero and stop the monitor
                            if (++retries == 5)
                            {
                                MainWindow.Voltage = 0.0f;
                                MainWindow.Current = 0;
                                Logger.Error(ex, "PoweringSourcesMonitor exception when getting voltage {TryCount}.", retries);
                                break;
                            }

                            Logger.Error("PoweringSourcesMonitor error when getting voltage {TryCount} -> {Message}.", retries, ex.Message);
                        }
                    }
                }
                if (Logger.IsTraceEnabled) Logger.Trace("PoweringSourcesMonitor going to sleep.");
                // The 300 ms sleep is the polling period. Cancellation is only seen after it ends,
                // so the monitor can run up to about 300 ms past Cancel.
                Thread.Sleep(300);
            }

            // These run on every exit path: cancellation, a missing proxy or interface, and the
            // fifth failure. The display never keeps a stale reading after the monitor stops.
            MainWindow.Current = 0;
            MainWindow.Voltage = 0.0f;
            MainWindow.PowerState = null;
            if (Logger.IsDebugEnabled) Logger.Debug("PoweringSourcesMonitor stopped.");
        }

        #endregion

        #region Voltage and Current display counter methods

        private void StartDispatcherTimer()
        {
            // Stopping first also puts BtnWrite back to its default colours before a new blink
            // cycle starts. The timer is created once and reused, so Tick is subscribed only once.
            StopDispatcherTimer();
            
            if (_timer == null)
            {
                _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _timer.Tick += Timer_Tick;
            }
            _timer.Start();
        }
        
        /// <summary>
        /// This is called both when stopping the blink and when starting it, so the button never
        /// stays in a half-blinked colour.
        /// </summary>
        private void StopDispatcherTimer()
        {
            // Always reset to default "Unlock" state
            BtnWrite.SetResourceReference(BackgroundProperty, "HyperlinkColor");
            BtnWrite.Foreground = Brushes.White;
            
            // Stop the timer
            if (_timer != null && _timer.IsEnabled)
            {
                _timer.Stop();
            }
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Identifiers, redo state and export state are cleared on every visibility change, in
            // both directions, so a new operation never shows data from the previous one.
            VIN = string.Empty;
            SW_ID = string.Empty;
            _dictionary.Clear();
            RedoOperationWorker = null;
            MainWindow.RedoOperationWorkerButton = string.Empty;
            MainWindow.BtnRedo.IsEnabled = false;
            IsIdentExported = false;
            BtnExport.IsEnabled = false;

            if (IsVisible)
            {
                if (Logger.IsDebugEnabled) Logger.Debug("Adding new operation tile, because panel is visible.");
                // Each time the panel becomes visible, a new tile is put at the top of the recent
                // list, and the list is scrolled to it.
                MainWindow.LatestPreparedVehicles.Insert(0, new ATVehicleTile(CurrentProtocol, MiddleWareProxy));
                MainWindow.LatestPreparedListBox.ScrollToHome();
                RtbConsole.ScrollToEnd();
                IsSendingSupportRequest = false;
                SupportRequestSent = false;
            }

            if (IsVisible)
            {
                if (CurrentProtocol.Method.IsBlinkingHelp)
                {
                    if (Logger.IsDebugEnabled) Logger.Debug("Blink timer started");
                    StartDispatcherTimer();
                }
            }
            else
            {
                StopDispatcherTimer();
            }

            // The old monitor is cancelled before the new one starts, so at most one
            // PoweringSourcesMonitor is polling the interface at a time.
            if (_poweringTokenSource != null)
            {
                _poweringTokenSource.Cancel();
                _poweringTokenSource.Dispose();
                _poweringTokenSource = null;
            }
            
            if (IsVisible)
            {
                switch (CurrentProtocol.Method.VoltageSource)
                {
                    case "Vbat":
                        MainWindow.IsVoltageVisible = true;
                        MainWindow.IsCurrentVisible = false;
                        MainWindow.PowerState = null;
                        break;
                    case "BootRel":
                        MainWindow.IsVoltageVisible = true;
                        MainWindow.IsCurrentVisible = true;
                        MainWindow.PowerState = false;
                        break;
                    default:
                        MainWindow.IsVoltageVisible = false;
                        MainWindow.IsCurrentVisible = false;
                        MainWindow.PowerState = null;
                        break;
                }
            }
            else
            {
                MainWindow.IsVoltageVisible = false;
                MainWindow.IsCurrentVisible = false;
                MainWindow.PowerState = null;
            }

            // No monitor is started when nothing is displayed, including when the panel is hidden,
            // because every hidden path clears both flags.
            if (!MainWindow.IsVoltageVisible && !MainWindow.IsCurrentVisible)
            {
                return;
            }
            _poweringTokenSource = new CancellationTokenSource();
            // The lambda reads the field rather than a captured local. It relies on the field not
            // being replaced before the task starts.
            Task.Factory.StartNew(() => PoweringSourcesMonitor(_poweringTokenSource.Token), _poweringTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        #endregion

        #region UI event methods

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (BtnWrite != null) Keyboard.Focus(BtnWrite);
        }

        private void ExportIdentButton_OnClick(object sender, RoutedEventArgs e)
        {
            // A second click only resets the exported flag, so the button acts as a toggle.
            if (IsIdentExported)
            {
                IsIdentExported = false;
                _propertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsIdentExported"));
                return;
            }
            // If there is no identification data, nothing is written and no telemetry is sent.
            // Without this check, the telemetry call further down would dereference null.
            if (_operations.IdentificationData == null)
            {
                Logger.Error("Failed to export identification: Identification data is null.");
                return;
            }
            try
            {
                Directory.CreateDirectory(LogualIdentExport);
                // The timestamp in the name goes down to fractions of a second, so repeated
                // exports of the same protocol do not overwrite each other.
                string filename = Path.Combine(LogualIdentExport, $"{DateTime.Now:yyyyMMdd.HHmmssfffff} - {CurrentProtocol.Brand.Name} - {CurrentProtocol.Model.Name} - {CurrentProtocol.Engine.Name} - {CurrentProtocol.Method.Name}.ini");
                using (FileStream specFile = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                {
                    StreamIniDataParser parser = new StreamIniDataParser();
                    using (StreamWriter streamWriter = new StreamWriter(specFile)) parser.WriteData(streamWriter, _operations.IdentificationData.GetKeyData());
                }
                Logger.Error("Identification was exported to: " + filename);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to export ident file.");
            }
            // Telemetry and the exported flag are set even when writing the file failed, because
            // the catch block only logs the error.
            MiddleWareProxy.SendTelemetryAsync(CurrentProtocol, "Export", _operations.IdentificationData.CreateSupportRequest());
            IsIdentExported = true;
            _propertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsIdentExported"));
        }

        #endregion

        #region Write method

        private void WriteFromBinBackgroundWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Operation finished - unlock UI
            OperationWorker = null;
            Writing = false;
            Cancelling = false;

            MiddleWareProxy.IsReady = true;
            MainWindow.ProgressValue = -1;
            AbstractEcuOperationWorker worker = sender as AbstractEcuOperationWorker;
            // The name is saved so that GetLogFileName and the support request can use it after
            // the worker is released.
            _operationName = worker.OperationNameEN;

            // A cancelled run counts as success here, so it plays the success sound and creates no
            // log archive.
            if (e.Error != null && !e.Cancelled)
            {
                ScheduleSamAfterFailure();
                _operationLogMsg = FindMessageLogInWorker(worker.OperationLogMsgs);
                // new button to export ident data
                BtnExport.IsEnabled = MainWindow.IsSupportAvailable;
                SendTelemetry(worker.OperationNameEN);
                if (IsFailureSoundLoaded)
                {
                    // The player is rewound first, so a repeat play starts from the beginning
                    // rather than from where the last play ended.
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
            // Focus is pulled back to this button unless it moved to BtnWrite, or there is no
            // target.
            if (sender == null || BtnWrite == null || Keyboard.FocusedElement == null || Keyboard.FocusedElement.Equals(BtnWrite))
            {
                return;
            }

            // Focus stays on the button, so keyboard navigation leaves it only for BtnWrite.
            Keyboard.Focus(sender as Button);
        }

        #endregion

        #region Log clear button methods

        private void RtbLog_OnScrollChanged(object sender, RoutedEventArgs e)
        {
            RtbConsole.ScrollToEnd();
        }

        private string GetLogFileName()
        {
            string operationName = _operationName ?? string.Empty;
            // brand is built from the protocol object itself, not from its Brand name.
            string brand = ReplaceForbiddenChars(CurrentProtocol);
            string regNo = string.IsNullOrEmpty(VIN) ? string.Empty : $"_{ReplaceForbiddenChars(VIN)}";

            // The order of these checks matters. Names containing "Read_users" or "Special_Tool"
            // would also match the more general "_Read" test below.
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
            if (operationName.IndexOf("_Read", StringComparison.OrdinalIgnoreCase) >= 0 || operationName.IndexOf("Read_VIN", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // file uploaded after reading a binary, new format
                string mode = operationName.IndexOf("Read_VIN", StringComparison.OrdinalIgnoreCase) >= 0 ? "CS" : "RB";

                return string.Format("{0}_{1}{2}", brand, mode, regNo);

            }

            // Any other operation, or no operation at all, falls back to a timestamped name with
            // no VIN.
            return string.Format("Log_{0}", DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss"));
        }

        private void BtnSaveLog_OnClick(object sender, RoutedEventArgs e)
        {
            Logger.Info("Saving log.");

            try
            {
                // If the button is clicked faster than the main window is loaded,
                // app crashes with: System.NullReferenceException: Object reference not set to an instance of an object.
                // Therefore, as workaround return if the main window variable is null.
                if (MainWindow == null)
                {
                    Logger.Error("Main window variable is null");
                    return;
                }
                MiddleWareProxy.SendTelemetryAsync(CurrentProtocol, "SaveLog", "N/A");
                SaveFileDialog saveFileDialog = null;
                bool isValidFilePath = false;
                // The dialog opens again after a path that is too long, until the user picks a
                // short enough path or cancels.
                while (!isValidFilePath)
                {
                    saveFileDialog = new SaveFileDialog
                    {
                        FileName = GetLogFileName() + ".logual",
                        Filter = string.Format("Log files (*.logual)|*.logual|{0}|*.*", Properties.Resources.AllFiles),
                        OverwritePrompt = true
                    };
                    Logger.Info("Showing save file dialog.");
                    // The overlay is shown while the dialog is open and hidden on every exit from
                    // the dialog. An exception thrown inside the loop would leave it visible.
                    MainWindow.GridTinCan.Visibility = Visibility.Visible;
                    bool? result = saveFileDialog.ShowDialog(Application.Current.MainWindow);
                    Logger.Info("Returned save file dialog result {SaveFileDialog}", result);
                    if (result == null || result == false)
                    {
                        MainWindow.GridTinCan.Visibility = Visibility.Collapsed;
                        return;
                    }

                    if (saveFileDialog.FileName.Length > MainWindow.MaximumPath)
                    {
                        Logger.Warn("Chosen path is too long! Path length: {Length}", saveFileDialog.FileName.Length);
                        ATMessageBox.Show(Application.Current.MainWindow, Properties.Resources.FilePathTooLongErrorText, Properties.Resources.FilePathTooLongErrorTitle, MessageBoxButton.OK);
                        continue;
                    }
                    isValidFilePath = true;
                    break;
                }

                MainWindow.GridTinCan.Visibility = Visibility.Collapsed;
                // Only the last block of the console is saved, not the whole document. An empty
                // console writes an empty file.
                TextRange textRange = RtbConsole.Document.Blocks.LastBlock is Block lastBlock ? new TextRange(lastBlock.ElementStart, lastBlock.ElementEnd) : null;
                string textData = textRange?.Text ?? string.Empty;
                File.WriteAllText(saveFileDialog.FileName, textData);
            }
            catch (IOException ex)
            {
                Logger.Error(ex, "Cannot save log file.");
                ATMessageBox.Show(Application.Current.MainWindow, Properties.Resources.CannotSaveFileIo, MessageBoxButton.OK);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Cannot save log file due to unexpected exception");
                ATMessageBox.Show(Application.Current.MainWindow, Properties.Resources.UnexpectedException, MessageBoxButton.OK);
            } 
        }

        private void BtnClearLog_OnClick(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = ATMessageBox.Show(Application.Current.MainWindow, Properties.Resources.AreYouSureYouWantToClearLog, Properties.Resources.Clear, MessageBoxButton.YesNo, false);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }
            RtbClear();
        }

        #region User identification methods

        private void ReadUsers(List<string> operationLogMessage, string operationName)
        {
            if (operationLogMessage.Count == 0)
            {
                Logger.Warn("Nothing in working log message.");
                return;
            }

            // An empty log list keeps the previous identification data and does not replace it.
            _operations.IdentificationData = new IdentData(MiddleWareProxy, operationLogMessage, CurrentProtocol, operationName);
            if (Logger.IsDebugEnabled) Logger.Debug("Operation log message: " + _operations.IdentificationData.CreateSupportRequest());
        }

        private void OperationWorker_WriteProgressChanged(AutotunerInterface.ProgressType type, string percent, bool canceled)
        {
            Logger.Debug("OperationWorker_WriteProgressChanged: " + percent);
        }

        #endregion

        #region Support button methods

        private void BtnSupport_OnClickAsync(object sender, RoutedEventArgs e)
        {
            SupportButtonIsIndeterminate = true;

            Logger.Info($"User wants support for: {CurrentProtocol.Brand.Name} - {CurrentProtocol.Model.Name} - {CurrentProtocol.Engine.Fullname} - {CurrentProtocol.Method.FullName} - {_operationName} - {MiddleWareProxy.DeviceId}");
            try
            {
                SupportRequestWindow support = new SupportRequestWindow();
                support.Focus();
                if (support.ShowSupportDialog(MiddleWareProxy, this, MainWindow, CurrentProtocol, _operationName, CurrentProtocol.Method.FullName, _operationLogMsg))
                {
                    // This result has no effect on anything.
                    support.DialogResult.GetValueOrDefault();
                }
            }
            catch (ArgumentException exception)
            {
                Logger.Error("Reopening operation failed: " + exception.Message);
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
                string[] strings = operationLogMessage.ElementAt(i).Split(new[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
                // Each entry is expected in a "[..][..][ MES ][message]" shape, where index 2 is
                // the level tag; a shorter entry would throw IndexOutOfRangeException. The scan
                // runs from the newest entry back, so the last MES message wins, and null comes
                // back when there is none.
                if (strings[2].Equals(" MES "))
                {
                    return strings[3].Trim();
                }
            }
            return null;
        }
        #endregion

        #endregion

        private void StreamMiniature_OnMediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // When miniatures are turned off, a media failure is expected and is logged only as
            // info.
            if (((Application.Current) as App).DisableMiniatures)
            {
                Logger.Info("Stream miniatures are disabled.");
                return;
            }

            Logger.Error("Stream miniature event subscription");
        }

        private void BtnSpecialOperations_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (sender == null || BtnWrite == null || Keyboard.FocusedElement == null || Keyboard.FocusedElement.Equals(BtnWrite))
            {
                return;
            }

            Keyboard.Focus(sender as Button);
        }

        private void BtnSpecialOperations_Click(object sender, RoutedEventArgs args)
        {
            // Focus is cleared so that the LostFocus handlers do not pull it back while the dialog
            // is open.
            Keyboard.Focus(null);
            Logger.Info("Opening special operations.");
            IsIdentExported = false;
            SupportRequestSent = false;
            BtnExport.IsEnabled = false;

            if (_operations == null)
            {
                Logger.Error("Opening special operations failed - operations variable was null - this method should not be called");
                return;
            }

            // Special operations stop here when the battery check fails. That check is done by the
            // battery manager.
            if (!_batteryManager.CheckBatteryVoltage(MiddleWareProxy))
            {
                return;
            }

            ActionDialog actionDialog = new ActionDialog();
            // Only keys containing "Special" are offered. The key is captured in each loop
            // iteration, so each action runs its own operation.
            foreach (string operationKey in CurrentProtocol.Method.Operations.Keys)
            {
                if (operationKey.Contains("Special"))
                {
                    ATProtocolAction action = new ATProtocolAction(operationKey, operationKey, operationKey, CurrentProtocol.Method.Operations[operationKey], CurrentProtocol);
                    action.SetPerformHandler(delegate { PerformSpecialOperation(operationKey); });
                    actionDialog.AddAction(action);
                }
            }
            actionDialog.Title = Properties.Resources.SpecialOpsWindowTitle;
            actionDialog.ActionText = Properties.Resources.SpecialOpsWindowTitle;
            actionDialog.Owner = Window.GetWindow(this);
            // If the dialog returns null, nothing is performed.
            actionDialog.SelectAction(MiddleWareProxy, Application.Current.MainWindow)?.Perform();
        }

        private void BtnMissingEcuLocation_OnClick(object sender, RoutedEventArgs e)
        {
            MiddleWareProxy.SendTelemetry(CurrentProtocol, "MissingEcuLocation", "N/A");
            MissingEcuLocationWindow missingEcuLocationWindow = new MissingEcuLocationWindow(CurrentProtocol);
            missingEcuLocationWindow.ShowWindow(MiddleWareProxy, Window.GetWindow(this));
            missingEcuLocationWindow.Focus();
        }

        private void SendTelemetry(string operationName)
        {
            // In development mode no archive is created at all.
            if (((Application.Current) as App).DevelopmentMode)
            {
                Logger.Info("Development mode - operation log archive is not created.");
                return;
            }

            try
            {
                // The proxy is marked not ready while the archive is written, and the finally
                // block always marks it ready again.
                MiddleWareProxy.IsReady = false;
                Cursor = Cursors.AppStarting;
                Directory.CreateDirectory(MainWindow.TelemetryPath);
                string archivePath = Path.Combine(MainWindow.TelemetryPath, ReplaceForbiddenChars(string.Format("{0:yyyyMMdd-HHmmss}_{1}_{2}_{3}_{4}_{5}_{6}.zip", DateTime.Now, MiddleWareProxy.DeviceId, CurrentProtocol.Brand, CurrentProtocol.Ecu.Name, CurrentProtocol.Method.Mcu, CurrentProtocol.Method.Name.ToLower(CultureInfo.InvariantCulture), operationName)));
                try
                {
                    // GetFullPath is used only to detect an over-long path. The shorter name drops
                    // the brand, MCU and method parts.
                    Path.GetFullPath(archivePath);
                }
                catch (PathTooLongException)
                {
                    archivePath = Path.Combine(MainWindow.TelemetryPath, ReplaceForbiddenChars(string.Format("{0:yyyyMMdd-HHmmss}_{1}_{2}_{3}.zip", DateTime.Now, MiddleWareProxy.DeviceId, CurrentProtocol.Ecu.Name, operationName)));
                    Logger.Warn("Operation log archive path too long, using shortened path: " + archivePath);
                    MiddleWareProxy.SendTelemetry("Operation log archive path shortened: " + archivePath);
                }

                try
                {
                    using (FileStream archiveFile = new FileStream(archivePath, FileMode.Create))
                    using (ZipArchive archive = new ZipArchive(archiveFile, ZipArchiveMode.Create))
                    {
                        LogExporter exporter = new LogExporter(archive, MiddleWareProxy);
                        exporter.AddApplicationLog();
                        // AddConsoleLog is called twice: once with a flag and once with the
                        // console text. A null console becomes an empty string.
                        exporter.AddConsoleLog(false);
                        exporter.AddInterfaceLog();
                        string consoleContent = ConsoleContent ?? string.Empty;
                        exporter.AddConsoleLog(consoleContent);
                        exporter.AddSystemInfo();
                    }
                    if (Logger.IsDebugEnabled) Logger.Debug("Operation log archive created: {Path}", archivePath);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Logger.Error(ex, "Access denied when creating operation log archive {Path}.", archivePath);
                }
                catch (IOException ex)
                {
                    Logger.Error(ex, "Cannot create operation log archive {Path}.", archivePath);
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
            if (string.IsNullOrEmpty(VIN))
            {
                return;
            }
            try
            {
                Clipboard.SetText(VIN);
            }
            catch (Exception ex)
            {
                Logger.Error("Copying VIN to clipboard failed: " + ex.Message);
                MiddleWareProxy.SendTelemetryAsync(CurrentProtocol, "CopyVin", "Copying VIN to clipboard failed: " + ex.Message);
                MainWindow.SnackbarQueue.Enqueue("Copying to clipboard failed.");
                return;
            }
            Logger.Debug(string.Format("{0} {1}", VIN, Properties.Resources.SentToClipboard));
            MainWindow.SnackbarQueue.Enqueue(string.Format("{0} {1}", VIN, Properties.Resources.SentToClipboard));
        }

        private void SwId_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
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
                Logger.Error("Copying SW ID to clipboard failed: " + ex.Message);
                MiddleWareProxy.SendTelemetryAsync(CurrentProtocol, "CopySwId", "Copying SW ID to clipboard failed: " + ex.Message);
                MainWindow.SnackbarQueue.Enqueue("Copying to clipboard failed.");
                return;
            }
            Logger.Debug(string.Format("SW ID {0} {1}", SW_ID, Properties.Resources.SentToClipboard));
            MainWindow.SnackbarQueue.Enqueue(string.Format("{0} {1}", SW_ID, Properties.Resources.SentToClipboard));
        }

        private void CheckFirmwareUpgrade(string message)
        {
            // Firmware handling runs only when the operation message contains this marker. A null
            // or empty message is ignored.
            string upgradeMarker = "FIRMWARE_UPGRADE_NEEDED";
            if (string.IsNullOrEmpty(message) || !message.Contains(upgradeMarker))
            {
                return;
            }

            // The user is asked before the versions are fetched. The answer is checked only after
            // the target versions are known.
            MessageBoxResult result = ATMessageBox.Show(Dispatcher, MainWindow, Properties.Resources.UpgradeFirmwareNeededDescription, Properties.Resources.UpgradeFirmwareNeeded, MessageBoxButton.OK);
            ATHardwareVersion latestVersion;
            try
            {
                latestVersion = MiddleWareProxy.GetLatestHardwareVersion();
            }
            catch (Exception ex)
            {
                Logger.Fatal(ex, "Latest hardware version could not be retrieved.");
                throw new UnlockFatalException(Properties.Resources.LatestFirmwareCouldNotBeRetrieved);
            }

            ATHardwareVersion currentVersion = MiddleWareProxy.GetHardwareVersion();
            if (currentVersion == null)
            {
                Logger.Fatal("Interface did not return its hardware version.");
                throw new UnlockFatalException(Properties.Resources.InterfaceNotResponding);
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("Current hardware version: {Version}", currentVersion.ToString());
                Logger.Debug("Latest hardware version: {Version}", latestVersion.ToString());
            }

            if (latestVersion.Equals(currentVersion))
            {
                return;
            }

            Logger.Info("Interface firmware is not up to date.");
            ATHardwareVersionPart bootloaderVersion;
            // A 0.0.0 part in the latest version means no newer part is published, so the current
            // part is kept and that component is not flashed.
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
                Logger.Info("User declined the firmware upgrade.");
                // Declining is only allowed when the device mode is Unknown. In any other mode it
                // is fatal.
                if (MiddleWareProxy.DeviceMode != AutotunerInterface.DeviceMode.Unknown)
                {
                    Logger.Fatal("Firmware upgrade declined, interface cannot continue.");
                    throw new UnlockFatalException();
                }
                Logger.Info("Firmware upgrade declined, continuing.");
                return;
            }

            string upgradeDirectory = Path.Combine(Path.GetTempPath(), "InterfaceUpgrade");
            Directory.CreateDirectory(upgradeDirectory);
            string bootloaderFile = null;
            string firmwareFile = null;

            if (!bootloaderVersion.Equals(currentVersion.BootloaderVersion))
            {
                Logger.Info("Bootloader upgrade is needed.");
                bootloaderFile = Path.Combine(upgradeDirectory, string.Format("bootloader_{0}.bin", bootloaderVersion));
                // Downloads run on the UI thread through the Dispatcher. A failed download is
                // fatal.
                if (!Dispatcher.Invoke(() => DownloadBootloader(bootloaderFile)))
                {
                    Logger.Fatal("Bootloader could not be downloaded.");
                    throw new UnlockFatalException();
                }
            }

            if (!firmwareVersion.Equals(currentVersion.FirmwareVersion))
            {
                Logger.Info("Firmware upgrade is needed.");
                firmwareFile = Path.Combine(upgradeDirectory, string.Format("firmware_{0}.bin", firmwareVersion));
                if (!Dispatcher.Invoke(() => DownloadFirmware(firmwareFile)))
                {
                    Logger.Fatal("Firmware could not be downloaded.");
                    throw new UnlockFatalException();
                }
            }

            // If both parts already match the targets, the interface is neither switched nor
            // reset.
            if (bootloaderFile == null && firmwareFile == null)
            {
                return;
            }

            MainWindow.ProgressValue = 0;
            if (Logger.IsDebugEnabled) Logger.Debug("Starting interface upgrade.");
            try
            {
                if (Logger.IsDebugEnabled) Logger.Debug("Switching interface to bootloader mode.");
                // The interface is put into bootloader mode before the progress handler is
                // attached. The bootloader goes to block 0 and the firmware to block 1, in that
                // order.
                MiddleWareProxy.BootloaderMode();
                MiddleWareProxy.Interface.TransferProgressEvent += OperationWorker_WriteProgressChanged;

                if (bootloaderFile != null)
                {
                    MainWindow.ProgressValue = 0;
                    if (Logger.IsDebugEnabled) Logger.Debug("Flashing bootloader.");
                    Logger.Info("Upgrading bootloader from {OldVersion} to {NewVersion}.", currentVersion.BootloaderVersion, bootloaderVersion);
                    MiddleWareProxy.Interface.FlashBlock(0, File.ReadAllBytes(bootloaderFile));
                    if (Logger.IsDebugEnabled) Logger.Debug("Flashing finished.");
                    Logger.Info("Bootloader upgraded to {Version}.", bootloaderVersion);
                }

                if (firmwareFile != null)
                {
                    MainWindow.ProgressValue = 0;
                    if (Logger.IsDebugEnabled) Logger.Debug("Flashing firmware.");
                    Logger.Info("Upgrading firmware from {OldVersion} to {NewVersion}.", currentVersion.FirmwareVersion, firmwareVersion);
                    MiddleWareProxy.Interface.FlashBlock(1, File.ReadAllBytes(firmwareFile));
                    Logger.Info("Firmware upgraded to {Version}.", firmwareVersion);
                }

                if (Logger.IsDebugEnabled) Logger.Debug("Flashing finished.");
                // The reset brings the interface back from bootloader mode after flashing.
                MiddleWareProxy.Reset();
                ATMessageBox.Show(Dispatcher, Properties.Resources.SuccessfulUpgrade, MessageBoxButton.OK);
            }
            catch (InterfaceCommandException ex)
            {
                // Interface errors are rethrown as UnlockException with the command and code
                // included. Other exceptions pass through unchanged.
                throw new UnlockException(string.Format("{0} (command: {1}, code: {2})", ex.Message, ex.Command, ex.Code));
            }
            catch (InterfaceException ex)
            {
                throw new UnlockException(string.Format("{0}: {1}", Properties.Resources.InterfaceError, ex.Message));
            }
            finally
            {
                // Downloaded files are deleted whether or not flashing succeeded. A failed delete
                // is only logged, so it does not hide the original exception.
                if (bootloaderFile != null)
                {
                    try
                    {
                        File.Delete(bootloaderFile);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Cannot delete upgrade file {File}.", bootloaderFile);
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
                        Logger.Error(ex, "Cannot delete upgrade file {File}.", firmwareFile);
                    }
                }
                // The handler is detached only if the interface still exists, because the upgrade
                // may have replaced or cleared it.
                if (MiddleWareProxy.Interface != null)
                {
                    MiddleWareProxy.Interface.TransferProgressEvent -= OperationWorker_WriteProgressChanged;
                }
                MainWindow.ProgressValue = -1;
            }
        }

        private void ScheduleSamAfterFailure()
        {
            if (MainWindow == null || MainWindow.SamProxy == null)
            {
                return;
            }
            // Only the default schedule is changed after a failure. A custom schedule is left
            // alone.
            if (MainWindow.SamProxy.IsUsingDefaultSchedule)
            {
                Logger.Info("SAM uses the default schedule, scheduling it after the failed operation.");
                Action callback = OnSamScheduled;
                MainWindow.SamProxy.Schedule(3, callback);
            }
        }

        #endregion
    }
}
