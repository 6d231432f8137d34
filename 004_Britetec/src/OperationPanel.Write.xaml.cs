/*
 * Runs the whole "write ECU" flow for the panel. The user picks a file, which is checked, loaded
 * against the ECU layout fetched from the server, and sorted into a recovery write or a tuned
 * write. It then goes through mode-specific checks: backup name mismatch, slave timestamp, master
 * file size, checksum support and the need for an original file. Finally a write or recovery
 * background worker is built, wired to the panel's print and progress callbacks, and started.
 * MiddleWareProxy.IsReady is cleared on entry and set back to true on every early return, so a
 * rejected or cancelled step always leaves the proxy ready again.
 */
namespace Britetec
{
	using NLog;
	using System;
	using System.ComponentModel;
	using System.Globalization;
	using System.IO;
	using System.Net.NetworkInformation;
	using System.Runtime.CompilerServices;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;

	using Britetec.Controllers;
	using Britetec.Exceptions;
	using Britetec.Hardware;
	using static Britetec.Hardware.BritetecInterface;
	using Britetec.Hardware.Exceptions;
	using Britetec.Hardware.Models;
	using Britetec.Models;
	using Britetec.Operations;
	using Britetec.Properties;
	using Britetec.Tools;

	using Microsoft.Win32;

	/// <summary>
	///   A user control to display and handle the connection properties
	///   to an autotuner device or external server.
	/// </summary>
	public sealed partial class OperationPanel : UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// The recovery flag allows backup files in the dialog and allows a recovery operation at
		/// all. loggedEcus is only handed on to the worker's NetworkUsage. The method is async void
		/// and is fire-and-forget: callers cannot await it, and it ends either by returning early
		/// or by starting the worker.
		/// </summary>
		private async void WriteEcuImplementation(bool recovery, NetworkUsageCounter loggedEcus)
		{
			// Held false for the whole flow. Each return below restores it to true, while the
			// success path sets it false again just before the worker starts.
			this.MiddleWareProxy.IsReady = false;

			var saveFileDialog = new Microsoft.Win32.OpenFileDialog
			{
				Title = Properties.Resources.SelectFileToWrite,
				CheckFileExists = true,
			};

			// Recovery accepts backup files as well as write files. In slave mode the dialog
			// also starts in the backup folder.
			if (recovery && this.MiddleWareProxy.DeviceMode == DeviceMode.Slave)
			{
				// The combined filter lets the user choose either a write file or a backup file.
				// Only slave mode also presets the start folder, and only when that folder exists
				// on disk.
				saveFileDialog.Filter = AbstractOperations.DialogFilter(this.operations.WriteFileFilter, this.operations.BackupFileFilter);
				if (Directory.Exists(BackupFolder.CurrentPath))
				{
					saveFileDialog.InitialDirectory = BackupFolder.CurrentPath;
				}
			}
			else if (recovery)
			{
				saveFileDialog.Filter = AbstractOperations.DialogFilter(this.operations.WriteFileFilter, this.operations.BackupFileFilter);
			}
			else
			{
				saveFileDialog.Filter = AbstractOperations.DialogFilter(this.operations.WriteFileFilter);
			}

			// The blur overlay covers the main window while the modal dialog is open. It is
			// collapsed again whether the user confirms or cancels.
			this._mainWindow.blurOverlay.Visibility = Visibility.Visible;
			// ShowDialog returns a nullable bool, so comparing with true treats both false and
			// null as a cancel.
			if (saveFileDialog.ShowDialog(Application.Current.MainWindow) != true)
			{
				this._mainWindow.blurOverlay.Visibility = Visibility.Collapsed;
				this.MiddleWareProxy.IsReady = true;
				return;
			}

			this._mainWindow.blurOverlay.Visibility = Visibility.Collapsed;
			if (string.IsNullOrEmpty(saveFileDialog.FileName))
			{
				LOG.Error(Properties.Resources.SelectedFileNameIsEmpty);
				this.MiddleWareProxy.SendTelemetry(
					this.CurrentProtocol,
					"WriteFileSelectError",
					Properties.Resources.SelectedFileNameIsEmpty);

				this.PrintMessage(
					ProgressType.ERROR,
					Properties.Resources.GeneralError + Properties.Resources.SelectedFileNameIsEmpty,
					Properties.Resources.PleaseSelectAFileToWrite,
					true);
				this.MiddleWareProxy.IsReady = true;

				return;
			}

			// Stays false unless IsSupportedFile says the file is a backup or the user accepts a
			// foreign-format file below. It decides which validity branch runs later.
			bool isBackupFile = false;
			try
			{
				isBackupFile = this.operations.IsSupportedFile(saveFileDialog.FileName);
			}
			catch (SupportedButNotExpectedFileFormatException)
			{
				// The ECU supports this file format, but it's not the same ECU.
				MessageBoxResult supported = ATMessageBox.Show(Application.Current.MainWindow, Properties.Resources.RARBackupFileFormat, MessageBoxButton.OKCancel);
				// Cancel aborts the flow. OK records telemetry and treats the file as a backup
				// from here on, even though the format belongs to a different ECU.
				if (supported == MessageBoxResult.Cancel)
				{
					this.MiddleWareProxy.IsReady = true;
					return;
				}
				else
				{
					this.MiddleWareProxy.SendTelemetry(string.Format(CultureInfo.InvariantCulture, "Using Recovery File as Write File: {0}", saveFileDialog.FileName));
					isBackupFile = true;
				}
			}
			catch (FileFormatException ex)
			{
				// Any other format error shows its message inside the invalid-backup text and
				// stops the flow.
				ATMessageBox.ShowInformation(Application.Current.MainWindow, string.Format(Properties.Resources.InvalidBackupFileFormat, ex.Message), MessageBoxButton.OK);
				this.MiddleWareProxy.IsReady = true;

				return;
			}

			// A second confirmation naming only the file name, without its folder, before any
			// server or file work is done.
			MessageBoxResult messageBoxResult = ATMessageBox.Show(
				Application.Current.MainWindow,
				string.Format(
					Properties.Resources.AreYouSureYouWantToWriteEcu,
					Environment.NewLine,
					Path.GetFileName(saveFileDialog.FileName)),
				Properties.Resources.WriteEcu,
				MessageBoxButton.YesNo,
				false);
			if (messageBoxResult == MessageBoxResult.No)
			{
				this.MiddleWareProxy.IsReady = true;
				return;
			}

			ATEcuLayout atEcuLayout = null;
			try
			{
				// The layout fetched here is used by every later step: loading the data, recovery
				// validation, the expected file size, checksum support, whether an original is
				// needed, and building the worker. Any failure to get it stops the flow.
				atEcuLayout = await this.MiddleWareProxy.ServerMgr.GetProtocolLayoutAsync(this.CurrentProtocol);
			}
			catch (Exception ex)
			{
				LOG.Error(ex, "FailedToRetrieveEcuLayoutFromServer");

				this.PrintMessage(
					ProgressType.ERROR,
					Properties.Resources.GeneralError + Properties.Resources.ECULayoutCannotBeRetrievedFromServer,
					Properties.Resources.GeneralError + Properties.Resources.ResourceManager.GetString("ECULayoutCannotBeRetrievedFromServer", CultureInfo.InvariantCulture),
					true);
				this.MiddleWareProxy.IsReady = true;
				return;
			}

			bool doRecoveryOperation = false;
			bool skipReading = false;

			EcuData ecuData;
			try
			{
				// Parses the chosen file against the layout and the protocol's method id. A null
				// result is not an exception and is handled separately after the catch blocks.
				ecuData = this.operations.LoadEcuData(
					saveFileDialog.FileName,
					atEcuLayout,
					this.CurrentProtocol.Method.Id);
				// MData is set as soon as loading succeeds, so it keeps this data even when a
				// later check rejects the write.
				this.MData = ecuData;

				if (string.IsNullOrEmpty(saveFileDialog.FileName))
				{
					LOG.Error(Properties.Resources.SelectedFileNameIsEmpty);
					this.MiddleWareProxy.SendTelemetry(
						this.CurrentProtocol,
						"WriteFileSelectError",
						Properties.Resources.SelectedFileNameIsEmpty);

					this.PrintMessage(
						ProgressType.ERROR,
						Properties.Resources.PleaseSelectAFileToWrite,
						Properties.Resources.PleaseSelectAFileToWrite,
						true);
					this.MiddleWareProxy.IsReady = true;

					return;
				}
			}
			catch (OperationCanceledException ex)
			{
				LOG.Error(ex, "OperationCanceledExceptionWillExit");
				this.MiddleWareProxy.IsReady = true;

				return;
			}
			catch (OperationException ex)
			{
				LOG.Error(ex, "OperationError. FilePath: {0}", saveFileDialog.FileName);

				this.PrintMessage(ProgressType.ERROR, Properties.Resources.GeneralError + ex.Message, Properties.Resources.GeneralError + ex.Message, true);
				this.MiddleWareProxy.IsReady = true;

				return;
			}
			catch (UnauthorizedAccessException ex)
			{
				LOG.Error(ex, "DeniedPermissionFilePath. FilePath: {0}", saveFileDialog.FileName);

				this.PrintMessage(ProgressType.ERROR, Properties.Resources.GeneralError + Properties.Resources.CannotOpenFilePermission, Properties.Resources.GeneralError + Properties.Resources.ResourceManager.GetString("CannotOpenFilePermission", CultureInfo.InvariantCulture), true);
				this.MiddleWareProxy.IsReady = true;

				return;
			}
			catch (IOException ex)
			{
				LOG.Error(ex, "IOErrorForFilePath. FilePath: {0}", saveFileDialog.FileName);

				this.PrintMessage(ProgressType.ERROR, Properties.Resources.GeneralError + Properties.Resources.CannotOpenFileIo, Properties.Resources.GeneralError + Properties.Resources.ResourceManager.GetString("CannotOpenFileIo", CultureInfo.InvariantCulture), true);
				this.MiddleWareProxy.IsReady = true;

				return;
			}

			// Loading can succeed yet produce no data. This is reported as a file that is neither
			// tuning nor recovery data.
			if (ecuData == null)
			{
				this.PrintMessage(ProgressType.ERROR, Properties.Resources.GeneralError + Properties.Resources.CouldNotOpenNotTuningNorRecovery, Properties.Resources.GeneralError + Properties.Resources.ResourceManager.GetString("CouldNotOpenNotTuningNorRecovery", CultureInfo.InvariantCulture), true);
				this.MiddleWareProxy.IsReady = true;
				return;
			}

			// Check data validity
			if (isBackupFile || saveFileDialog.FileName.ToLower(CultureInfo.InvariantCulture).EndsWith(Constants.RarExtension))
			{
				bool isRecoveryData = false;
				try
				{
					// A name mismatch between the backup and the layout throws instead of
					// returning false. The user is then asked, and answering Yes forces the data
					// to count as recovery data.
					isRecoveryData = ecuData.IsValidRecoveryData(atEcuLayout);
				}
				catch (InvalidRecoveryDataNameException ex)
				{
					LOG.Warn($"Backup file error {ex.Message} (has {atEcuLayout.Name})");
					this.MiddleWareProxy.SendTelemetry(this.CurrentProtocol, "BackupWriteBlockOnLayoutMismatch", $"Backup file error {ex.Message} (has {atEcuLayout.Name})");

					// The message shows the mismatch in the panel before the yes/no prompt, with
					// the layout name in both texts.
					this.PrintMessage(ProgressType.WARNING, string.Format(CultureInfo.InvariantCulture, "{0}{1}", string.Format(Properties.Resources.BackupFileNameNotCompatible, ex.Message, atEcuLayout.Name), Environment.NewLine), string.Format(Properties.Resources.BackupFileNameNotCompatible, ex.Message, atEcuLayout.Name), true);
					if (ATMessageBox.Show(Application.Current.MainWindow, string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", string.Format(Properties.Resources.BackupFileNameNotCompatible, ex.Message, atEcuLayout.Name), Environment.NewLine, string.Format(Properties.Resources.AreYouSureYouWantToWriteEcu, Path.GetFileName(saveFileDialog.FileName))), Properties.Resources.WriteEcu, MessageBoxButton.YesNo, false) == MessageBoxResult.No)
					{
						LOG.Warn($"User declined to write backup file {saveFileDialog.FileName}");
						this.MiddleWareProxy.SendTelemetry(this.CurrentProtocol, "BackupWriteBlockOnLayoutMismatch", $"User declined to write backup file {saveFileDialog.FileName}");
						this.PrintMessage(ProgressType.WARNING, string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", string.Format(Properties.Resources.UserDeclinedFlashBackup, saveFileDialog.FileName), Environment.NewLine, Properties.Resources.OperationCancelledByUser), string.Format(Properties.Resources.UserDeclinedFlashBackup, saveFileDialog.FileName), true);

						this.MiddleWareProxy.IsReady = true;
						return;
					}
					else
					{
						isRecoveryData = true;

						LOG.Info($"User was prompted for mismatched backup file and proceeded ({saveFileDialog.FileName})");
						this.MiddleWareProxy.SendTelemetry(this.CurrentProtocol, "BackupWriteBlockOnLayoutMismatch", $"User was prompted for mismatched backup file and proceeded ({saveFileDialog.FileName})");
						this.PrintMessage(ProgressType.INFO, string.Format(CultureInfo.InvariantCulture, "{0}{1}", string.Format(Properties.Resources.UserAcceptedFlashBackup, saveFileDialog.FileName), Environment.NewLine), $"User was prompted for mismatched backup file and proceeded ({saveFileDialog.FileName})", true);
					}
				}

				// Backup data that fails validation raises no error here. It falls through with
				// doRecoveryOperation still false and goes through the normal write checks below.
				if (isRecoveryData)
				{
					// Recovery data may only be written when the caller allowed recovery.
					// Otherwise the flow ends with an error and the failure sound.
					if (!recovery)
					{
						this.PrintMessage(ProgressType.ERROR, Properties.Resources.GeneralError + Properties.Resources.RecoveryNotSupported, Properties.Resources.GeneralError + Properties.Resources.ResourceManager.GetString("RecoveryNotSupported", CultureInfo.InvariantCulture), true);

						if (OperationPanel.IsFailureSoundLoaded)
						{
							// Rewinding to zero before Play makes repeated failures replay the
							// sound from its start. The sound is skipped when it was never loaded.
							OperationPanel.FailureSoundPlayer.Position = TimeSpan.Zero;
							OperationPanel.FailureSoundPlayer.Play();
						}

						this.MiddleWareProxy.IsReady = true;
						return;
					}

					doRecoveryOperation = true;

					// RAR backups set SkipRead, which is passed to the recovery worker.
					if (saveFileDialog.FileName.ToLower(CultureInfo.InvariantCulture).EndsWith(Constants.RarExtension))
					{
						// Only files ending in the RAR extension set skipReading. Other recovery
						// files keep it false.
						skipReading = true;
					}
				}
			}
			else if (ecuData.ContainsTunedData)
			{
				// Only slave mode checks the slave file's timestamp with the server before a
				// tuned write.
				if (this.MiddleWareProxy.DeviceMode == DeviceMode.Slave)
				{
					// -1 is only a starting value. If loading the descriptor fails, the flow
					// returns before the value is used.
					long serialUnixTimeStamp = -1L;
					try
					{
						// If operations is not a SlaveOperations, the as-cast yields null and the
						// resulting exception is handled by the catch below like any other
						// descriptor error.
						serialUnixTimeStamp = (this.operations as SlaveOperations).LoadDescriptor(saveFileDialog.FileName).TimeStampUnix;
					}
					catch (Exception ex)
					{
						LOG.Error(ex, "CreatingOperationWorkerForTasks");

						if (OperationPanel.IsFailureSoundLoaded)
						{
							OperationPanel.FailureSoundPlayer.Position = TimeSpan.Zero;
							OperationPanel.FailureSoundPlayer.Play();
						}

						ATMessageBox.ShowInformation(this._mainWindow, Properties.Resources.CouldNotReadSlaveMetadataError, MessageBoxButton.OK);
						this.MiddleWareProxy.IsReady = true;
						return;
					}

					bool validSlaveFile = false;
					try
					{
						// The server decides from the Unix timestamp whether the slave file is
						// still current. A thrown error and a false answer each stop the flow with
						// their own message.
						validSlaveFile = await this.MiddleWareProxy.GetSlaveFileIsValid(serialUnixTimeStamp);
					}
					catch (Exception ex)
					{
						LOG.Error(ex, "CreatingOperationWorkerForTasks");

						if (OperationPanel.IsFailureSoundLoaded)
						{
							OperationPanel.FailureSoundPlayer.Position = TimeSpan.Zero;
							OperationPanel.FailureSoundPlayer.Play();
						}

						ATMessageBox.ShowInformation(this._mainWindow, Properties.Resources.ErrorWhileCheckingSlaveFileValidity, MessageBoxButton.OK);
						this.MiddleWareProxy.IsReady = true;
						return;
					}

					if (validSlaveFile == false)
					{
						if (OperationPanel.IsFailureSoundLoaded)
						{
							OperationPanel.FailureSoundPlayer.Position = TimeSpan.Zero;
							OperationPanel.FailureSoundPlayer.Play();
						}

						ATMessageBox.ShowInformation(this._mainWindow, Properties.Resources.OutOfDateSlaveFile, MessageBoxButton.OK);
						this.MiddleWareProxy.IsReady = true;
						return;
					}
				}
			}
			else
			{
				// Data that is neither a backup nor tuned data cannot be written.
				this.PrintMessage(ProgressType.ERROR, Properties.Resources.GeneralError + Properties.Resources.NotTuningNorRecovery, Properties.Resources.GeneralError + Properties.Resources.ResourceManager.GetString("NotTuningNorRecovery", CultureInfo.InvariantCulture), true);

				if (OperationPanel.IsFailureSoundLoaded)
				{
					OperationPanel.FailureSoundPlayer.Position = TimeSpan.Zero;
					OperationPanel.FailureSoundPlayer.Play();
				}

				this.MiddleWareProxy.IsReady = true;
				return;
			}

			// The size check applies only to tuned writes in master mode, and only when the app
			// has not disabled it and the layout name, after trimming, is not RideControlRestore.
			// The file's byte length must then equal the layout's MapsFileSize exactly. For
			// example, with MapsFileSize 1048576, a file of 1048577 bytes is rejected.
			if (!doRecoveryOperation
				&& this.MiddleWareProxy.DeviceMode == DeviceMode.Master
				&& !((App)Application.Current).DisableFilesizeCheck
				&& !atEcuLayout.Name.Trim().Equals("RideControlRestore") // This doesn't have a fixed filesize
				&& new FileInfo(saveFileDialog.FileName).Length != atEcuLayout.MapsFileSize)
			{
				LOG.Error($"FileSizeOTAMR on Tuned, expectedSize (bytes): {atEcuLayout.MapsFileSize}");

				if (OperationPanel.IsFailureSoundLoaded)
				{
					OperationPanel.FailureSoundPlayer.Position = TimeSpan.Zero;
					OperationPanel.FailureSoundPlayer.Play();
				}

				ATMessageBox.ShowInformation(this._mainWindow, Properties.Resources.InvalidFileSize, MessageBoxButton.OK);
				this.MiddleWareProxy.IsReady = true;
				return;
			}

			// A non-recovery write to a layout without checksum correction needs explicit user
			// consent. Telemetry is sent whichever way the user answers.
			if (doRecoveryOperation == false && atEcuLayout.ChecksumsCorrection == false)
			{
				LOG.Info("ECUStatusChecksumsNotCorrecting");
				this.MiddleWareProxy.SendTelemetry(this.CurrentProtocol, "FileWriteError", "ChecksumNotSupported");

				if (ATMessageBox.Show(Application.Current.MainWindow, Properties.Resources.ChecksumNotImplemented, Properties.Resources.WriteEcu, MessageBoxButton.YesNo) == MessageBoxResult.No)
				{
					LOG.Info("UserCancelledOperation");
					this.MiddleWareProxy.IsReady = true;
					return;
				}
				else
				{
					LOG.Info("UserEnteredUnprotectedShareLevel");
					this.MiddleWareProxy.SendTelemetry(this.CurrentProtocol, "FileWriteError", "UserEnteredUnprotectedShareModeDespiteLackOfChecksum");
				}
			}

			// Both stay null unless the layout needs an original file. The write worker receives
			// them as they are in either case.
			EcuData writeToEcu = null;
			string writeToEcuPath = null;
			// When the layout needs the original before writing, the user must confirm the warning
			// and then pick an original read file. That file is loaded with the same layout and
			// method id.
			if (doRecoveryOperation == false
				&& atEcuLayout.NeedOriBeforeWrite)
			{
				LOG.Info("PrincipleErasing");
				if (ATMessageBox.ShowWarning(Application.Current.MainWindow, Properties.Resources.EcuWriteNeedOri, Properties.Resources.WriteEcu, MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
				{
					LOG.Info("UserCancelledOperation");
					this.MiddleWareProxy.IsReady = true;
					return;
				}

				// This dialog uses the read-file filter, not the write filter, because it asks for
				// the original file rather than the file to write.
				var fd = new OpenFileDialog()
				{
					Title = Properties.Resources.SelectOriginalFile,
					Filter = AbstractOperations.DialogFilter(this.operations.ReadFileFilter),
					CheckFileExists = true
				};
				this._mainWindow.blurOverlay.Visibility = Visibility.Visible;
				if (fd.ShowDialog(Application.Current.MainWindow) != true)
				{
					this._mainWindow.blurOverlay.Visibility = Visibility.Collapsed;
					this.MiddleWareProxy.IsReady = true;
					return;
				}

				this._mainWindow.blurOverlay.Visibility = Visibility.Collapsed;
				if (string.IsNullOrEmpty(fd.FileName))
				{
					LOG.Error(Properties.Resources.SelectedFileNameIsEmpty);
					this.MiddleWareProxy.SendTelemetry(
						this.CurrentProtocol,
						"WriteFileSelectError",
						Properties.Resources.SelectedFileNameIsEmpty);

					this.PrintMessage(
						ProgressType.ERROR,
						Properties.Resources.PleaseSelectAFileToWrite,
						Properties.Resources.PleaseSelectAFileToWrite,
						true);

					if (OperationPanel.IsFailureSoundLoaded)
					{
						OperationPanel.FailureSoundPlayer.Position = TimeSpan.Zero;
						OperationPanel.FailureSoundPlayer.Play();
					}

					this.MiddleWareProxy.IsReady = true;
					return;
				}

				try
				{
					writeToEcu = this.operations.LoadEcuData(
						fd.FileName,
						atEcuLayout,
						this.CurrentProtocol.Method.Id);
					// The path is stored only after loading succeeds, so data and path are always
					// set together.
					writeToEcuPath = fd.FileName;
				}
				catch (OperationCanceledException ex)
				{
					LOG.Error(ex, "OperationCanceledExceptionWillExit");

					if (OperationPanel.IsFailureSoundLoaded)
					{
						OperationPanel.FailureSoundPlayer.Position = TimeSpan.Zero;
						OperationPanel.FailureSoundPlayer.Play();
					}

					this.MiddleWareProxy.IsReady = true;
					return;
				}
				catch (OperationException ex)
				{
					LOG.Error(ex, "OperationError. FilePath: {0}", fd.FileName);

					this.PrintMessage(ProgressType.ERROR, Properties.Resources.GeneralError + ex.Message, Properties.Resources.GeneralError + ex.Message, true);

					if (OperationPanel.IsFailureSoundLoaded)
					{
						OperationPanel.FailureSoundPlayer.Position = TimeSpan.Zero;
						OperationPanel.FailureSoundPlayer.Play();
					}

					this.MiddleWareProxy.IsReady = true;
					return;
				}
				catch (UnauthorizedAccessException ex)
				{
					LOG.Error(ex, "DeniedPermissionFilePath. FilePath: {0}", fd.FileName);

					this.PrintMessage(ProgressType.ERROR, Properties.Resources.GeneralError + Properties.Resources.CannotOpenFilePermission, Properties.Resources.GeneralError + Properties.Resources.ResourceManager.GetString("CannotOpenFilePermission", CultureInfo.InvariantCulture), true);

					if (OperationPanel.IsFailureSoundLoaded)
					{
						OperationPanel.FailureSoundPlayer.Position = TimeSpan.Zero;
						OperationPanel.FailureSoundPlayer.Play();
					}

					this.MiddleWareProxy.IsReady = true;
					return;
				}
				catch (IOException ex)
				{
					LOG.Error(ex, "IOErrorForFilePath. FilePath: {0}", fd.FileName);

					this.PrintMessage(ProgressType.ERROR, Properties.Resources.GeneralError + Properties.Resources.CannotOpenFileIo, Properties.Resources.GeneralError + Properties.Resources.ResourceManager.GetString("CannotOpenFileIo", CultureInfo.InvariantCulture), true);

					if (OperationPanel.IsFailureSoundLoaded)
					{
						OperationPanel.FailureSoundPlayer.Position = TimeSpan.Zero;
						OperationPanel.FailureSoundPlayer.Play();
					}

					this.MiddleWareProxy.IsReady = true;
					return;
				}

				// As with the main file, a null result means the chosen file could not be used as
				// an original.
				if (writeToEcu == null)
				{
					this.PrintMessage(ProgressType.ERROR, Properties.Resources.GeneralError + Properties.Resources.CouldNotOpenNotOriginal, Properties.Resources.GeneralError + Properties.Resources.ResourceManager.GetString("CouldNotOpenNotOriginal", CultureInfo.InvariantCulture), true);

					if (OperationPanel.IsFailureSoundLoaded)
					{
						OperationPanel.FailureSoundPlayer.Position = TimeSpan.Zero;
						OperationPanel.FailureSoundPlayer.Play();
					}

					this.MiddleWareProxy.IsReady = true;
					return;
				}
			}

			// Set false again right before starting. From here on nothing in this method sets it
			// back to true; that is left to the completion path.
			this.MiddleWareProxy.IsReady = false;
			this.Writing = true;

			// A recovery gets the operations object and no original data. A tuned write gets the
			// optional original data and its path.
			AbstractWriteOperationWorker op = doRecoveryOperation
				? new RecoveryOperationWorker(this.MiddleWareProxy, this.Dispatcher, this.CurrentProtocol, atEcuLayout, this.operations)
				: (AbstractWriteOperationWorker)new WriteOperationWorker(this.MiddleWareProxy, this.Dispatcher, this.CurrentProtocol, atEcuLayout, writeToEcu, writeToEcuPath);

			op.NetworkUsage = loggedEcus;
			// FilePath is always the file chosen in the first dialog, never the original file.
			op.FilePath = saveFileDialog.FileName;

			op.DoPrintHeader = this.PrintHeader;
			// The worker prints and reports progress through the panel's own methods, so its
			// output goes to the same panel as the messages above.
			op.DoPrintMessage = this.PrintMessage;
			op.DoPrintUri = this.PrintUri;
			op.ProgressChanged += this.PercentageChanged;
			// The handler captures op, refreshes the redo button text from the finished worker,
			// and then hands off to the shared completion handler.
			op.RunWorkerCompleted += (s, arg) =>
			{
				this._mainWindow.RedoOperationWorkerButton = string.Format("Perform {0} [{1}]", op.OperationName, op.OperationTarget);

				this.WriteFromBinBackgroundWorkerCompleted(s, arg);
			};

			// Store this worker so we can reperform it later
			this.OperationWorker = op;
			this.RedoOperationWorker = op;
			// Produces text such as "Perform {name} [{target}]" from the worker's OperationName
			// and OperationTarget.
			this._mainWindow.RedoOperationWorkerButton = string.Format("Perform {0} [{1}]", op.OperationName, op.OperationTarget);

			//
			// Start the task
			//
			if (doRecoveryOperation)
			{
				// SkipRead comes from the RAR extension check and is false for every other recovery
				// file.
				var arguments = new RecoveryOperationWorker.RecoveryArgs()
				{
					EcuData = ecuData,
					SkipRead = skipReading,
				};

				// PrepareOperation runs before RunWorkerAsync in both branches. The recovery
				// worker receives a RecoveryArgs wrapping the data and the skip flag.
				this.PrepareOperation();
				op.RunWorkerAsync(arguments);
			}
			else
			{
				this.PrepareOperation();
				// The write worker receives the loaded EcuData itself as its argument.
				op.RunWorkerAsync(ecuData);
			}
		}
	}
}
