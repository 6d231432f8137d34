/*
 * Writes data blocks to the ECU through the middleware interface and builds the message that
 * describes the written file. WriteDataBlock attaches OnTransferProgress to the interface's
 * transfer event only while SendEcuData runs, passing the device's percentage straight to the
 * worker's progress. FilePath supplies the path used in the message.
 */
using System;
using System.IO;
using Britetec.Controllers;
using static Britetec.Hardware.BritetecInterface;
using Britetec.Models;
using NLog;
using Britetec.Tools;
using Britetec.Hardware;
using System.Windows.Threading;
using System.Globalization;

namespace Britetec.Operations
{
    /// <summary>
    /// Writing operation
    /// </summary>
    public abstract class AbstractWriteOperationWorker : AbstractEcuOperationWorker
    {
        private static NLog.Logger LOG = LogManager.GetCurrentClassLogger();

        // private members
        private string filePath = null;


        public AbstractWriteOperationWorker(MwProxy aMwProxy, Dispatcher aDispatcher, String aName, ATProtocol inProtocol)
            : base(aMwProxy, aDispatcher, aName, inProtocol)
        {

        }

        #region Get properties

        /// <summary>
        /// Path to the file that is to be saved after operation finished.
        /// Client should fill this out before starting operation. 
        /// Will use this path.
        /// </summary>
        public String FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }

        #endregion


        #region Private methods

        /// <summary>
        /// No scaling is applied: each block's transfer restarts the bar at its own percentage, and
        /// the base worker drops values equal to the last one reported.
        /// </summary>
        private void OnTransferProgress(int aPercentage)
        {
            UpdateProgress(aPercentage);
        }
        #endregion


        /// <summary>
        /// Write Data to the Ecu.
        /// </summary>
        /// <param name="dataType"></param>
        /// <param name="blockNr"></param>
        /// <param name="data"></param>
        protected void WriteDataBlock(BritetecInterface.DataType dataType, byte blockNr, byte[] data)
        {
            // Uses the proxy's current device mode.
            WriteDataBlock(MiddleWareProxy.DeviceMode, dataType, blockNr, data);
        }


        protected void WriteDataBlock(
            BritetecInterface.DeviceMode aMode,
            BritetecInterface.DataType aDataType,
            byte aBlockNr,
            byte[] data
            )
        {
            // The handler is removed in finally, so an exception from SendEcuData still detaches
            // it and propagates to the caller, and repeated calls never stack handlers.
            MiddleWareProxy.Interface.TransferProgressEvent += OnTransferProgress;
            try
            {
                MiddleWareProxy.Interface.SendEcuData(aMode, aDataType, aBlockNr, data);
            }
            finally
            {
                MiddleWareProxy.Interface.TransferProgressEvent -= OnTransferProgress;
            }
        }

        protected override string GetDefaultFileTemplate(bool error = false)
        {

            // With no FilePath the template is empty. Otherwise a hash is computed through
            // HashComputeHelper.HashAsString and logged, then placed after the WritingIntoTheEcu
            // line, separated by NEW_LINE. When the hash is null, only a warning is logged and
            // null still goes into the FileHash format.
            if (!String.IsNullOrEmpty(FilePath))
            {
                string fileHash = HashComputeHelper.HashAsString(FilePath);
                if (fileHash == null)
                {
                    LOG.Warn("Couldn't calculate hash from the file path");
                }
                else
                {
                    LOG.Info("File Hash:" + fileHash);
                }

                // error selects the invariant-culture resources, otherwise the current culture's
                // are used; the trailing empty string adds nothing to the result.
                if (error)
                {
                    return String.Format(
                        "{0}{1}{2}{3}",
                        String.Format(Properties.Resources.ResourceManager.GetString("WritingIntoTheEcu", CultureInfo.InvariantCulture), FilePath),
                    NEW_LINE,
                    String.Format(Properties.Resources.ResourceManager.GetString("FileHash", CultureInfo.InvariantCulture), fileHash),
                    String.Empty);
                }
                else
                {
                    return String.Format(
                        "{0}{1}{2}{3}",
                        String.Format(Properties.Resources.WritingIntoTheEcu, FilePath),
                    NEW_LINE,
                    String.Format(Properties.Resources.FileHash, fileHash),
                    String.Empty);
                }
            }

            return String.Empty;
        }
    }
}
