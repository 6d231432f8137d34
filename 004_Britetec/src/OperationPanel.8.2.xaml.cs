/*
 * Builds the ECU write menu and starts the chosen write. WriteEcu clears the proxy's ready flag
 * and disables the actions panel. It then checks the vehicle type selector, the protocol method
 * and the user's rights before building an action dialog. Which entries the dialog holds depends
 * on the operations the current protocol method allows and on the device mode. The selected entry
 * either loads a local file into a WriteFlash worker or calls one of the server-backed write
 * methods, and all of them share one NetworkUsageCounter. PrepareWriteOperationAsync prints an
 * rwEcu header, shows the ECU name and starts an ECU info refresh.
 */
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
        private async Task PrepareWriteOperationAsync()
        {
            this.SetProgress();
            // The ECU name falls back to "Unknown ECU", while missing brand, model, version or MCU
            // parts become empty strings. A protocol with only a brand therefore yields
            // VehicleData of the brand name followed by two spaces.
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
            // The name is shown through the dispatcher so the UI update runs on the UI thread. It
            // is awaited before the refresh starts.
            await this.Dispatcher.InvokeAsync(() => this.ShowEcuName(ecuName));
            // The refresh runs on the thread pool and is not awaited, so this method returns
            // without waiting for the ECU info.
            _ = Task.Run(() => this.RefreshEcuInfoAsync(ecuName));
        }

        /// <summary>
        ///     Vyvolá menu pro zápis elektrických komponent do centrální jednotky.
        /// </summary>
        private async void WriteEcu()
        {
            logger.Info("Request to open WriteEcu dialog.");
            // Demo mode takes its own path and skips the proxy, rights checks and dialog below.
            if (((App)Application.Current).IsDemoMode)
            {
                await this.DemoModeWriteEcu();
                return;
            }

            // IsReady stays false while the write menu is being prepared. Each early return in
            // this method sets it back to true.
            this.MiddleWareProxy.IsReady = false;
            this.ActionsPanel.SetCurrentValue(IsEnabledProperty, false);
            this.IsIdentExported = false;
            if (this.VehicleTypeSelector == null)
            {
                logger.Error("Cannot perform identification when VehicleTypeSelector control object is null.");
                this.MiddleWareProxy.IsReady = true;
                return;
            }

            // Without a method, the protocol cannot be asked below which operations are allowed,
            // so no menu is offered.
            if (this.CurrentProtocol.Method is null)
            {
                this.MiddleWareProxy.IsReady = true;
                return;
            }

            // The rights message box must be accepted before any write option is shown.
            if (!this.ATMessageBox.ShowMsgBoxProtocolRightsGeneric(this.MiddleWareProxy))
            {
                this.MiddleWareProxy.IsReady = true;
                return;
            }

            // A single counter is created here and captured by every action callback, so whichever
            // action runs reports through the same instance.
            var networkProgress = new NetworkUsageCounter(true);
            var dialog = new ActionDialog();
            var isTuneAllowed = false;
            try
            {
                // If the permission lookup throws, writing is abandoned entirely rather than
                // assuming tuning is not allowed. Like the other early returns here, it restores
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
            // The first entry is always the rwEcu action, and only its caption and tooltip change.
            // With writeTune allowed it offers a tune or backup of the whole flash, otherwise only
            // a tuned file.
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
            // This callback runs only if the user picks this entry. It asks for a file, confirms
            // the choice, reads the file and starts a WriteFlash worker. Any return before
            // RunWorkerAsync leaves no worker started.
            action.RegisterTryPerform(
                (a, b) =>
                    {
                        // The filter joins the selector's read-file filter with an all-files
                        // entry. Both parts must therefore be filter strings made of
                        // pipe-separated pairs.
                        var openFileDialog = new OpenFileDialog
                                                 {
                                                     Title = Resources.SelectFileToWrite,
                                                     CheckFileExists = true,
                                                     Filter =
                                                         $@"{this.VehicleTypeSelector.ReadFileFilter}|{Resources.AllFiles}"
                                                 };
                        var isSelected = openFileDialog.ShowDialog(Application.Current.MainWindow);
                        // GetValueOrDefault treats a null result from ShowDialog the same as
                        // false, so cancelling ends the callback.
                        if (!isSelected.GetValueOrDefault())
                            return;
                        // Answering No ends the callback before the file is read.
                        if (this.ATMessageBox.ShowMessageBoxYesNo(
                                Application.Current.MainWindow,
                                string.Format(
                                    Resources.AreYouSureYouWantToWriteEcu,
                                    Path.GetFileName(openFileDialog.FileName)),
                                Resources.WriteEcu) == MessageBoxResult.No) return;
                        byte[] data;
                        try
                        {
                            // The whole file is loaded into memory in one call.
                            data = File.ReadAllBytes(openFileDialog.FileName);
                        }
                        catch (UnauthorizedAccessException exception)
                        {
                            // Both failure branches log the path and print an error. They then
                            // return before any header is written or any worker is created.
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

                        // The header and initial state are written with the shared counter before
                        // the worker exists.
                        this.WriteHeaderAndInitialState(networkProgress, null);
                        // The new worker is assigned to both OperationWorker and
                        // RedoOperationWorker, and it gets the panel's print callbacks for its
                        // output.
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
                        // The file bytes are added to the fresh EcuData before the worker starts.
                        this.OperationWorker.DataIn.AddIFlashData(data);

                        // Both handlers are attached before RunWorkerAsync is called.
                        this.OperationWorker.ProgressChanged += this.PrintMessage;
                        this.OperationWorker.RunWorkerCompleted += this.OnFinishedWork;

                        // The cast succeeds because the worker was just created as a WriteFlash.
                        this.RedeterminedValuePanel.Show(this.Dispatcher, (WriteFlash)this.OperationWorker);

                        this.OperationWorker.RunWorkerAsync();
                    });
            dialog.AddAction(action);

            // The original-from-server entry is added without any permission check.
            action = new ATProtocolAction(
                "writeOriginal",
                Resources.OriginalFromServer,
                Resources.ResourceManager.GetString("Tooltip_OriginalFromServer", CultureInfo.InvariantCulture),
                null,
                this.CurrentProtocol);
            action.RegisterTryPerform((a, b) => this.WriteOriginalFromServer(networkProgress));
            dialog.AddAction(action);

            // The remaining entries are added only when the method allows them.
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

            // Both serverFiles and writeServerFile must be allowed for this entry.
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

            // In slave mode with slaveServerFile allowed, an entry with the writeServerFile id and
            // caption is added that calls the slave write path. When the previous condition also
            // held, the dialog holds two entries with the same id.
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
            // The owner is the window that contains this panel.
            dialog.Owner = Window.GetWindow(this);
            // If ShowMsgBox returns null, no action runs.
            dialog.ShowMsgBox(this.MiddleWareProxy, Application.Current.MainWindow)?.PerfromAction();
        }
    }
}
