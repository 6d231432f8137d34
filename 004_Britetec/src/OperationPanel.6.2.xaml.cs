/*
 * Handles the Write button by choosing a file, working out whether it is a recovery backup or a
 * tuned map, checking it against the protocol layout from the server, and then starting a
 * background worker that writes it to the ECU. The handler clears MiddleWareProxy.IsReady at the
 * start, and each early return sets it back to true. Once a worker has started, only the worker's
 * completion handler sets it back. The Writing flag, OperationWorker, RedoOperationWorker and the
 * log, sound and progress-bar members are shared with the rest of the panel. The steps run in a
 * fixed order: file pick, backup detection, confirmation, layout fetch, parse, classification,
 * size and checksum checks, optional original file, then worker start.
 */
using Britetec.Controls;
using Britetec.Controls.Theming;
using Britetec.Controls.Utils;
using Britetec.Controls.ViewModels;
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Hardware;
using Britetec.Hardware.BritetecInterface;
using Britetec.Operations;
using Britetec.Models;
using Britetec.Properties;
using Britetec.Tools;
using Britetec.Hardware.Communication;
using Google.Protobuf.Collections;
using Microsoft.Win32;
using NLog;
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Converters;
using System.Windows.Media;
using System.Windows.Threading;
using Britetec.Hardware.Models;
using Britetec.Hardware.Utils;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;

namespace Britetec
{
	/// <summary>
	///     Logika interakcji dla klasy OperationPanel.xaml
	/// </summary>
	public sealed partial class OperationPanel
	{

