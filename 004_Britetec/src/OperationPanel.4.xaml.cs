/*
 * Runs three kinds of ECU read from the panel: a full read saved to a file the user picks, a
 * password read, and a virtual maps read also saved to a file. Each method clears
 * MiddleWareProxy.IsReady, builds an operation worker with the panel's print callbacks, registers
 * a completion delegate through dit, stores the worker in OperationWorker, calls cxn() and starts
 * it with RunWorkerAsync. When the worker finishes, the delegate first moves it to
 * RedoOperationWorker, clears OperationWorker, Reading and Cancelling, and sets IsReady back to
 * true. Only after that does it handle the result. The two file reads loop a SaveFileDialog until
 * the path is short enough, then write the file and report its hash in the completion delegate,
 * with a success or failure sound at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Britetec.Exceptions;
using Britetec.Hardware;
using Britetec.Hardware.AutotunerInterface;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Properties;
using Britetec.Tools;
using Microsoft.Win32;
using NLog;

namespace Britetec
{
    public sealed partial class OperationPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Needs a positive ecu.DownloadFullSize. IsReady goes back to true on every early return
        /// below; once the worker has started, only the completion delegate sets it back.
        /// </summary>
        private void ReadEcu(ATEcuLayout ecu, NetworkUsageCounter networkUsage, string fileNamePart)
        {
            MiddleWareProxy.IsReady = false;
            // A size of zero or less means there is nothing to read. The code logs, sends
            // telemetry, shows CannotReadEcu and returns before any dialog opens or Reading
            // changes.
            if (ecu.DownloadFullSize <= 0)
            {
                cuz.Error(f.pe(844293097));
                MiddleWareProxy.SendTelemetryAsync(CurrentProtocol, f.pe(844239535), f.pe(844293097), networkUsage.NetworkUsage, null, true);
                ATMessageBox.ecq(Application.Current.MainWindow, Properties.Resources.CannotReadEcu, MessageBoxButton.OK);
                MiddleWareProxy.IsReady = true;
                return;
            }
            cuz.Debug(f.pe(844291134) + cvu.ReadFileFilter);
            // Declared outside the loop because the completion delegate captures it and reads
            // dialog.FileName after the worker has run.
            SaveFileDialog dialog = null;
            bool accepted = false;
            // Repeats until the chosen path is no longer than MainWindow.cdn. A path one character
            // over that limit shows the too-long message and reopens the dialog. Cancelling leaves
            // the whole method instead.
            while (!accepted)
            {
                // A fresh dialog on each pass, so the suggested name is rebuilt from
                // CurrentProtocol, fileNamePart and cvu.ReadFileExtension rather than from the
                // rejected path.
                dialog = new SaveFileDialog
                {
                    Filter = string.Format(f.pe(844291099), cvu.ReadFileFilter, Properties.Resources.AllFiles),
                    OverwritePrompt = true,
                    FileName = cxl(CurrentProtocol) + f.pe(844291185) + fileNamePart + f.pe(844240608) + cvu.ReadFileExtension,
                    ValidateNames = true
                };
                // cvt.cfh is visible only while the dialog is up; both exits from the loop
                // collapse it again.
                cvt.cfh.Visibility = Visibility.Visible;
                // GetValueOrDefault turns a null dialog result into false, so closing the dialog
                // counts the same as pressing Cancel.
                if (!dialog.ShowDialog(Application.Current.MainWindow).GetValueOrDefault())
                {
                    cvt.cfh.Visibility = Visibility.Collapsed;
                    MiddleWareProxy.IsReady = true;
                    return;
                }
                if (dialog.FileName.Length > MainWindow.cdn)
                {
                    ATMessageBox.ecq(Application.Current.MainWindow, Properties.Resources.FilePathTooLongErrorText, Properties.Resources.FilePathTooLongErrorTitle, MessageBoxButton.OK);
                }
                else
                {
                    accepted = true;
                }
            }
            cvt.cfh.Visibility = Visibility.Collapsed;
            // Set only after a path is accepted, so a cancelled dialog never touches Reading.
            Reading = true;
            // FilePath is the accepted path; the completion delegate later opens that same path
            // with FileMode.Create.
            ReadOperationWorker worker = new ReadOperationWorker(MiddleWareProxy, Dispatcher, CurrentProtocol, ecu, cvu)
            {
                NetworkUsage = networkUsage,
                DoPrintHeader = cxl,
                DoPrintMessage = cxm,
                DoPrintUri = cxl,
                DoShowMsgBox = cxl,
                FilePath = dialog.FileName
            };
            worker.ProgressChanged += cxl;
            // Panel state is reset before any result handling, so the flags and IsReady are
            // restored even when the save in the try block below throws.
            worker.dit(delegate (object sender, RunWorkerCompletedEventArgs e)
            {
                RedoOperationWorker = worker;
                cvy = worker.OperationNameEN;
                // The redo button label is built from the finished worker's OperationName and
                // OperationTarget.
                cvt.RedoOperationWorkerButton = string.Format(f.pe(844291235), worker.OperationName, worker.OperationTarget);
                OperationWorker = null;
                Reading = false;
                Cancelling = false;
                MiddleWareProxy.IsReady = true;
                // Counts as success only with no error and no cancellation. Because the result is
                // cast with 'as', a result that is not EcuData arrives as null and takes the
                // ReadNoData branch.
                if ((e.Error == null) && !e.Cancelled)
                {
                    EcuData data = e.Result as EcuData;
                    // MData is assigned even when the result is null.
                    MData = data;
                    if (data == null)
                    {
                        ATMessageBox.ecq(Application.Current.MainWindow, Properties.Resources.ReadNoData, MessageBoxButton.OK);
                    }
                    else if (ecu.DownloadFullSize > 0)
                    {
                        try
                        {
                            // FileMode.Create truncates any existing file; overwrite was already
                            // confirmed through OverwritePrompt. ReadWrite opens the stream for
                            // both writing and reading, and the still-open stream is later passed
                            // to HashComputeHelper.eiz. FileShare.Read lets other readers open the
                            // file meanwhile.
                            using (FileStream stream = new FileStream(dialog.FileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                            {
                                // The guard skips building the log arguments when debug logging is
                                // off.
                                if (cuz.IsDebugEnabled)
                                {
                                    cuz.Debug(f.pe(844291229), dialog.FileName);
                                }
                                cxl(worker.OperationLogMsgs, ecu.Name);
                                cvu.SaveReadData(CurrentProtocol, stream, ecu, data, false);
                                // One UTC timestamp in invariant culture, shared by both entries
                                // added to worker.OperationLogMsgs below.
                                string timestamp = DateTime.UtcNow.ToString(f.pe(844291313), CultureInfo.InvariantCulture);
                                // Like the other cxm calls here, this passes a localized text and
                                // the same resource looked up with InvariantCulture.
                                cxm(ProgressType.Success, f.pe(844275616) + Properties.Resources.ReadFileLocation, f.pe(844275616) + Properties.Resources.ResourceManager.GetString(f.pe(844291287), CultureInfo.InvariantCulture), true);
                                cxl(cwe, cwe, true);
                                worker.OperationLogMsgs.Add(string.Format(f.pe(844291276), timestamp, AbstractOperationWorker.djz(ProgressType.Success), Properties.Resources.ResourceManager.GetString(f.pe(844291287), CultureInfo.InvariantCulture) + f.pe(844240733) + cwe));
                                // The hash is taken inside the using block, while the stream is
                                // still open.
                                string hash = HashComputeHelper.eiz(stream);
                                cxm(ProgressType.Info, f.pe(844275616) + string.Format(Properties.Resources.FileHash, hash), f.pe(844275616) + string.Format(Properties.Resources.ResourceManager.GetString(f.pe(844291386), CultureInfo.InvariantCulture), hash), true);
                                worker.OperationLogMsgs.Add(string.Format(f.pe(844291276), timestamp, AbstractOperationWorker.djz(ProgressType.Success), string.Format(Properties.Resources.ResourceManager.GetString(f.pe(844291386), CultureInfo.InvariantCulture), hash)));
                                if (cuz.IsDebugEnabled)
                                {
                                    // Logs stream.Position as it stands after hashing.
                                    cuz.Debug(f.pe(844291371), dialog.FileName, stream.Position);
                                }
                                if (IsSuccessSoundLoaded)
                                {
                                    // Rewinding to zero before Play makes a player used by an
                                    // earlier operation start again from the beginning.
                                    SuccessSoundPlayer.Position = TimeSpan.Zero;
                                    SuccessSoundPlayer.Play();
                                }
                            }
                        }
                        catch (InvalidSparseMapsFileSize ex)
                        {
                            cuz.Error(ex, f.pe(844291429));
                            cxq();
                            cvx = cxl(worker.OperationLogMsgs);
                            cxi.IsEnabled = cvt.IsSupportAvailable;
                            cxn(worker.OperationNameEN);
                            cxm(ProgressType.Error, f.pe(844275616) + Properties.Resources.UnexpectedExceptionWhenSavingMaps, f.pe(844275616) + Properties.Resources.ResourceManager.GetString(f.pe(844291405), CultureInfo.InvariantCulture), true);
                            if (IsFailureSoundLoaded)
                            {
                                FailureSoundPlayer.Position = TimeSpan.Zero;
                                FailureSoundPlayer.Play();
                            }
                        }
                        catch (OperationException ex)
                        {
                            cuz.Error(ex, f.pe(844291477));
                            cxq();
                            cvx = cxl(worker.OperationLogMsgs);
                            cxi.IsEnabled = cvt.IsSupportAvailable;
                            cxn(worker.OperationNameEN);
                            // For an OperationException the stack trace itself is printed, not a
                            // resource message.
                            cxm(ProgressType.Error, f.pe(844275616) + ex.StackTrace, f.pe(844275616) + ex.StackTrace, true);
                            if (IsFailureSoundLoaded)
                            {
                                FailureSoundPlayer.Position = TimeSpan.Zero;
                                FailureSoundPlayer.Play();
                            }
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            cuz.Error(ex, f.pe(844291572), dialog.FileName);
                            cxq();
                            cvx = cxl(worker.OperationLogMsgs);
                            cxi.IsEnabled = cvt.IsSupportAvailable;
                            cxn(worker.OperationNameEN);
                            cxm(ProgressType.Error, f.pe(844275616) + Properties.Resources.CannotSaveFilePermission, f.pe(844275616) + Properties.Resources.ResourceManager.GetString(f.pe(844291525), CultureInfo.InvariantCulture), true);
                            if (IsFailureSoundLoaded)
                            {
                                FailureSoundPlayer.Position = TimeSpan.Zero;
                                FailureSoundPlayer.Play();
                            }
                        }
                        catch (IOException ex)
                        {
                            cuz.Error(ex, f.pe(844291642), dialog.FileName);
                            cxq();
                            cvx = cxl(worker.OperationLogMsgs);
                            cxi.IsEnabled = cvt.IsSupportAvailable;
                            cxn(worker.OperationNameEN);
                            cxm(ProgressType.Error, f.pe(844275616) + Properties.Resources.CannotSaveFileIo, f.pe(844275616) + Properties.Resources.ResourceManager.GetString(f.pe(844291587), CultureInfo.InvariantCulture), true);
                            // File I/O failures get a second line telling the user to try another
                            // location.
                            cxm(ProgressType.Error, Properties.Resources.TryChangeFileLocation, Properties.Resources.ResourceManager.GetString(f.pe(844291704), CultureInfo.InvariantCulture), true);
                            if (IsFailureSoundLoaded)
                            {
                                FailureSoundPlayer.Position = TimeSpan.Zero;
                                FailureSoundPlayer.Play();
                            }
                        }
                        catch (Exception ex)
                        {
                            cuz.Error(ex, f.pe(844291676));
                            cxq();
                            cvx = cxl(worker.OperationLogMsgs);
                            cxi.IsEnabled = cvt.IsSupportAvailable;
                            cxn(worker.OperationNameEN);
                            cxm(ProgressType.Error, f.pe(844275616) + Properties.Resources.UnexpectedExceptionDuringOperation, f.pe(844275616) + Properties.Resources.ResourceManager.GetString(f.pe(844291764), CultureInfo.InvariantCulture), true);
                            if (IsFailureSoundLoaded)
                            {
                                FailureSoundPlayer.Position = TimeSpan.Zero;
                                FailureSoundPlayer.Play();
                            }
                        }
                    }
                }
                else
                {
                    // A failed run gets the error steps and the sound. A cancelled run skips the
                    // error steps but still plays the failure sound.
                    if (!e.Cancelled)
                    {
                        cxq();
                        cvx = cxl(worker.OperationLogMsgs);
                        cxi.IsEnabled = cvt.IsSupportAvailable;
                        cxn(worker.OperationNameEN);
                    }
                    if (IsFailureSoundLoaded)
                    {
                        FailureSoundPlayer.Position = TimeSpan.Zero;
                        FailureSoundPlayer.Play();
                    }
                }
                // Runs after every outcome, including the error paths, and resets the progress
                // value to -1.
                cvt.ProgressValue = -1;
            });
            OperationWorker = worker;
            cxn();
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// No size check and no file dialog: Reading and IsReady change at once. No DoShowMsgBox is
        /// set, unlike in ReadEcu.
        /// </summary>
        private void ReadPassword(ATEcuLayout ecu, NetworkUsageCounter networkUsage)
        {
            MiddleWareProxy.IsReady = false;
            Reading = true;
            ReadPasswordOperationWorker worker = new ReadPasswordOperationWorker(MiddleWareProxy, Dispatcher, CurrentProtocol, ecu)
            {
                NetworkUsage = networkUsage,
                DoPrintHeader = cxl,
                DoPrintMessage = cxm,
                DoPrintUri = cxl
            };
            worker.ProgressChanged += cxl;
            worker.dit(delegate (object sender, RunWorkerCompletedEventArgs e)
            {
                RedoOperationWorker = worker;
                cvy = worker.OperationNameEN;
                cvt.RedoOperationWorkerButton = string.Format(f.pe(844291235), worker.OperationName, worker.OperationTarget);
                OperationWorker = null;
                Reading = false;
                Cancelling = false;
                MiddleWareProxy.IsReady = true;
                // Same failure handling as ReadEcu's else branch. On success the delegate does
                // only the shared bookkeeping and the progress reset.
                if ((e.Error != null) || e.Cancelled)
                {
                    if (!e.Cancelled)
                    {
                        cxq();
                        cvx = cxl(worker.OperationLogMsgs);
                        cxi.IsEnabled = cvt.IsSupportAvailable;
                        cxn(worker.OperationNameEN);
                    }
                    if (IsFailureSoundLoaded)
                    {
                        FailureSoundPlayer.Position = TimeSpan.Zero;
                        FailureSoundPlayer.Play();
                    }
                }
                cvt.ProgressValue = -1;
            });
            OperationWorker = worker;
            cxn();
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// Same dialog loop as ReadEcu, except the guard checks ecu.MapsFileSize and the dialog
        /// sets no ValidateNames. The worker is built without cvu, and the file contents come from
        /// MiddleWareProxy.FileAccess rather than from e.Result.
        /// </summary>
        private void ReadVirtualMaps(ATEcuLayout ecu, NetworkUsageCounter networkUsage, string fileNamePart)
        {
            MiddleWareProxy.IsReady = false;
            // Zero or negative maps size ends here with telemetry and the CannotReadEcu message.
            // IsReady is restored and no dialog opens.
            if (ecu.MapsFileSize <= 0)
            {
                cuz.Error(f.pe(844291195));
                MiddleWareProxy.SendTelemetryAsync(CurrentProtocol, f.pe(844291148), f.pe(844291195), networkUsage.NetworkUsage, null, true);
                ATMessageBox.ecq(Application.Current.MainWindow, Properties.Resources.CannotReadEcu, MessageBoxButton.OK);
                MiddleWareProxy.IsReady = true;
                return;
            }
            SaveFileDialog dialog = null;
            bool accepted = false;
            while (!accepted)
            {
                dialog = new SaveFileDialog
                {
                    Filter = string.Format(f.pe(844291099), cvu.ReadFileFilter, Properties.Resources.AllFiles),
                    OverwritePrompt = true,
                    FileName = cxl(CurrentProtocol) + f.pe(844291257) + fileNamePart + f.pe(844240608) + cvu.ReadFileExtension
                };
                cvt.cfh.Visibility = Visibility.Visible;
                if (!dialog.ShowDialog(Application.Current.MainWindow).GetValueOrDefault())
                {
                    cvt.cfh.Visibility = Visibility.Collapsed;
                    MiddleWareProxy.IsReady = true;
                    return;
                }
                if (dialog.FileName.Length > MainWindow.cdn)
                {
                    ATMessageBox.ecq(Application.Current.MainWindow, Properties.Resources.FilePathTooLongErrorText, Properties.Resources.FilePathTooLongErrorTitle, MessageBoxButton.OK);
                }
                else
                {
                    accepted = true;
                }
            }
            cvt.cfh.Visibility = Visibility.Collapsed;
            // As in ReadEcu, Reading is set only after a path is accepted.
            Reading = true;
            VirtualReadOperationWorker worker = new VirtualReadOperationWorker(MiddleWareProxy, Dispatcher, CurrentProtocol, ecu)
            {
                NetworkUsage = networkUsage,
                DoPrintHeader = cxl,
                DoPrintMessage = cxm,
                DoPrintUri = cxl,
                FilePath = dialog.FileName
            };
            worker.ProgressChanged += cxl;
            worker.dit(delegate (object sender, RunWorkerCompletedEventArgs e)
            {
                RedoOperationWorker = worker;
                cvy = worker.OperationNameEN;
                cvt.RedoOperationWorkerButton = string.Format(f.pe(844291235), worker.OperationName, worker.OperationTarget);
                OperationWorker = null;
                Reading = false;
                Cancelling = false;
                MiddleWareProxy.IsReady = true;
                if ((e.Error == null) && !e.Cancelled)
                {
                    try
                    {
                    using (FileStream stream = new FileStream(dialog.FileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                    {
                        if (cuz.IsDebugEnabled)
                        {
                            cuz.Debug(f.pe(844291314), dialog.FileName);
                        }
                        // Writes the first VirtualSparseMapsFileSize bytes of the returned array,
                        // cast to int. If the array is shorter than that count, Stream.Write
                        // throws ArgumentException, which lands in the catch-all below.
                        stream.Write(MiddleWareProxy.FileAccess.ReadVirtualSparseMapsFile(), 0, (int)MiddleWareProxy.FileAccess.VirtualSparseMapsFileSize);
                        string timestamp = DateTime.UtcNow.ToString(f.pe(844291352), CultureInfo.InvariantCulture);
                        cxm(ProgressType.Success, f.pe(844275616) + Properties.Resources.ReadFileLocation, f.pe(844275616) + Properties.Resources.ResourceManager.GetString(f.pe(844291313), CultureInfo.InvariantCulture), true);
                        cxl(cwe, cwe, true);
                        worker.OperationLogMsgs.Add(string.Format(f.pe(844291321), timestamp, AbstractOperationWorker.djz(ProgressType.Success), Properties.Resources.ResourceManager.GetString(f.pe(844291313), CultureInfo.InvariantCulture) + f.pe(844240733) + cwe));
                        // Hashed while the stream is still open, as in ReadEcu.
                        string hash = HashComputeHelper.eiz(stream);
                        cxm(ProgressType.Info, f.pe(844275616) + string.Format(Properties.Resources.FileHash, hash), f.pe(844275616) + string.Format(Properties.Resources.ResourceManager.GetString(f.pe(844291386), CultureInfo.InvariantCulture), hash), true);
                        worker.OperationLogMsgs.Add(string.Format(f.pe(844291321), timestamp, AbstractOperationWorker.djz(ProgressType.Success), string.Format(Properties.Resources.ResourceManager.GetString(f.pe(844291386), CultureInfo.InvariantCulture), hash)));
                        if (cuz.IsDebugEnabled)
                        {
                            cuz.Debug(f.pe(844291371), dialog.FileName, stream.Position);
                        }
                        if (IsSuccessSoundLoaded)
                        {
                            SuccessSoundPlayer.Position = TimeSpan.Zero;
                            SuccessSoundPlayer.Play();
                        }
                    }
                    }
                    catch (Exception ex)
                    {
                        cuz.Error(ex, f.pe(844291676));
                        cxq();
                        cvx = cxl(worker.OperationLogMsgs);
                        cxi.IsEnabled = cvt.IsSupportAvailable;
                        cxn(worker.OperationNameEN);
                        cxm(ProgressType.Error, f.pe(844275616) + Properties.Resources.UnexpectedExceptionDuringOperation, f.pe(844275616) + Properties.Resources.ResourceManager.GetString(f.pe(844291764), CultureInfo.InvariantCulture), true);
                        if (IsFailureSoundLoaded)
                        {
                            FailureSoundPlayer.Position = TimeSpan.Zero;
                            FailureSoundPlayer.Play();
                        }
                    }
                }
                else if (!e.Cancelled)
                {
                    cxq();
                    cvx = cxl(worker.OperationLogMsgs);
                    cxi.IsEnabled = cvt.IsSupportAvailable;
                    cxn(worker.OperationNameEN);
                    if (IsFailureSoundLoaded)
                    {
                        FailureSoundPlayer.Position = TimeSpan.Zero;
                        FailureSoundPlayer.Play();
                    }
                }
                else if (IsFailureSoundLoaded)
                {
                    FailureSoundPlayer.Position = TimeSpan.Zero;
                    FailureSoundPlayer.Play();
                }
                // Progress is reset for all three outcomes.
                cvt.ProgressValue = -1;
            });
            // OperationWorker is set before the worker starts, and the completion delegate clears
            // it again.
            OperationWorker = worker;
            cxn();
            worker.RunWorkerAsync();
        }
    }
}
