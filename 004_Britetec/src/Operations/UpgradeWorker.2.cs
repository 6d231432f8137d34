/*
 * Flashes a byte block into device FLASH at a given address on a background thread and passes
 * percent progress to the main window. The constructor wires the DoWork handler. That handler
 * switches the proxy to bootloader mode and listens to the interface's transfer event only while
 * the flash runs.
 */
using System.ComponentModel;
using System.Diagnostics;
using Britetec.Controllers;
using NLog;

namespace Britetec.Operations
{
	internal sealed class UpgradeWorker : BackgroundWorker
	{
		static readonly Logger sm_log = LogManager.GetCurrentClassLogger();

		readonly MainWindow _mainWindow;
		readonly MwProxy _MiddleWareProxy;
		readonly int _addr;
		readonly byte[] _data;

		public UpgradeWorker(MainWindow mainWindow, MwProxy middleWareProxy, int addr, byte[] data)
		{
			_mainWindow = mainWindow;
			_MiddleWareProxy = middleWareProxy;
			_addr = addr;
			_data = data;

			// Only DoWork is wired here, so any exception thrown by the handler goes to
			// BackgroundWorker, which reports it through RunWorkerCompleted's Error.
			DoWork += MWorkerDoWork;
		}

		/// <summary>
		/// Event handler for progress updates from device-flashing.
		/// Fires multiple times while upgrading. Executed on a different thread!
		/// </summary>
		/// <param name="percentage"></param>
		void OnUpgradeProgressEvent(int percentage)
		{
			if (sm_log.IsTraceEnabled)
				sm_log.Trace("#### Upgrading: {0}%", percentage);

			_mainWindow.ProgressValue = percentage;
		}

		void MWorkerDoWork(object sender, DoWorkEventArgs e)
		{
			if (sm_log.IsDebugEnabled)
				sm_log.Debug("#### Upgrading FLASH at address: 0x{0:X8}, DataSize: {1} bytes.", _addr, _data.Length);

			try
			{
				_mainWindow.ProgressValue = 0;
				_MiddleWareProxy.BootloaderMode();
				// Subscribed after the bootloader switch and before FlashBlock, so the progress
				// callbacks from the flash reach the window.
				_MiddleWareProxy.Interface.TransferProgressEvent += OnUpgradeProgressEvent;
				_MiddleWareProxy.Interface.FlashBlock(_addr, _data); 
				_MiddleWareProxy.Reset();

				sm_log.Info("#### Upgrading FLASH at address: 0x{0:X8} - DONE.", _addr);
			}
			finally
			{
				// Runs on both success and failure, so the handler does not stay attached to the
				// shared interface and the progress value always ends at -1.
				_MiddleWareProxy.Interface.TransferProgressEvent -= OnUpgradeProgressEvent;
				_mainWindow.ProgressValue = -1;
			}
		}
	}
}
