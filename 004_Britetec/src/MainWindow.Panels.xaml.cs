using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Hardware;
using static Britetec.Hardware.NetworkUsageCounter;
using Britetec.Hardware.Exceptions;
using Britetec.Models;
using Britetec.Tools;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using NLog;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Globalization;

namespace Britetec;

/// <summary>
///     Interaction logic for MainWindow.xaml
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Method Handles Click Event for save logs button in Navigation menu.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void MnuSettings_OnClick(object sender, RoutedEventArgs e)
    {
        sidePanelExpander.IsExpanded = false;

        SaveFileDialog saveLogsDialog;
        // The save dialog opens again until the user cancels or picks a path no longer than MaxPathLength
        // characters. Cancelling hides the blurOverlay overlay before returning.
        while (true)
        {
            saveLogsDialog = new()
            {
                FileName       = string.Format(Properties.Resources.LogFileName, DateTime.Now.ToString("yyyyMMddHHmmss")),
                Filter         = string.Format(Properties.Resources.ZipFiles, Properties.Resources.Zip, Properties.Resources.AllFiles),
                OverwritePrompt = true,
            };

            // Set the value the dialog to visible, so it can be shown over the dialog.
            blurOverlay.Visibility = Visibility.Visible;
            // show a dialog instead of a window, because WindowStartupLocation="CenterOwner" doesn't seem to work, if the owner has a dialoghost
            bool? saveLogsDialogResult = saveLogsDialog.ShowDialog(Application.Current.MainWindow);
            // The check is for false, not null, so only an explicit cancel leaves the method.
            if (saveLogsDialogResult == false)
            {
                blurOverlay.Visibility = Visibility.Collapsed;
                return;
            }
            // A path that is too long shows an error and the loop goes round again. The overlay
            // stays visible for the next dialog.
            if (saveLogsDialog.FileName.Length > MaxPathLength)
            {
                ATMessageBox.ShowError(Application.Current.MainWindow, Properties.Resources.FilePathTooLongErrorText, Properties.Resources.FilePathTooLongErrorTitle, MessageBoxButton.OK);
            }
            else
            {
                break;
            }
        }
        
        blurOverlay.Visibility = Visibility.Collapsed;

        if (logger.IsDebugEnabled)
        {
            logger.Debug("Log saving started: {path}", saveLogsDialog.FileName);
        }

        // The panel on screen and the one before it, shown again after the screenshot below.
        UIElement? shownPanel = CurrentPanel(), panelBeforeShown = _previousPanel;

        try
        {
            // Marks the middleware as not ready while the archive is built. The finally block
            // always sets it back, even when writing fails.
            MiddleWareProxy.IsReady = false;
            Cursor = Cursors.AppStarting;

            // First pass: the archive is written in Create mode and fully closed before the footer
            // step. Disposing the ZipArchive is what writes its central directory, so the file
            // length read below includes it.
            using (FileStream logOutputFile = new(saveLogsDialog.FileName, FileMode.Create))
            using (ZipArchive zipWriter = new(logOutputFile, ZipArchiveMode.Create))
            {
                var logExporter = new LogExporter(zipWriter, MiddleWareProxy);
                string consoleData = OperationPanel?.ConsoleContent ?? string.Empty;
                logExporter.AddActiveErrorReport(consoleData);

                logExporter.ExportActiveLogFiles();
                logExporter.ExportLiveProcessLogs();

                // Screenshots are taken only when an operation panel exists. It is made opaque and
                // brought to the front first, so the capture shows its content; then the panel the
                // user was on comes back.
                if (OperationPanel is not null)
                {
                    OperationPanel.Opacity = 1;
                    RenderTarget(OperationPanel);
                    logExporter.ExportTelemetryScreenShot();
                    RenderTarget(shownPanel);
                    _previousPanel = panelBeforeShown;
                }

                logExporter.ExportProcessLogsFromLogCarouselAndErrs();
                // Runs inside the using block so the final entries are part of the archive before
                // it is closed.
                logExporter.ExportCANHistory(true);
            }

            // append the footer to the written log archive
            using (FileStream existingLogfile = new(saveLogsDialog.FileName, FileMode.Open))      // yes, we want to open the file we just wrote.
            {
                // The length is read after the first archive was closed, so the footer is given
                // the size of the finished first-pass file.
                var finalArchiveFile = new FileInfo(saveLogsDialog.FileName);

                // We append the zip file with a closed zip stream
                using ZipArchive logOutputStream = new(existingLogfile, ZipArchiveMode.Update);
                var logfileApender = new LogExporter(logOutputStream, MiddleWareProxy);
                logfileApender.ExportErrorLogFiles(finalArchiveFile.Length);
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Log save completed: {path}", saveLogsDialog.FileName);
            }
            ATMessageBox.ShowInformation(this, Properties.Resources.ErrorLogsSaveSuccess, MessageBoxButton.OK);
        }
        catch (UnauthorizedAccessException ex)
        {
            logger.Error(ex, "Cannot save log {fileName} due to file access failure. Most likely the user doesn't have write permissions in this folder.", saveLogsDialog.FileName);
            ATMessageBox.ShowError(this, Properties.Resources.ErrorLogsSaveFailPermission, MessageBoxButton.OK);
        }
        catch (IOException ex)
        {
            logger.Error(ex, "Cannot save log {fileName} due to file access failure.", saveLogsDialog.FileName);
            ATMessageBox.ShowError(this, Properties.Resources.ErrorLogsSaveFailIo, MessageBoxButton.OK);
        }
        finally
        {
            MiddleWareProxy.IsReady = true;
            Cursor = null;
        }
    }

    /// <summary>
    /// Method Handles Click Event for interface log button in Navigation menu.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void MnuInterface_OnClick(object sender, RoutedEventArgs e)
    {
        SaveFileDialog saveInterfaceDialog;
        // Same retry loop as the log archive: it repeats until the user cancels or the path fits
        // within MaxPathLength characters.
        while (true)
        {
            saveInterfaceDialog = new()
            {
                FileName = "InterfaceLogs",
                Filter = "Log Files (.txt)|*.txt",
                OverwritePrompt = true,
            };

            // Set the value the dialog to visible, so it can be shown over the dialog.
            blurOverlay.Visibility = Visibility.Visible;
            // show a dialog instead of a window, because WindowStartupLocation="CenterOwner" doesn't seem to work, if the owner has a dialoghost
            bool? saveInterfaceFilesDialogResult = saveInterfaceDialog.ShowDialog(Application.Current.MainWindow);
            if (saveInterfaceFilesDialogResult == false)
            {
                blurOverlay.Visibility = Visibility.Collapsed;
                return;
            }
            if (saveInterfaceDialog.FileName.Length > MaxPathLength)
            {
                ATMessageBox.ShowError(Application.Current.MainWindow, Properties.Resources.FilePathTooLongErrorText, Properties.Resources.FilePathTooLongErrorTitle, MessageBoxButton.OK);
            }
            else
            {
                break;
            }
        }

        try
        {
            // The logs are fetched from the interface before the file is created. If the interface
            // fails, no empty file is left on disk.
            byte[] logData = MiddleWareProxy.Interface.GetLogs();
            using (var interfaceFile = new FileStream(saveInterfaceDialog.FileName, FileMode.Create))
            using (var logWriter = new BinaryWriter(interfaceFile))
            {
                logWriter.Write(logData);
            }
            ATMessageBox.ShowInformation(this, Properties.Resources.ErrorLogsSaveSuccess, MessageBoxButton.OK);
        }
        catch (InterfaceCommandException ex)
        {
            // An unknown device gets its own message with the device id. Any other command error
            // shows the command byte in hex and the error code.
            if (ex.Code == InterfaceCommandException.ErrorCode.UnknownDevice)
            {
                logger.Error(ex, "The device {device} is not supported with the current bundle", MiddleWareProxy.DeviceId);
                ATMessageBox.ShowFormatted(this, "The device {0} is not supported with the current bundle", MiddleWareProxy.DeviceId);
            }
            else
            {
                logger.Error(ex, "Interface command error during log file save");
                ATMessageBox.ShowFormatted(this, "Saving of interface log failed!\n{0}\nCommand: 0x{1:X2}, ErrorCode {2}", ex.Message, ex.Command, ex.Code);
            }
        }
        catch (InterfaceException ex)
        {
            logger.Error(ex, "Interface error during log file save");
            ATMessageBox.Show(this, Properties.Resources.InterfaceError, ex.Message);
        }
        catch (MiddleWareException ex)
        {
            logger.Error(ex, "Middleware error during log file save");
            ATMessageBox.Show(this, Properties.Resources.MiddlewareError, ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            logger.Error(ex, "Cannot save log file due to file access failure. Most likely the user doesn't have write permissions in this folder.");
            ATMessageBox.ShowError(this, Properties.Resources.ErrorLogsSaveFailPermission, MessageBoxButton.OK);
        }
        catch (IOException ex)
        {
            logger.Error(ex, "Cannot save log file due to file access failure.");
            ATMessageBox.ShowError(this, $"{Properties.Resources.ErrorLogsSaveFailIo}\n{Properties.Resources.TryChangeFileLocation}", MessageBoxButton.OK);
        }
        // The overlay is hidden on both the success and the error paths. An exception type not
        // caught above skips this line.
        blurOverlay.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Method Handles Click Event for CAN History button in Navigation menu.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void MnuCANHistory_OnClick(object sender, RoutedEventArgs e)
    {
        SaveFileDialog saveCANFiles;
        while (true)
        {
            saveCANFiles = new()
            {
                FileName = "CANLogs",
                Filter = "Debug Files (.dbg)|*.dbg",
                OverwritePrompt = true,
            };

            // Set the value the dialog to visible, so it can be shown over the dialog.
            blurOverlay.Visibility = Visibility.Visible;
            // show a dialog instead of a window, because WindowStartupLocation="CenterOwner" doesn't seem to work, if the owner has a dialoghost
            bool? saveCANPathDialogResult = saveCANFiles.ShowDialog(Application.Current.MainWindow);
            if (saveCANPathDialogResult == false)
            {
                blurOverlay.Visibility = Visibility.Collapsed;
                return;
            }
            if (saveCANFiles.FileName.Length > MaxPathLength)
            {
                ATMessageBox.ShowError(Application.Current.MainWindow, Properties.Resources.FilePathTooLongErrorText, Properties.Resources.FilePathTooLongErrorTitle, MessageBoxButton.OK);
            }
            else
            {
                break;
            }
        }

        try
        {
            byte[] cANLogData = MiddleWareProxy.Interface.GetCanHistory();
            // The cached LatestCANLog is replaced only by a non-empty history, so an empty read
            // keeps the previous CAN log for later exports.
            if (cANLogData != null && cANLogData.Length > 0)
            {
                LogExporter.LatestCANLog = cANLogData;
            }
            using (var interfaceFile = new FileStream(saveCANFiles.FileName, FileMode.Create))
            using (var logWriter = new BinaryWriter(interfaceFile))
            {
                // A null history leaves the file empty.
                if (cANLogData != null)
                {
                    logWriter.Write(cANLogData);
                }
            }
            ATMessageBox.ShowInformation(this, Properties.Resources.DebugLogCreated, MessageBoxButton.OK);
        }
        catch (InterfaceCommandException ex)
        {
            if (ex.Code == InterfaceCommandException.ErrorCode.UnknownDevice)
            {
                logger.Error(ex, "The device {device} is not supported with the current bundle", MiddleWareProxy.DeviceId);
                ATMessageBox.ShowFormatted(this, "The device {0} is not supported with the current bundle", MiddleWareProxy.DeviceId);
            }
            else
            {
                logger.Error(ex, "Interface command error during debug log file save");
                ATMessageBox.ShowFormatted(this, "Saving of interface debug log failed!\n{0}\nCommand: 0x{1:X2}, ErrorCode {2}", ex.Message, ex.Command, ex.Code);
            }
        }
        catch (InterfaceException ex)
        {
            logger.Error(ex, "Interface error during debug log file save");
            ATMessageBox.Show(this, Properties.Resources.CANHistoryInterfaceError, ex.Message);
        }
        catch (MiddleWareException ex)
        {
            logger.Error(ex, "Middleware error during debug log file save");
            ATMessageBox.Show(this, Properties.Resources.CANHistoryMiddlewareError, ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            logger.Error(ex, "Cannot save debug log file due to file access failure. Most likely the user doesn't have write permissions in this folder.");
            ATMessageBox.ShowError(this, Properties.Resources.CANHistoryDebugLogSaveFailPermission, MessageBoxButton.OK);
        }
        catch (IOException ex)
        {
            logger.Error(ex, "Cannot save debug log file due to file access failure.");
            ATMessageBox.ShowError(this, $"{Properties.Resources.CANHistoryDebugLogSaveFailIO}\n{Properties.Resources.TryChangeFileLocation}", MessageBoxButton.OK);
        }
        blurOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Returns the topmost child of the host, which is the panel on screen, or null when the host
    /// is empty.
    /// </summary>
    private UIElement? CurrentPanel()
    {
        if (overlayGrid.Children.Count > 0)
        {
            return overlayGrid.Children[overlayGrid.Children.Count - 1];
        }
        else
        {
            return null;
        }
    }
    /// <summary>
    /// Sets <paramref name="panel"/> to be selected panel.
    /// <para>Checks that panel was set and if it was changed, prints trace log line.</para>
    /// </summary>
    /// <param name="panel">Panel to show</param>
    public void RenderTarget(UIElement? panel)
    {
        if (logger.IsTraceEnabled)
        {
            logger.Trace("Rendering panel type {type}", panel?.GetType());
        }

        _currentPanel = panel;

        if (!overlayGrid.Children.Contains(panel))
        {
            // Precondition: the host must already hold at least one child, otherwise indexing the
            // last child throws. Only the topmost child is swapped out, so the host keeps the same
            // number of children.
            UIElement lastPanel = overlayGrid.Children[overlayGrid.Children.Count - 1];
            // The outgoing panel is remembered as the previous panel unless it is QuickSearchResults, so
            // returning from QuickSearchResults keeps the panel that was shown before it.
            if (lastPanel != QuickSearchResults)
                _previousPanel = lastPanel;
            // Remove before add, so the new panel takes the last slot, which is where CurrentPanel
            // looks.
            overlayGrid.Children.RemoveAt(overlayGrid.Children.Count - 1);
            overlayGrid.Children.Add(panel);
        }
        else
        {
            if (logger.IsTraceEnabled)
            {
                logger.Trace("{element} already rendered on screen", panel);
            }

            // Showing QuickSearchResults again does not re-add it, so its favourites are refreshed here instead.
            if (panel == QuickSearchResults)
                QuickSearchResults.Search(QuickSearchResults.LatestQuery);
        };

        if (panel == SplashScreen)
        {
            VehicleTypeSelectionCompleted = false;
            BrandSelectionCompleted = false;
            ModelSelectionCompleted = false;
            EngineSelectionCompleted = false;
            MethodSelectionCompleted = false;
        }
        else if (panel == EcuSelection)
        {
            // Coming back to EcuSelection from an operation, log, diagnostic or QuickSearchResults panel keeps the vehicle
            // type, brand, model and engine steps marked as done, unless _wakeupRefreshCompleted is set. The method
            // step is always reset, so a new method has to be picked.
            if ((_previousPanel == OperationPanel || _previousPanel == LogPanel || _previousPanel == DTCPanel || _previousPanel == QuickSearchResults) && !_wakeupRefreshCompleted)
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
        else if (panel == QuickSearchResults)
        {
            VehicleTypeSelectionCompleted = true;
            BrandSelectionCompleted = true;
            ModelSelectionCompleted = true;
            EngineSelectionCompleted = true;
            MethodSelectionCompleted = false;
        }
        else if (panel == LogPanel)
        {
            VehicleTypeSelectionCompleted = true;
            BrandSelectionCompleted = true;
            ModelSelectionCompleted = true;
            EngineSelectionCompleted = true;
            MethodSelectionCompleted = false;
        }
        else
        {
            // Only panels outside the selection flow clear the host background. The branches above
            // keep whatever background is set.
            overlayGrid.ClearValue(Panel.BackgroundProperty);
        }
    }

    /// <summary>
    /// Renders the ECU selection as if it was reached from the quick search results.
    /// </summary>
    /// <param name="protocol">Selected protocol</param>
    /// <param name="type">Type of the selected element</param>
    /// <param name="id">Id of the selected element</param>
    private void RenderPreviousTarget(AggregatedProtocol protocol, string type, string id)
    {
        if (logger.IsDebugEnabled)
        {
            logger.Debug("Rendering panel was {brand} {model} {engine} {fuel} {ecu} and {method}", protocol.Brand.Name, protocol.Model.Name, protocol.Engine.FuelName.ToLower(CultureInfo.InvariantCulture), protocol.Engine.Fullname, protocol.Ecu.Name, protocol.Mcu);
        }

        // Setting the previous panel to QuickSearchResults before rendering EcuSelection makes EcuSelection treat the selection as
        // coming from QuickSearchResults. RenderTarget then keeps the first four selection steps marked as done.
        _previousPanel = QuickSearchResults;
        RenderTarget(EcuSelection);
    }

    /// <summary>
    /// Method is used to decide which panel i.e OperationPanel, LogPanel is to be shown basis the item selected
    /// in EcuSelection option and panel is rendered using the RenderTarget method.
    /// </summary>
    /// <param name="protocol">Selected ECU item from the Selection panel.</param>
    private void RenderPanelBasedOnProtocol(ATProtocol protocol, string type, string id)
    {
        if (IsOfflineMode)
        {
            logger.Info("Offline mode is selected, skipping device communication...");
            return;
        }

        if (logger.IsDebugEnabled)
        {
            logger.Debug("Rendering panel was {brand} {model} {engine} {fuel} {ecu} {mcu} and {method}", protocol.Brand.Name, protocol.Model.Name, protocol.Engine.FuelName.ToLower(CultureInfo.InvariantCulture), protocol.Engine.Fullname, protocol.Ecu.Name, protocol.Method.Mcu, protocol.Method.Name);
        }

        if (protocol.Method.Name.Equals(ATEcuList.DATALOG_METHOD_NAME))
        {
            // The panels are created lazily once and reused on later selections. The null checks
            // that follow only react if creation yields nothing.
            LogPanel ??= new LogPanel(this, MiddleWareProxy);

            if (LogPanel is null)
            {
                ATMessageBox.ShowError(this, Properties.Resources.DeviceInUnsupportedMode, MessageBoxButton.OK);
                return;
            }

            LogPanel.CurrentProtocol = protocol;
            RenderTarget(LogPanel);
        } else if (protocol.Method.Name.Equals(ATEcuList.DTC_METHOD_NAME))
        {
            DTCPanel ??= new DTCPanel(this, MiddleWareProxy);

            if (DTCPanel is null)
            {
                ATMessageBox.ShowError(this, Properties.Resources.DeviceInUnsupportedMode, MessageBoxButton.OK);
                return;
            }

            DTCPanel.CurrentProtocolForDiag = protocol;

            UIElement newTarget = DTCPanel;

            // First check for special method disclaimers
            if (protocol.Method.IsBeta && (Application.Current as App)?.DevelopmentMode != true)
            {
                var disclaimer = new DisclaimerWindow();
                if (disclaimer.ShowDisclaimerWindow(MiddleWareProxy, this, CurrentPanel(), ref newTarget))
                {
                    logger.Info(string.Format("Beta disclaimer accepted for protocol: {0}", protocol.ToFullString()));
                    MiddleWareProxy.SendTelemetry(protocol, string.Empty, "ProtocolBetaAccept");
                }
                else
                {
                    logger.Info(string.Format("Beta disclaimer refused for protocol: {0}", protocol.ToFullString()));
                    MiddleWareProxy.SendTelemetry(protocol, string.Empty, "ProtocolBetaRefuse");
                }
            }

            logger.Info("Rendering DTC Panel");

            // Rendering is skipped when the target is already on screen. CurrentPanel must not be
            // null here, or Equals throws.
            if (!(CurrentPanel()).Equals(newTarget))
            {
                RenderTarget(newTarget);
            }
        } else
        {

            OperationPanel ??= new OperationPanel(this, MiddleWareProxy);

            if (OperationPanel is null)
            {
                ATMessageBox.ShowError(this, Properties.Resources.DeviceInUnsupportedMode, MessageBoxButton.OK);
                return;
            }

            // The null check comes after protocol has already been dereferenced above, so by this
            // point it cannot be null.
            OperationPanel.CurrentProtocol = protocol ?? throw new ArgumentNullException(nameof(protocol));
            UIElement newTarget = OperationPanel;

            // First check for special method disclaimers
            if (protocol.Method.IsBeta && (Application.Current as App)?.DevelopmentMode != true)
            {
                var disclaimer = new DisclaimerWindow();
                if (disclaimer.ShowDisclaimerWindow(MiddleWareProxy, this, CurrentPanel(), ref newTarget))
                {
                    logger.Info(string.Format("Beta disclaimer accepted for protocol: {0}", OperationPanel.CurrentProtocol.ToFullString()));
                    MiddleWareProxy.SendTelemetry(OperationPanel.CurrentProtocol, string.Empty, "ProtocolBetaAccept");
                }
                else
                {
                    logger.Info(string.Format("Beta disclaimer refused for protocol: {0}", OperationPanel.CurrentProtocol.ToFullString()));
                    MiddleWareProxy.SendTelemetry(OperationPanel.CurrentProtocol, string.Empty, "ProtocolBetaRefuse");
                }
            }

            // Only render if we are not going to page already on-screen
            if (!(CurrentPanel()).Equals(newTarget))
            {
                // Track the render telemetry together with the network usage measured so far in the session.
                NetworkUsageBytes? usageAtRender = NetworkUsage?.Clone() as NetworkUsageBytes;
                // A null id is sent as an empty string, so the serialized JSON always holds an Id.
                var elementContentObject = new { Type = type, Id = id ?? string.Empty, Load = "Assembly_Render" };
                string elementContent = Newtonsoft.Json.JsonConvert.SerializeObject(elementContentObject);
                _ = MiddleWareProxy.SendTelemetryAsync(protocol, "ModuleRender", elementContent, usageAtRender);

                // The quick search query is cleared before the operation panel is shown.
                QuickSearchBar.LatestQuery = string.Empty;
                logger.Info("Rendering Operation Panel");
                RenderTarget(newTarget);
            }
        }
    }

    /// <summary>
    /// Resets the lists of the ECU selection and shows the ECU selection.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ResetEcuSelection_OnClick(object sender, RoutedEventArgs e)
    {
        EcuSelection.VehicleTypeList.SelectedIndex = 0;
        EcuSelection.BrandList.SelectedIndex = -1;
        RenderTarget(EcuSelection);
    }

    /// <summary>
    /// Checks whether a cached ECU list is available for the offline mode.
    /// </summary>
    public bool HasOfflineEcuList()
    {
        string dataFolder = ((App)Application.Current).DataFolder;
        // An override counts as an available list even when the encrypted cache file is missing.
        return EcuListCacheManager.HasOverride(dataFolder) || File.Exists(EcuListCacheManager.GetEncryptedFilePath(dataFolder));
    }

    /// <summary>
    /// Loads the cached ECU list together with the date of its file.
    /// </summary>
    /// <returns>The ECU list and its date, or nulls if no list could be loaded</returns>
    public (ATEcuList?, string?) LoadOfflineEcuList()
    {
        try
        {
            string dataFolder = ((App)Application.Current).DataFolder;
            string ecuListPath;
            string ecuListJson;
            // The override is tried first. In that case the date is taken from the legacy file
            // path, not from the encrypted file.
            if (EcuListCacheManager.TryLoadOverride(dataFolder, out ecuListJson))
            {
                ecuListPath = EcuListCacheManager.GetLegacyFilePath(dataFolder);
            }
            else
            {
                ecuListPath = EcuListCacheManager.GetEncryptedFilePath(dataFolder);
                if (!EcuListCacheManager.TryLoadEncrypted(ecuListPath, out ecuListJson))
                {
                    logger.Warn("No cached ECU list could be loaded");
                    return (null, null);
                }
            }

            // If deserializing gives null, the result is (null, null), the same as when there is
            // no cache. Any exception is logged and also gives (null, null).
            ATEcuList? ecuList = Newtonsoft.Json.JsonConvert.DeserializeObject<ATEcuList>(ecuListJson);
            if (ecuList is null)
            {
                return (null, null);
            }

            // FinalizeBuild runs before the list is returned, so callers always get a finished
            // list.
            ecuList.FinalizeBuild();
            // The date comes from the file's last write time, in local time, as for example
            // 2024-03-05 14:07.
            string ecuListDate = File.GetLastWriteTime(ecuListPath).ToString("yyyy-MM-dd HH:mm");
            logger.Info("Cached ECU list from {date} loaded", ecuListDate);
            return (ecuList, ecuListDate);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Cannot load the cached ECU list");
            return (null, null);
        }
    }

    /// <summary>
    /// Whether an ECU list for the offline mode is set
    /// </summary>
    public bool IsOfflineEcuListLoaded
    {
        get { return _ecuList != null; }
    }

    /// <summary>
    /// Sets the ECU list used in the offline mode and its date.
    /// </summary>
    public void SetOfflineEcuList(ATEcuList? ecuList, string? ecuListDate)
    {
        _ecuList = ecuList;
        OfflineEcuListDate = ecuListDate;
    }

    /// <summary>
    /// Leaves the offline mode and restores the bindings of the cursor and of the offline mode button.
    /// </summary>
    private void SelectEmulationOfflineMode()
    {
        // This reverses the offline mode button: it turns offline mode off and rebinds the cursor
        // and the progressBorder visibility to the operation status.
        IsOfflineMode = false;
        EcuSelection.IsOfflineMode = false;
        SetBinding(CursorProperty, new Binding(nameof(OperationPanel.CurrentStatus))
        {
            Converter = new BooleanToBusyCursorConverter()
        });

        var bindingToVisibility = new MultiBinding() { Converter = new BooleanOrToVisibilityConverter() };
        bindingToVisibility.Bindings.Add(new Binding(nameof(OperationPanel.CurrentStatus)));
        bindingToVisibility.Bindings.Add(new Binding(nameof(OperationPanel.CurrentStatus))
        {
            Converter = new IsNotNullToBooleanConverter(),
        });
        bindingToVisibility.Bindings.Add(new Binding(nameof(OperationPanel.CurrentStatus))
        {
            Converter = new IsNotNullToBooleanConverter()
        });
        bindingToVisibility.Bindings.Add(new Binding(nameof(OperationPanel.CurrentStatus))
        {
            Converter = new IsNotNullToBooleanConverter()
        });
        progressBorder.SetBinding(UIElement.VisibilityProperty, bindingToVisibility);
        logger.Info("Click on 'EmulationOfflineModeButton' has ended.");
    }

    /// <summary>
    /// Method Handles Click Event for EmulateOfflineMode button in Navigation menu.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void E_EmulationOfflineModeButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Offline mode needs a loaded ECU list. Without one the click is ignored and only a
        // warning is logged.
        if (_ecuList is null)
        {
            logger.Warn("Do not select the offline mode if there is no ECU list!");
            return;
        }

        IsOfflineMode = true;
        EcuSelection.IsOfflineMode = true;
        // Clearing the cursor binding means the operation status no longer drives the cursor while
        // offline.
        ClearValue(CursorProperty);
        progressBorder.Visibility = Visibility.Visible;

        EcuSelection.ShowPreviousEcuList(_ecuList);
        QuickSearchResults.InitializeQuickSearchData(_ecuList);

        // The logo downloads share the middleware token, so cancelling that token stops the
        // downloads that are still pending.
        CancellationToken cancellationToken = MiddleWareProxy.tokenSource.Token;
        // Dark mode is read once on the UI thread before the background tasks start.
        bool isDarkMode = IsDarkModeEnabled;
        var logoTasks = new List<Task>();
        foreach (ATBrand brand in _ecuList.Brands.Values)
        {
            if (brand.Logo is null)
            {
                // fetch the missing logos in parallel
                logoTasks.Add(Task.Run(() => ATTools.LoadBrandLogoAsync(Dispatcher, MiddleWareProxy, brand, cancellationToken, isDarkMode, false), cancellationToken));
            }
        }
        if (logoTasks.Count > 0)
        {
            // The downloads are not awaited, so the selection is shown at once and logos appear as
            // they arrive.
            _ = Task.WhenAll(logoTasks); // no need to wait for the result
        }

        EcuSelection.VehicleTypeList.SelectedIndex = 0;
        EcuSelection.BrandList.SelectedIndex = -1;
        RenderTarget(EcuSelection);
        logger.Info("Click on 'EmulationOfflineModeButton' has ended.");
    }

    /// <summary>
    /// Method to minimize the Application window.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void BtnMinimize_OnClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void ProgressBar_Loaded(object sender, RoutedEventArgs? e)
    {
        var progressBar = (ProgressBar)sender;

        progressBar.ApplyTemplate();

        // manually set progress bar background as it is overriden by Material Theme
        Brush? customProgressBarColor = FindResource("CustomProgressBarBackgroundColor") as Brush;
        // The custom colour is only applied to determinate bars. ApplyTemplate above makes sure
        // PART_Indicator can be found.
        if (!progressBar.IsIndeterminate && customProgressBarColor != null)
        {
            // Find the element by its name and apply the new customProgressBarColor
            if (progressBar.Template?.FindName("PART_Indicator", progressBar) is Panel progressBarPanel)
            {
                progressBarPanel.Background = customProgressBarColor;
            }
        }
    }

    /// <summary>
    /// Applied custom background after the progress value is updated
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ProgressBar_InvalidateVisual(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The colour is reapplied whenever the value rises above zero, since the theme may
        // override it again.
        if (e.NewValue > 0)
        {
            ProgressBar_Loaded(sender, null);
        }
    }

    /// <summary>
    /// Method to maximize the Application window based on previous toggle state.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void BtnMinimizeMaximize_OnClick(object sender, RoutedEventArgs e)
    {
        if (WindowMaximized)
        {
            WindowMaximized = false;

            // A stored width or height of zero means no size was saved before maximizing. The
            // window then falls back to the work area instead of collapsing.
            if (_lastWindowWidth == 0 || _lastWindowHeight == 0)
            {
                logger.Error("Size of the window, width={width} and height={height} is not valid!", _lastWindowWidth, _lastWindowHeight);
                logger.Error("Display fall-back set for maximized window size!");
                Left = SystemParameters.WorkArea.Left;
                Top = SystemParameters.WorkArea.Top;
                Height = SystemParameters.WorkArea.Height;
                Width = SystemParameters.WorkArea.Width;
            }
            else
            {
                Left = _lastWindowLeft;
                Top = _lastWindowTop;
                Height = _lastWindowHeight;
                Width = _lastWindowWidth;
            }
            outerBorder.CornerRadius = new CornerRadius(20);
            blurOverlay.UniformCornerRadius = 20;
        }
        else
        {
            WindowMaximized = true;

            // The current bounds are saved first, so the restore branch can put them back.
            _lastWindowLeft = Left;
            _lastWindowTop = Top;
            _lastWindowHeight = Height;
            _lastWindowWidth = Width;

            Left = SystemParameters.WorkArea.Left;
            Top = SystemParameters.WorkArea.Top;
            Height = SystemParameters.WorkArea.Height;
            Width = SystemParameters.WorkArea.Width;
            // Corners are square while maximized and rounded at 20 when restored, for both the
            // border and the dialog host.
            outerBorder.CornerRadius = new CornerRadius(0);
            blurOverlay.UniformCornerRadius = 0;
        }
    }

    /// <summary>
    /// Event is triggered when Application window is about to CLOSE. Handler is used to do cleanup.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void MainWindow_OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Timers are stopped and cleanup runs on the dispatcher before the window hides, so
        // nothing keeps updating the UI while it closes.
        _stopwatch.Stop();
        _networkRefreshTimer?.Stop();
        Dispatcher.Invoke(CleanUpOldLogs);

        Hide();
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
        GC.WaitForPendingFinalizers();

        // The session is finished without waiting for it, so closing is not blocked by it.
        _ = LogoutDevicesAsync();
    }

    /// <summary>
    /// Opens the online user manual.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void MnuReadme_OnClick(object sender, RoutedEventArgs e)
    {
        sidePanelExpander.IsExpanded = false;
        Process.Start(HelpServerBaseUri);
        
        // Setting it `Handled` so clicking the readme won't open the NavigationMenu again
        e.Handled = true;
    }

    /// <summary>
    /// Open a dialog to change the language of the ui
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void LanguageChange_Click(object sender, RoutedEventArgs e)
    {
        sidePanelExpander.IsExpanded = false;
        LanguageDialog changeLanguageDialog = new(Application.Current.MainWindow)
        {
            Title = Properties.Resources.LanguageSelection,
            LanguageText = Properties.Resources.ChooseLanguage,
            NeedRestart = Properties.Resources.LanguageChangeRestartNeeded,
            Owner = GetWindow(this),
        };

        changeLanguageDialog.ShowDialog();
    }

    private void HanldeImmediateQuerySearch()
    {
        RenderTarget(QuickSearchResults);
    }
}
