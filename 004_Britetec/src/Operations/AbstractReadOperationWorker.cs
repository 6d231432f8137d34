/*
 * Reads an ECU's memory areas from the device into an EcuData and drives one progress bar across
 * several block downloads. DownloadTotalMemory and DownloadMapsOnly each reset the progress
 * counters. Each then attaches OnTransferProgress to the interface's transfer event and detaches
 * it in a finally block, so the device's per-block percentages are scaled into an overall
 * percentage. RetrieveLayoutData wraps the full download for a running worker and stores the
 * result in the DoWork arguments. KeepBackup reports the backup path, and FilePath feeds the
 * message template and file name the base class asks for.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Hardware;
using static Britetec.Hardware.BritetecInterface;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Tools;
using NLog;

namespace Britetec.Operations
{
    /// <summary>
    /// Read. Performs read actions. Depending on the mode it may read IFlash, EEPROM etc.
    /// </summary>
    public abstract class AbstractReadOperationWorker : AbstractEcuOperationWorker
    {
        private static readonly NLog.Logger LOG = LogManager.GetCurrentClassLogger();

        // private members
        private String filePath = null;

        // private members for handling progress values
        private int accumulated;
        /// <summary>
        /// Size of the area whose blocks are being read, used to scale the device's per-block
        /// percentage; accumulated holds the total size of the blocks already finished.
        /// </summary>
        private int partCurrentSize;
        /// <summary>
        /// Size that counts as 100 percent: DownloadFullSize for a full read, MapsFileSize for a
        /// maps-only read; with zero no progress is reported.
        /// </summary>
        private int totalToDownload;


        public AbstractReadOperationWorker(MwProxy aMwProxy, Dispatcher aDispatcher, String aName, ATProtocol inProtocol)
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
        /// Converts the device's percentage for the current block into a percentage of the whole
        /// download. Example with IFlashSize 1000, two IFlash blocks and DownloadFullSize 4000: at
        /// 50 percent of the second block accumulated is 1000, so progress is 1000 + 50 * 1000 /
        /// 100 = 1500, and the reported value is 1500 * 100 / 4000 = 37.5, cast to 37.
        /// </summary>
        private void OnTransferProgress(int aPercentage)
        {
            // The product and division are done in int arithmetic before widening to double, so
            // the block share is truncated to a whole unit.
            double progress = accumulated + (aPercentage * partCurrentSize / 100);
            if (totalToDownload > 0)
            {
                double progressTotal = progress * 100 / totalToDownload;
                // The base worker forwards a value only when it differs from the last one, so
                // repeated equal percentages raise no event.
                UpdateProgress((int)progressTotal);
            }
        }

        /// <summary>
        /// Download the total ecu layout.
        /// </summary>
        protected EcuData DownloadTotalMemory(ATEcuLayout ecuLayout, BritetecInterface.DeviceMode mode)
        {
            // When CreateInstance gives null for this mode and layout, the caller gets null with
            // nothing downloaded and no error reported.
            var res = EcuData.CreateInstance(mode, ecuLayout);
            if (res == null)
                return null;

            // These fields are shared with OnTransferProgress and still hold values from any
            // earlier download, so they are reset here.
            accumulated = 0;
            totalToDownload = ecuLayout.DownloadFullSize;

            // The handler is removed in the finally block, which also runs on every early return
            // below, so later transfers do not move this progress bar.
            MiddleWareProxy.Interface.TransferProgressEvent += OnTransferProgress;
            UpdateProgress(0);

            try
            {
                //Read suffix
                partCurrentSize = ecuLayout.IFlashSize;

                // Blocks are read in index order, and each block's size is added to accumulated so
                // the next block's percentages start where the last one ended.
                for (uint i = 0; i < ecuLayout.IFlashCount; i++)
                {
                    try
                    {
                        res.AddIFlashData(
                            MiddleWareProxy.Interface
                                .GetEcuData(ecuLayout, mode, BritetecInterface.DataType.IFLASH, i, 0, 0));
                    }
                    catch (InterfaceCommandException exX)
                    {
                        LOG.Error(exX, String.Format("Fail to read IFlashBlock:{0} throwing exception with Error Code:{1}", i, exX.Code));
                        // A failing block ends the whole download with null. The error goes to the
                        // UI in the current culture and to the log in the invariant culture, so
                        // callers only need to check for null.
                        UpdateProgress(ProgressType.ERROR, TextTitleDownloadFail + String.Format(Properties.Resources.DownloadIFlashInterfaceError, i, exX.Code),
                            TextTitleDownloadFail + String.Format(Properties.Resources.ResourceManager.GetString("DownloadIFlashInterfaceError", CultureInfo.InvariantCulture), i, exX.Code), true);
                        return null;
                    }
                    catch (MiddleWareException exM)
                    {
                        LOG.Error(exM, String.Format("Fail to read IFlashBlock:{0} throwing exception", i));
                        UpdateProgress(ProgressType.ERROR, TextTitleDownloadFail + String.Format(Properties.Resources.DownloadIFlashMiddlewareError, i),
                            TextTitleDownloadFail + String.Format(Properties.Resources.ResourceManager.GetString("DownloadIFlashMiddlewareError", CultureInfo.InvariantCulture), i), true);
                        return null;
                    }

                    accumulated += ecuLayout.IFlashSize;
                }

                partCurrentSize = ecuLayout.DFlashSize;

                for (uint i = 0; i < ecuLayout.DFlashCount; i++)
                {
                    try
                    {
                        res.AddDFlashData(MiddleWareProxy.Interface.GetEcuData(ecuLayout, mode, BritetecInterface.DataType.DFLASH,
                            i, 0, 0));
                    }
                    catch (InterfaceCommandException exX)
                    {
                        LOG.Error(exX, String.Format("Fail to read DFlashBlock:{0} throwing exception with Error Code:{1}", i, exX.Code));
                        UpdateProgress(ProgressType.ERROR, TextTitleDownloadFail + String.Format(Properties.Resources.DownloadDFlashInterfaceError, i, exX.Code),
                            TextTitleDownloadFail + String.Format(Properties.Resources.ResourceManager.GetString("DownloadDFlashInterfaceError", CultureInfo.InvariantCulture), i, exX.Code), true);
                        return null;
                    }
                    catch (MiddleWareException exM)
                    {
                        LOG.Error(exM, String.Format("Fail to read DFlashBlock:{0} throwing exception", i));
                        UpdateProgress(ProgressType.ERROR, TextTitleDownloadFail + String.Format(Properties.Resources.DownloadDFlashMiddlewareError, i),
                            TextTitleDownloadFail + String.Format(Properties.Resources.ResourceManager.GetString("DownloadDFlashMiddlewareError", CultureInfo.InvariantCulture), i), true);
                        return null;
                    }
                    accumulated += ecuLayout.DFlashSize;
                }
                // EEPROM is read only when the layout has one, with DFlashCount passed as its
                // block index.
                if (ecuLayout.EepromSize > 0)
                {
                    try
                    {
                        res.EepromData = MiddleWareProxy.Interface.GetEcuData(ecuLayout, mode,
                        BritetecInterface.DataType.EEPROM, (uint)ecuLayout.DFlashCount, 0, 0);
                    }
                    catch (InterfaceCommandException exX)
                    {
                        LOG.Error(exX, String.Format("Fail to read Eeprom throwing exception with Error Code:{0}", exX.Code));
                        UpdateProgress(ProgressType.ERROR, TextTitleDownloadFail + String.Format(Properties.Resources.DownloadEEPROMInterfaceError, exX.Code),
                            TextTitleDownloadFail + String.Format(Properties.Resources.ResourceManager.GetString("DownloadEEPROMInterfaceError", CultureInfo.InvariantCulture), exX.Code), true);

                        return null;
                    }
                    catch (MiddleWareException exM)
                    {
                        LOG.Error(exM, String.Format("Fail to read Eeprom throwing exception"));
                        UpdateProgress(ProgressType.ERROR, TextTitleDownloadFail + Properties.Resources.DownloadEEPROMMiddlewareError,
                            TextTitleDownloadFail + Properties.Resources.ResourceManager.GetString("DownloadEEPROMMiddlewareError", CultureInfo.InvariantCulture), true);
                        return null;
                    }

                    // The EEPROM size is added so that the EFlash read that follows starts from
                    // it.
                    accumulated += ecuLayout.EepromSize;
                }


                // get EFlash data
                if (ecuLayout.EFlashSize > 0)
                {
                    partCurrentSize = ecuLayout.EFlashSize; // include partCurrentSize to calculate progress

                    try
                    {
                        res.EFlashData = MiddleWareProxy.Interface
                            .GetEcuData(ecuLayout, mode, BritetecInterface.DataType.EFLASH, (uint)ecuLayout.IFlashCount, 0, 0);
                    }
                    catch (InterfaceCommandException exX)
                    {
                        // An interface error on EFlash fails the download only when the layout's
                        // default map areas need EFlash. Otherwise it is swallowed without a log
                        // entry, EFlashData is not assigned, and its size is still added to
                        // accumulated.
                        if (ecuLayout.DefaultMapsAreasNeedsEFlash)
                        {
                            LOG.Error(exX, String.Format("Fail to read EFlash. Default Maps Áreas Need this information. Throwing exception with Error Code: {0}", exX.Code));
                            UpdateProgress(ProgressType.ERROR, TextTitleDownloadFail + String.Format(Properties.Resources.DownloadEFlashInterfaceError, exX.Code),
                                TextTitleDownloadFail + String.Format(Properties.Resources.ResourceManager.GetString("DownloadEFlashInterfaceError", CultureInfo.InvariantCulture), exX.Code), true);
                            return null;
                        }
                    }
                    catch (MiddleWareException exM)
                    {
                        // A middleware error on EFlash always fails the download.
                        LOG.Error(exM, "Fail to read EFlash.");
                        UpdateProgress(ProgressType.ERROR, TextTitleDownloadFail + Properties.Resources.DownloadEFlashMiddlewareError,
                            TextTitleDownloadFail + Properties.Resources.ResourceManager.GetString("DownloadEFlashMiddlewareError", CultureInfo.InvariantCulture), true);
                        return null;
                    }
                    accumulated += ecuLayout.EFlashSize;
                }

            }
            finally
            {
                MiddleWareProxy.Interface.TransferProgressEvent -= OnTransferProgress;
            }

            return res;
        }

        /// <summary>
        /// Added (the read and OBD unlock workers): after the ECU operation, the layout's areas
        /// from the device as the worker's result; null when the download failed, which it has
        /// reported already.
        /// </summary>
        protected EcuData RetrieveLayoutData(ATEcuLayout ecuLayout, System.ComponentModel.DoWorkEventArgs e)
        {
            // ShowMsgBox sends this as a MESSAGE progress entry, with the localized text as the
            // message and the invariant-culture text as the log text.
            ShowMsgBox(Properties.Resources.RetrievingDataFromATDevice, Properties.Resources.ResourceManager.GetString("RetrievingDataFromATDevice", CultureInfo.InvariantCulture), true);
            // GetProgressTypeString has no case for ProgressType.LOG, so this entry is labelled
            // UNDEFINED in the operation log.
            AddMsgToLog(ProgressType.LOG, Properties.Resources.ResourceManager.GetString("RetrievingDataFromATDevice", CultureInfo.InvariantCulture));

            var ecuData = DownloadTotalMemory(ecuLayout, MiddleWareProxy.DeviceMode);
            if (ecuData != null)
            {
                // e.Result is set only on success; on failure it keeps whatever value it already
                // had.
                e.Result = ecuData;
            }
            return ecuData;
        }

        /// <summary>
        /// Added (the read and OBD unlock workers): keeps the data as a backup file and reports where.
        /// </summary>
        protected void KeepBackup(AbstractOperations operations, ATEcuLayout ecuLayout, EcuData ecuData)
        {
            // The path comes from BuildFileName for this worker's protocol, layout and data. The
            // UI gets the localized message and the operation log gets the invariant-culture one.
            string backupPath = operations.BuildFileName(Protocol, ecuLayout, ecuData);
            string backupMessage = string.Format(Properties.Resources.ResourceManager.GetString("BackupCreatedAtLocation", CultureInfo.InvariantCulture), backupPath);
            UpdateProgress(ProgressType.INFO, string.Format(Properties.Resources.BackupCreatedAtLocation, backupPath), backupMessage, true);
            AddMsgToLog(ProgressType.INFO, backupMessage);
        }

        /// <summary>
        /// Download only Maps area for operation.
        /// In this circustances for certain ECU's we don't need to download the entire layout
        /// which can save a lot of bandwidth.
        /// </summary>
        protected EcuData DownloadMapsOnly(ATEcuLayout layout, BritetecInterface.DeviceMode mode)
        {
            // Same null rule and counter reset as DownloadTotalMemory, but the total is
            // MapsFileSize and only IFlash block 0 is read.
            var res = EcuData.CreateInstance(mode, layout);
            if (res == null)
                return null;

            accumulated = 0;
            totalToDownload = layout.MapsFileSize;

            MiddleWareProxy.Interface.TransferProgressEvent += OnTransferProgress;


            try
            {
                partCurrentSize = layout.IFlashSize;

                // There is no catch here: interface and middleware errors propagate to the caller
                // after the finally block has detached the progress handler.
                res.AddIFlashData(MiddleWareProxy.Interface.GetEcuData(layout,
                    mode, BritetecInterface.DataType.IFLASH, 0, 0, 0));
                accumulated += layout.IFlashSize;
            }
            finally
            {
                MiddleWareProxy.Interface.TransferProgressEvent -= OnTransferProgress;
            }

            return res;
        }
        #endregion

        /// <summary>
        /// Get the default filename for saving purpose.
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        protected override string GetDefaultFileTemplate(bool error = false)
        {

            // Returns an empty template when no FilePath is set. With a path, both branches format
            // the ReadingFromEcuInto resource with TextTitleDownloadFail and FilePath; error
            // selects the invariant-culture text, otherwise the current culture's text is used.
            if (!String.IsNullOrEmpty(FilePath))
            {
                if (error)
                {

                    return String.Format(Properties.Resources.ResourceManager.GetString("ReadingFromEcuInto", CultureInfo.InvariantCulture), TextTitleDownloadFail, FilePath);
                }
                else
                {
                    return String.Format(Properties.Resources.ReadingFromEcuInto, TextTitleDownloadFail, FilePath);
                }
            }

            return String.Empty;
        }

        /// <summary>
        /// The file name is whatever the client stored in FilePath, which is null if it was never
        /// set.
        /// </summary>
        protected override string GetfileName()
        {
            return FilePath;
        }
    }
}
