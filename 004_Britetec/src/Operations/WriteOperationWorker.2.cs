/*
 * Writes tuned data to the ECU on a background worker. When the layout demands it, the worker
 * first uploads the original data: its internal flash blocks and then its external flash block,
 * or, on a master proxy, the tuned block held in the original data. It then logs a hash of the
 * original file, uploads the new tuned data into the next block slot, runs the ECU operation and
 * reports success. The block index asId runs through every upload step, so the tuned data always
 * lands after any original blocks. Each message is passed twice, as the current-culture resource
 * and as its invariant-culture text.
 */
using Britetec.Controllers;
using Britetec.Hardware;
using static Britetec.Hardware.BritetecInterface;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Tools;
using NLog;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Threading;

namespace Britetec.Operations
{
    public sealed class WriteOperationWorker : AbstractWriteOperationWorker
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Tells whether the original data must be uploaded before the tuned data.
        /// </summary>
        private ATEcuLayout ecuLayout;
        /// <summary>
        /// Original data to upload before the tuned data. It is only required when the layout's
        /// NeedOriBeforeWrite is set, and OnDoWork throws if it is null then.
        /// </summary>
        private EcuData originalData;
        /// <summary>
        /// Despite its name, OnDoWork hashes this string to get the value it logs, rather than
        /// logging it as a hash.
        /// </summary>
        private string oriFileDataMD5;

        public WriteOperationWorker(MwProxy mwProxy, Dispatcher dispatcher, ATProtocol protocol, ATEcuLayout ecuLayout, EcuData originalData = null, string oriFileDataMD5 = null)
            : base(mwProxy, dispatcher, ATOperation.Write, protocol)
        {
            this.ecuLayout = ecuLayout;
            this.originalData = originalData;
            this.oriFileDataMD5 = oriFileDataMD5;
        }

        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            // The tuned data comes in as the worker argument. Any other type, or null, ends the
            // work at once without a write or a message.
            EcuData writedData = e.Argument as EcuData;
            if (writedData == null)
            {
                return;
            }

            // Block index shared by all uploads. If no original data is needed, the tuned data is
            // written at block 0.
            byte asId = 0x00;

            if (ecuLayout.NeedOriBeforeWrite)
            {
                if (originalData == null)
                {
                    throw new OperationException("Exception_writeOriDataEmpty");
                }

                ShowMsgBox(Properties.Resources.UploadingOriginalData, Properties.Resources.ResourceManager.GetString("UploadingOriginalData", CultureInfo.InvariantCulture), true);
                AddMsgToLog(ProgressType.LOG, Properties.Resources.ResourceManager.GetString("UploadingOriginalData", CultureInfo.InvariantCulture));

                // Split and tuned-only original data are handled differently. With 3 internal
                // blocks plus external data, blocks 0 to 2 are written as IFLASH and block 3 as
                // EFLASH, which leaves asId at 4 for the tuned data.
                if (originalData.IFlashDataCount > 0 || originalData.HasEFlashData)
                {
                    // Write original data
                    for (; asId < originalData.IFlashDataCount; asId++)
                    {
                        WriteDataBlock(DataType.IFLASH, asId, originalData.GetIFlashData(asId));
                    }

                    if (originalData.HasEFlashData)
                    {
                        WriteDataBlock(DataType.EFLASH, asId++, originalData.EFlashData);
                    }
                }
                else if (MiddleWareProxy.IsMaster && originalData.ContainsTunedData)
                {
                    WriteDataBlock(DataType.IFLASH, asId++, originalData.TunedData);
                }
                else
                {
                    throw new OperationException("Exception_writeOriDataEmpty");
                }

                // Write original file hash
                if (!string.IsNullOrEmpty(oriFileDataMD5))
                {
                    // The hash is taken of the original file the path names.
                    string md5ForOriginalBin = HashComputeHelper.HashAsString(oriFileDataMD5);
                    // A null hash is logged as a failure but does not stop the write.
                    if (md5ForOriginalBin != null)
                    {
                        UpdateProgress(ProgressType.LOG, "• " + string.Format(Properties.Resources.FileHash, md5ForOriginalBin), "• " + string.Format(Properties.Resources.ResourceManager.GetString("FileHash", CultureInfo.InvariantCulture), md5ForOriginalBin), true);
                        AddMsgToLog(ProgressType.LOG, "• " + string.Format(Properties.Resources.ResourceManager.GetString("FileHash", CultureInfo.InvariantCulture), md5ForOriginalBin));
                        logger.Info("• " + string.Format(Properties.Resources.ResourceManager.GetString("FileHash", CultureInfo.InvariantCulture), md5ForOriginalBin));
                    }
                    else
                    {
                        logger.Warn("Exception_fileHashFailed" + oriFileDataMD5);
                        AddMsgToLog(ProgressType.ERROR, "Exception_fileHashFailed" + oriFileDataMD5);
                    }
                }
            }

            // Write tuned data
            ShowMsgBox(Properties.Resources.UploadingData, Properties.Resources.ResourceManager.GetString("UploadingData", CultureInfo.InvariantCulture), true);
            AddMsgToLog(ProgressType.LOG, Properties.Resources.ResourceManager.GetString("UploadingData", CultureInfo.InvariantCulture));
            // Uses asId without incrementing it, so the tuned data takes the slot right after the
            // last original block.
            WriteDataBlock(DataType.IFLASH, asId, writedData.TunedData);

            ShowMsgBox(Properties.Resources.Done, Properties.Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture), true);
            AddMsgToLog(ProgressType.LOG, Properties.Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture));
            ReportProgress(100);

            // Reset
            ShowMsgBox("   " + Properties.Resources.FlashingEcu, "   " + Properties.Resources.ResourceManager.GetString("FlashingEcu", CultureInfo.InvariantCulture), true);
            AddMsgToLog(ProgressType.LOG, Properties.Resources.ResourceManager.GetString("FlashingEcu", CultureInfo.InvariantCulture));
            // Progress is reset after the upload reaches 100, so the flashing phase starts again
            // from zero.
            ReportProgress(0);
            // Must run after every upload above, because it acts on the blocks already sent.
            ExecuteEcuOperation();

            // Done
            ShowMsgBox(string.Format(CultureInfo.InvariantCulture, Properties.Resources.ResourceManager.GetString("InMildBrackets", CultureInfo.InvariantCulture), Properties.Resources.Done), string.Format(CultureInfo.InvariantCulture, Properties.Resources.ResourceManager.GetString("InMildBrackets", CultureInfo.InvariantCulture), Properties.Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture)), true);
            AddMsgToLog(ProgressType.LOG, Properties.Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture));
            // The success text depends on whether the protocol's target is a TCU or an engine ECU.
            if (Protocol.Ecu.IsTCU)
            {
                UpdateProgress(ProgressType.RESULT, Properties.Resources.TcuSuccessfulWrite, Properties.Resources.ResourceManager.GetString("TcuSuccessfulWrite", CultureInfo.InvariantCulture), true);
                AddMsgToLog(ProgressType.RESULT, Properties.Resources.ResourceManager.GetString("TcuSuccessfulWrite", CultureInfo.InvariantCulture));
            }
            else
            {
                UpdateProgress(ProgressType.RESULT, Properties.Resources.EcuSuccessfulWrite, Properties.Resources.ResourceManager.GetString("EcuSuccessfulWrite", CultureInfo.InvariantCulture), true);
                AddMsgToLog(ProgressType.RESULT, Properties.Resources.ResourceManager.GetString("EcuSuccessfulWrite", CultureInfo.InvariantCulture));
            }
        }
    }
}
