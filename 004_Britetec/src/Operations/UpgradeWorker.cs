/*
 * Puts the device into bootloader mode, flashes one block of bytes at a given address, then resets
 * the device, all on a BackgroundWorker thread. Transfer progress is copied into the main window's
 * ProgressValue while the flash runs. The progress handler is detached in a finally block, which
 * also sets progress to -1 whether the flash succeeded or threw.
 */
using System;
using System.ComponentModel;
using Britetec.Hardware;
using Britetec.Controllers;
using NLog;

namespace Britetec.Operations
{
    internal sealed class UpgradeWorker : BackgroundWorker
    {
        // Private Fields   
        private readonly MainWindow _mainWindow;
        private readonly MwProxy _mwProxy;
        private readonly int _address;
        private readonly byte[] _theData;

        // Static Fields
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        // C'tors
        public UpgradeWorker(MainWindow window, MwProxy proxy, int address, byte[] data)
        {
            _mainWindow = window;
            _mwProxy = proxy;
            _address = address;
            _theData = data;
            // Because DoWork is wired here, RunWorkerAsync runs OnDoWork, and any exception it
            // throws ends the run and goes to the worker's completion event rather than to the
            // caller.
            DoWork += new DoWorkEventHandler(OnDoWork);
        }

        // Event Handlers
        private void OnTransferProgress(int progress)
        {
            if (Logger.IsTraceEnabled)
                Logger.Trace("Progress: {0}", progress);

            _mainWindow.ProgressValue = progress;
        }

        // Event Handlers
        private void OnDoWork(object sender, DoWorkEventArgs e)
        {
            if (Logger.IsDebugEnabled)
                Logger.Debug("Write Boot Block: Address =0x{0}, Length=0x{1}", _address, _theData.Length);
            try
            {
                _mainWindow.ProgressValue = 0;
                _mwProxy.BootloaderMode();
                _mwProxy.Interface.TransferProgressEvent += OnTransferProgress;
                _mwProxy.Interface.FlashBlock((uint)_address, _theData);
                _mwProxy.Reset();
                Logger.Info("Bootblock 0x{0} successfully Flashed", _address);
            }
            finally
            {
                // Removing a handler that was never added does nothing, so this is harmless when
                // BootloaderMode threw before the subscription.
                _mwProxy.Interface.TransferProgressEvent -= OnTransferProgress;
                _mainWindow.ProgressValue = -1;
            }
        }
    }
}
