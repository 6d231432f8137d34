/*
 * Reads ECU memory into an EcuData instance through the middleware interface and turns the
 * interface's per-transfer percentages into one overall progress value. ReadinChunks downloads
 * every IFlash chunk, then every DFlash chunk, then EEPROM and EFlash when their sizes are
 * non-zero. ReadinMaps downloads a single IFlash block. Both readers subscribe DownloadProgress to
 * TransferProgressEvent only for the duration of the download. Before each region they set three
 * shared fields, the bytes already done, the current item size and the total, and DownloadProgress
 * reads them to compute the overall figure. FilePath only feeds the logging message and the
 * caption.
 */
using System.Globalization;
using System.Windows.Threading;
using NLog;
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Hardware;
using Britetec.Hardware.AutotunerInterface;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Properties;

namespace Britetec.Operations
{
    /// <summary>
    /// Abstract class for a BackgroundWorker used to read data from the ECU, to PCM flash or to a file
    /// </summary>
    public abstract class AbstractReadOperationWorker : AbstractEcuOperationWorker
    {
        private static readonly Logger slog = LogManager.GetCurrentClassLogger();

        private string _filePath;

        public AbstractReadOperationWorker(MwProxy mwProxy, Dispatcher dispatcher, string workerDescription, ATProtocol usedprotocol)
            : base(mwProxy, dispatcher, workerDescription, usedprotocol)
        {
        }

        public string FilePath { get => _filePath; set => _filePath = value; }
        #region Callback utils
        /// <summary>
        /// Sum of the sizes of all items already fully downloaded; ReadinChunks and ReadinMaps
        /// reset it to zero at the start and add each item's size after it completes.
        /// </summary>
        private int DownloadbeforeListSize; //Global value to get download percetage
        /// <summary>
        /// Size of the item currently transferring; it scales the interface's 0–100 percentage into
        /// a byte count.
        /// </summary>
        private int DownloadlistItemSize; //Global value to get download percetage for list Item
        /// <summary>
        /// Denominator for the overall percentage; while it is zero or negative, DownloadProgress
        /// reports nothing.
        /// </summary>
        private int ecuFlashSize; //Global value to get download percetage for the complete download
        private void DownloadProgress(int Percent)
        {
            // The product and division run in integer arithmetic before widening to double. For
            // example, with 1000 bytes already done, a 500-byte item and Percent 40, the result is
            // 1000 + 40*500/100 = 1200.
            double actualSendbytesToecu = DownloadbeforeListSize + Percent * DownloadlistItemSize / 100;
            if (ecuFlashSize > 0)
            {
                // Continuing the example with a total of 4000, this gives 1200*100/4000 = 30,
                // reported as 30%.
                double percentage = actualSendbytesToecu * 100d / ecuFlashSize;
                ReportProgress((int)percentage);
            }
        }
        #endregion

