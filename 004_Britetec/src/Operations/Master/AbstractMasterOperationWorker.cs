/*
 * Base for operation workers tied to a slave id. HandleDoWork attaches the progress and message
 * handlers, unlocks for SlaveId, resets the memory slots and zeroes the transfer counters, then
 * calls the subclass's OnDoWork. HandleRunWorkerCompleted runs any extra completion handlers,
 * turns the outcome into a user message and telemetry, and detaches the handlers HandleDoWork
 * attached. TransferBlocks moves blocks out and back, while the three Download counters it shares
 * with Interface_TransferProgressEvent turn per-transfer percentages into overall progress.
 */
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Properties;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using Britetec.Hardware;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Operations.Master
{
    internal abstract class AbstractMasterOperationWorker : AbstractOperationWorker
    {
        private static readonly Logger LOG = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Extra completion handlers, changed only through AddCompleteEvent and RemoveCompleteEvent
        /// and invoked first in HandleRunWorkerCompleted.
        /// </summary>
        private RunWorkerCompletedEventHandler workerCompletedEvent;
        /// <summary>
        /// Bytes already finished across this run's transfers; zeroed in HandleDoWork and raised by
        /// each block's size in TransferBlocks.
        /// </summary>
        private int downloadPosition = 0;
        /// <summary>
        /// Size of the block now moving, which scales the interface's per-transfer percent.
        /// </summary>
        private int downloadCurSize = 0;
        /// <summary>
        /// Total bytes to move in this run; while it is zero, transfer progress is not reported.
        /// </summary>
        private int downloadTotalSize = 0;
        private uint slaveId;

        public AbstractMasterOperationWorker(MwProxy aMiddleWareProxy, Dispatcher aDispatcher, string aCustomLogoPath, uint aSlaveId)
            : base(aMiddleWareProxy, aDispatcher, aCustomLogoPath)
        {
            SlaveId = aSlaveId;
        }

        /// <summary>
        /// Adds a handler without a lock. It reads the current delegate, builds the combined one,
        /// and swaps it in only if the field still holds what was read. If another thread changed
        /// the field meanwhile, CompareExchange returns the new value and the loop retries from it,
        /// so no concurrent add or remove is lost.
        /// </summary>
        public void AddCompleteEvent(RunWorkerCompletedEventHandler aHandle)
        {
            RunWorkerCompletedEventHandler lCompleteEvent = this.workerCompletedEvent;
            RunWorkerCompletedEventHandler lAddEvent;

            do
            {
                lAddEvent = lCompleteEvent;
                RunWorkerCompletedEventHandler lNewEvent = (RunWorkerCompletedEventHandler)Delegate.Combine(lAddEvent, aHandle);
                lCompleteEvent = System.Threading.Interlocked.CompareExchange(ref workerCompletedEvent, lNewEvent, lAddEvent);
            }
            while (lCompleteEvent != lAddEvent);
        }

        /// <summary>
        /// Same retry loop as AddCompleteEvent but with Delegate.Remove; removing a handler that is
        /// not in the list leaves the delegate unchanged.
        /// </summary>
        public void RemoveCompleteEvent(RunWorkerCompletedEventHandler aHandle)
        {
            RunWorkerCompletedEventHandler lCompleteEvent = this.workerCompletedEvent;
            RunWorkerCompletedEventHandler lAddEvent;

            do
            {
                lAddEvent = lCompleteEvent;
                RunWorkerCompletedEventHandler lNewEvent = (RunWorkerCompletedEventHandler)Delegate.Remove(lAddEvent, aHandle);
                lCompleteEvent = System.Threading.Interlocked.CompareExchange(ref workerCompletedEvent, lNewEvent, lAddEvent);
            }
            while (lCompleteEvent != lAddEvent);
        }

        protected int DownloadPosition { get => this.downloadPosition; set => this.downloadPosition = value; }

        protected int DownloadCurSize { get => this.downloadCurSize; set => this.downloadCurSize = value; }

        protected int DownloadTotalSize { get => this.downloadTotalSize; set => this.downloadTotalSize = value; }

        protected uint SlaveId
        {
            get
            {
                return slaveId;
            }
            private set
            {
                this.slaveId = value;
            }
        }


        protected override void HandleRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Extra completion handlers run first, before any feedback or telemetry is sent.
            workerCompletedEvent?.Invoke(sender, e);

            // The branches are tried in order and the first matching type wins, so an exception
            // that matches several types is handled by the earliest branch.
            if (e.Error != null)
            {
                string lMessage = null;
                bool lIsToFailDialog = true;

                if (e.Error is InterfaceCommandException ICE)
                {
                    // A device communication error leaves the message null, so the generic
                    // OperationCompletedWithErrors text is used below.
                    if(ICE.Code != InterfaceCommandException.ErrorCode.DEVICE_COMMUNICATION_ERROR)
                    {
                        lMessage = string.Format(Resources.InterfaceCommandReturnedError, ICE.Command, ICE.Code);
                        LOG.Error("BackgroundWorkerBase", lMessage);
                    }
                }
                else if (e.Error is InvalidClientIpServerError)
                {
                    // Only this branch also calls ShowMessage directly, with the NetworkError
                    // resource, and its text asks for a restart.
                    lMessage = Resources.InvalidClientIpServerError + Environment.NewLine + Environment.NewLine + Resources.PleaseRestartApplication;
                    LOG.Error("BackgroundWorkerBase", lMessage);
                    ShowMessage(ProgressType.OPERATION_ERROR, lMessage, Resources.NetworkError, true);
                }
                else if (e.Error is InterfaceException IE)
                {
                    lMessage = string.Format(Resources.InterfaceReturnedError, e.Error.Message);
                    LOG.Error("BackgroundWorkerBase", lMessage);
                }
                else if (e.Error is ScriptException SE)
                {
                    // Clearing the flag makes the check below replace the script's message with
                    // the generic text.
                    lIsToFailDialog = false;
                    // simply use the error message sent by the Script execution modul
                    lMessage = e.Error.Message;
                    LOG.Error("BackgroundWorkerBase", lMessage);
                }
                else if (e.Error is MiddleWareException MWE)
                {
                    lMessage = e.Error.Message;
                    LOG.Error("BackgroundWorkerBase", lMessage);
                }
                else if (e.Error is OperationException OE)
                {
                    lMessage = e.Error.Message;
                    LOG.Error("BackgroundWorkerBase", lMessage);
                }
                else if(e.Error != null)
                {
                    lMessage = string.Format(Resources.UnexpectedException, e.Error.Message);
                    LOG.Error("BackgroundWorkerBase", lMessage);
                }

                // Example: a ScriptException with message X ends here with lMessage set to
                // OperationCompletedWithErrors, so X appears only in the log.
                if ((!lIsToFailDialog) || (String.IsNullOrEmpty(lMessage)))
                {
                    lMessage = Resources.OperationCompletedWithErrors;
                    LOG.Error("BackgroundWorkerBase", lMessage);
                }

                // The same text fills both the UI and the invariant parameters, and telemetry
                // records the operation as failed with that text and the elapsed time.
                UpdateProgress(ProgressType.OPERATION_ERROR, "\n" + lMessage, "\n" + lMessage, true);
                MiddleWareProxy.SendTelemetry(Operation, lMessage, ElapsedMilliseconds, false);
            }
            else if (e.Cancelled)
            {
                // Cancellation shows as an OPERATION_ERROR progress line, while its telemetry call
                // passes true, the same flag the success branch passes.
                LOG.Info(e.Error, Resources.ResourceManager.GetString("CancelledOperation", System.Globalization.CultureInfo.InvariantCulture));
                UpdateProgress(ProgressType.OPERATION_ERROR, "\n" + Resources.OperationCancelled, "\n" + Resources.ResourceManager.GetString("OperationCancelled", System.Globalization.CultureInfo.InvariantCulture), true);
                MiddleWareProxy.SendTelemetry(Operation, Resources.OperationCancelled, ElapsedMilliseconds, true);
            }
            else
            {
                LOG.Info(Resources.ResourceManager.GetString("SuccessfulOperation", System.Globalization.CultureInfo.InvariantCulture));
                MiddleWareProxy.SendTelemetry(Operation, Resources.ResourceManager.GetString("SuccessfulOperation", System.Globalization.CultureInfo.InvariantCulture), ElapsedMilliseconds, true);
            }

            // These handlers were attached at the start of HandleDoWork and are removed
            // only here, so progress and messages keep reaching the UI until completion.
            MiddleWareProxy.Interface.MessageEvent -= Interface_MessageEvent;
            MiddleWareProxy.Interface.ProgressEvent -= ReportProgress;

            // Reset the user feedback to ensure it will not be sent a second time
            ShowMsgBox(string.Empty, string.Empty, true);
        }

        protected override void HandleDoWork(object sender, DoWorkEventArgs e)
        {
            // Attached before the unlock and slot reset below, so any progress or message raised
            // by those calls already reaches the UI.
            MiddleWareProxy.Interface.ProgressEvent += ReportProgress;
            MiddleWareProxy.Interface.MessageEvent += Interface_MessageEvent;

            // Progress starts at 0, and any user message left from a previous run is cleared
            // before the device is touched.
            ReportProgress(0);
            ShowMsgBox(string.Empty, string.Empty, true);

            // Added: the device works under the slave's key, as the ECU workers unlock before
            // their work.
            MiddleWareProxy.UnlockIfNeeded(SlaveId);
            // Runs after the unlock, so each run starts with the memory slots reset before any
            // block is sent.
            MiddleWareProxy.Interface.ResetMemorySlots();

            // The counters are zeroed before the transfer handler is attached, so the first
            // percentage is scaled against a fresh run.
            DownloadPosition = 0;
            DownloadTotalSize = 0;
            MiddleWareProxy.Interface.TransferProgressEvent += Interface_TransferProgressEvent;
            // OnDoWork runs inside the try so the finally removes the transfer handler whether it
            // returns or throws.
            try
            {
                ReportProgress(-1);
                OnDoWork(sender, e);
            }
            catch (Exception ex)
            {
                // Any exception is logged here and thrown on to the caller.
                LOG.Error(ex, "Exception occured during instrument block. Re-Throwing as custom MiddleWareException.");
                throw ex;
            }
            finally
            {
                MiddleWareProxy.Interface.TransferProgressEvent -= Interface_TransferProgressEvent;
            }
        }

        /// <summary>
        /// Added (the interface's messages): logged and shown as the ECU workers do.
        /// </summary>
        private void Interface_MessageEvent(ProgressType progressType, string message)
        {
            AddMsgToLog(progressType, message);
            UpdateProgress(progressType, message);
        }

        /// <summary>
        /// Added (the decrypt and encrypt workers): sends each block of data to the device in
        /// sendMode, then reads each back in readMode into result, at its area and index; with
        /// areas, only the blocks those maps areas lie in. The device numbers the EEPROM after the
        /// D-Flash blocks and the E-Flash after the I-Flash blocks, as the read worker reads them.
        /// </summary>
        protected EcuData TransferBlocks(EcuData data, DeviceMode sendMode, DeviceMode readMode, EcuData result, IEnumerable<ATMapsArea> areas = null)
        {
            // Builds the list as (type, index within type, bytes): the I-Flash blocks, the D-Flash
            // blocks, then one EEPROM entry and one E-Flash entry at index 0. It then drops null
            // blocks and, when areas is given, every block that no area points at by type and
            // index.
            var blocks = new List<Tuple<DataType, int, byte[]>>();
            for (int i = 0; i < data.IFlashDataCount; i++)
                blocks.Add(Tuple.Create(DataType.IFLASH, i, data.GetIFlashData(i)));
            for (int i = 0; i < data.DFlashDataCount; i++)
                blocks.Add(Tuple.Create(DataType.DFLASH, i, data.GetDFlashData(i)));
            blocks.Add(Tuple.Create(DataType.EEPROM, 0, data.EepromData));
            blocks.Add(Tuple.Create(DataType.EFLASH, 0, data.EFlashData));
            // An area must match both LocationType and LocationIndex, so EEPROM and E-Flash match
            // only an area with index 0. An empty areas list drops every block, while null keeps
            // all non-null ones.
            blocks.RemoveAll(b => b.Item3 == null || (areas != null && !areas.Any(a => a.LocationType == b.Item1 && a.LocationIndex == b.Item2)));

            // Example: 2 I-Flash blocks and 1 D-Flash block give device numbers I-Flash 0 and 1,
            // D-Flash 0, EEPROM 1 (the D-Flash count) and E-Flash 2 (the I-Flash count).
            Func<Tuple<DataType, int, byte[]>, uint> deviceIndex = b =>
                (uint)(b.Item1 == DataType.EEPROM ? data.DFlashDataCount : b.Item1 == DataType.EFLASH ? data.IFlashDataCount : b.Item2);

            // Progress runs over the way out and the way back.
            DownloadTotalSize = 2 * blocks.Sum(b => b.Item3.Length);
            // Example: blocks of 1000 and 500 bytes give a total of 3000. After both are sent
            // DownloadPosition is 1500, so the read-back phase covers 50 to 100 percent. The
            // position is only added to here, so it relies on the zero set in HandleDoWork.
            foreach (var block in blocks)
            {
                DownloadCurSize = block.Item3.Length;
                // Every block is sent before any is read back; the send uses sendMode and the read
                // below uses readMode, both with the same device number.
                MiddleWareProxy.Interface.SendEcuData(sendMode, block.Item1, deviceIndex(block), block.Item3);
                DownloadPosition += DownloadCurSize;
            }
            foreach (var block in blocks)
            {
                DownloadCurSize = block.Item3.Length;
                // Each block is stored in result at its own index within its type, not at the
                // device number, so EEPROM and E-Flash land in their own fields.
                byte[] read = MiddleWareProxy.Interface.DownloadData(readMode, block.Item1, deviceIndex(block));
                switch (block.Item1)
                {
                    case DataType.IFLASH: result.AddIFlashData(read, block.Item2); break;
                    case DataType.DFLASH: result.AddDFlashData(read, block.Item2); break;
                    case DataType.EEPROM: result.EepromData = read; break;
                    // default handles E-Flash, the only other type the list can hold.
                    default: result.EFlashData = read; break;
                }
                DownloadPosition += DownloadCurSize;
            }
            // result is filled in place and also returned.
            return result;
        }

        private void Interface_TransferProgressEvent(int aPercentProgress)
        {
            // The product and the division run in integer arithmetic before widening to double.
            // Example: position 1000, a current block of 500 bytes and the interface at 40 percent
            // give 1000 + 200 = 1200; with a total of 3000 that reports 40.
            double progress = DownloadPosition + aPercentProgress * DownloadCurSize / 100;
            // Skipped while the total is zero, which holds until TransferBlocks sets it, so
            // transfers outside TransferBlocks report nothing through this handler.
            if (DownloadTotalSize > 0)
            {
                double progressPercent = ((double)progress * 100) / DownloadTotalSize;
                ReportProgress((int)progressPercent);
            }
        }
    }
}
