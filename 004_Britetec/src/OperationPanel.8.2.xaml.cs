namespace Britetec
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using Britetec.Hardware;
    using Britetec.Hardware.AutotunerInterface;
    using Britetec.Hardware.Models;
    using Britetec.Models;
    using Britetec.Operations;
    using Britetec.Properties;
    using Britetec.Tools;

    using Microsoft.Win32;

    using NLog;

    /// <summary>
    ///     Logika interakce pro OperationPanel.xaml
    /// </summary>
    public sealed partial class OperationPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Prints the write-operation header, shows the ECU name on the UI thread, then starts a
        /// background refresh of ECU info that is not awaited. Any exception from that refresh is
        /// not observed here.
        /// </summary>
        private async Task PrepareWriteOperationAsync()
        {
            this.SetProgress();
            // A missing protocol, ECU or name falls back to "Unknown ECU", so the header and
            // display always get a non-null name.
            var ecuName = this.CurrentProtocol?.Ecu?.Fullname ?? "Unknown ECU";
            this.PrintHeader(
                new ATOperationHeader
                    {
                        VehicleData = string.Format(
                            "{0} {1} {2}",
                            this.CurrentProtocol?.Brand?.Name ?? string.Empty,
                            this.CurrentProtocol?.Model?.Name ?? string.Empty,
                            this.CurrentProtocol?.Model?.Version ?? string.Empty),
                        EcuData = ecuName,
                        McuData = this.CurrentProtocol?.Method?.Mcu ?? string.Empty,
                        Operation = "rwEcu"
                    });
            await this.Dispatcher.InvokeAsync(() => this.ShowEcuName(ecuName));
            // This is deliberately not awaited, so the header and name appear without waiting for
            // the info lookup.
            _ = Task.Run(() => this.RefreshEcuInfoAsync(ecuName));
        }

        /// <summary>
        /// Runs a script-driven operation. When selectInputFile is set, it first loads the server
        /// layout, then an optional original, then the file to write, and asks for confirmation.
        /// When saveResult is set, it asks for a destination path. Any failure or cancellation
        /// returns before the proxy is marked busy. A null script returns at once with no message.
        /// </summary>
        private async void RunGenericScript(
            bool saveResult,
            byte[] script,
            string operation,
            bool scriptOption,
            string scriptPath,
            bool selectInputFile,
            bool isBackup)
        {
            if (script == null)
                return;

            var worker = new GenericScriptWorker(
                             this.MiddleWareProxy,
                             this.Dispatcher,
                             operation,
                             script,
                             saveResult,
                             this.CurrentProtocol,
                             scriptOption)
                             {
                                 DoPrintMessage = this.PrintMessage,
                                 DoShowMsgBox = this.PrintHeader,
                                 ScriptFilePath = scriptPath
                             };

            if (selectInputFile)
            {
                ATEcuLayout ecuLayout;
                try
                {
                    // The layout decides whether an original image must be supplied before
                    // writing. Without it nothing can proceed, so any failure aborts after an
                    // error message.
                    ecuLayout = await this.MiddleWareProxy.ServerMgr.GetProtocolLayoutAsync(this.CurrentProtocol);
                }
                catch (Exception e)
                {
                    logger.Error(e, "Cannot retrieve ECU layout from server.");
                    this.PrintMessage(
                        ProgressType.ERROR,
                        "Error: " + Resources.ECULayoutCannotBeRetrievedFromServer,
                        "Error: " + Resources.ResourceManager.GetString("Tooltip_CannotRetrieveLayout", CultureInfo.InvariantCulture),
                        true);
                    return;
                }

                // Stays null unless the layout demands an original and this is not a backup write.
                // Only a non-null value adds an extra flash image ahead of the written file.
                byte[] originalData = null;
                // Backup files carry their own data through ReadBackupFile, so the original-file
                // request is skipped for them even when the layout asks for one.
                if (ecuLayout.NeedOriBeforeWrite && !isBackup)
                {
                    logger.Info("Original file is required before write.");
                    var originalFileDialog = new OpenFileDialog
                                                 {
                                                     Title = Resources.SelectOriginalFile,
                                                     CheckFileExists = true,
                                                     Filter = string.Format(
                                                         "{0}|{1}",
                                                         this.VehicleTypeSelector.WriteFileFilter,
                                                         Resources.AllFiles)
                                                 };
                    // A cancelled dialog, where ShowDialog returns false or null, ends the
                    // operation silently.
                    if (!originalFileDialog.ShowDialog(Application.Current.MainWindow).GetValueOrDefault())
                        return;
                    try
                    {
                        originalData = File.ReadAllBytes(originalFileDialog.FileName);
                    }
                    catch (UnauthorizedAccessException exception)
                    {
                        logger.Error(exception, "Cannot open file {0} - missing read permissions.", originalFileDialog.FileName);
                        this.PrintMessage(
                            ProgressType.ERROR,
                            "Error: " + Resources.CannotOpenFilePermission,
                            "Error: " + Resources.ResourceManager.GetString("Tooltip_CannotOpenFilePermission", CultureInfo.InvariantCulture),
                            true);
                        return;
                    }
                    catch (IOException exception)
                    {
                        logger.Error(exception, "Cannot open file {0} - file is used by another process.", originalFileDialog.FileName);
                        this.PrintMessage(
                            ProgressType.ERROR,
                            "Error: " + Resources.CannotOpenSlaveFileIo,
                            "Error: " + Resources.ResourceManager.GetString("Tooltip_CannotOpenSlaveFile", CultureInfo.InvariantCulture),
                            true);
                        return;
                    }
                }

                var openFileDialog = new OpenFileDialog
                                         {
                                             Title = Resources.SelectFileToWrite,
                                             CheckFileExists = true,
                                             Filter = isBackup
                                                          ? string.Format(
                                                              "{0}|{2}|*{1}|{3}",
                                                              this.VehicleTypeSelector.WriteFileFilter,
                                                              this.VehicleTypeSelector.BackupExtension,
                                                              Resources.BackupFiles,
                                                              Resources.AllFiles)
                                                          : string.Format(
                                                              "{0}|{1}",
                                                              this.VehicleTypeSelector.WriteFileFilter,
                                                              Resources.AllFiles)
                                         };
                if (!openFileDialog.ShowDialog(Application.Current.MainWindow).GetValueOrDefault())
                    return;
                // Declining the confirmation aborts before any file is read, so no data reaches
                // the worker.
                if (Tools.ATMessageBox.ShowMessageBox(
                        Application.Current.MainWindow,
                        string.Format(
                            Resources.AreYouSureYouWantToWriteEcu,
                            Path.GetFileName(openFileDialog.FileName)),
                        Resources.WriteEcu,
                        MessageBoxButton.YesNo,
                        false) == MessageBoxResult.No)
                    return;

                try
                {
                    // A backup file is parsed against the server layout, starting at offset 0. Any
                    // other file is taken raw as a flash image, after the optional original.
                    if (isBackup)
                    {
                        worker.DataIn = this.VehicleTypeSelector.ReadBackupFile(openFileDialog.FileName, ecuLayout, 0);
                    }
                    else
                    {
                        worker.DataIn = new EcuData();
                        var data = File.ReadAllBytes(openFileDialog.FileName);
                        // Index 0 goes to the original image when one was chosen, so the file to
                        // write then sits at index 1; without an original it sits at index 0. The
                        // order matters because the write operation receives both images in the
                        // same EcuData.
                        byte index = 0;
                        if (originalData != null)
                            worker.DataIn.AddIFlashData(originalData, index++);
                        worker.DataIn.AddIFlashData(data, index);
                    }
                }
                catch (UnauthorizedAccessException exception)
                {
                    logger.Error(exception, "Cannot open file {0} - missing read permissions.", openFileDialog.FileName);
                    this.PrintMessage(
                        ProgressType.ERROR,
                        "Error: " + Resources.CannotOpenFilePermission,
                        "Error: " + Resources.ResourceManager.GetString("Tooltip_CannotOpenFilePermission", CultureInfo.InvariantCulture),
                        true);
                    return;
                }
                catch (IOException exception)
                {
                    logger.Error(exception, "Cannot open file {0} - file is used by another process.", openFileDialog.FileName);
                    this.PrintMessage(
                        ProgressType.ERROR,
                        "Error: " + Resources.CannotOpenSlaveFileIo,
                        "Error: " + Resources.ResourceManager.GetString("Tooltip_CannotOpenSlaveFile", CultureInfo.InvariantCulture),
                        true);
                    return;
                }
            }

            SaveFileDialog saveFileDialog = null;
            if (saveResult)
            {
                var accepted = false;
                // The save dialog is shown again until the chosen path fits
                // MainWindow.MaxPathLength. Cancelling the dialog at any point ends the whole
                // operation with nothing started.
                while (!accepted)
                {
                    saveFileDialog = new SaveFileDialog
                                         {
                                             Filter = isBackup
                                                          ? this.VehicleTypeSelector.BackupFileFilter
                                                          : string.Format(
                                                              "{0}|{1}",
                                                              this.VehicleTypeSelector.ReadFileFilter,
                                                              Resources.AllFiles),
                                             OverwritePrompt = true
                                         };
                    if (!saveFileDialog.ShowDialog(Application.Current.MainWindow).GetValueOrDefault())
                        return;
                    if (saveFileDialog.FileName.Length > MainWindow.MaxPathLength)
                    {
                        Tools.ATMessageBox.ShowMessageBox(
                            Application.Current.MainWindow,
                            Resources.FilePathTooLongErrorText,
                            Resources.FilePathTooLongErrorTitle,
                            MessageBoxButton.OK);
                    }
                    else
                    {
                        accepted = true;
                    }
                }

                worker.ReadFilePath = saveFileDialog.FileName;
            }

            // The proxy is marked busy only here, after every dialog and file read has succeeded.
            // Each early return above therefore leaves IsReady untouched.
            this.MiddleWareProxy.IsReady = false;
            worker.ProgressChanged += this.PrintMessage;
            // The completion handler receives the worker itself, so OnFinishedWork always sees the
            // worker that just finished, not whatever OperationWorker points to by then.
            worker.SetCompletedHandler((sender, args) => this.OnFinishedWork(worker, args));
            this.OperationWorker = worker;
            // RedoOperationWorker keeps the same worker instance, so a repeat runs with the DataIn
            // and ReadFilePath set above.
            this.RedoOperationWorker = worker;
            this.SetProgress();
            worker.RunWorkerAsync();
        }

        /// <summary>
        ///     Spustí identifikaci ECU.
        /// </summary>
        private async void IdentifyEcu()
        {
            Keyboard.ClearFocus();
            logger.Info("Attempt to show management admin dialog.");
            this.IsIdentExported = false;
            this.SupportRequestSent = false;
            this.ActionsPanel.IsEnabled = false;
            this.SetProgress();
            // Demo mode returns before the rights check and before any worker is created.
            if (((App)Application.Current).IsDemoMode)
            {
                await this.DemoIdentifyEcu();
                return;
            }

            if (this.VehicleTypeSelector == null)
            {
                logger.Error("Cannot perform identification when VehicleTypeSelector control object is null.");
                return;
            }

            // The user must hold rights for this protocol. A refusal returns without starting a
            // worker.
            if (!this.ATMessageBox.ShowMsgBoxProtocolRightsGeneric(this.MiddleWareProxy))
                return;

            var worker = new IdentifyOperationWorker(
                             this.MiddleWareProxy,
                             this.Dispatcher,
                             this.CurrentProtocol)
                             {
                                 DoPrintHeader = this.PrintHeader,
                                 DoPrintMessage = this.PrintMessage,
                                 DoPrintUri = this.PrintUri,
                                 DoShowMsgBox = this.PrintHeader,
                                 EcuIsIdentifiable = this.CanIdentify,
                                 EcuIsReadable = this.IsReadable,
                                 EcuIsWritable = this.IsWritable
                             };
            // IsReady is cleared and Identifying is set before the worker starts, so the UI is
            // already busy when the worker's first progress callback arrives.
            this.MiddleWareProxy.IsReady = false;
            this.Identifying = true;
            worker.ProgressChanged += this.PrintMessage;
            worker.SetCompletedHandler((sender, args) => this.OnFinishedWork(worker, args));
            this.OperationWorker = worker;
            this.RedoOperationWorker = worker;

            // Focus is moved to the export button while identification runs.
            Keyboard.Focus(this.BtnExportIdent);

            worker.RunWorkerAsync();
        }

        /// <summary>
        ///     Vyvolá menu pro čtení elektrických komponent z centrální jednotky.
        /// </summary>
        private async void ReadEcu()
        {
            logger.Info("Request to open ReadEcu dialog.");
            // The VIN suffix is computed even in demo mode, before the demo branch. An empty or
            // null VIN gives no suffix.
            var vinSuffix = string.IsNullOrEmpty(this.VIN) ? string.Empty : "_" + FormatVin(this.VIN);
            if (((App)Application.Current).IsDemoMode)
            {
                await this.DemoModeReadEcu();
                return;
            }

            this.MiddleWareProxy.IsReady = false;
            this.ActionsPanel.IsEnabled = false;
            this.IsIdentExported = false;
            if (this.VehicleTypeSelector == null)
            {
                logger.Error("Cannot open ReadEcu dialog when VehicleTypeSelector control object is null.");
                this.MiddleWareProxy.IsReady = true;
                return;
            }

            // A protocol without a method cannot be read. CurrentProtocol itself is dereferenced
            // here without a null check.
            if (this.CurrentProtocol.Method is null)
            {
                this.MiddleWareProxy.IsReady = true;
                return;
            }

            if (!this.ATMessageBox.ShowMsgBoxProtocolRightsGeneric(this.MiddleWareProxy))
            {
                this.MiddleWareProxy.IsReady = true;
                return;
            }

            // One counter is shared by all three actions, and whichever action the user picks
            // reports through it.
            var networkProgress = new NetworkUsageCounter(true);
            // The layout is fetched once, before the dialog, and is captured by every action's
            // header setup.
            ATEcuLayout ecuLayout = null;
            try
            {
                ecuLayout = await this.MiddleWareProxy.ServerMgr.GetProtocolLayoutAsync(this.CurrentProtocol);
            }
            catch (Exception e)
            {
                logger.Error(e, "Cannot retrieve ECU layout from server.");
                this.PrintMessage(
                    ProgressType.ERROR,
                    "Error: " + Resources.ECULayoutCannotBeRetrievedFromServer,
                    "Error: " + Resources.ResourceManager.GetString("Tooltip_CannotRetrieveLayout", CultureInfo.InvariantCulture),
                    true);
                this.MiddleWareProxy.IsReady = true;
                return;
            }

            var dialog = new ActionDialog();
            var action = new ATProtocolAction(
                "rwEcu",
                Resources.NormalRead,
                Resources.ResourceManager.GetString("Tooltip_NormalRead", CultureInfo.InvariantCulture),
                null,
                this.CurrentProtocol);
            action.RegisterTryPerform(
                (a, b) =>
                    {
                        this.WriteHeaderAndInitialState(networkProgress, ecuLayout);
                        // OperationWorker and RedoOperationWorker point to the same ReadFlash, so
                        // repeating the last operation reruns this read.
                        this.OperationWorker = this.RedoOperationWorker = new ReadFlash(
                                                                              this.MiddleWareProxy,
                                                                              this.Dispatcher,
                                                                              "rwEcu",
                                                                              false,
                                                                              this.CurrentProtocol)
                                                                              {
                                                                                  DoPrintHeader =
                                                                                      this.PrintHeader,
                                                                                  DoPrintMessage =
                                                                                      this.PrintMessage,
                                                                                  DoPrintUri = this.PrintUri,
                                                                                  DoShowMsgBox =
                                                                                      this.PrintHeader
                                                                              };
                        this.OperationWorker.ProgressChanged += this.PrintMessage;
                        this.OperationWorker.RunWorkerCompleted += this.OnFinishedWork;

                        // The cast holds because the worker was created as ReadFlash just above.
                        this.RedeterminedValuePanel.Show(this.Dispatcher, (ReadFlash)this.OperationWorker);

                        this.OperationWorker.RunWorkerAsync();
                    });

            dialog.AddAction(action);
            action = new ATProtocolAction(
                "onlyPswRead",
                Resources.OnlyPassword,
                Resources.ResourceManager.GetString("Tooltip_ReadOnlyPassword", CultureInfo.InvariantCulture),
                null,
                this.CurrentProtocol);
            action.RegisterTryPerform(
                (a, b) =>
                    {
                        this.WriteHeaderAndInitialState(networkProgress, ecuLayout);
                        // The only difference from the normal read is the flag passed as true,
                        // together with the operation name "onlyPswRead".
                        this.OperationWorker = this.RedoOperationWorker = new ReadFlash(
                                                                              this.MiddleWareProxy,
                                                                              this.Dispatcher,
                                                                              "onlyPswRead",
                                                                              true,
                                                                              this.CurrentProtocol)
                                                                              {
                                                                                  DoPrintHeader =
                                                                                      this.PrintHeader,
                                                                                  DoPrintMessage =
                                                                                      this.PrintMessage,
                                                                                  DoPrintUri = this.PrintUri,
                                                                                  DoShowMsgBox =
                                                                                      this.PrintHeader
                                                                              };
                        this.OperationWorker.ProgressChanged += this.PrintMessage;
                        this.OperationWorker.RunWorkerCompleted += this.OnFinishedWork;

                        // The password-only read moves focus to the password field instead of
                        // showing the value panel.
                        Keyboard.Focus(this.ManagementReadPassword);

                        this.OperationWorker.RunWorkerAsync();
                    });

            dialog.AddAction(action);
            this.TryFindResource("SmallCaps");
            action = new ATProtocolAction(
                "readVitualDriver",
                Resources.VirtualRead,
                Resources.ResourceManager.GetString("Tooltip_VirtualRead", CultureInfo.InvariantCulture),
                null,
                this.CurrentProtocol);
            action.RegisterTryPerform(
                (a, b) =>
                    {
                        this.WriteHeaderAndInitialState(networkProgress, ecuLayout);
                        this.OperationWorker = this.RedoOperationWorker = new ReadFlash(
                                                                              this.MiddleWareProxy,
                                                                              this.Dispatcher,
                                                                              "readVitualDriver",
                                                                              false,
                                                                              this.CurrentProtocol)
                                                                              {
                                                                                  DoPrintHeader =
                                                                                      this.PrintHeader,
                                                                                  DoPrintMessage =
                                                                                      this.PrintMessage,
                                                                                  DoPrintUri = this.PrintUri,
                                                                                  DoShowMsgBox =
                                                                                      this.PrintHeader
                                                                              };
                        this.OperationWorker.ProgressChanged += this.PrintMessage;
                        this.OperationWorker.RunWorkerCompleted += this.OnFinishedWork;

                        this.RedeterminedValuePanel.Show(this.Dispatcher, (ReadFlash)this.OperationWorker);

                        this.OperationWorker.RunWorkerAsync();
                    });

            dialog.AddAction(action);

            dialog.Title = Resources.ReadEcu;
            dialog.ActionText = Resources.WhatToRead;
            dialog.Owner = Window.GetWindow(this);
            // If the dialog returns no action, nothing is performed, and the proxy stays not
            // ready.
            dialog.ShowMsgBox(this.MiddleWareProxy, Application.Current.MainWindow)?.PerfromAction();
        }

        /// <summary>
        ///     Vyvolá menu pro zápis elektrických komponent do centrální jednotky.
        /// </summary>
        private async void WriteEcu()
        {
            logger.Info("Request to open WriteEcu dialog.");
            if (((App)Application.Current).IsDemoMode)
            {
                await this.DemoModeWriteEcu();
                return;
            }

            this.MiddleWareProxy.IsReady = false;
            this.ActionsPanel.IsEnabled = false;
            this.IsIdentExported = false;
            if (this.VehicleTypeSelector == null)
            {
                logger.Error("Cannot perform identification when VehicleTypeSelector control object is null.");
                return;
            }

            if (this.CurrentProtocol.Method is null)
                return;

            if (!this.ATMessageBox.ShowMsgBoxProtocolRightsGeneric(this.MiddleWareProxy))
                return;

            var networkProgress = new NetworkUsageCounter(true);
            var dialog = new ActionDialog();
            var isTuneAllowed = false;
            try
            {
                // If the permission lookup throws, writing is abandoned entirely rather than
                // assuming tuning is not allowed. This is the only early return here that restores
                // IsReady.
                isTuneAllowed = this.CurrentProtocol.Method.IsOperationAllowed("writeTune");
            }
            catch (Exception e)
            {
                logger.Error(e, "Cannot determine allowed operations.");
                this.PrintMessage(
                    ProgressType.ERROR,
                    "Error: " + Resources.OperationError,
                    "Error: " + Resources.ResourceManager.GetString("Tooltip_OperationError", CultureInfo.InvariantCulture),
                    true);
                this.MiddleWareProxy.IsReady = true;
                return;
            }

            string actionTitle, actionTooltip;
            // Tuning permission changes only the title and tooltip shown for this action. The file
            // write itself runs the same way in both cases.
            if (isTuneAllowed)
            {
                actionTitle = Resources.TuneOrBackup;
                actionTooltip = Resources.ResourceManager.GetString("Tooltip_WholeFlash", CultureInfo.InvariantCulture);
            }
            else
            {
                actionTitle = Resources.TunedFile;
                actionTooltip = Resources.ResourceManager.GetString("Tooltip_TunedFile", CultureInfo.InvariantCulture);
            }

            var action = new ATProtocolAction(
                "rwEcu",
                actionTitle,
                actionTooltip,
                null,
                this.CurrentProtocol);
            action.RegisterTryPerform(
                (a, b) =>
                    {
                        var openFileDialog = new OpenFileDialog
                                                 {
                                                     Title = Resources.SelectFileToWrite,
                                                     CheckFileExists = true,
                                                     Filter =
                                                         $@"{this.VehicleTypeSelector.ReadFileFilter}|{Resources.AllFiles}"
                                                 };
                        var isSelected = openFileDialog.ShowDialog(Application.Current.MainWindow);
                        if (!isSelected.GetValueOrDefault())
                            return;
                        if (this.ATMessageBox.ShowMessageBoxYesNo(
                                Application.Current.MainWindow,
                                string.Format(
                                    Resources.AreYouSureYouWantToWriteEcu,
                                    Path.GetFileName(openFileDialog.FileName)),
                                Resources.WriteEcu) == MessageBoxResult.No) return;
                        byte[] data;
                        try
                        {
                            data = File.ReadAllBytes(openFileDialog.FileName);
                        }
                        catch (UnauthorizedAccessException exception)
                        {
                            logger.Error(exception, "Cannot open file {0} - missing read permissions.", openFileDialog.FileName);
                            this.PrintMessage(
                                ProgressType.ERROR,
                                "Error: " + Resources.CannotOpenFilePermission,
                                "Error: " + Resources.ResourceManager.GetString("Tooltip_CannotOpenFilePermission", CultureInfo.InvariantCulture),
                                true);
                            return;
                        }
                        catch (IOException exception)
                        {
                            logger.Error(
                                exception,
                                "Cannot open file {0} - file is used by another process.",
                                openFileDialog.FileName);
                            this.PrintMessage(
                                ProgressType.ERROR,
                                "Error: " + Resources.CannotOpenSlaveFileIo,
                                "Error: " + Resources.ResourceManager.GetString("Tooltip_CannotOpenSlaveFile", CultureInfo.InvariantCulture),
                                true);
                            return;
                        }

                        // A null layout is passed because this path never fetched one.
                        this.WriteHeaderAndInitialState(networkProgress, null);
                        this.OperationWorker = this.RedoOperationWorker = new WriteFlash(
                                                                              this.MiddleWareProxy,
                                                                              this.Dispatcher,
                                                                              "rwEcu",
                                                                              false,
                                                                              this.CurrentProtocol)
                                                                              {
                                                                                  DataIn = new EcuData(),
                                                                                  DoPrintHeader =
                                                                                      this.PrintHeader,
                                                                                  DoPrintMessage =
                                                                                      this.PrintMessage,
                                                                                  DoPrintUri = this.PrintUri,
                                                                                  DoShowMsgBox =
                                                                                      this.PrintHeader
                                                                              };
                        // The data is added without an index, unlike the script path, which
                        // numbers its images explicitly.
                        this.OperationWorker.DataIn.AddIFlashData(data);

                        this.OperationWorker.ProgressChanged += this.PrintMessage;
                        this.OperationWorker.RunWorkerCompleted += this.OnFinishedWork;

                        this.RedeterminedValuePanel.Show(this.Dispatcher, (WriteFlash)this.OperationWorker);

                        this.OperationWorker.RunWorkerAsync();
                    });
            dialog.AddAction(action);

            action = new ATProtocolAction(
                "writeOriginal",
                Resources.OriginalFromServer,
                Resources.ResourceManager.GetString("Tooltip_OriginalFromServer", CultureInfo.InvariantCulture),
                null,
                this.CurrentProtocol);
            action.RegisterTryPerform((a, b) => this.WriteOriginalFromServer(networkProgress));
            dialog.AddAction(action);

            if (this.CurrentProtocol.Method.IsOperationAllowed("obdUnlock"))
            {
                action = new ATProtocolAction(
                    "obdUnlock",
                    Resources.ObdUnlockPatch,
                    Resources.ResourceManager.GetString("Tooltip_ObdUnlockPatch", CultureInfo.InvariantCulture),
                    null,
                    this.CurrentProtocol);
                action.RegisterTryPerform((a, b) => this.WriteObdUnlockPatch(networkProgress));
                dialog.AddAction(action);
            }

            // The server-file write needs both the serverFiles and writeServerFile permissions.
            if (this.CurrentProtocol.Method.IsOperationAllowed("serverFiles")
                && this.CurrentProtocol.Method.IsOperationAllowed("writeServerFile"))
            {
                action = new ATProtocolAction(
                    "writeServerFile",
                    Resources.FileFromServer,
                    Resources.ResourceManager.GetString("Tooltip_FileFromServer", CultureInfo.InvariantCulture),
                    null,
                    this.CurrentProtocol);
                action.RegisterTryPerform((a, b) => this.WriteFileFromServer(networkProgress));
                dialog.AddAction(action);
            }

            // In slave mode a second action with the same "writeServerFile" name can be added,
            // using the slave loader. If the permissions above also hold, both entries appear.
            if (this.MiddleWareProxy.DeviceMode == DeviceMode.Slave
                && this.CurrentProtocol.Method.IsOperationAllowed("slaveServerFile"))
            {
                action = new ATProtocolAction(
                    "writeServerFile",
                    Resources.FileFromServer,
                    Resources.ResourceManager.GetString("Tooltip_FileFromServer", CultureInfo.InvariantCulture),
                    null,
                    this.CurrentProtocol);
                action.RegisterTryPerform((a, b) => this.WriteSlaveFileFromServer(networkProgress));
                dialog.AddAction(action);
            }

            dialog.Title = Resources.WriteEcu;
            dialog.ActionText = Resources.WhatToWrite;
            dialog.Owner = Window.GetWindow(this);
            dialog.ShowMsgBox(this.MiddleWareProxy, Application.Current.MainWindow)?.PerfromAction();
        }
    }
}