        protected EcuData ReadinChunks(ATEcuLayout ecu, DeviceMode wanteddeviceMode)
        {
            // A null instance from the factory makes the read return null before any subscription
            // or transfer takes place.
            EcuData instance = EcuData.CreateInstance(wanteddeviceMode, ecu);
            if (instance == null)
            {
                return null;
            }

            //Start from 0 progress
            DownloadbeforeListSize = 0;
            // The full download size is the denominator, so the IFlash, DFlash, EEPROM and EFlash
            // items together make up 100%.
            ecuFlashSize = ecu.DownloadFullSize;
            // The handler is attached before the first transfer so that chunk 0 already reports
            // progress. The finally block below detaches it on every exit path, including the
            // early returns.
            MiddleWareProxy.Interface.TransferProgressEvent += DownloadProgress;
            ReportProgress(0);

            try
            {
                //IFLASH
                DownloadlistItemSize = ecu.IFlashSize;
                for (uint i = 0; i < ecu.IFlashCount; i++)
                {
                    try
                    {
                        // The chunk index i selects which IFlash chunk the interface returns.
                        // Chunks are appended in index order.
                        instance.AddIFlashData(MiddleWareProxy.Interface.GetEcuData(ecu, wanteddeviceMode, DataType.IFLASH, i), -1);
                    }
                    catch (InterfaceCommandException e)
                    {
                        // An interface error includes its code in both the log and the report. The
                        // read stops at the first failing chunk and returns null rather than a
                        // partial instance.
                        slog.Error(e, string.Format("Error during IFlash download of chunk '{0}' - error '{1}'", i, e.Code));
                        ReportProgress(ProgressType.Error,
                            string.Format(Resources.DownloadIFlashInterfaceError, i, e.Code),
                            string.Format(Resources.ResourceManager.GetString("DownloadIFLashInterfaceErrorLog", CultureInfo.InvariantCulture), i, e.Code), true);
                        return null;
                    }
                    catch (MiddleWareException e)
                    {
                        slog.Error(e, string.Format("Error during IFlash download of chunk '{0}'", i));
                        ReportProgress(ProgressType.Error,
                            string.Format(Resources.DownloadIFlashMiddlewareError, i),
                            string.Format(Resources.ResourceManager.GetString("DownloadIFLashMiddlewareErrorLog", CultureInfo.InvariantCulture), i), true);
                        return null;
                    }
                    // The size is added only after a chunk succeeds, so the base offset for the
                    // next chunk's percentages is correct.
                    DownloadbeforeListSize += ecu.IFlashSize;
                }

                //DFLASH
                DownloadlistItemSize = ecu.DFlashSize;
                for (uint i = 0; i < ecu.DFlashCount; i++)
                {
                    try
                    {
                        instance.AddDFlashData(MiddleWareProxy.Interface.GetEcuData(ecu, wanteddeviceMode, DataType.DFLASH, i), -1);
                    }
                    catch (InterfaceCommandException e)
                    {
                        slog.Error(e, string.Format("Error during DFlash download of chunk '{0}' - error '{1}'", i, e.Code));
                        ReportProgress(ProgressType.Error,
                            string.Format(Resources.DownloadDFlashInterfaceError, i, e.Code),
                            string.Format(Resources.ResourceManager.GetString("DownloadDFlashInterfaceErrorLog", CultureInfo.InvariantCulture), i, e.Code), true);
                        return null;
                    }
                    catch (MiddleWareException e)
                    {
                        slog.Error(e, string.Format("Error during DFlash download of chunk '{0}'", i));
                        ReportProgress(ProgressType.Error,
                            string.Format(Resources.DownloadDFlashMiddlewareError, i),
                            string.Format(Resources.ResourceManager.GetString("DownloadDFlashMiddlewareErrorLog", CultureInfo.InvariantCulture), i), true);
                        return null;
                    }
                    DownloadbeforeListSize += ecu.DFlashSize;
                }

                //EEPROM
                if (ecu.EepromSize > 0)
                {
                    DownloadlistItemSize = ecu.EepromSize;
                    try
                    {
                        // EEPROM is a single transfer stored directly on the instance, not
                        // appended to a list.
                        instance.EepromData = MiddleWareProxy.Interface.GetEcuData(ecu, wanteddeviceMode, DataType.EEPROM, (uint)ecu.DFlashCount);
                    }
                    catch (InterfaceCommandException e)
                    {
                        slog.Error(e, string.Format("Error during EEPROM download - error '{0}'", e.Code));
                        ReportProgress(ProgressType.Error,
                            string.Format(Resources.DownloadEEPROMInterfaceError, e.Code),
                            string.Format(Resources.ResourceManager.GetString("DownloadEEPROMInterfaceErrorLog", CultureInfo.InvariantCulture), e.Code), true);
                        return null;
                    }
                    catch (MiddleWareException e)
                    {
                        slog.Error(e, string.Format("Error during EEPROM download!"));
                        ReportProgress(ProgressType.Error,
                            Resources.DownloadEEPROMMiddlewareError,
                            Resources.ResourceManager.GetString("DownloadEEPROMMiddlewareErrorLog", CultureInfo.InvariantCulture), true);
                        return null;
                    }
                    DownloadbeforeListSize += ecu.EepromSize;
                }

                //EFLASH
                if (ecu.EFlashSize > 0)
                {
                    DownloadlistItemSize = ecu.EFlashSize;
                    try
                    {
                        instance.EFlashData = MiddleWareProxy.Interface.GetEcuData(ecu, wanteddeviceMode, DataType.EFLASH, (uint)ecu.IFlashCount);
                    }
                    catch (InterfaceCommandException e)
                    {
                        // An interface error on EFlash is fatal only when the layout's default map
                        // areas need EFlash. Otherwise the exception is swallowed, EFlashData
                        // stays unset, and the read continues and returns the instance.
                        if (ecu.DefaultMapsAreasNeedsEFlash)
                        {
                            slog.Error(e, string.Format("Error during EFlash download - error '{0}'", e.Code));
                            ReportProgress(ProgressType.Error,
                                string.Format(Resources.DownloadEFlashInterfaceError, e.Code),
                                string.Format(Resources.ResourceManager.GetString("DownloadEFlashInterfaceErrorLog", CultureInfo.InvariantCulture), e.Code), true);
                            return null;
                        }
                    }
                    catch (MiddleWareException e)
                    {
                        // Middleware errors on EFlash are always fatal, whatever
                        // DefaultMapsAreasNeedsEFlash says.
                        slog.Error(e, string.Format("Error during EFlash download!"));
                        ReportProgress(ProgressType.Error,
                            Resources.DownloadEFlashMiddlewareError,
                            Resources.ResourceManager.GetString("DownloadEFlashMiddlewareErrorLog", CultureInfo.InvariantCulture), true);
                        return null;
                    }
                    DownloadbeforeListSize += ecu.EFlashSize;
                }
            }
            finally
            {
                // Detaching here keeps a later transfer from driving this worker's progress
                // through stale field values.
                MiddleWareProxy.Interface.TransferProgressEvent -= DownloadProgress;
            }

            return instance;
        }