        private async void WriteBtn_OnClick(object sender, RoutedEventArgs e)
		{
			// Cleared for the whole interactive sequence. Every return below first sets it back to
			// true, so a cancelled dialog or a failed check never leaves the proxy stuck as not
			// ready.
			MiddleWareProxy.IsReady = false;

			var ofd = new OpenFileDialog
			{
				Title = Resources.SelectFileToWrite,
				CheckFileExists = true
			};

            // In slave mode the filter format takes four arguments, adding a backup-file entry
            // built from the tuner's backup extension. The non-slave format takes only the write
            // filter and an "all files" entry.
            if (_isSlave)
			{
				ofd.Filter = string.Format(CultureInfo.InvariantCulture, Resources.MapFilterFormat,
					_tuner.WriteFileFilter, _tuner.BackupExtension, Resources.BackupFiles, Resources.AllFiles);
			}
			else
			{
				ofd.Filter = string.Format(CultureInfo.InvariantCulture, Resources.FileFilterFormat,
					_tuner.WriteFileFilter, Resources.AllFiles);
			}

			// The loading cursor stays visible while the modal dialog is open and is hidden on
			// both the cancel path and the continue path.
			tuner.LoadingCursor.Visibility = Visibility.Visible;

			// ShowDialog returns a nullable bool, and a null result is treated the same as a
			// cancel.
			if (!(ofd.ShowDialog(Application.Current.MainWindow) ?? false))
			{
				tuner.LoadingCursor.Visibility = Visibility.Collapsed;
				MiddleWareProxy.IsReady = true;
				return;
			}

			tuner.LoadingCursor.Visibility = Visibility.Collapsed;

			if (string.IsNullOrEmpty(ofd.FileName))
			{
				_log.Error(Constants.OperationPanelEmptyFileName);
				MiddleWareProxy.SendTelemetry(CurrentProtocol, Constants.OperationPanelControlName, Constants.OperationPanelEmptyFileName);
				UpdateLog(ProgressType.Error, Resources.ErrorTag + Resources.SelectedFileNameIsEmpty, Constants.OperationPanelEmptyFileName, true);
				MiddleWareProxy.IsReady = true;
				return;
			}

			// Records whether the tuner recognised the file as a backup. Together with the
			// extension check further down, it decides whether the file takes the recovery branch
			// or the tuned-map branch.
			var isSupported = false;
			try
			{
				// Check the file for RAR first byte signature at the first. 
				isSupported = _tuner.CheckIfBackup(ofd.FileName);
			}
			catch (SupportedButNotExpectedFileFormatException)
			{
				// The file is a backup format that was not expected here. Cancel aborts; OK
				// continues and marks the file as supported, so it goes down the recovery branch.
				var rarMessageBoxResult = ATMessageBox.Show(Application.Current.MainWindow, Resources.RARBackupFileFormat, MessageBoxButton.OKCancel);

			    if (rarMessageBoxResult == MessageBoxResult.Cancel)
			    {
			        MiddleWareProxy.IsReady = true;
			        return;
			    }
			    MiddleWareProxy.SendTelemetry($@"Selected '{ofd.FileName}' file, user declined to handle it as a recovery file", exceptionWasThrown: true);
			    isSupported = true;
			}
			catch (System.IO.FileFormatException exception)
			{
				// An unreadable backup format aborts before any confirmation. The exception
				// message is shown inside the localized text.
				ATMessageBox.Show(Application.Current.MainWindow, string.Format(CultureInfo.InvariantCulture, Resources.InvalidBackupFileFormat, exception.Message),
					MessageBoxButton.OK);
				MiddleWareProxy.IsReady = true;
				return;
			}

			// User confirmation before writing.
			var result = ATMessageBox.Show(Application.Current.MainWindow,
				Resources.AreYouSureYouWantToWriteEcu + Environment.NewLine + Path.GetFileName(ofd.FileName),
				Resources.WriteEcu, MessageBoxButton.YesNo);
			// Only an explicit No aborts. Any other result continues to the layout fetch.
			if (result == MessageBoxResult.No)
			{
				MiddleWareProxy.IsReady = true;
				return;
			}

			// The layout drives the rest of the method: parsing, recovery-name validation, the
			// expected maps size, whether checksums are corrected and whether an original file is
			// required.
			ATEcuLayout eculayout = null;
			try
			{
				// Retrieve layout from server
				eculayout = await MiddleWareProxy.ServerMgr.GetProtocolLayoutAsync(CurrentProtocol);
			}
			catch (Exception ex)
			{
				// Any failure to retrieve the layout, including a network error, ends the
				// operation, because none of the later checks can run without it.
				_log.Error(ex, Constants.OperationPanelLayoutError);
				UpdateLog(ProgressType.Error, Resources.ErrorTag + Resources.ECULayoutCannotBeRetrievedFromServer,
					Resources.ErrorTag + Resources.ResourceManager.GetString(nameof(Resources.EculayoutNotRetrievedTag), CultureInfo.InvariantCulture), true);
				MiddleWareProxy.IsReady = true;
				return;
			}

			var isRecoveryFile = false;
			var skipReadFromEcu = false;
			EcuData ecuData;
			try
			{
                // Parses the selected file against the layout and the protocol method id. The
                // result is stored in MData right away, before the null check below.
                ecuData = _tuner.OpenFile(ofd.FileName, eculayout, CurrentProtocol.Method.Id);
				MData = ecuData;
				if (string.IsNullOrEmpty(ofd.FileName))
				{
					_log.Error(Constants.OperationPanelEmptyFileName);
					MiddleWareProxy.SendTelemetry(CurrentProtocol, Constants.OperationPanelControlName, Constants.OperationPanelEmptyFileName);
					UpdateLog(ProgressType.Error, Resources.SelectedFileNameIsEmpty, Resources.SelectedFileNameIsEmpty, true);
					MiddleWareProxy.IsReady = true;
					return;
				}
			}
			catch (OperationCanceledException exception)
			{
				// A cancellation during parsing is only logged; no message is shown in the panel
				// log.
				_log.Error(exception, Constants.OperationPanelRecoveryCancelled);
				MiddleWareProxy.IsReady = true;
				return;
			}
			catch (Hardware.Exceptions.OperationException exception)
			{
				_log.Error(exception, Constants.OperationPanelWriteError, ofd.FileName);
				UpdateLog(ProgressType.Error, Resources.ErrorTag + exception.Message, Resources.ErrorTag + exception.Message, true);
				MiddleWareProxy.IsReady = true;
				return;
			}
			catch (UnauthorizedAccessException exception)
			{
				_log.Error(exception, Constants.OperationPanelReadPermissionError, ofd.FileName);
				UpdateLog(ProgressType.Error, Resources.ErrorTag + Resources.CannotOpenFilePermission,
					Resources.ErrorTag + Resources.ResourceManager.GetString(nameof(Resources.CannotOpenFilePermissionTag), CultureInfo.InvariantCulture), true);
				MiddleWareProxy.IsReady = true;
				return;
			}
			catch (IOException exception)
			{
				_log.Error(exception, Constants.OperationPanelReadIoError, ofd.FileName);
				UpdateLog(ProgressType.Error, Resources.ErrorTag + Resources.CannotOpenFileIo,
					Resources.ErrorTag + Resources.ResourceManager.GetString(nameof(Resources.CannotOpenFileIoTag), CultureInfo.InvariantCulture), true);
				MiddleWareProxy.IsReady = true;
				return;
			}

			if (ecuData == null)
			{
				// OpenFile returning null means the file was recognised neither as tuning data nor
				// as recovery data.
				UpdateLog(ProgressType.Error, Resources.ErrorTag + Resources.CouldNotOpenNotTuningNorRecovery,
					Resources.ErrorTag + Resources.ResourceManager.GetString(nameof(Resources.CouldNotOpenNotTuningNorRecoveryTag), CultureInfo.InvariantCulture), true);
				MiddleWareProxy.IsReady = true;
				return;
			}

			// The recovery branch is taken when CheckIfBackup succeeded (or the user accepted the
			// unexpected format), or when the lower-cased file name ends with
			// Constants.RarExtension.
			if (isSupported || ofd.FileName.ToLower(CultureInfo.InvariantCulture).EndsWith(Constants.RarExtension))
			{
				var shouldFlash = false;
				try
				{
					// Returns whether the backup may be flashed. A name that does not match the
					// layout throws instead, which lets the user override the mismatch in the
					// handler below.
					shouldFlash = ecuData.IsValidRecoveryData(eculayout);
				}
				catch (Hardware.Exceptions.InvalidRecoveryDataNameException exception)
				{
					_log.Warn(string.Format(Constants.OperationPanelFlashEcuBackupFileName,
						exception.Message, eculayout.Name));
					MiddleWareProxy.SendTelemetry(CurrentProtocol, Constants.UiCustomEvent, 
						string.Format(Constants.OperationPanelFlashEcuBackupFileName, exception.Message, eculayout.Name));
					UpdateLog(ProgressType.Warning, string.Format(Resources.BackupFileError,
						string.Format(Resources.BackupFileNameNotCompatible, exception.Message, eculayout.Name), Environment.NewLine), string.Format(Resources.BackupFileNameNotCompatible, exception.Message, eculayout.Name), true);

					var dr = ATMessageBox.Show(Application.Current.MainWindow, string.Format(CultureInfo.InvariantCulture, Resources.BackupFileQuestion,
						string.Format(Resources.BackupFileNameNotCompatible, exception.Message, eculayout.Name), Environment.NewLine,
						string.Format(Resources.AreYouSureYouWantToWriteEcu, Path.GetFileName(ofd.FileName))),
						Resources.WriteEcu, MessageBoxButton.YesNo);
					// Declining logs, sends telemetry and aborts. Accepting sets shouldFlash, so
					// the mismatched backup is treated as a valid recovery file.
					if (dr == MessageBoxResult.No)
					{
						_log.Warn(string.Format(Constants.OperationPanelFlashEcuBackupForbid, ofd.FileName));
						MiddleWareProxy.SendTelemetry(CurrentProtocol, Constants.UiCustomEvent, 
							string.Format(Constants.OperationPanelFlashEcuBackupForbid, ofd.FileName));
						UpdateLog(ProgressType.Warning,
							string.Format(Resources.BackupFileError,
								string.Format(Resources.UserDeclinedFlashBackup, ofd.FileName),
								Environment.NewLine, Resources.OperationCancelledByUser),
							string.Format(Resources.FlashEcuBackupForbid, ofd.FileName), true);
						MiddleWareProxy.IsReady = true;
						return;
					}
					shouldFlash = true;
					_log.Info(string.Format(Constants.OperationPanelFlashEcuBackupAllow, ofd.FileName));
					MiddleWareProxy.SendTelemetry(CurrentProtocol, Constants.UiCustomEvent, 
						string.Format(Constants.OperationPanelFlashEcuBackupAllow, ofd.FileName));
					UpdateLog(ProgressType.Info, string.Format(Resources.BackupFileWarning,
						string.Format(Resources.UserAcceptedFlashBackup, ofd.FileName), Environment.NewLine), string.Format(Constants.OperationPanelFlashEcuBackupAllow, ofd.FileName), true);
				}

				// Case valid flash file name and user allowed flashing of mismatched file name
				if (shouldFlash)
				{
					// Recovery is allowed only in slave mode. When shouldFlash is false,
					// isRecoveryFile stays false and the file continues through the normal write
					// checks below as if it were a map.
					if (_isSlave)
					{
						isRecoveryFile = true;
						if (ofd.FileName.ToLower(CultureInfo.InvariantCulture)
							.EndsWith(Constants.RarExtension))
						{
							// Passed to the recovery worker as SkipRead through RecoveryArgs at
							// the end of the method.
							skipReadFromEcu = true;
						}
					}
					else
					{
						// In non-slave mode a flashable backup is rejected with an error and the
						// failure sound, rewound to the start so it always plays from the
						// beginning.
						UpdateLog(ProgressType.Error, Resources.ErrorTag + Resources.RecoveryNotSupported,
							Resources.ErrorTag + Resources.ResourceManager.GetString(nameof(Resources.RecoveryNotSupportedTag), CultureInfo.InvariantCulture), true);
						if (IsFailureSoundLoaded)
						{
							FailureSoundPlayer.Position = TimeSpan.Zero;
							FailureSoundPlayer.Play();
						}
						MiddleWareProxy.IsReady = true;
						return;
					}
				}
			}
			else
			{
				// A file that is not a backup must contain tuned data, or there is nothing to
				// write.
				if (ecuData.ContainsTunedData == false)
				{
					UpdateLog(ProgressType.Error, Resources.ErrorTag + Resources.NotTuningNorRecovery,
						Resources.ErrorTag + Resources.ResourceManager.GetString(nameof(Resources.NotTuningNorRecoveryTag), CultureInfo.InvariantCulture), true);
					if (IsFailureSoundLoaded)
					{
						FailureSoundPlayer.Position = TimeSpan.Zero;
						FailureSoundPlayer.Play();
					}
					MiddleWareProxy.IsReady = true;
					return;
				}
				else
				{
                    // In ECU device mode, a tuned file's embedded timestamp must be confirmed by
                    // the server as current before writing is allowed.
                    if (MiddleWareProxy.DeviceMode == DeviceMode.Ecu)
                    {
						// The -1 starting value is never sent to the server, because any failure
						// to read the timestamp returns from the method.
						long timeStampUnix = -1;
						try
						{
							// If _tuner is not a SlaveOperations, the as-cast yields null, and the
							// resulting exception is handled by this same catch as a metadata
							// error.
							timeStampUnix = (_tuner as SlaveOperations).GetTimestamp(ofd.FileName)
							.TimeStampUnix;
						}
						catch (Exception exception)
						{
							_log.Error(exception, Constants.OperationPanelErrorGettingBackupMetadata);
							if (IsFailureSoundLoaded)
							{
								FailureSoundPlayer.Position = TimeSpan.Zero;
								FailureSoundPlayer.Play();
							}
							ATMessageBox.Show(tuner, Resources.CouldNotReadSlaveMetadataError, MessageBoxButton.OK);
							MiddleWareProxy.IsReady = true;
							return;
						}

						bool isValid = false;
						try
						{
							// The server answers whether the file with this timestamp is still
							// valid. A false answer aborts with the out-of-date message.
							isValid = await MiddleWareProxy.GetSlaveFileIsValid(timeStampUnix);
						}
						catch (Exception exception)
						{
							_log.Error(exception, Constants.OperationPanelErrorCheckingSlaveFileValidity);
							if (IsFailureSoundLoaded)
							{
								FailureSoundPlayer.Position = TimeSpan.Zero;
								FailureSoundPlayer.Play();
							}
							ATMessageBox.Show(tuner, Resources.ErrorWhileCheckingSlaveFileValidity, MessageBoxButton.OK);
							MiddleWareProxy.IsReady = true;
							return;
						}

						if (!isValid)
						{
							if (IsFailureSoundLoaded)
							{
								FailureSoundPlayer.Position = TimeSpan.Zero;
								FailureSoundPlayer.Play();
							}
							ATMessageBox.Show(tuner, Resources.OutOfDateSlaveFile, MessageBoxButton.OK);
							MiddleWareProxy.IsReady = true;
							return;
						}
					}
				}
			}

			// Check if the ECU filesize matches that of the map days
			if (!isRecoveryFile &&
                MiddleWareProxy.DeviceMode == DeviceMode.Maps &&
				!((App) System.Windows.Application.Current).DisableFilesizeCheck &&
				!eculayout.Name.Trim().Equals(FlashDaysLayoutName) &&
				new FileInfo(ofd.FileName).Length != eculayout.MapsFileSize)
			{
				// This is reached only when all five conditions hold: not a recovery file, Maps
				// mode, size checking not disabled at the App level, a trimmed layout name other
				// than FlashDaysLayoutName, and a length that differs from MapsFileSize. For
				// example, with MapsFileSize 1048576 and a 1048577-byte file, the write stops
				// here.
				_log.Error(string.Format(Constants.OperationPanelInvalidFileSizeExpected, eculayout.MapsFileSize));
				if (IsFailureSoundLoaded)
				{
					FailureSoundPlayer.Position = TimeSpan.Zero;
					FailureSoundPlayer.Play();
				}
				ATMessageBox.Show(tuner, Resources.InvalidFileSize, MessageBoxButton.OK);
				MiddleWareProxy.IsReady = true;
				return;
			}

			// Check for layout implementation
			if (!isRecoveryFile && !eculayout.ChecksumsCorrection)
			{
				// The layout does not correct checksums, so a normal write needs an explicit Yes.
				// Recovery files skip this prompt.
				_log.Info(Constants.OperationPanelProtocolNotImplemented);
				MiddleWareProxy.SendTelemetry(CurrentProtocol, Constants.OperationPanelControlName,
					Constants.OperationPanelProtocolNotImplemented);

				result = ATMessageBox.Show(Application.Current.MainWindow, Resources.ChecksumNotImplemented,
					Resources.WriteEcu, MessageBoxButton.YesNo);
				if (result == MessageBoxResult.No)
				{
					_log.Info(Constants.OperationPanelProtocolMayBeNotImplementedDecided);
					MiddleWareProxy.IsReady = true;
					return;
				}

				_log.Info(Constants.OperationPanelProtocolMayBeNotImplementedAccepted);
				MiddleWareProxy.SendTelemetry(CurrentProtocol, Constants.OperationPanelControlName,
					Constants.OperationPanelProtocolMayBeNotImplementedAccepted);
			}

			// Both values stay null unless the layout needs an original file. They are then handed
			// to WriteOperationWorker together.
			var fnameForWrite = (string) null;
			EcuData oriData = null;
			// The user first acknowledges the requirement (Cancel aborts) and then picks the
			// original file in a second dialog filtered by the tuner's read filter.
			if (!isRecoveryFile && eculayout.NeedOriBeforeWrite)
			{
				_log.Info(Constants.OperationPanelUserNotificationAlert);
				result = ATMessageBox.Show(Application.Current.MainWindow, Resources.EcuWriteNeedOri,
					Resources.WriteEcu, MessageBoxButton.OKCancel);
				if (result == MessageBoxResult.Cancel)
				{
					_log.Info(Constants.OperationPanelProtocolMayBeNotImplementedDecided);
					MiddleWareProxy.IsReady = true;
					return;
				}
				var bofd = new OpenFileDialog
				{
					Title = Resources.SelectOriginalFile,
					Filter = string.Format(CultureInfo.InvariantCulture, Resources.FileFilterFormat,
						_tuner.ReadFileFilter, Resources.AllFiles),
					CheckFileExists = true
				};

				tuner.LoadingCursor.Visibility = Visibility.Visible;

				if (!(bofd.ShowDialog(Application.Current.MainWindow) ?? false))
				{
					tuner.LoadingCursor.Visibility = Visibility.Collapsed;
					MiddleWareProxy.IsReady = true;
					return;
				}

				tuner.LoadingCursor.Visibility = Visibility.Collapsed;

				if (string.IsNullOrEmpty(bofd.FileName))
				{
					_log.Error(Constants.OperationPanelEmptyFileName);
					MiddleWareProxy.SendTelemetry(CurrentProtocol, Constants.OperationPanelControlName, Constants.OperationPanelEmptyFileName);
					UpdateLog(ProgressType.Error, Resources.SelectedFileNameIsEmpty, Resources.SelectedFileNameIsEmpty, true);
					if (IsFailureSoundLoaded)
					{
						FailureSoundPlayer.Position = TimeSpan.Zero;
						FailureSoundPlayer.Play();
					}
					MiddleWareProxy.IsReady = true;
					return;
				}

				try
				{
                    // The original is parsed with the same layout and method id as the file being
                    // written. fnameForWrite is set only if parsing succeeds.
                    oriData = _tuner.OpenFile(bofd.FileName, eculayout, CurrentProtocol.Method.Id);
					fnameForWrite = bofd.FileName;
				}
				catch (OperationCanceledException exception)
				{
					_log.Error(exception, Constants.OperationPanelRecoveryCancelled);
					if (IsFailureSoundLoaded)
					{
						FailureSoundPlayer.Position = TimeSpan.Zero;
						FailureSoundPlayer.Play();
					}
					MiddleWareProxy.IsReady = true;
					return;
				}
				catch (Hardware.Exceptions.OperationException exception)
				{
					_log.Error(exception, Constants.OperationPanelWriteIncorrectFile, bofd.FileName);
					UpdateLog(ProgressType.Error, Resources.ErrorTag + exception.Message, Resources.ErrorTag + exception.Message, true);
					if (IsFailureSoundLoaded)
					{
						FailureSoundPlayer.Position = TimeSpan.Zero;
						FailureSoundPlayer.Play();
					}
					MiddleWareProxy.IsReady = true;
					return;
				}
				catch (UnauthorizedAccessException exception)
				{
					_log.Error(exception, Constants.OperationPanelReadPermissionError, bofd.FileName);
					UpdateLog(ProgressType.Error, Resources.ErrorTag + Resources.CannotOpenFilePermission,
						Resources.ErrorTag + Resources.ResourceManager.GetString(nameof(Resources.CannotOpenFilePermissionTag), CultureInfo.InvariantCulture), true);
					if (IsFailureSoundLoaded)
					{
						FailureSoundPlayer.Position = TimeSpan.Zero;
						FailureSoundPlayer.Play();
					}
					MiddleWareProxy.IsReady = true;
					return;
				}
				catch (IOException exception)
				{
					_log.Error(exception, Constants.OperationPanelReadIoError, bofd.FileName);
					UpdateLog(ProgressType.Error, Resources.ErrorTag + Resources.CannotOpenFileIo,
						Resources.ErrorTag + Resources.ResourceManager.GetString(nameof(Resources.CannotOpenFileIoTag), CultureInfo.InvariantCulture), true);
					if (IsFailureSoundLoaded)
					{
						FailureSoundPlayer.Position = TimeSpan.Zero;
						FailureSoundPlayer.Play();
					}
					MiddleWareProxy.IsReady = true;
					return;
				}
				// A null result means the chosen file could not be opened as an original dump, so
				// the write cannot continue.
				if (oriData == null)
				{
					UpdateLog(ProgressType.Error, Resources.ErrorTag + Resources.CouldNotOpenNotOriginal,
						Resources.ErrorTag + Resources.ResourceManager.GetString(nameof(Resources.CouldNotOpenNotOriginalTag), CultureInfo.InvariantCulture), true);
					if (IsFailureSoundLoaded)
					{
						FailureSoundPlayer.Position = TimeSpan.Zero;
						FailureSoundPlayer.Play();
					}
					MiddleWareProxy.IsReady = true;
					return;
				}
			}

			// From here until the completion handler runs, the proxy stays not ready and Writing
			// stays true.
			MiddleWareProxy.IsReady = false;
			Writing = true;
			AbstractOperationWorker operationWorker;
			// Recovery workers get the tuner itself; write workers get the original data and its
			// file name, which are null when the layout needs none.
			if (isRecoveryFile)
			{
				operationWorker = new RecoveryOperationWorker(MiddleWareProxy, Dispatcher, CurrentProtocol, eculayout, _tuner);
			}
			else
			{
				operationWorker = new WriteOperationWorker(MiddleWareProxy, Dispatcher, CurrentProtocol, eculayout, oriData,
					fnameForWrite);
			}
			// Routes the worker's header, message and URI output, and its progress reports, into
			// this panel's log methods.
			operationWorker.NetworkUsage = _networkCard;
			operationWorker.FilePath = ofd.FileName;
			operationWorker.DoPrintHeader = UpdateLogWithHeader;
			operationWorker.DoPrintMessage = UpdateLog;
			operationWorker.DoPrintUri = UpdateLogWithUri;
			operationWorker.ProgressChanged += UpdateLogWithHeader;
			// Runs when the background work ends. Every branch releases the loading message box
			// opened before the worker started, and all outcomes reach the final IsReady reset.
			operationWorker.RunWorkerCompleted += (o, eventArgs) =>
			{
				Writing = false;
				var operation = o as AbstractOperationWorker;
				// The result is read only when the run neither was cancelled nor failed. Otherwise
				// arguments is null and the history record shows Constants.Unknown.
				var arguments = (eventArgs.Cancelled || eventArgs.Error != null)
					? null
					: eventArgs.Result as AbstractOperationWorker.AbstractOperationResult;
				operationsHistoryViewModel.AddRecord(new OperationsHistoryViewModel.OperationRecord
				{
				    SomeString = operation.Name + @" - " + ((arguments != null) ? arguments.SucceedGreen : Constants.Unknown)
				});
				if (eventArgs.Cancelled)
				{
					// Cancellation sends telemetry with the operation URI and then tells the user,
					// through the log, that the UI needs a reset.
					MiddleWareProxy.SendTelemetry(CurrentProtocol, Constants.OperationPanelControlName, $@"Cancelled operation {operation.Uri}");

					_log.Warn(Constants.OperationPanelOperationCancelled);
					ReleaseLoadMsgBox();
					UpdateLog(ProgressType.Warning, Resources.ErrorTag + Resources.OperationCancelledByUser,
						Resources.ErrorTag + Resources.OperationCancelledByUserTag, true);
					UpdateLog(ProgressType.Value, Resources.UIResetNeeded);
					MiddleWareProxy.IsReady = true;
				}
				else if (eventArgs.Error != null)
				{
					_log.Error(eventArgs.Error, Constants.OperationPanelOperationException);
					ReleaseLoadMsgBox();

					UpdateLog(ProgressType.Error, Resources.ErrorTag + eventArgs.Error.Message,
						Resources.ErrorTag + eventArgs.Error.Message, true);

					// When the progress bar is disabled, its text area carries the error message
					// in red instead.
					if (DisableProgressBar)
					{
						ProgressBarInformation = Resources.ErrorTag + eventArgs.Error.Message;
						ProgressBarInformationForeColor = Brushes.Red;
					}

					MiddleWareProxy.SendTelemetry(CurrentProtocol, Constants.OperationPanelControlName, $@"Operation {operation.Uri} ended with error", exceptionWasThrown: true);
					// WrongDataReceivedException is looked for both as the error itself and as its
					// direct inner exception. In either case its reply and expected values are
					// sent in an extra telemetry event.
					if (eventArgs.Error is WrongDataReceivedException
						|| ((eventArgs.Error.InnerException != null)
							&& (eventArgs.Error.InnerException is WrongDataReceivedException)))
					{
						WrongDataReceivedException wrongDataReceived =
							(WrongDataReceivedException)((eventArgs.Error is WrongDataReceivedException)
								? eventArgs.Error
								: eventArgs.Error.InnerException);

						MiddleWareProxy.SendTelemetry(CurrentProtocol,
							operation.GetType().FullName,
							wrongDataReceived.Message,
							wrongDataReceived.Reply,
							wrongDataReceived.Expected,
							exceptionWasThrown: true);
					}
				}
				else
				{
					_log.Trace(Constants.OperationPanelOperationFinishedSuccessfully);
					ReleaseLoadMsgBox();
					// SucceedGreen has three states. Equal to Constants.Unknown gives the
					// unknown-result tag; otherwise it is cast to bool, so true gives success and
					// false gives completed-with-errors.
					UpdateLog(ProgressType.Success,
						arguments.SucceedGreen == Constants.Unknown ?
							Resources.UnknownResultTag : (bool)arguments.SucceedGreen ?
								Resources.SuccessTag + Resources.TaskCompleted : Resources.ErrorTag + Resources.TaskCompletedWithErrors,
						arguments.SucceedGreen == Constants.Unknown ?
							Resources.UnknownResultTag : (bool)arguments.SucceedGreen ?
								Resources.SuccessTag : Resources.ErrorTag, true);

					if (DisableProgressBar)
					{
						// The same three states choose the progress text and its colour: yellow
						// for unknown, white for success and red for errors.
						ProgressBarInformation = arguments.SucceedGreen == Constants.Unknown ?
							Resources.UnknownResult :
							(bool)arguments.SucceedGreen ?
								Resources.TaskCompleted : Resources.TaskCompletedWithErrors;

						ProgressBarInformationForeColor = arguments.SucceedGreen == Constants.Unknown ?
							Brushes.Yellow : (bool)arguments.SucceedGreen ? Brushes.White : Brushes.Red;
					}

					if (IsSuccessSoundLoaded)
					{
						SuccessSoundPlayer.Position = TimeSpan.Zero;
						SuccessSoundPlayer.Play();
					}

					// The watchdog reboot dialog is shown modally only when the result flags a
					// watchdog, the operation can write, the device is in ECU mode and the tuner
					// is a slave.
					if (arguments.Watchdog
						&& operation.CanWrite
						&& MiddleWareProxy.DeviceMode == DeviceMode.Ecu
                        && _tuner.IsSlave)
					{
						ECULink_PassthroughWatchdog watchdogRebootForm =
							new ECULink_PassthroughWatchdog(MiddleWareProxy);
						watchdogRebootForm.ShowDialog(Application.Current.MainWindow);
					}

					// The protocol's own OK sound plays only if it names a file that exists in the
					// OK-sound folder. The player is created once, then stopped, re-pointed,
					// reloaded and played each time, so a different protocol's sound file is
					// picked up.
					if (!string.IsNullOrEmpty(CurrentProtocol.OkSoundFile)
						&& File.Exists(Constants.OkSoundFilesFolderPath + CurrentProtocol.OkSoundFile))
					{
						if (OkSoundPlayer == null)
						{
							OkSoundPlayer = new System.Media.SoundPlayer(Constants.OkSoundFilesFolderPath +
								CurrentProtocol.OkSoundFile);
						}
						OkSoundPlayer.Stop();
						OkSoundPlayer.SoundLocation =
							Constants.OkSoundFilesFolderPath + CurrentProtocol.OkSoundFile;
						OkSoundPlayer.Load();
						OkSoundPlayer.Play();
					}
				}
				// Runs after the cancelled, failed and successful outcomes alike, ending the
				// not-ready period that began before the worker started.
				MiddleWareProxy.IsReady = true;
			};

			// The same worker is kept as both the current and the redo operation. The redo button
			// label is built from its operation name and target.
			OperationWorker = operationWorker;
			RedoOperationWorker = operationWorker;
			tuner.RedoOperationWorkerButton = string.Format(CultureInfo.InvariantCulture, Resources.TwoPartsFormat,
				operationWorker.OperationName, operationWorker.OperationTarget);
			// Recovery workers take RecoveryArgs with the parsed data and the skip-read flag,
			// while write workers take the parsed data directly. In both cases the loading message
			// box is opened before the worker starts.
			if (isRecoveryFile)
			{
				RecoveryOperationWorker.RecoveryArgs inargs = new RecoveryOperationWorker.RecoveryArgs
				{
					EcuData = ecuData,
					SkipRead = skipReadFromEcu
				};
				CallLoadMsgBox();
				operationWorker.RunWorkerAsync(inargs);
			}
			else
			{
				CallLoadMsgBox();
				operationWorker.RunWorkerAsync(ecuData);
			}
		}
	}
}
