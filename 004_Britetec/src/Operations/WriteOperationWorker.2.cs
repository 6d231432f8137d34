using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Hardware.BritetecInterface;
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
    /// <summary>
    /// Writes tuned calibration data, first restoring the original data when the layout asks for
    /// it, then resets the unit and reports success.
    /// </summary>
    public sealed class WriteOperationWorker : AbstractWriteOperationWorker
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private ATEcuLayout ecuLayout;
        private EcuData originalData;
        private string oriFileDataMD5;

        public WriteOperationWorker(MwProxy mwProxy, Dispatcher dispatcher, ATProtocol protocol, ATEcuLayout ecuLayout, EcuData originalData = null, string oriFileDataMD5 = null)
            : base(mwProxy, dispatcher, ATOperation.Write, protocol)
        {
            this.ecuLayout = ecuLayout;
            this.originalData = originalData;
            this.oriFileDataMD5 = oriFileDataMD5;
        }

        protected override void DoWorkOverridable(object sender, DoWorkEventArgs e)
        {
            // A missing or non-EcuData argument ends the work silently, with no write, no reset
            // and no success message.
            EcuData writedData = e.Argument as EcuData;
            if (writedData == null)
            {
                return;
            }

            // Slot index shared by the original-data writes and the final tuned write, so the
            // tuned data lands in the slot right after the last original one, or slot 0 when no
            // original is written.
            byte asId = 0x00;

            if (ecuLayout.NeedOriBeforeWrite)
            {
                // Layouts that need the original first cannot proceed without it; the same
                // exception is thrown when it holds nothing writable.
                if (originalData == null)
                {
                    throw new OperationException("Exception_writeOriDataEmpty");
                }

                PreShow(Properties.Resources.UploadingOriginalData, Properties.Resources.ResourceManager.GetString("UploadingOriginalData", CultureInfo.InvariantCulture), true);
                OnMessageChanged(ProgressType.Working, Properties.Resources.ResourceManager.GetString("UploadingOriginalData", CultureInfo.InvariantCulture));

                // Split flash data wins over a single tuned image: with, say, 3 IFlash blocks and
                // EFlash data, slots 0 to 2 take IFlash, slot 3 takes EFlash and the tuned write
                // goes to slot 4.
                if (originalData.IFlashDataCount > 0 || originalData.HasEFlashData)
                {
                    // Write original data
                    for (; asId < originalData.IFlashDataCount; asId++)
                    {
                        DoWrite(Hardware.BritetecInterface.DataType.IFlash, asId, originalData.GetIFlashData(asId));
                    }

                    if (originalData.HasEFlashData)
                    {
                        // The post-increment keeps asId pointing past the EFlash slot for the
                        // tuned write.
                        DoWrite(Hardware.BritetecInterface.DataType.EFlash, asId++, originalData.EFlashData);
                    }
                }
                else if (MiddleWareProxy.IsMaster && originalData.ContainsTunedData)
                {
                    DoWrite(Hardware.BritetecInterface.DataType.IFlash, asId++, originalData.TunedData);
                }
                else
                {
                    throw new OperationException("Exception_writeOriDataEmpty");
                }

                // Write original file hash
                if (!string.IsNullOrEmpty(oriFileDataMD5))
                {
                    // The hash is taken of the stored hash string itself, not of the file bytes.
                    string md5ForOriginalBin = HashComputeHelper.ComputeHash_MD5(oriFileDataMD5);
                    if (md5ForOriginalBin != null)
                    {
                        OnMessageChanged(ProgressType.Working, "• " + string.Format(Properties.Resources.FileHash, md5ForOriginalBin), "• " + string.Format(Properties.Resources.ResourceManager.GetString("FileHashWithVar", CultureInfo.InvariantCulture), md5ForOriginalBin), true);
                        OnMessageChanged(ProgressType.Working, "• " + string.Format(Properties.Resources.ResourceManager.GetString("FileHashWithVar", CultureInfo.InvariantCulture), md5ForOriginalBin));
                        logger.Info("• " + string.Format(Properties.Resources.ResourceManager.GetString("FileHashWithVar", CultureInfo.InvariantCulture), md5ForOriginalBin));
                    }
                    else
                    {
                        logger.Warn("Exception_fileHashFailed" + oriFileDataMD5);
                        OnMessageChanged(ProgressType.Error, "Exception_fileHashFailed" + oriFileDataMD5);
                    }
                }
            }

            // Write tuned data
            PreShow(Properties.Resources.UploadingData, Properties.Resources.ResourceManager.GetString("UploadingData", CultureInfo.InvariantCulture), true);
            OnMessageChanged(ProgressType.Working, Properties.Resources.ResourceManager.GetString("UploadingData", CultureInfo.InvariantCulture));
            // Uses the slot left by the original writes, not always 0.
            DoWrite(Hardware.BritetecInterface.DataType.IFlash, asId, writedData.TunedData);

            PreShow(Properties.Resources.Done, Properties.Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture), true);
            OnMessageChanged(ProgressType.Working, Properties.Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture));
            // Progress is set to 100 after the upload and back to 0 before the reset, so the reset
            // shows as its own phase.
            ReportProgress(100);

            // Reset
            PreShow("   " + Properties.Resources.FlashingEcu, "   " + Properties.Resources.ResourceManager.GetString("FlashingEcu", CultureInfo.InvariantCulture), true);
            OnMessageChanged(ProgressType.Working, Properties.Resources.ResourceManager.GetString("FlashingEcu", CultureInfo.InvariantCulture));
            ReportProgress(0);
            DoResetSleep();

            // Done
            PreShow(string.Format(CultureInfo.InvariantCulture, Properties.Resources.ResourceManager.GetString("InMildBrackets", CultureInfo.InvariantCulture), Properties.Resources.Done), string.Format(CultureInfo.InvariantCulture, Properties.Resources.ResourceManager.GetString("InMildBrackets", CultureInfo.InvariantCulture), Properties.Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture)), true);
            OnMessageChanged(ProgressType.Working, Properties.Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture));
            // The success text names the gearbox unit or the engine unit by the ECU type.
            if (Protocol.Ecu.IsTCU)
            {
                OnMessageChanged(ProgressType.Successful, Properties.Resources.TcuSuccessfulWrite, Properties.Resources.ResourceManager.GetString("TcuSuccessfulWrite", CultureInfo.InvariantCulture), true);
                OnMessageChanged(ProgressType.Successful, Properties.Resources.ResourceManager.GetString("TcuSuccessfulWrite", CultureInfo.InvariantCulture));
            }
            else
            {
                OnMessageChanged(ProgressType.Successful, Properties.Resources.EcuSuccessfulWrite, Properties.Resources.ResourceManager.GetString("EcuSuccessfulWrite", CultureInfo.InvariantCulture), true);
                OnMessageChanged(ProgressType.Successful, Properties.Resources.ResourceManager.GetString("EcuSuccessfulWrite", CultureInfo.InvariantCulture));
            }
        }
    }
}
