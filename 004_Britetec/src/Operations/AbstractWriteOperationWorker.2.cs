/*
 * Base for workers that write data into the ECU through the middleware interface. SendData
 * subscribes UploadProgress to TransferProgressEvent only while SendEcuData runs, so the
 * interface's percentages pass straight to ReportProgress. DefaultLoggingMessage logs the file's
 * SHA-256 hash and builds a two-line message from the file path and the hash.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Threading;
using NLog;
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Hardware.AutotunerInterface;
using Britetec.Models;
using Britetec.Properties;
using Britetec.Tools;

namespace Britetec.Operations
{
    /// <summary>
    /// Abstract class for a BackgroundWorker used to write data into the ECU
    /// </summary>
    public abstract class AbstractWriteOperationWorker : AbstractEcuOperationWorker
    {
        private static Logger slog = LogManager.GetCurrentClassLogger();
        private string _filePath;

        public AbstractWriteOperationWorker(MwProxy mwProxy, Dispatcher dispatcher, string workerDescription, ATProtocol usedprotocol)
            : base(mwProxy, dispatcher, workerDescription, usedprotocol)
        {
        }

        public string FilePath { get => _filePath; set => _filePath = value; }
        #region Callback utils
        private void UploadProgress(int Percent)
        {
            ReportProgress(Percent);
        }
        /// <summary>
        /// Uses the device mode currently held by the middleware proxy.
        /// </summary>
        protected void SendData(DataType dataType, byte blockNumber, byte[] data)
        {
            SendData(this.MiddleWareProxy.DeviceMode, dataType, blockNumber, data);
        }

        protected void SendData(DeviceMode deviceMode, DataType dataType, byte blockNumber, byte[] data)
        {
            // The subscription lasts only for this single send, and the finally block removes it
            // even if SendEcuData throws.
            this.MiddleWareProxy.Interface.TransferProgressEvent += UploadProgress;
            try
            {
                this.MiddleWareProxy.Interface.SendEcuData(deviceMode, dataType, blockNumber, data);
            }
            finally
            {
                this.MiddleWareProxy.Interface.TransferProgressEvent -= UploadProgress;
            }
        }
        #endregion
        protected override string DefaultLoggingMessage(bool useExtendedInfo = false)
        {
            if (!string.IsNullOrEmpty(FilePath))
            {
                // The file is hashed on every call, so each log message reflects the file's
                // current contents.
                string fileHash = HashComputeHelper.GetSHA256FromFile(FilePath);
                if (fileHash == null)
                {
                    slog.Warn("Could not get the hash for the file!");
                }
                else
                {
                    slog.Info("File Hash: " + fileHash);
                }
                // A null hash is still formatted; string.Format renders a null argument as an
                // empty string, so the hash line appears without a value.
                return string.Format("{0}{1}{2}{3}",
                    useExtendedInfo
                        ? string.Format(Resources.ResourceManager.GetString("WritingIntoTheEcuExtended", CultureInfo.InvariantCulture), FilePath)
                        : string.Format(Resources.WritingIntoTheEcu, FilePath),
                    Environment.NewLine,
                    useExtendedInfo ? string.Format(Resources.ResourceManager.GetString("FileHashExtended", CultureInfo.InvariantCulture), fileHash) : string.Format(Resources.FileHash, fileHash),
                    string.Empty
                );
            }
            return string.Empty;
        }
    }
}
