/*
 * Runs the write of a tuned data set to the controller as a background job, built on the shared
 * write worker base. DoWork takes the tuned EcuData from the worker argument. When the layout
 * demands it, DoWork first re-writes the original data held by the instance: either its I-flash
 * blocks and E-flash block, or, for a master, the original's tuned data. It then logs a hash of
 * the original file. The tuned data follows at the next free flash index, after which progress is
 * reset, PerformReboot is called and RESULT events announce success. The flashIndex counter links
 * the two phases, so the original blocks must be written before the tuned data.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Hardware.BritetecInterface;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.FileTools;
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Properties;
using Britetec.Tools;

namespace Britetec.Operations
{
    /// <summary>
    /// The background worker for writing to the ECU.
    /// </summary>
    public sealed class WriteOperationWorker : AbstractWriteOperationWorker
    {
        /// <summary>
        /// The NLog logger instance.
        /// </summary>
        static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The ECU layout for the operation.
        /// </summary>
        private ATEcuLayout ecu;

        /// <summary>
        /// Thes original ECU data that was read from the ECU.
        /// </summary>
        private EcuData _oriData;
        /// <summary>
        /// The original file path
        /// </summary>
        private string _oriFilePath;

        /// <summary>
        ///  Initializes a new instance of the <see cref="WriteOperationWorker"/> class.
        /// </summary>
        /// <param name="engine">The engine.</param>
        /// <param name="dispatcher">The dispatcher object.</param>
        /// <param name="protocol">The active protocol info.</param>
        /// <param name="ecu">The ECU.</param>
        /// <param name="oriData">The original ECU data.</param>
        /// <param name="oriFilePath">The original file path.</param>
        public WriteOperationWorker(MwProxy engine, Dispatcher dispatcher, ATProtocol protocol, ATEcuLayout ecu, EcuData oriData = null, string oriFilePath = null)
            : base(engine, dispatcher, StringEncryption.Decrypt("j5YvYbq6XMyY+c+QyAS1sg=="), protocol)
        {
            // The layout decides in DoWork whether original data must be written first; oriData
            // and oriFilePath default to null and are read only on that path.
            this.ecu = ecu;
            _oriData = oriData;
            _oriFilePath = oriFilePath;
        }

        /// <inheritdoc />
        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            // If the argument is missing or not an EcuData, the method returns at once without
            // logging or writing anything.
            EcuData data = e.Argument as EcuData;
            if (data == null)
            {
                return;
            }

            // Shared by both phases, it counts the blocks already written so the tuned data lands
            // on the next index. Example: two I-flash blocks plus an E-flash block go to 0, 1 and
            // 2, and the tuned data to 3; with no original write the tuned data goes to 0.
            byte flashIndex = 0;
            //Write original file.
            if (ecu.NeedOriBeforeWrite)
            {
                //Backup original first.
                if (_oriData == null)
                {
                    // When the layout requires the original first but none was supplied, the
                    // operation fails before anything is written.
                    throw new OperationException(StringEncryption.Decrypt("8qsEkayPpFNaz34rtXZZNaDkno1v0mIVpmgKQsSkeSs="));
                }

                //Flash backup files

                //Start.
                WriteLogAndUpdateUi(Resources.UploadingOriginalData, Resources.ResourceManager.GetString("OriginalResetStart", CultureInfo.InvariantCulture));
                OnProgressChanged(new ProgressChangedInfo(ProgressType.LOG, Resources.ResourceManager.GetString("OriginalResetStart", CultureInfo.InvariantCulture)));
                // Split flash blocks are preferred; only if the original has neither I-flash
                // blocks nor E-flash data does the fallback below apply.
                if (_oriData.IFlashDataCount > 0 || _oriData.HasEFlashData)
                {
                    // After this loop flashIndex equals IFlashDataCount, which is the index the
                    // E-flash block then takes.
                    for (flashIndex = 0; flashIndex < _oriData.IFlashDataCount; flashIndex++)
                    {
                        WriteData(DataType.I_FLASH, flashIndex, _oriData.GetIFlashData(flashIndex));
                    }

                    if (_oriData.HasEFlashData)
                    {
                        // The post-increment writes E-flash at the current index and moves the
                        // counter past it for the tuned data.
                        WriteData(DataType.E_FLASH, flashIndex++, _oriData.EFlashData);
                    }
                }
                else
                {
                    // Fallback for an original without flash blocks: only a master whose original
                    // contains tuned data may write that data as the original, at index 0, which
                    // pushes the new tuned data to index 1.
                    if (MiddleWareProxy.IsMaster && _oriData.ContainsTunedData)
                    {
                        WriteData(DataType.I_FLASH, flashIndex++, _oriData.TunedData);
                    }
                    else
                    {
                        // Any other caller has nothing usable to restore, so the operation stops
                        // before the new data is sent.
                        throw new OperationException(StringEncryption.Decrypt("8qsEkayPpFNazlYex33108eVwVhKuDE0gF2A9X8OIiE1EXIwdtcL0u4/YKWJHIQ4"));
                    }
                }
                //Hash check OriginalData
                if (!string.IsNullOrEmpty(_oriFilePath))
                {
                    // The hash is taken from the file on disk after the original data has already
                    // been written, so it only feeds the log and cannot stop the write.
                    var computeHash = HashComputeHelper.ComputeFileHash(_oriFilePath);
                    if (computeHash == null)
                    {
                        // A null hash is reported as a warning in the log and as an ERROR progress
                        // event, but the method carries on with the tuned data.
                        logger.Warn(StringEncryption.Decrypt("RPH8PeLOljw8i5s89cb4l/mgBNVw5m3+xsCO4FrW/8qMAGTDsqrHiKznA11FPgMn") + _oriFilePath);
                        OnProgressChanged(new ProgressChangedInfo(ProgressType.ERROR,
                            StringEncryption.Decrypt("RPH8PeLOljw8i5s89cb4l/mgBNVw5m3+xsCO4FrW/8qMAGTDsqrHiKznA11FPgMn") + _oriFilePath));
                    }
                    else
                    {
                        // The hash is sent once with the localized text plus the invariant text,
                        // then once more with only the invariant text, and finally written to the
                        // log.
                        OnProgressChanged(new ProgressChangedInfo(ProgressType.LOG,
                            StringEncryption.Decrypt("XsM4hR+4OTm45+TWALFBSCSNzSpSk4mODHCFe0nF0VI=") + string.Format(Resources.FileHash,
                                computeHash), StringEncryption.Decrypt("XsM4hR+4OTm45+TWALFBSCSNzSpSk4mODHCFe0nF0VI=") +
                                            string.Format(
                                                Properties.Resources.ResourceManager.GetString("HasCheck",
                                                    CultureInfo.InvariantCulture), computeHash)));
                        OnProgressChanged(new ProgressChangedInfo(ProgressType.LOG,
                            StringEncryption.Decrypt("XsM4hR+4OTm45+TWALFBSCSNzSpSk4mODHCFe0nF0VI=") +
                                            string.Format(
                                                Properties.Resources.ResourceManager.GetString("HasCheck",
                                                    CultureInfo.InvariantCulture), computeHash)));
                        logger.Info(StringEncryption.Decrypt("XsM4hR+4OTm45+TWALFBSCSNzSpSk4mODHCFe0nF0VI=") + string.Format(
                            Properties.Resources.ResourceManager.GetString("HasCheck",
                                CultureInfo.InvariantCulture), computeHash));
                    }
                }
            }

            //Start.
            WriteLogAndUpdateUi(Resources.UploadingData, Resources.ResourceManager.GetString("TunedStart", CultureInfo.InvariantCulture));
            OnProgressChanged(new ProgressChangedInfo(ProgressType.LOG, Resources.ResourceManager.GetString("TunedStart", CultureInfo.InvariantCulture)));
            // Written at flashIndex as left by the original phase, or at 0 when no original was
            // needed.
            WriteData(DataType.I_FLASH, flashIndex, data.TunedData);


            WriteLogAndUpdateUi(Resources.Done, Resources.ResourceManager.GetString("DataUploadingCompleted", CultureInfo.InvariantCulture));
            OnProgressChanged(new ProgressChangedInfo(ProgressType.LOG, Resources.ResourceManager.GetString("DataUploadingCompleted", CultureInfo.InvariantCulture)));
            // Marks the upload as complete; the bar is then set back to 0 for the flashing stage
            // that follows.
            ReportProgress(100);

            WriteLogAndUpdateUi(Resources.Waiting + Resources.FlashingEcu, Resources.Waiting + Resources.ResourceManager.GetString("EcuFlashing", CultureInfo.InvariantCulture));
            OnProgressChanged(new ProgressChangedInfo(ProgressType.LOG, Resources.ResourceManager.GetString("EcuFlashing", CultureInfo.InvariantCulture)));
            ReportProgress(0);

            // Reached only once every WriteData call has returned, since any exception from them
            // ends DoWork before this point.
            PerformReboot();

            WriteLogAndUpdateUi(string.Format(Resources.EcuFlashingStatus, Resources.Done), string.Format(Resources.EcuFlashingStatus, Resources.ResourceManager.GetString("DataUploadingCompleted", CultureInfo.InvariantCulture)));
            OnProgressChanged(new ProgressChangedInfo(ProgressType.LOG, Resources.ResourceManager.GetString("DataUploadingCompleted", CultureInfo.InvariantCulture)));

            //Success notification
            if (Protocol.Ecu.IsTCU)
            {
                // Only the first message text differs between TCU and ECU; each branch sends a
                // RESULT event with the localized and invariant text, then one with the invariant
                // text alone.
                OnProgressChanged(
                    new ProgressChangedInfo(ProgressType.RESULT, Resources.TcuSuccessfulWrite,
                        Resources.ResourceManager.GetString("SuccessfulWrite", CultureInfo.InvariantCulture)));
                OnProgressChanged(new ProgressChangedInfo(ProgressType.RESULT,
                    Resources.ResourceManager.GetString("SuccessfulWrite", CultureInfo.InvariantCulture)));
            }
            else
            {
                OnProgressChanged(
                    new ProgressChangedInfo(ProgressType.RESULT, Resources.EcuSuccessfulWrite,
                        Resources.ResourceManager.GetString("SuccessfulWrite", CultureInfo.InvariantCulture)));
                OnProgressChanged(new ProgressChangedInfo(ProgressType.RESULT,
                    Resources.ResourceManager.GetString("SuccessfulWrite", CultureInfo.InvariantCulture)));
            }
        }
    }
}