        /// <summary>
        /// Fetches only IFlash block 0 into a fresh instance. Unlike ReadinChunks, it catches no
        /// exceptions, so interface or middleware errors reach the caller, and it does not report
        /// an initial 0%.
        /// </summary>
        protected EcuData ReadinMaps(ATEcuLayout ecu, DeviceMode wanteddeviceMode)
        {
            //Maps area is inside IFlash area

            EcuData instance = EcuData.CreateInstance(wanteddeviceMode, ecu);
            if (instance == null)
            {
                return null;
            }

            //Start from 0 progress
            DownloadbeforeListSize = 0;
            // Progress is measured against MapsFileSize, while each percentage step is scaled by
            // IFlashSize.
            ecuFlashSize = ecu.MapsFileSize;
            MiddleWareProxy.Interface.TransferProgressEvent += DownloadProgress;

            try
            {
                //Maps are inside IFLASH
                DownloadlistItemSize = ecu.IFlashSize;

                //Only one IFlashData for ALL maps
                instance.AddIFlashData(MiddleWareProxy.Interface.GetEcuData(ecu, wanteddeviceMode, DataType.IFLASH, 0), -1);
                DownloadbeforeListSize += ecu.IFlashSize;
            }
            finally
            {
                MiddleWareProxy.Interface.TransferProgressEvent -= DownloadProgress;
            }
            return instance;
        }

        protected override string DefaultLoggingMessage(bool useExtendedInfo = false)
        {
            // Returns an empty string when no file path is set. Otherwise the resource format
            // receives an empty first argument and the file path as its second.
            return !string.IsNullOrEmpty(FilePath)
                ? useExtendedInfo
                    ? string.Format(Resources.ResourceManager.GetString("ReadingFromEcuIntoExtended", CultureInfo.InvariantCulture),
                        string.Empty,
                        FilePath)
                    : string.Format(Resources.ReadingFromEcuInto,
                        string.Empty,
                        FilePath)
                : string.Empty;
        }

        protected override string _defaultCaption()
        {
            // The caption is the raw file path, which may be null.
            return FilePath;
        }
    }
}
