/*
 * Finishes background ECU operations for the operation panel, using nested helper classes whose
 * methods serve as worker completion callbacks. After identification, WorkerScope reads the
 * hardware id, software id and extra data from the interface. It then lets the user pick a stock
 * file in a selection dialog, and either starts a write worker of the matching kind or resets the
 * panel's write state. WriteCompletedScope routes the write worker's completion: it labels the
 * redo button and forwards to the panel's shared completion handler, and RedoScope does the same
 * for a re-run worker. IdentifyScope finishes a stand-alone identification and reads the software
 * id in the background, while ProgressScope adjusts the parent window's progress bar.
 */
using Britetec.Exceptions;
using Britetec.Hardware;
using Britetec.Hardware.BritetecInterface;
using Britetec.Hardware.BritetecInterface.Types;
using Britetec.Models.Middleware;
using Britetec.Operations;
using Britetec.Operations.Ecu;
using Britetec.Properties;
using Britetec.Tools;
using Britetec.Tools.Helpers.Extensions;
using Britetec.Tools.WindowsDialogs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Britetec
{
    /// <summary>
    /// Logique d'interaction pour OperationPanel.xaml
    /// </summary>

    public sealed partial class OperationPanel : UserControl, INotifyPropertyChanged
    {
        private sealed partial class WorkerScope
        {
            /// <summary>
            /// Runs when the identification worker finishes. Any failure while reading ids or
            /// choosing a file is caught, logged, sent as telemetry and shown, and leaves selection
            /// at NONE. The method then always reaches the switch at the end, which either starts
            /// one write worker or resets the write state.
            /// </summary>
            internal async void OnIdentificationCompleted(object sender, RunWorkerCompletedEventArgs e)
            {
                OperationPanel panel = Scope.Panel;
                // Bundles this scope with the completion values so the write-completed handler
                // chosen below can reach the panel and the new write worker through Owner.
                WriteCompletedScope handlers = new WriteCompletedScope();
                handlers.Owner = this;
                handlers.Sender = sender;
                handlers.Args = e;
                string softwareId = null;
                // NONE is the default outcome. It stays so unless a dialog is accepted and, where
                // asked, confirmed, and the switch below treats it as nothing to write.
                KeyValuePair<VR_TYPE, object> selection = new KeyValuePair<VR_TYPE, object>(VR_TYPE.NONE, null);
                string hardwareId = null;

                // -1 is the value used throughout this code to reset the progress display.
                panel.ParentWindow.ProgressValue = -1;
                // Worker still holds the identification worker here; only the switch below
                // replaces it with a write worker.
                panel.LastOperationNameEN = Worker.OperationNameEN;

                if (e.Error == null && !e.Cancelled)
                {
                    try
                    {
                        // Slots 0, 1 and 2 of the interface data are decoded as ASCII into the
                        // hardware id, software id and extra info. softwareId is declared outside
                        // the try because the write workers need it after the catches.
                        hardwareId = Encoding.ASCII.GetString(panel.MiddleWareProxy.Interface.GetInsecureData(0u, 0, 0));
                        softwareId = Encoding.ASCII.GetString(panel.MiddleWareProxy.Interface.GetInsecureData(1u, 0, 0));
                        string extraInfo = Encoding.ASCII.GetString(panel.MiddleWareProxy.Interface.GetInsecureData(2u, 0, 0));
                        AbstractSoftwareSelectionDialog dialog = null;

                        // With no hardware id no dialog is built, so selection stays NONE and the
                        // switch resets the write state.
                        if (string.IsNullOrEmpty(hardwareId))
                        {
                            Logger.Error(f.pe(844289412));
                        }
                        else
                        {
                            SoftwareSelectionDialogFactory factory = new SoftwareSelectionDialogFactory { SelectedProtocol = panel.CurrentProtocol };
                            // The factory chooses the dialog from the protocol, extra info and
                            // hardware id, and the type checks below decide which write path
                            // follows. Any exception raised here or in the reads above lands in
                            // the catch blocks.
                            dialog = await factory.CreateDialogAsync(panel.MiddleWareProxy, panel.Dispatcher, extraInfo, hardwareId);
                        }

                        // A null dialog, or an accepted dialog of a type not listed below, leaves
                        // selection at NONE.
                        if (dialog != null)
                        {
                            if (dialog.ShowDialog().GetValueOrDefault())
                            {
                                // Both of these dialog types return a single file name as the
                                // selected value.
                                if (dialog is VagSoftwareSelectionDialog || dialog is GenericBackToStockDialog)
                                {
                                    string software = (string)dialog.GetSelectedValue();
                                    // When the dialog asks for confirmation, refusing it leaves
                                    // selection at NONE, so no write runs.
                                    if (!dialog.NeedUserConfirmationBeforeWrite || ConfirmWrite(software))
                                    {
                                        selection = new KeyValuePair<VR_TYPE, object>(VR_TYPE.SERVER_FILE, software);
                                    }
                                }
                                else if (dialog is BmwECUFandGBackToStockDialog)
                                {
                                    // This dialog returns an array. The confirmation text joins
                                    // its first three entries with a separator, and the switch
                                    // later requires exactly three non-null entries.
                                    string[] files = (string[])dialog.GetSelectedValue();
                                    if (!dialog.NeedUserConfirmationBeforeWrite || ConfirmWrite(string.Concat(files[0], f.pe(844252644), files[1], f.pe(844252644), files[2])))
                                    {
                                        selection = new KeyValuePair<VR_TYPE, object>(VR_TYPE.BMW_ECU_FG, files);
                                    }
                                }
                                else if (dialog is BmwTCUFandGBackToStockDialog)
                                {
                                    string tcuFile = (string)dialog.GetSelectedValue();
                                    if (!dialog.NeedUserConfirmationBeforeWrite || ConfirmWrite(tcuFile))
                                    {
                                        selection = new KeyValuePair<VR_TYPE, object>(VR_TYPE.BMW_TCU_FG, tcuFile);
                                    }
                                }
                            }
                            else
                            {
                                // A dismissed dialog prints a localized message together with its
                                // invariant-culture resource text and plays the failure sound,
                                // without putting the panel into the failed state.
                                panel.PrintMessage(ProgressType.Error, f.pe(844275616) + Properties.Resources.OperationCancelled, f.pe(844275616) + Properties.Resources.ResourceManager.GetString(f.pe(844289488), CultureInfo.InvariantCulture), true);
                                PlayFailureSound();
                            }
                        }
                    }
                    catch (NoBMWFGCompatibleFileFoundOnServer ex)
                    {
                        // This message is built from the exception text, while the other no-file
                        // message below is built from the hardware and software ids read earlier.
                        string message = string.Format(f.pe(844289483), ex.Message);
                        Logger.Error(ex, message);
                        panel.MiddleWareProxy.SendTelemetry(message, null, true);
                        ReportFailure(Properties.Resources.NoFileAvailable, f.pe(844289546));
                        ATMessageBox.ShowError(panel.ParentWindow, Properties.Resources.CompatibleFileNotFoundOnServer, MessageBoxButton.OK);
                    }
                    catch (NoCompatibleFileFoundOnServer ex)
                    {
                        string message = string.Format(f.pe(844289613), hardwareId, softwareId);
                        Logger.Error(ex, message);
                        panel.MiddleWareProxy.SendTelemetry(message, null, true);
                        ReportFailure(Properties.Resources.NoFileAvailable, f.pe(844289546));
                        ATMessageBox.ShowError(panel.ParentWindow, Properties.Resources.CompatibleFileNotFoundOnServer, MessageBoxButton.OK);
                    }
                    catch (BrandNotSupportedException ex)
                    {
                        Logger.Error(ex);
                        panel.MiddleWareProxy.SendTelemetry(f.pe(844289678) + ex.Message, null, true);
                        ReportFailure(Properties.Resources.BrandNotSupported, f.pe(844289762));
                    }
                    catch (BmwESeriesNoBack2StockException ex)
                    {
                        // Unlike the other catches, this one does not call ReportFailure. The
                        // panel is not put into the failed state; a warning box and a warning line
                        // are shown instead.
                        Logger.Error(ex);
                        panel.MiddleWareProxy.SendTelemetry(f.pe(844289754), null, true);
                        string notSupported = string.Format(Properties.Resources.Back2StockNotYetSupported, f.pe(844289834));
                        ATMessageBox.ShowWarning(panel.ParentWindow, notSupported, MessageBoxButton.OK);
                        panel.PrintMessage(ProgressType.Warning, f.pe(844275616) + notSupported, f.pe(844289798), true);
                    }
                    catch (FormatException ex)
                    {
                        // Raised while processing the identification data, so the user sees that
                        // the information could not be processed, not that it could not be read.
                        Logger.Error(ex, f.pe(844289873));
                        panel.MiddleWareProxy.SendTelemetry(f.pe(844289935) + ex.Message, null, true);
                        ReportFailure(Properties.Resources.IdentificationInfoCouldNotBeProcessedCorrectly, f.pe(844288039));
                    }
                    catch (Exception ex)
                    {
                        // Catch-all for any other error. It has to stay last so the specific
                        // handlers above still match first.
                        Logger.Error(ex, f.pe(844288114));
                        panel.MiddleWareProxy.SendTelemetry(f.pe(844288180) + ex.Message, null, true);
                        ReportFailure(Properties.Resources.IdentificationDataCouldNotBeRetrievedFromECU, f.pe(844288246));
                    }
                }
                else
                {
                    // A cancelled identification only plays the failure sound. The failed state,
                    // log and failure report appear only for a real error.
                    if (e.Error != null && !e.Cancelled)
                    {
                        ShowFailedState();
                    }
                    PlayFailureSound();
                }

                // Every path reaches this switch; with no accepted selection it falls to NONE and
                // clears the write flags.
                switch (selection.Key)
                {
                    case VR_TYPE.SERVER_FILE:
                        // The write worker reuses the software id read above and replaces Worker,
                        // so the WriteCompletedScope handlers later read the write worker's name
                        // and target.
                        Worker = new WriteServerFileOperationWorker(panel.MiddleWareProxy, panel.Dispatcher, panel.CurrentProtocol, softwareId, (string)selection.Value)
                        {
                            DoPrintHeader = panel.PrintHeader,
                            DoPrintMessage = panel.PrintMessage,
                            DoPrintUri = panel.PrintUri,
                            PrintOperationHeader = false
                        };
                        RunWriteWorker(handlers.OnServerFileWritten);
                        break;
                    case VR_TYPE.BMW_ECU_FG:
                        string[] ids = (string[])selection.Value;
                        // Checks the array from the dialog. If it is missing or any of the three
                        // ids is null, the case ends without starting a worker.
                        if (ids != null && ids.Length == 3 && ids[0] != null && ids[1] != null && ids[2] != null)
                        {
                            Worker = new WriteServerECUBackToStockFileOperationWorker(panel.MiddleWareProxy, panel.Dispatcher, panel.CurrentProtocol, softwareId, ids)
                            {
                                DoPrintHeader = panel.PrintHeader,
                                DoPrintMessage = panel.PrintMessage,
                                DoPrintUri = panel.PrintUri,
                                PrintOperationHeader = false
                            };
                            RunWriteWorker(handlers.OnEcuBackToStockWritten);
                        }
                        break;
                    case VR_TYPE.BMW_TCU_FG:
                        string tcuId = (string)selection.Value;
                        // Without a selected TCU file name, the case ends without starting a
                        // worker.
                        if (tcuId != null)
                        {
                            Worker = new WriteServerTCUBackToStockFileOperationWorker(panel.MiddleWareProxy, panel.Dispatcher, panel.CurrentProtocol, softwareId, tcuId)
                            {
                                DoPrintHeader = panel.PrintHeader,
                                DoPrintMessage = panel.PrintMessage,
                                DoPrintUri = panel.PrintUri,
                                PrintOperationHeader = false
                            };
                            RunWriteWorker(handlers.OnTcuBackToStockWritten);
                        }
                        break;
                    case VR_TYPE.NONE:
                        // Also reached after a cancelled or failed identification, a dismissed
                        // dialog, a refused confirmation or any caught exception, so the write
                        // state is reset in each of those cases.
                        Logger.Error(f.pe(844288195));
                        ResetWriteState();
                        break;
                    default:
                        Logger.Error(f.pe(844288295));
                        ResetWriteState();
                        break;
                }
            }

            /// <summary>
            /// Starts the current Worker with the given completion handler. Progress and completion
            /// handlers are attached before RunWorkerAsync so no event can be missed. The worker is
            /// stored both as the running operation and as the one the redo button repeats.
            /// </summary>
            private void RunWriteWorker(RunWorkerCompletedEventHandler onCompleted)
            {
                OperationPanel panel = Scope.Panel;
                Worker.ProgressChanged += panel.OnProgressChanged;
                Worker.AddCompletedHandler(onCompleted);
                panel.OperationWorker = Worker;
                panel.RedoOperationWorker = Worker;
                panel.PrepareOperation();
                Worker.RunWorkerAsync();
            }

            /// <summary>
            /// Returns the panel to idle when no write was started: no running worker, write and
            /// cancel flags cleared, and the middleware marked ready for the next operation.
            /// </summary>
            private void ResetWriteState()
            {
                OperationPanel panel = Scope.Panel;
                panel.OperationWorker = null;
                panel.Writing = false;
                panel.Cancelling = false;
                panel.MiddleWareProxy.IsReady = true;
            }

            /// <summary>
            /// Reads the log and operation name from Worker, so it describes whichever worker is
            /// current. In OnIdentificationCompleted it is only called before the switch, so it
            /// reports on the identification worker.
            /// </summary>
            private void ShowFailedState()
            {
                OperationPanel panel = Scope.Panel;
                panel.ShowOperationFailed();
                panel.LastOperationLog = panel.PrintOperationLog(Worker.OperationLogMsgs);
                panel.SupportButton.IsEnabled = panel.ParentWindow.IsSupportAvailable;
                panel.ReportOperationFailure(Worker.OperationNameEN);
            }

            /// <summary>
            /// Puts the panel into the failed state and prints the given message with the
            /// invariant-culture text found under messageKey. It then adds a completed-with-errors
            /// line and plays the failure sound.
            /// </summary>
            private void ReportFailure(string message, string messageKey)
            {
                OperationPanel panel = Scope.Panel;
                ShowFailedState();
                panel.PrintMessage(ProgressType.Error, f.pe(844275616) + message, f.pe(844275616) + Properties.Resources.ResourceManager.GetString(messageKey, CultureInfo.InvariantCulture), true);
                panel.PrintMessage(ProgressType.Error, f.pe(844275616) + Properties.Resources.OperationCompletedWithErrors, f.pe(844275616) + Properties.Resources.ResourceManager.GetString(f.pe(844289632), CultureInfo.InvariantCulture), true);
                PlayFailureSound();
            }

        }

        /// <summary>
        /// Holds what the write-completion callbacks need. The three handlers are identical, and
        /// each reads Owner.Worker when the write ends, which by then is the write worker started
        /// in OnIdentificationCompleted. Sender and Args keep the identification completion values,
        /// while the handlers pass on their own parameters.
        /// </summary>
        private sealed class WriteCompletedScope
        {
            public object Sender;
            public RunWorkerCompletedEventArgs Args;
            public WorkerScope Owner;

            public WriteCompletedScope()
            {
            }

            internal void OnServerFileWritten(object sender, RunWorkerCompletedEventArgs e)
            {
                // The redo label joins operation name and target with a full-width colon; for
                // example, name Write and target ECU give Write：ECU.
                Owner.Scope.Panel.ParentWindow.RedoOperationWorkerButton = $"{Owner.Worker.OperationName}：{Owner.Worker.OperationTarget}";
                Owner.Scope.Panel.OnOperationCompleted(sender, e);
            }

            internal void OnEcuBackToStockWritten(object sender, RunWorkerCompletedEventArgs e)
            {
                Owner.Scope.Panel.ParentWindow.RedoOperationWorkerButton = $"{Owner.Worker.OperationName}：{Owner.Worker.OperationTarget}";
                Owner.Scope.Panel.OnOperationCompleted(sender, e);
            }

            internal void OnTcuBackToStockWritten(object sender, RunWorkerCompletedEventArgs e)
            {
                Owner.Scope.Panel.ParentWindow.RedoOperationWorkerButton = $"{Owner.Worker.OperationName}：{Owner.Worker.OperationTarget}";
                Owner.Scope.Panel.OnOperationCompleted(sender, e);
            }
        }

        /// <summary>
        /// Completion callback for a re-run operation. It labels the redo button from its own
        /// Worker and forwards to the panel's shared completion handler.
        /// </summary>
        private sealed class RedoScope
        {
            public AbstractEcuOperationWorker Worker;
            public OperationScope Scope;

            public RedoScope()
            {
            }

            internal void OnWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
            {
                Scope.Panel.ParentWindow.RedoOperationWorkerButton = $"{Worker.OperationName}：{Worker.OperationTarget}";
                Scope.Panel.OnOperationCompleted(sender, e);
            }
        }

        /// <summary>
        /// Completion callback for a stand-alone identification, which ends by reading the software
        /// id instead of starting a write.
        /// </summary>
        private sealed class IdentifyScope
        {
            public OperationPanel Panel;
            public AbstractEcuOperationWorker Worker;
            public Action ReadSwIdAction;

            public IdentifyScope()
            {
            }

            internal void OnIdentifyCompleted(object sender, RunWorkerCompletedEventArgs e)
            {
                // The panel is returned to idle before the result is examined, so success and
                // failure both leave no running worker and the middleware ready.
                Panel.LastOperationNameEN = Worker.OperationNameEN;
                Panel.ParentWindow.RedoOperationWorkerButton = $"{Worker.OperationName}：{Worker.OperationTarget}";
                Panel.OperationWorker = null;
                Panel.Identifying = false;
                Panel.Cancelling = false;
                Panel.MiddleWareProxy.IsReady = true;
                Panel.ParentWindow.ProgressValue = -1;

                if (e.Error == null && !e.Cancelled)
                {
                    Panel.PrintOperationLog(Worker.OperationLogMsgs, null);
                    // The delegate is created once and cached in ReadSwIdAction, and the software
                    // id read runs on the thread pool instead of the completion thread.
                    Task.Run(ReadSwIdAction ?? (ReadSwIdAction = ReadSwId));
                }
                else
                {
                    // A cancelled run skips the failed state and failure report but still plays
                    // the sound below.
                    if (!e.Cancelled)
                    {
                        Panel.ShowOperationFailed();
                        Panel.LastOperationLog = Panel.PrintOperationLog(Worker.OperationLogMsgs);
                        Panel.SupportButton.IsEnabled = Panel.ParentWindow.IsSupportAvailable;
                        Panel.ReportOperationFailure(Worker.OperationNameEN);
                    }
                    if (IsFailureSoundLoaded)
                    {
                        // Rewinds to the start so the sound plays in full even if it has played
                        // before.
                        FailureSoundPlayer.Position = new TimeSpan(0);
                        FailureSoundPlayer.Play();
                    }
                }
            }

            /// <summary>
            /// Runs on a thread-pool thread through the Task.Run above, so SW_ID is assigned off
            /// the thread that handled completion.
            /// </summary>
            internal void ReadSwId()
            {
                Panel.SW_ID = Panel.MiddleWareProxy.ReadSwIdNamedSlot();
            }
        }

        private sealed partial class ProgressScope
        {
            public OperationPanel Panel;
            public string Message;
            public Action CachedAction;

            public ProgressScope()
            {
            }

            /// <summary>
            /// Switches the parent window's progress bar to indeterminate, for work whose length is
            /// not known.
            /// </summary>
            internal void SetProgressIndeterminate()
            {
                Panel.ParentWindow.IsProgressBarIndeterminate = true;
            }

            /// <summary>
            /// Uses the same -1 reset value as the completion handlers above.
            /// </summary>
            internal void ResetProgress()
            {
                Panel.ParentWindow.ProgressValue = -1;
            }
        }
    }
}
