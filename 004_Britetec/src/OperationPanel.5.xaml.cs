using Britetec.Exceptions;
using Britetec.Hardware;
using Britetec.Hardware.BritetecInterface;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Operations;
using Britetec.Properties;
using Britetec.Tools;
using NLog;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Media;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;

namespace Britetec
{
	/// <summary>
	/// Interaction logic for OperationPanel.xaml
	/// </summary>
	public sealed partial class OperationPanel : UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Handles the end of a read operation and saves the read data to the file selected by the user.
		/// </summary>
		/// <param name="woktRedoOperation">The finished read operation.</param>
		/// <param name="saveFileDialog">The dialog holding the target file name.</param>
		/// <param name="protocol">The protocol the data was read with.</param>
		/// <param name="_e">The <see cref="RunWorkerCompletedEventArgs"/> instance containing the event data.</param>
		private void ReadOperationCompleted(AbstractEcuOperationWorker woktRedoOperation, Microsoft.Win32.SaveFileDialog saveFileDialog, ATProtocol protocol, RunWorkerCompletedEventArgs _e)
		{
			// The state is reset before the result is inspected, so the redo button, the flags and
			// IsReady are restored on every path, including errors and cancellation.
			RedoOperationWorker = woktRedoOperation;
			RedoOperationName = woktRedoOperation.OperationNameEN;
			UpdateOperationTipList.RedoOperationWorkerButton = string.Format("{0} ({1})", woktRedoOperation.OperationName, woktRedoOperation.OperationTarget);
			OperationWorker = null;
			Reading = false;
			Cancelling = false;
			MiddleWareProxy.IsReady = true;
			if (_e.Error == null && !_e.Cancelled)
			{
				EcuData _ecuData = _e.Result as EcuData;
				MData = _ecuData;
				// MData has already been set to null at this point. The user gets a dialog instead
				// of a save.
				if (_ecuData == null)
				{
					ATMessageBox.ShowDialog(Application.Current.MainWindow, Properties.Resources.VirtualReadNoData, MessageBoxButton.OK);
				}
				else if (protocol.DownloadFullSize > 0L)
				{
					// Reached only when the protocol reports a DownloadFullSize above zero. With
					// zero or less, nothing is saved, no message is printed and no sound plays.
					try
					{
						// FileMode.Create truncates an existing file of the same name. ReadWrite
						// access lets the hash below be computed from this same stream.
						// FileShare.Read lets other processes read the file while it is being
						// written.
						using (FileStream _fs = new FileStream(saveFileDialog.FileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
						{
							if (Log.IsDebugEnabled)
							{
								Log.Debug("Saving READ data to file: {0}", saveFileDialog.FileName);
							}
							PrintOperationLog(woktRedoOperation.OperationLogMsgs, protocol.Name);
							EcuFileHandler.WriteEcuData(CurrentProtocol, _fs, protocol, _ecuData, true);
							// The time is taken once, in UTC, so both log entries below carry the
							// same timestamp.
							string _currentMsgTime = DateTime.UtcNow.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
							// The first text is shown in the current UI culture. The second is the
							// same resource read with the invariant culture.
							PrintMessage(ProgressType.Success, $"{Properties.Resources.ReadFileLocation}", $"{Properties.Resources.ResourceManager.GetString("SavingReadDataResultSaved", CultureInfo.InvariantCulture)}", summarize: true);
							PrintLog(GeneratedLogMsgs, GeneratedLogMsgs, true);
							woktRedoOperation.OperationLogMsgs.Add(string.Format("[{0}] {1}: {2}", new object[]
							{
								_currentMsgTime,
								AbstractOperationWorker.GetProgressType(ProgressType.Success),
								Properties.Resources.ResourceManager.GetString("SavingReadDataResultSaved", CultureInfo.InvariantCulture)
								+ Properties.Resources.Colon+ GeneratedLogMsgs
							}));
							// The hash is taken only after WriteEcuData has finished writing to
							// the stream.
							string _md5 = HashComputeHelper.GetFileHashMD5(_fs);
							PrintMessage(ProgressType.Info, $"{string.Format(Properties.Resources.FileHash, _md5)}", $"{string.Format(Properties.Resources.ResourceManager.GetString("SavingReadDataHash", CultureInfo.InvariantCulture), _md5)}", summarize: true);
							woktRedoOperation.OperationLogMsgs.Add(string.Format("[{0}] {1}: {2}", new object[]
							{
								_currentMsgTime,
								AbstractOperationWorker.GetProgressType(ProgressType.Success),
								string.Format(Properties.Resources.ResourceManager.GetString("SavingReadDataHash", CultureInfo.InvariantCulture), _md5)
							}));
							if (Log.IsDebugEnabled)
							{
								// The size logged is the stream position at this point, after both
								// the write and the hash.
								Log.Debug("File: {0} saved successfully. FileStreamSize: {1}", saveFileDialog.FileName, _fs.Position);
							}
							if (IsSuccessSoundLoaded)
							{
								// The position is rewound so that a player used earlier starts
								// again from the beginning.
								SuccessSoundPlayer.Position = TimeSpan.FromMilliseconds(0.0);
								SuccessSoundPlayer.Play();
							}
						}
					}
					catch (InvalidSparseMapsFileSize _ex1)
					{
						// The catch clauses run from specific to general.
						// UnauthorizedAccessException is not an IOException, so it needs its own
						// clause. The final Exception clause must stay last.
						Log.Error(_ex1, "Saving READ data to file failed.");
						{
							ResetProgress();
							OperationOutputCollapsed = ShouldCollapseOutput(woktRedoOperation.OperationLogMsgs);
							supportBtn.IsEnabled = (UpdateOperationTipList.IsSupportAvailable);
							FinalizeOperation(woktRedoOperation.OperationNameEN);
							PrintMessage(ProgressType.Error, $"{Properties.Resources.UnexpectedExceptionWhenSavingMaps}", $"{Properties.Resources.ResourceManager.GetString("SavingFailedUnknownException", CultureInfo.InvariantCulture)}", summarize: true);
						}
						if (IsFailureSoundLoaded)
						{
							FailureSoundPlayer.Position = TimeSpan.FromMilliseconds(0.0);
							FailureSoundPlayer.Play();
						}
					}
					catch (OperationException _ex2)
					{
						Log.Error(_ex2, "Saving READ data to file failed.");
						{
							ResetProgress();
							OperationOutputCollapsed = ShouldCollapseOutput(woktRedoOperation.OperationLogMsgs);
							supportBtn.IsEnabled = (UpdateOperationTipList.IsSupportAvailable);
							FinalizeOperation(woktRedoOperation.OperationNameEN);
							PrintMessage(ProgressType.Error, $"{_ex2.Message}", $"{_ex2.Message}", summarize: true);
						}
						if (IsFailureSoundLoaded)
						{
							FailureSoundPlayer.Position = TimeSpan.FromMilliseconds(0.0);
							FailureSoundPlayer.Play();
						}
					}
					catch (UnauthorizedAccessException _ex3)
					{
						Log.Error(_ex3, "Saving READ data to file failed. Access to path {0} denied.", saveFileDialog.FileName);
						{
							ResetProgress();
							OperationOutputCollapsed = ShouldCollapseOutput(woktRedoOperation.OperationLogMsgs);
							supportBtn.IsEnabled = (UpdateOperationTipList.IsSupportAvailable);
							FinalizeOperation(woktRedoOperation.OperationNameEN);
							PrintMessage(ProgressType.Error, $"{Properties.Resources.CannotSaveReadDataPermissionDenied}", $"{Properties.Resources.ResourceManager.GetString("SavingFailedAccessPermissionDenied", CultureInfo.InvariantCulture)}", summarize: true);
						}
						if (IsFailureSoundLoaded)
						{
							FailureSoundPlayer.Position = TimeSpan.FromMilliseconds(0.0);
							FailureSoundPlayer.Play();
						}
					}
					catch (IOException _ex3)
					{
						Log.Error(_ex3, "Saving READ data to file failed. IOException in Path {0}.", saveFileDialog.FileName);
						{
							ResetProgress();
							OperationOutputCollapsed = ShouldCollapseOutput(woktRedoOperation.OperationLogMsgs);
							supportBtn.IsEnabled = (UpdateOperationTipList.IsSupportAvailable);
							FinalizeOperation(woktRedoOperation.OperationNameEN);
							PrintMessage(ProgressType.Error, $"{Properties.Resources.CannotSaveReadDataIo}", $"{Properties.Resources.ResourceManager.GetString("SavingFailedIOException", CultureInfo.InvariantCulture)}", summarize: true);
						}
						if (IsFailureSoundLoaded)
						{
							FailureSoundPlayer.Position = TimeSpan.FromMilliseconds(0.0);
							FailureSoundPlayer.Play();
						}
					}
					catch (Exception _ex4)
					{
						Log.Error(_ex4, "Saving READ data to file failed.");
						{
							ResetProgress();
							supportBtn.IsEnabled = (UpdateOperationTipList.IsSupportAvailable);
							FinalizeOperation(woktRedoOperation.OperationNameEN);
							PrintMessage(ProgressType.Error, $"{Properties.Resources.UnexpectedExceptionDuringOperation}", $"{Properties.Resources.ResourceManager.GetString("ProcessingFailedWithUnknownException", CultureInfo.InvariantCulture)}", summarize: true);
						}
						if (IsFailureSoundLoaded)
						{
							FailureSoundPlayer.Position = TimeSpan.FromMilliseconds(0.0);
							FailureSoundPlayer.Play();
						}
					}
				}
			}
			else
			{
				// A cancelled read skips the progress reset and finalization, but it still plays
				// the failure sound below.
				if (!_e.Cancelled)
				{
					{
						ResetProgress();
						OperationOutputCollapsed = ShouldCollapseOutput(woktRedoOperation.OperationLogMsgs);
						supportBtn.IsEnabled = (UpdateOperationTipList.IsSupportAvailable);
						FinalizeOperation(woktRedoOperation.OperationNameEN);
					}
				}
				if (IsFailureSoundLoaded)
				{
					FailureSoundPlayer.Position = TimeSpan.FromMilliseconds(0.0);
					FailureSoundPlayer.Play();
				}
			}
			// This runs on every path, whether the read succeeded, failed or was cancelled.
			UpdateOperationTipList.ProgressValue = -1.0;
		}

		/// <summary>
		/// Starts the process operation.
		/// </summary>
		/// <param name="networkUsage">The counter of the network usage.</param>
		private void StartProcess(NetworkUsageCounter networkUsage) => Process(networkUsage, false);

		/// <summary>
		/// Starts the process operation with the alternative mode.
		/// </summary>
		/// <param name="networkUsage">The counter of the network usage.</param>
		private void StartAlternativeProcess(NetworkUsageCounter networkUsage) => Process(networkUsage, true);

		/// <summary>
		/// Starts the operation which writes the original data to the ECU.
		/// </summary>
		/// <param name="networkUsage">The counter of the network usage.</param>
		private void WriteOriginal(NetworkUsageCounter networkUsage)
		{
			// IsReady is cleared before the worker is built. The handlers are attached before
			// RunWorkerAsync so no progress or completion event is missed.
			MiddleWareProxy.IsReady = false;
			Writing = true;
			AbstractEcuOperationWorker woktWriteOriginal = new WriteOriginalOperationWorker(MiddleWareProxy, Dispatcher, CurrentProtocol)
			{
				NetworkUsage = networkUsage,
				DoPrintHeader = PrintHeader,
				DoPrintMessage = PrintMessage,
				DoPrintUri = PrintUri
			};
			// Register the process event.
			woktWriteOriginal.ProgressChanged += PrintEvent;
			// The sender passed here is the worker raising the event.
			woktWriteOriginal.AddRunWorkerCompleted((_sender, _e) => OperationCompleted(_sender, _e));
			OperationWorker = woktWriteOriginal;
			RedoOperationWorker = woktWriteOriginal;
			FinalizeOperation();
			woktWriteOriginal.RunWorkerAsync();
		}

		/// <summary>
		/// Retrieves the ECU layout from the server and starts the OBD unlock operation.
		/// </summary>
		/// <param name="networkUsage">The counter of the network usage.</param>
		private async void ObdUnlock(NetworkUsageCounter networkUsage)
		{
			// Writing stays set if the layout request fails. Only IsReady is restored in the catch
			// block.
			MiddleWareProxy.IsReady = false;
			Writing = true;
			ATEcuLayout _ecuLayout = null;
			try
			{
				// The layout must be fetched before the worker is built, because the worker's
				// constructor takes it. Any exception from the server aborts the unlock before
				// anything runs on the ECU.
				_ecuLayout = await MiddleWareProxy.ServerMgr.GetProtocolLayoutAsync(CurrentProtocol);
			}
			catch (Exception _ex2)
			{
				{
					ResetProgress();
					Log.Error(_ex2, "Falied to get protocol layout from server");
					supportBtn.IsEnabled = (UpdateOperationTipList.IsSupportAvailable);
					PrintMessage(ProgressType.Error, $"{Properties.Resources.ECULayoutCannotBeRetrievedFromServer}", $"{Properties.Resources.ResourceManager.GetString("ECULayoutCannotBeRetrievedFromServer", CultureInfo.InvariantCulture)}", summarize: true);
				}
				if (IsFailureSoundLoaded)
				{
					FailureSoundPlayer.Position = TimeSpan.FromMilliseconds(0.0);
					FailureSoundPlayer.Play();
				}
				// IsReady is restored here because no worker exists whose completion handler could
				// restore it.
				MiddleWareProxy.IsReady = true;
				return;
			}
			ObdUnlockOperationWorker _worker = new ObdUnlockOperationWorker(MiddleWareProxy, Dispatcher, CurrentProtocol, _ecuLayout, EcuFileHandler)
			{
				NetworkUsage = networkUsage,
				DoPrintHeader = PrintHeader,
				DoPrintMessage = PrintMessage, 
				DoPrintUri = PrintUri
			};
			_worker.ProgressChanged += PrintEvent;
			// The lambda captures _worker, so ObdUnlockCompleted receives the typed worker as well
			// as the sender.
			_worker.AddRunWorkerCompleted((_sender, _e) => ObdUnlockCompleted(_worker, _sender, _e));
			OperationWorker = _worker;
			RedoOperationWorker = _worker;
			FinalizeOperation();
			_worker.RunWorkerAsync();
		}

		/// <summary>
		/// Starts the operation which identifies the connected ECU.
		/// </summary>
		/// <param name="networkUsage">The counter of the network usage.</param>
		private void Identify(NetworkUsageCounter networkUsage)
		{
			MiddleWareProxy.IsReady = false;
			Writing = true;
			IdentifyOperationWorker _woktIdentifyOperation = new IdentifyOperationWorker(MiddleWareProxy, Dispatcher, CurrentProtocol)
			{
				NetworkUsage = networkUsage,
				DoPrintHeader = PrintHeader,
				DoPrintMessage = PrintMessage, 
				DoPrintUri = PrintUri, 
				OperationName = Properties.Resources.FileFromServer,
				OperationNameEN = Properties.Resources.ResourceManager.GetString("FileFromServer", CultureInfo.InvariantCulture),
				ShowElapsedTime = false, 
				EcuIsIdentifiable = CanIdentify, 
				EcuIsReadable = IsReadable, 
				EcuIsWritable = IsWritable
			};
			// This is set before RunWorkerAsync so the setting is in place when the operation
			// starts.
			_woktIdentifyOperation.SetBypassSoftwareAssemblyForCalculations(true);

			_woktIdentifyOperation.ProgressChanged += PrintEvent;
			_woktIdentifyOperation.AddRunWorkerCompleted((_sender, _e) => IdentifyCompleted(_woktIdentifyOperation, _sender, _e));
			OperationWorker = _woktIdentifyOperation;
			RedoOperationWorker = _woktIdentifyOperation;
			FinalizeOperation();
			_woktIdentifyOperation.RunWorkerAsync();
		}

		/// <summary>
		/// Opens a dialog for selecting the FRF file which should be written to the ECU and starts the operation wich reads data from this file and writes it to the ECU.
		/// </summary>
		/// <param name="networkUsage">The counter of the network usage.</param>
		private void WriteFrf(NetworkUsageCounter networkUsage)
		{
			// IsReady is cleared before the dialog opens. Every early return below sets it back to
			// true.
			MiddleWareProxy.IsReady = false;
			// Configure open file dialog box
			Microsoft.Win32.OpenFileDialog _openFileDialog = new Microsoft.Win32.OpenFileDialog()
			{
				Title = Properties.Resources.SelectFrfToWrite,
				CheckFileExists = true,
				Filter = string.Format("{0} (*.frf)|*.frf|{1} (*.*)|*.*", Properties.Resources.FrfFiles, Properties.Resources.AllFiles)
			};
			// The loading image stays visible while the modal dialog is open. It is hidden on both
			// outcomes.
			UpdateOperationTipList.loadingImg.Visibility = Visibility.Visible;
			// Show open file dialog box
			bool? result = _openFileDialog.ShowDialog(Application.Current.MainWindow);
			// ShowDialog returns a nullable bool. A null result counts as cancelled, the same as
			// false.
			if (result != true)
			{
				UpdateOperationTipList.loadingImg.Visibility = Visibility.Collapsed;
				MiddleWareProxy.IsReady = true;
				return;
			}
			UpdateOperationTipList.loadingImg.Visibility = Visibility.Collapsed;
			string fileToWrite = _openFileDialog.FileName;
			// If the dialog returns a blank name, the error is logged, sent as telemetry and
			// printed, and nothing is written.
			if (string.IsNullOrEmpty(fileToWrite))
			{
				Log.Error("No file selected to write.");
				MiddleWareProxy.SendTelemetry(CurrentProtocol, "M53", "No file selected to write.");
				PrintMessage(ProgressType.Error, $"{Properties.Resources.NoFileSelectedToWrite}", $"{Properties.Resources.NoFileSelectedToWrite}", summarize: true);
				MiddleWareProxy.IsReady = true;
				return;
			}
			// Only an explicit No aborts, because the dialog is shown without a Cancel button.
			if (ATMessageBox.ShowDialog(Application.Current.MainWindow, string.Format(Properties.Resources.AreYouSureYouWantToWriteEcu, Path.GetFileName(fileToWrite)), Properties.Resources.WriteEcu, MessageBoxButton.YesNo, showCancel: false) == MessageBoxResult.No)
			{
				MiddleWareProxy.IsReady = true;
				return;
			}
			// Writing is set only after the user has confirmed. A cancelled dialog leaves it
			// unchanged.
			Writing = true;
			WriteFrfOperationWorker _woktWriteFrf = new WriteFrfOperationWorker(MiddleWareProxy, Dispatcher, CurrentProtocol)
			{
				NetworkUsage = networkUsage,
				DoPrintHeader = PrintHeader,
				DoPrintMessage = PrintMessage,
				DoPrintUri = PrintUri, 
				FilePath = fileToWrite
			};
			_woktWriteFrf.ProgressChanged += PrintEvent;
			_woktWriteFrf.AddRunWorkerCompleted((_sender, _e) => WriteFrfCompleted(_woktWriteFrf, _sender, _e));
			OperationWorker = _woktWriteFrf;
			RedoOperationWorker = _woktWriteFrf;
			_woktWriteFrf.RunWorkerAsync();
		}
	}
}
