using Britetec.Exceptions;
using Britetec.Hardware;
using static Britetec.Hardware.BritetecInterface;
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
		/// Starts the process operation.
		/// </summary>
		/// <param name="networkUsage">The counter of the network usage.</param>
		private void StartProcess(NetworkUsageCounter networkUsage) => WriteEcuImplementation(false, networkUsage);

		/// <summary>
		/// Starts the process operation with the alternative mode.
		/// </summary>
		/// <param name="networkUsage">The counter of the network usage.</param>
		private void StartAlternativeProcess(NetworkUsageCounter networkUsage) => WriteEcuImplementation(true, networkUsage);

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
			woktWriteOriginal.ProgressChanged += PercentageChanged;
			// The sender passed here is the worker raising the event.
			woktWriteOriginal.AddOperationCompletedHandler((_sender, _e) => WriteFromBinBackgroundWorkerCompleted(_sender, _e));
			OperationWorker = woktWriteOriginal;
			RedoOperationWorker = woktWriteOriginal;
			PrepareOperation();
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
					ScheduleSamAfterFailure();
					LOG.Error(_ex2, "Falied to get protocol layout from server");
					SaveXMLButton.IsEnabled = (_mainWindow.IsSupportAvailable);
					PrintMessage(ProgressType.ERROR, $"{Properties.Resources.ECULayoutCannotBeRetrievedFromServer}", $"{Properties.Resources.ResourceManager.GetString("ECULayoutCannotBeRetrievedFromServer", CultureInfo.InvariantCulture)}", true);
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
			ObdUnlockOperationWorker _worker = new ObdUnlockOperationWorker(MiddleWareProxy, Dispatcher, CurrentProtocol, _ecuLayout, operations)
			{
				NetworkUsage = networkUsage,
				DoPrintHeader = PrintHeader,
				DoPrintMessage = PrintMessage, 
				DoPrintUri = PrintUri
			};
			_worker.ProgressChanged += PercentageChanged;
			// The lambda captures _worker, so ObdUnlockCompleted receives the typed worker as well
			// as the sender.
			_worker.AddOperationCompletedHandler((_sender, _e) => ObdUnlockCompleted(_worker, _sender, _e));
			OperationWorker = _worker;
			RedoOperationWorker = _worker;
			PrepareOperation();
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
			_woktIdentifyOperation.SetIsBackToStockContext(true);

			_woktIdentifyOperation.ProgressChanged += PercentageChanged;
			_woktIdentifyOperation.AddOperationCompletedHandler((_sender, _e) => IdentifyCompleted(_woktIdentifyOperation, _sender, _e));
			OperationWorker = _woktIdentifyOperation;
			RedoOperationWorker = _woktIdentifyOperation;
			PrepareOperation();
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
			_mainWindow.blurOverlay.Visibility = Visibility.Visible;
			// Show open file dialog box
			bool? result = _openFileDialog.ShowDialog(Application.Current.MainWindow);
			// ShowDialog returns a nullable bool. A null result counts as cancelled, the same as
			// false.
			if (result != true)
			{
				_mainWindow.blurOverlay.Visibility = Visibility.Collapsed;
				MiddleWareProxy.IsReady = true;
				return;
			}
			_mainWindow.blurOverlay.Visibility = Visibility.Collapsed;
			string fileToWrite = _openFileDialog.FileName;
			// If the dialog returns a blank name, the error is logged, sent as telemetry and
			// printed, and nothing is written.
			if (string.IsNullOrEmpty(fileToWrite))
			{
				LOG.Error("No file selected to write.");
				MiddleWareProxy.SendTelemetry(CurrentProtocol, "M53", "No file selected to write.");
				PrintMessage(ProgressType.ERROR, $"{Properties.Resources.NoFileSelectedToWrite}", $"{Properties.Resources.NoFileSelectedToWrite}", true);
				MiddleWareProxy.IsReady = true;
				return;
			}
			// Only an explicit No aborts, because the dialog is shown without a Cancel button.
			if (ATMessageBox.Show(Application.Current.MainWindow, string.Format(Properties.Resources.AreYouSureYouWantToWriteEcu, Path.GetFileName(fileToWrite)), Properties.Resources.WriteEcu, MessageBoxButton.YesNo, showCancel: false) == MessageBoxResult.No)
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
			_woktWriteFrf.ProgressChanged += PercentageChanged;
			_woktWriteFrf.AddOperationCompletedHandler((_sender, _e) => WriteFrfCompleted(_woktWriteFrf, _sender, _e));
			OperationWorker = _woktWriteFrf;
			RedoOperationWorker = _woktWriteFrf;
			_woktWriteFrf.RunWorkerAsync();
		}
	}
}
