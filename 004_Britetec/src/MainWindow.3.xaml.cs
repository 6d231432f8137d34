using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Britetec.Models;
using Britetec.Properties;
using Britetec.Hardware;
using NLog;
using Newtonsoft.Json;
using System.Collections.Generic;
using Britetec.Tools;

namespace Britetec
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public sealed partial class MainWindow
        : Window
    {
        /// <summary>
        /// Export all current logs to a file.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event args.</param>
        private void ExportLogs(object sender, RoutedEventArgs e)
        {
            cgj.IsExpanded = false;

            // Create instance of the dialog.
            Microsoft.Win32.SaveFileDialog dialog = null;

            // Iterate until the user selected a path with or without a valid length or cancels.
            bool validPath = false;
            do
            {
                // Enable save file dialog.
                dialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = $"Autotuner_Logs_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}", // Default file name
                    Filter = string.Format(Properties.Resources.ZipArchives, "*.zip", Properties.Resources.AllFiles), // Filter files by extension
                    OverwritePrompt = true, // Ask the user if (s)he wants to overwrite an existing file
                };

                // Enable overlay.
                cfh.Visibility = Visibility.Visible;

                // Handle user response.
                if (dialog.ShowDialog(Application.Current.MainWindow) == false)
                {
                    // Disable overlay.
                    cfh.Visibility = Visibility.Collapsed;

                    // The user cancelled the dialog.
                    return;
                }

                // Check and check the path length.
                if (dialog.FileName.Length > cdn)
                {
                    // Show error message.
                    ATMessageBox.Error(Application.Current.MainWindow, Properties.Resources.FilePathTooLongErrorText, Properties.Resources.FilePathTooLongErrorTitle, MessageBoxButton.OK);

                    // Force another iteration.
                    validPath = false;
                }
                else
                {
                    // All good.
                    validPath = true;
                }
            }
            while (!validPath);

            // Disable overlay.
            cfh.Visibility = Visibility.Collapsed;

            if (cdg.IsDebugEnabled)
            {
                cdg.Debug("User has chosen {FileName} as the filename for exporting the logs.", dialog.FileName);
            }
            // The panel on screen and the one before it, shown again after the screenshot below.
            UIElement shownContent = get_current_content(), contentBeforeShown = cem;
            try
            {
                MiddleWareProxy.IsReady = false;
                Cursor = Cursors.AppStarting;
                // Save document
                using (var stream = new FileStream(dialog.FileName, FileMode.Create))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    LogExporter logsExporter = new LogExporter(archive, MiddleWareProxy);

                    string consoleText = OperationPanel?.ConsoleContent ?? string.Empty;
                    logsExporter.processConsoleLog(consoleText); // Console log may be empty.

                    logsExporter.processMwLog();

                    logsExporter.processInterfaceLog();
                    if (OperationPanel != null)
                    {
                        var previousOpacity = OperationPanel.Opacity;
                        OperationPanel.Opacity = 1d;

                        this.DispatcherCapture((UIElement) OperationPanel);
                        logsExporter.processConsoleScreenShot();
                        this.DispatcherCapture(shownContent);
                        cem = contentBeforeShown;
                    }
                    logsExporter.processDeviceDump();

                    // Log the end of the save operation in the current log file (the one which will be saved next time).
                    logsExporter.processInterfaceLog(true);
                }

                var errorLogsInfo = new FileInfo(dialog.FileName);
                using (var stream = new FileStream(dialog.FileName, FileMode.Open))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Update))
                {
                    LogExporter logsExporter = new LogExporter(archive, MiddleWareProxy);
                    logsExporter.processSize(errorLogsInfo.Length);
                }

                if (cdg.IsDebugEnabled)
                {
                    cdg.Debug("User has chosen {FileName} as the filename for the log files.", dialog.FileName);
                }
                ATMessageBox.Information(this, Properties.Resources.ErrorLogsSaveSuccess, MessageBoxButton.OK);
            }
            catch (UnauthorizedAccessException uex)
            {
                cdg.Error(uex, "Could not save logs to {FileName} because permission was denied.", dialog.FileName);
                ATMessageBox.Error(this, Properties.Resources.ErrorLogsSaveFailPermission, MessageBoxButton.OK);
            }
            catch (IOException ioex)
            {
                cdg.Error(ioex, "Could not save logs to {FileName} because an I/O error occurred.", dialog.FileName);
                ATMessageBox.Error(this, Properties.Resources.ErrorLogsSaveFailIo, MessageBoxButton.OK);
            }
            finally
            {
                MiddleWareProxy.IsReady = true;
                Cursor = null;
            }
        }

        /// <summary>
        /// Export firmware bridge logs to a file.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event args.</param>
        private void ExportMwLogs(object sender, RoutedEventArgs e)
        {
            // Create instance of the dialog.
            Microsoft.Win32.SaveFileDialog dialog = null;

            // Iterate until the user selected a path with or without a valid length or cancels.
            bool validPath = false;
            do
            {
                // Enable save file dialog.
                dialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = "Autotuner_Mwlog", // Default file name
                    Filter = Properties.Resources.BinFiles,
                    OverwritePrompt = true, // Ask the user if (s)he wants to overwrite an existing file
                };

                // Enable overlay.
                cfh.Visibility = Visibility.Visible;

                // Handle user response.
                if (dialog.ShowDialog(Application.Current.MainWindow) == false)
                {
                    // Disable overlay.
                    cfh.Visibility = Visibility.Collapsed;

                    // The user cancelled the dialog.
                    return;
                }

                // Check and check the path length.
                if (dialog.FileName.Length > cdn)
                {
                    // Show error message.
                    ATMessageBox.Error(Application.Current.MainWindow, Properties.Resources.FilePathTooLongErrorText, Properties.Resources.FilePathTooLongErrorTitle, MessageBoxButton.OK);

                    // Force another iteration.
                    validPath = false;
                }
                else
                {
                    // All good.
                    validPath = true;
                }
            } while (!validPath);

            try
            {
                // Retrieve log data and save it to the file.
                var logData = MiddleWareProxy.Interface.GetLogs();

                using (FileStream file = new FileStream(dialog.FileName, FileMode.Create))
                using (var writer = new BinaryWriter(file))
                {
                    writer.Write(logData);
                }

                ATMessageBox.Information(this, Properties.Resources.ErrorLogsSaveSuccess, MessageBoxButton.OK);
            }
            catch (Britetec.Hardware.Exceptions.InterfaceCommandException ex)
            {
                if ((int)ex.Code == 170)
                {
                    cdg.Error(
                        ex,
                        "Error saving device logs due to CAN bus error. Serial number: {BTD_SERIAL}",
                        MiddleWareProxy.DeviceId);

                    ATMessageBox.Error(
                        this,
                        "Error saving device logs due to CAN bus error. Serial number: {BTD_SERIAL}",
                        MiddleWareProxy.DeviceId);
                }
                else
                {
                    cdg.Error(ex, "Error saving device logs.");

                    ATMessageBox.Error(
                        this,
                        "{0}\n\n{1}: {2}",
                        ex.Message,
                        ex.Command,
                        ex.Code);
                }
            }
            catch (Britetec.Hardware.Exceptions.InterfaceException iex)
            {
                cdg.Error(iex, "Error saving device logs from the interface.");

                ATMessageBox.Error(
                    this,
                    "{0}: {1}",
                    Properties.Resources.InterfaceError,
                    iex.Message);
            }
            catch (Britetec.Exceptions.MiddleWareException mwex)
            {
                cdg.Error(mwex, "Error saving device logs from the middleware.");

                ATMessageBox.Error(
                    this,
                    "{0}: {1}",
                    Properties.Resources.MiddlewareError,
                    mwex.Message);
            }
            catch (UnauthorizedAccessException uex)
            {
                cdg.Error(uex, "Could not save logs to {FileName} because permission was denied.");
                ATMessageBox.Error(this, Properties.Resources.ErrorLogsSaveFailPermission, MessageBoxButton.OK);
            }
            catch (IOException ioex)
            {
                cdg.Error(ioex, "Could not save logs to {FileName} because an I/O error occurred.");
                ATMessageBox.Error(this, $"{Properties.Resources.ErrorLogsSaveFailIo}\n{Properties.Resources.TryChangeFileLocation}", MessageBoxButton.OK);
            }

            // Disable overlay.
            cfh.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Export CAN logs to a file.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event args.</param>
        private void ExportCANLogs(object sender, RoutedEventArgs e)
        {
            // Create instance of the dialog.
            Microsoft.Win32.SaveFileDialog dialog = null;

            // Iterate until the user selected a path with or without a valid length or cancels.
            bool validPath = false;
            do
            {
                // Enable save file dialog.
                dialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = "CANHistory", // Default file name
                    Filter = Properties.Resources.SelectLogbinFilesWildcardSelect, // Filter files by extension
                    OverwritePrompt = true, // Ask the user if (s)he wants to overwrite an existing file
                };

                // Enable overlay.
                cfh.Visibility = Visibility.Visible;

                // Handle user response.
                if (dialog.ShowDialog(Application.Current.MainWindow) == false)
                {
                    // Disable overlay.
                    cfh.Visibility = Visibility.Collapsed;

                    // The user cancelled the dialog.
                    return;
                }

                // Check and check the path length.
                if (dialog.FileName.Length > cdn)
                {
                    // Show error message.
                    ATMessageBox.Error(Application.Current.MainWindow, Properties.Resources.FilePathTooLongErrorText, Properties.Resources.FilePathTooLongErrorTitle, MessageBoxButton.OK);

                    // Force another iteration.
                    validPath = false;
                }
                else
                {
                    // All good.
                    validPath = true;
                }
            }
            while (!validPath);

            try
            {
                // Retrieve log data and save it to the file.
                var logData = MiddleWareProxy.Interface.GetCanHistory();

                // Keep a copy of the last CAN data (always successful).
                if (logData != null && logData.Length > 0)
                {
                    LogExporter.LatestCANLog = logData;
                }

                using (FileStream file = new FileStream(dialog.FileName, FileMode.Create))
                using (var writer = new BinaryWriter(file))
                {
                    if (logData != null)
                    {
                        writer.Write(logData);
                    }
                }

                ATMessageBox.Information(this, Properties.Resources.CANHistoryLogSaveSuccess, MessageBoxButton.OK);
            }
            catch (Britetec.Hardware.Exceptions.InterfaceCommandException ex)
            {
                if ((int)ex.Code == 170)
                {
                    cdg.Error(
                        ex,
                        "Error saving CAN history debug log due to CAN bus error. Serial number: {BTD_SERIAL}",
                        MiddleWareProxy.DeviceId);

                    ATMessageBox.Error(
                        this,
                        "Error saving CAN history debug log due to CAN bus error. Serial number: {BTD_SERIAL}",
                        MiddleWareProxy.DeviceId);
                }
                else
                {
                    cdg.Error(ex, "Error saving CAN history debug log.");

                    ATMessageBox.Error(
                        this,
                        "{0}\n\n{1}: {2}",
                        ex.Message,
                        ex.Command,
                        ex.Code);
                }
            }
            catch (Britetec.Hardware.Exceptions.InterfaceException iex)
            {
                cdg.Error(iex, "Error saving CAN history debug log from the interface.");

                ATMessageBox.Error(
                    this,
                    "{0}: {1}",
                    Properties.Resources.CANHistoryInterfaceError,
                    iex.Message);
            }
            catch (Britetec.Exceptions.MiddleWareException mwex)
            {
                cdg.Error(mwex, "Error saving CAN history debug log from the middleware.");

                ATMessageBox.Error(
                    this,
                    "{0}: {1}",
                    Properties.Resources.CANHistoryMiddlewareError,
                    mwex.Message);
            }
            catch (UnauthorizedAccessException uex)
            {
                cdg.Error(uex, "Could not save CAN debug log to {FileName} because permission was denied.");
                ATMessageBox.Error(this, Properties.Resources.CANHistoryDebugLogSaveFailPermission, MessageBoxButton.OK);
            }
            catch (IOException ioex)
            {
                cdg.Error(ioex, "Could not save CAN debug log to {FileName} because an I/O error occurred.");
                ATMessageBox.Error(this, $"{Properties.Resources.CANHistoryDebugLogSaveFailIO}\n{Properties.Resources.TryChangeFileLocation}", MessageBoxButton.OK);
            }

            // Disable overlay.
            cfh.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Return the current root content of the window or null.
        /// </summary>
        /// <returns>Current root element or null.</returns>
        private UIElement get_current_content()
        {
            if (cgl.Children.Count > 0)
            {
                return cgl.Children[cgl.Children.Count - 1];
            }

            return null;
        }

        /// <summary>
        /// Pushes a new element to the top of the main grid stack or swaps the existing one.
        /// </summary>
        /// <param name="newElement">New root element.</param>
        public void DispatcherCapture(UIElement newElement)
        {
            if (cdg.IsTraceEnabled)
            {
                cdg.Trace("Showing panel {Panel}", newElement?.GetType());
            }
            // Set the new element as the current one.
            cen = newElement;

            // See if there already is an element with the same type in the stack.
            if (!cgl.Children.Contains(newElement))
            {
                UIElement lastElement = cgl.Children[cgl.Children.Count - 1];

                if (lastElement != cer)
                {
                    cem = lastElement;
                }

                // Remove the current root element.
                cgl.Children.RemoveAt(cgl.Children.Count - 1);

                // Add the new root element.
                cgl.Children.Add(newElement);
            }
            else
            {
                if (cdg.IsTraceEnabled)
                {
                    cdg.Trace("Moving already in use panel {Panel} to top", newElement);
                }

                // Is It QuickSearchResults panel?
                if (newElement == cer)
                {
                    // Jump to search result Header
                    cer.jump_to_search_result_header();
                }
            }

            if (newElement == cgn)
            {
                VehicleTypeSelectionCompleted = false;
                BrandSelectionCompleted = false;
                ModelSelectionCompleted = false;
                EngineSelectionCompleted = false;
                MethodSelectionCompleted = false;
            }
            else if (newElement == ceo)
            {
                if (!ceg &&
                    (cem == OperationPanel ||
                    cem == this.LogPanel ||
                    cem == DTCPanel ||
                    cem == this.cer))
                {
                    VehicleTypeSelectionCompleted = true;
                    BrandSelectionCompleted = true;
                    ModelSelectionCompleted = true;
                    EngineSelectionCompleted = true;
                    MethodSelectionCompleted = false;
                }
                else
                {
                    VehicleTypeSelectionCompleted = false;
                    BrandSelectionCompleted = false;
                    ModelSelectionCompleted = false;
                    EngineSelectionCompleted = false;
                    MethodSelectionCompleted = false;
                }
            }
            else if (newElement == cer)
            {
                VehicleTypeSelectionCompleted = true;
                BrandSelectionCompleted = true;
                ModelSelectionCompleted = true;
                EngineSelectionCompleted = true;
                MethodSelectionCompleted = false;
            }
            else if (newElement == this.LogPanel)
            {
                VehicleTypeSelectionCompleted = true;
                BrandSelectionCompleted = true;
                ModelSelectionCompleted = true;
                EngineSelectionCompleted = true;
                MethodSelectionCompleted = false;
            }
            else
            {
                // Reset panel background if not needed.
                cgl.ClearValue(Panel.BackgroundProperty);
            }
        }

        /// <summary>
        /// Select the correct protocol from a search result.
        /// </summary>
        /// <param name="sel">Search result.</param>
        /// <param name="vt">Vehicle type.</param>
        /// <param name="transmission">Transmission.</param>
        private void OnSearchResultSelected(AggregatedProtocol sel, string vt, string transmission)
        {
            if (cdg.IsDebugEnabled)
            {
                cdg.Debug(
                    "Selecting {Brand}/{Model}/{Fuel}/{Engine}/{Ecu}/{Method}",
                    sel.Brand.Name,
                    sel.Model.Name,
                    sel.Engine.FuelName.ToLower(System.Globalization.CultureInfo.InvariantCulture),
                    sel.Engine.Fullname,
                    sel.Ecu.Name,
                    sel.Mcu);
            }

            cem = cer;
            this.DispatcherCapture(ceo);
        }

        /// <summary>
        /// Select the correct protocol from a search result.
        /// </summary>
        /// <param name="sel">Search result.</param>
        /// <param name="vt">Vehicle type.</param>
        /// <param name="transmission">Transmission.</param>
        private void OnOperationSelected(ATProtocol sel, string vt, string transmission)
        {
            // Prevent opening OperationPanel if offline mode is set.
            if (IsOfflineMode)
            {
                cdg.Info("Error: can not open operation panel if offline mode is set.");
                return;
            }

            if (cdg.IsDebugEnabled)
            {
                cdg.Debug(
                    "Selecting {Brand}/{Model}/{Fuel}/{Engine}/{Ecu}/{Mcu}/{OperationName}",
                    sel.Brand.Name,
                    sel.Model.Name,
                    sel.Engine.FuelName.ToLower(System.Globalization.CultureInfo.InvariantCulture),
                    sel.Engine.Fullname,
                    sel.Ecu.Name,
                    sel.Method.Mcu,
                    sel.Method.Name);
            }

            // Intercept Datalog operation.
            if (sel.Method.Name.Equals(ATEcuList.DATALOG_METHOD_NAME))
            {
                if (this.LogPanel == null)
                {
                    this.LogPanel = new LogPanel(this, this.MiddleWareProxy);
                    if (this.LogPanel == null) // The mode is not set i.e. BDM is used.
                    {
                        ATMessageBox.Error(this, Properties.Resources.DeviceInUnsupportedMode, MessageBoxButton.OK);
                        return;
                    }
                }

                this.LogPanel.CurrentProtocol = sel;
                this.DispatcherCapture(this.LogPanel);
                return;
            }

            // Intercept DTC operation.
            if (sel.Method.Name.Equals(LogPanel.OPERATION_NAME))
            {
                if (this.DTCPanel == null)
                {
                    this.DTCPanel = new DTCPanel(this, MiddleWareProxy);
                    if (this.DTCPanel == null) // The mode is not set i.e. BDM is used.
                    {
                        ATMessageBox.Error(this, Properties.Resources.DeviceInUnsupportedMode, MessageBoxButton.OK);
                        return;
                    }
                }

                this.DTCPanel.CurrentProtocolForDiag = sel;


                UIElement uiElement = this.DTCPanel;
                if (sel.Method.IsBeta && !((App)Application.Current).DevelopmentMode)
                {
                    DisclaimerWindow win = new DisclaimerWindow();
                    if (win.ShowDisclaimerWindow(
                        this.MiddleWareProxy,
                        this,
                        this.get_current_content(),
                        ref uiElement))
                    {
                        cdg.Info($"User accepted and continued Operation for: {sel.ToFullString()}");
                        MiddleWareProxy.SendTelemetry(sel, string.Empty, "Beta_Accept", reportAll: true);
                    }
                    else
                    {
                        cdg.Info($"User cancelled Operation for: {sel.ToFullString()}");
                        MiddleWareProxy.SendTelemetry(sel, string.Empty, "Beta_Cancel", reportAll: true);
                    }
                }

                cdg.Info("Navigating to DTC panel.");
                if (!get_current_content().Equals(uiElement))
                {
                    this.DispatcherCapture(uiElement);
                }
            }
            else
            {
                // Otherwise load Operation panel with selected operation.
                if (this.OperationPanel == null)
                {
                    this.OperationPanel = new OperationPanel(this, this.MiddleWareProxy);
                    if (this.OperationPanel == null) // The mode is not set i.e. BDM is used.
                    {
                        ATMessageBox.Error(this, Properties.Resources.DeviceInUnsupportedMode, MessageBoxButton.OK);
                        return;
                    }
                }

                this.OperationPanel.CurrentProtocol = sel ?? throw new ArgumentNullException("sel argument cannot be null!");


                UIElement uiElement = this.OperationPanel;
                if (sel.Method.IsBeta && !((App)Application.Current).DevelopmentMode)
                {
                    DisclaimerWindow win = new DisclaimerWindow();
                    if (win.ShowDisclaimerWindow(
                        this.MiddleWareProxy,
                        this,
                        this.get_current_content(),
                        ref uiElement))
                    {
                        cdg.Info($"User accepted and continued Operation for: {OperationPanel.CurrentProtocol.ToFullString()}");
                        MiddleWareProxy.SendTelemetry(OperationPanel.CurrentProtocol, string.Empty, "Beta_Accept", reportAll: true);
                    }
                    else
                    {
                        cdg.Info($"User cancelled Operation for: {OperationPanel.CurrentProtocol.ToFullString()}");
                        MiddleWareProxy.SendTelemetry(OperationPanel.CurrentProtocol, string.Empty, "Beta_Cancel", reportAll: true);
                    }
                }

                if (!get_current_content().Equals(uiElement))
                {
                    // Send telemetry.
                    var netUsage = this.NetworkUsage?.Clone() as NetworkUsageCounter.NetworkUsageBytes;
                    string bs = JsonConvert.SerializeObject(new { Brand = vt, Model = transmission ?? string.Empty, Event = "Select from quick search" });
                    MiddleWareProxy.SendTelemetryAsync(sel, CommonData.Telemetry.STATUS_EVENT, bs, netUsage, reportAll: true);

                    cfs.LatestQuery = string.Empty; // Don't allow user to re-access search results without typing something new.

                    cdg.Info("Navigating to operation panel.");
                    DispatcherCapture(uiElement);
                }
            }
        }

        /// <summary>
        /// Do an offline ECU search based on the provided ECU list.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void OnOfflineSearchMethodSelected(object sender, RoutedEventArgs e)
        {
            ceo.CbVehicleType.SelectedIndex = 0;
            ceo.CbBrands.SelectedIndex = -1;
            this.DispatcherCapture(ceo);
        }

        /// <summary>Check whether an offline ECU list is available.</summary>
        public bool EcuListFileExists()
        {
            string dataFolder = ((App)Application.Current).DataFolder;
            return EcuListCacheManager.HasOverride(dataFolder)
                || System.IO.File.Exists(EcuListCacheManager.GetEncryptedFilePath(dataFolder));
        }

        /// <summary>
        /// Read the ECU list from the offline database, preferring the local override
        /// and falling back to the encrypted on-disk cache.
        /// </summary>
        /// <returns>A tuple holding the offline database if it could be read and the last cache modification date. Both are <see langword="null"/> in case the database could not be read.</returns>
        public (ATEcuList list, string lastWriteDate) ReadEcuList()
        {
            try
            {
                string dataFolder = ((App)Application.Current).DataFolder;

                string legacyPath;
                string json;
                if (EcuListCacheManager.TryLoadOverride(dataFolder, out json))
                {
                    legacyPath = EcuListCacheManager.GetLegacyFilePath(dataFolder);
                }
                else
                {
                    legacyPath = EcuListCacheManager.GetEncryptedFilePath(dataFolder);
                    if (!EcuListCacheManager.TryLoadEncrypted(legacyPath, out json))
                    {
                        cdg.Warn("Error reading offline database.");
                        return (null, null);
                    }
                }

                ATEcuList list = JsonConvert.DeserializeObject<ATEcuList>(json);
                if (list == null)
                {
                    return (null, null);
                }
                list.FinalizeBuild();

                // Load operation times cache.
                OperationTimesCache.Load(dataFolder);

                string lastWriteDate = System.IO.File.GetLastWriteTime(legacyPath).ToString("dd.MM.yyyy HH:mm:ss");
                cdg.Info("Successfully read offline database (last write access date = {@Date}).", lastWriteDate);
                return (list, lastWriteDate);
            }
            catch (Exception exception)
            {
                cdg.Error(exception, "Error reading offline database.");
            }

            return (null, null);
        }

        /// <summary>
        /// Whether an offline ECU list is loaded.
        /// </summary>
        public bool IsOfflineEcuListLoaded
        {
            get
            {
                return ceq != null;
            }
        }

        /// <summary>
        /// Set the offline ECU list.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="lastWriteDate">last write access date.</param>
        public void SetOfflineEcuList(ATEcuList list, string lastWriteDate)
        {
            this.ceq = list;
            OfflineEcuListDate = lastWriteDate;
        }

        /// <summary>
        /// Switch to online mode.
        /// </summary>
        private void OnOnlineSearchMethodSelected()
        {
            IsOfflineMode = false;
            ceo.IsOfflineMode = false;
            this.SetBinding(FrameworkElement.CursorProperty, new System.Windows.Data.Binding(nameof(Cursor)) { Converter = (System.Windows.Data.IValueConverter)this.FindResource("OfflineBugQuestiomMarkHelpCursorConverter") });

            var mb = new System.Windows.Data.MultiBinding() { Converter = (System.Windows.Data.IMultiValueConverter)this.FindResource("IsVisibleMultiConverter") };
            mb.Bindings.Add(new System.Windows.Data.Binding(nameof(Cursor)));
            mb.Bindings.Add(new System.Windows.Data.Binding("ProgressOverlay") { Converter = (System.Windows.Data.IValueConverter)this.FindResource("IsOfflineBugReportActiveotConverter") });
            mb.Bindings.Add(new System.Windows.Data.Binding("ProgressOverlay") { Converter = (System.Windows.Data.IValueConverter)this.FindResource("IsOfflineEcuSelectionActiveConverter") });
            mb.Bindings.Add(new System.Windows.Data.Binding("ProgressOverlay") { Converter = (System.Windows.Data.IValueConverter)this.FindResource("IsOfflineQuickSearchActiveConverter") });
            this.cft.SetBinding(UIElement.VisibilityProperty, mb);

            cdg.Info("Online mode enabled.");
        }

        /// <summary>
        /// Enable offline mode.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void OnOfflineBugReportSelected(object sender, RoutedEventArgs e)
        {
            if (this.ceq == null)
            {
                cdg.Warn("ECU List unavailable. Switching to online mode.");
                return;
            }

            this.IsOfflineMode = true;
            ceo.IsOfflineMode = true;
            this.ClearValue(FrameworkElement.CursorProperty);
            this.cft.Visibility = Visibility.Visible;

            // Load offline database into various controls.
            ceo.LoadEcuList(this.ceq);
            cfs.SetOfflineMode(this.ceq);

            var ct=MiddleWareProxy.tokenSource.Token;
            bool IsDarkMode = IsDarkModeEnabled;


            // Brand logos
            List<Task> logoTasks = new List<Task>();
            foreach (var brand in this.ceq.Brands.Values)
            {
                if (brand.Logo == null)
                {
                    logoTasks.Add(Task.Run(async () =>
                    {
                        BitmapSource logo = await ATUpdateManager.GetLogo(this.ceq, brand, ct);
                        if (logo == null)
                        {
                            return;
                        }

                        if (IsDarkMode)
                        {
                            logo = ATUpdateManager.ConvertLogoToDarkMode(logo, ct);
                        }
                        brand.Logo = logo;
                    }, ct));
                }
            }

            if (logoTasks.Count > 0)
            {
                Task.WhenAll(logoTasks);
            }
            ceo.CbVehicleType.SelectedIndex = 0;
            ceo.CbBrands.SelectedIndex = -1;
            this.DispatcherCapture(ceo);
            cdg.Info("Offline mode enabled.");
        }

        /// <summary>
        /// Minimize the window.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void OnMinimize(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Maximize the window.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void OnMaximize(object sender, RoutedEventArgs e)
        {
            if (this.WindowMaximized)
            {
                WindowMaximized = false;

                if (cek == 0 || cel == 0)
                {
                    // Our fallback if anything went wrong...
                    cdg.Error("Fallback: windowWidth={Width}, windowHeight={Height}", cel, cek);
                    cdg.Error("Autotuner window size is wrong. Running fallback...");

                    this.Left = SystemParameters.WorkArea.Left;
                    this.Top = SystemParameters.WorkArea.Top;
                    this.Height = SystemParameters.WorkArea.Height;
                    this.Width = SystemParameters.WorkArea.Width;
                }
                else
                {
                    this.Left = cei;
                    this.Top = cej;
                    this.Height = cek;
                    this.Width = cel;
                }

                // Border will be visible.
                cfg.CornerRadius = new CornerRadius(20d);
                cfh.UniformCornerRadius = 20d;
            }
            else
            {
                WindowMaximized = true;

                // Save latest window state.
                this.cei = this.Left;
                this.cej = this.Top;
                this.cek = this.Height;
                this.cel = this.Width;

                this.Left = SystemParameters.WorkArea.Left;
                this.Top = SystemParameters.WorkArea.Top;
                this.Height = SystemParameters.WorkArea.Height;
                this.Width = SystemParameters.WorkArea.Width;

                // Border will be hidden.
                cfg.CornerRadius = new CornerRadius(0);
                cfh.UniformCornerRadius = 0;
            }
        }

        /// <summary>
        /// Closing event handler.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Stop stopwatch and time
            this.ceu.Stop();
            this.cex?.Stop();

            // Keep network statistics for later.
            var netStats = NetworkUsage?.Clone() as NetworkUsageCounter.NetworkUsageBytes;

            this.Hide();

            // Kill middleware gRPC processes to prevent the app from waiting infinitely on them.
            MiddleWareProxy.EndRunningTasks();

            if (OperationPanel.SuccessSoundPlayer != null)
            {
                OperationPanel.SuccessSoundPlayer.Close();
            }

            if (OperationPanel.FailureSoundPlayer != null)
            {
                OperationPanel.FailureSoundPlayer.Close();
            }

            GC.Collect();

            // Wait until all finalizers are finished.
            GC.WaitForPendingFinalizers();

            // Teardown everything on a different thread, otherwise the UI might freeze permanently (gRPC).
            _ = Task.Run(async () =>
            {
                // Try to finish/kill all background tasks before we leave.
                try
                {
                    // First send the telemetry data early.
                    await MiddleWareProxy.SendTelemetryAsync(null, $"Status.{CommonData.Telemetry.STATUS_EVENT}", $"{{\"TotalDownloadBytes\":{netStats.TotalDownloadBytes},\"TotalUploadBytes\":{netStats.TotalUploadBytes}}}", null, reportAll: false);
#if DEBUG
                    cdg.Info("Sent network usage: total={TotalBytes} bytes, down={DownloadBytes} bytes, up={UploadBytes} bytes.", netStats.TotalDataBytes, netStats.TotalDownloadBytes, netStats.TotalUploadBytes);
#endif

                    // Now shutdown the middleware.
                    MiddleWareProxy.Valid = false;
                    if (MiddleWareProxy.Interface != null)
                    {
                        cdg.Debug("Stopping message listener in interface: {Interface}.", MiddleWareProxy.Interface.GetType().Name);

                        MiddleWareProxy.Interface.StopMessageListener();
                        MiddleWareProxy.Interface.Clear();
                        cdg.Debug("Interface successfully stopped.");
                    }
                    else
                    {
                        cdg.Debug("Not stopping message listener in interface because it has not been created yet");
                    }
                }
                catch (Exception iex)
                {
                    cdg.Warn(iex, "Can not shut down middleware gracefully!");
                }
            });
        }

        /// <summary>
        /// Apply the track brush to a progress bar.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void OnProgressBarLoaded(object sender, RoutedEventArgs e)
        {
            var progressBar = (ProgressBar)sender;
            progressBar.ApplyTemplate();
            Brush trackBrush = this.FindResource("ProgressBarTrackBrush") as Brush;
            if (!progressBar.IsIndeterminate && trackBrush != null)
            {
                Panel track = progressBar.Template?.FindName("TrackPanel", progressBar) as Panel;
                if (track != null)
                {
                    track.Background = trackBrush;
                }
            }
        }

        private void OnDownloadProgressChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            _ = (ProgressBar)sender;
            if (e.NewValue > 0)
            {
                OnProgressBarLoaded(sender, null);
            }
        }

        /// <summary>
        /// Open the issue tracker in the browser.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void OnMouseReportIssue(object sender, RoutedEventArgs e)
        {
            cgj.IsExpanded = false;
            Uri src = new Uri("https://support.example/issues");
            Process.Start(src.ToString());
            e.Handled = true;
        }

        /// <summary>
        /// Handle left clicks on the about button.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void OnAbout(object sender, RoutedEventArgs e)
        {
            cgj.IsExpanded = false;
            this.DispatcherCapture(cet);
        }

        /// <summary>
        /// Open quick search menu.
        /// </summary>
        private void HandleSearchBarEvents()
        {
            this.DispatcherCapture(cer);
        }

        /// <summary>
        /// Track QSB visits to avoid telemetry if a search result was selected.
        /// </summary>
        private void OnQSBLeave()
        {
            if (!cfs.QSBResultSelected)
            {
                try
                {
                    if (cfs.LatestQuery != null && cfs.LatestQuery.Length > 0)
                    {
                        string bs = JsonConvert.SerializeObject(new { Brand = "QuickSearch", Model = cfs.LatestQuery ?? string.Empty, Event = "Quick search cleared" });
                        MiddleWareProxy.SendTelemetryAsync(null, CommonData.Telemetry.STATUS_EVENT, bs, null, reportAll: true);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Set the lastContent when opening the quick search menu.
        /// </summary>
        private void OnQSBOpening()
        {
            cem = get_current_content();
        }
    }
}
