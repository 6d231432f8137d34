/*
 * Runs a custom script on the device for an ECU operation, with an optional upload before it and
 * an optional read-back after it. OnDoWork first uploads any I-Flash, D-Flash, E-Flash and EEPROM
 * blocks held in DataIn. It then runs the script, with or without loader, passing this worker and
 * its user message and challenge handlers. When asked at construction, it puts read-back data into
 * e.Result: a whole EcuData for the "Read Flash" operation, and I-Flash block 0 for any other
 * operation. SendEcuData and RetrieveDataFromDevice subscribe to the interface's transfer progress
 * only while they run and forward it to ReportProgress. The three file path properties are used
 * here only to build the text of GetDefaultFileTemplate.
 */
using Britetec.Controllers;
using static Britetec.Hardware.BritetecInterface;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Scripts;
using Britetec.Models;
using Britetec.Properties;
using NLog;
using System;
using System.ComponentModel;
using System.Windows.Threading;
using Britetec.Hardware;
using Britetec.Exceptions;
using System.Text;

namespace Britetec.Operations
{
    /// <remarks>
    /// GenericScriptWorker worker inherits from AbstractEcuOperationWorker class and implements OnDoWork() method.
    /// In addition, GenericScriptWorker can read data from ECU after script is executed.
    /// Main function of the worker is to execute script and transmit user feedback request from script as well as display script comment and feedback on UI.
    /// </remarks>
    internal sealed class GenericScriptWorker : AbstractEcuOperationWorker
    {
        private static readonly Logger LOG = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Raw script bytes, wrapped in a new ATCustomScript each time OnDoWork runs.
        /// </summary>
        private readonly byte[] scriptData;
        /// <summary>
        /// When true, OnDoWork reads data back after the script and stores it in e.Result.
        /// </summary>
        private readonly bool getResultAfterScript;
        /// <summary>
        /// Chooses ExecuteScriptWithLoader over ExecuteScript in OnDoWork.
        /// </summary>
        private readonly bool withLoader;

        /// <summary>
        /// The success message is kept both in the UI culture and in the invariant culture. Both
        /// forms are reported at the end of OnDoWork.
        /// </summary>
        public GenericScriptWorker(MwProxy aMiddleWareProxy, Dispatcher aDispatcher, string aCustomLogoPath, byte[] aScriptData, bool aGetResultAfterScript, ATProtocol aDeviceType, bool aWithLoader = false)
            : base(aMiddleWareProxy, aDispatcher, aCustomLogoPath, aDeviceType)
        {
            this.scriptData = aScriptData;
            this.getResultAfterScript = aGetResultAfterScript;
            this.withLoader = aWithLoader;
            OperationSuccessfulMessage = Resources.OperationSuccessful;
            OperationSuccessfulMessageInvariantCulture = Resources.ResourceManager.GetString("OperationSuccessful", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gets and sets the script file path
        /// </summary>
        public string ScriptFilePath { get; set; }
        
        /// <summary>
        /// Gets and sets the read file path
        /// </summary>
        public string ReadFilePath { get; set; }

        /// <summary>
        /// Gets and sets the write file path
        /// </summary>
        public string WriteFilePath { get; set; }

        /// <summary>
        /// Gets and sets the ECU data to upload
        /// </summary>
        public EcuData DataIn { get; set; }

        /// <summary>
        /// Gets and sets the original data in 
        /// </summary>
        public byte[] DataInOri { get; set; }
                                
        /// <summary>
        /// Gets and sets the sucess message
        /// </summary>
        public string OperationSuccessfulMessage { get; set; }

        /// <summary>
        /// Gets and sets the sucess message
        /// </summary>
        public string OperationSuccessfulMessageInvariantCulture { get; set; }
                
        /// <summary>
        /// Read-only view of the constructor's loader choice; it cannot change after construction.
        /// </summary>
        public bool WithLoader => withLoader;

        /// <summary>
        /// Passes a transfer's percent straight to the worker's progress; it is attached only while
        /// SendEcuData or RetrieveDataFromDevice runs.
        /// </summary>
        private void MiddleWareProxy_TransferProgressEvent(int aPercentProgress)
        {
            ReportProgress(aPercentProgress);
        }

        private void SendEcuData(DeviceMode aDevice, DataType aDataType, byte aDataNumber, byte[] aDataToSend)
        {
            // Subscribed for this call only; the finally below takes the handler off even when the
            // send throws, so it does not stay attached to the shared interface after the call.
            MiddleWareProxy.Interface.TransferProgressEvent += MiddleWareProxy_TransferProgressEvent;
            try
            {
                MiddleWareProxy.Interface.SendEcuData(aDevice, aDataType, aDataNumber, aDataToSend);
            }
            finally
            {
                MiddleWareProxy.Interface.TransferProgressEvent -= MiddleWareProxy_TransferProgressEvent;
            }
        }

        private byte[] RetrieveDataFromDevice(DeviceMode aDevice, DataType aDataType, byte aDataNumber)
        {
            MiddleWareProxy.Interface.TransferProgressEvent += MiddleWareProxy_TransferProgressEvent;
            try
            {
                byte[] data = MiddleWareProxy.Interface.DownloadData(aDevice, aDataType, aDataNumber, 0, 0);
                // Outside master mode the downloaded bytes are returned unchanged.
                if (aDevice != DeviceMode.Master)
                    return data;
                // In master mode the block comes behind its header (length, hash), which
                // MasterEcuData checks and takes off.
                var block = new MasterEcuData(Protocol.Ecu.Name);
                block.AddIFlashData(data);
                return block.GetIFlashData(0);
            }
            finally
            {
                MiddleWareProxy.Interface.TransferProgressEvent -= MiddleWareProxy_TransferProgressEvent;
            }
        }

        /// <summary>
        /// Also sets OperationName to Operation as a side effect; the header itself is the
        /// invariant-culture EcuIsReady template with the operation name filled in.
        /// </summary>
        protected override string GetHeaderText(bool aIsDeviceReconnected)
        {
            OperationName = Operation;
            return string.Format(Resources.ResourceManager.GetString("EcuIsReady", System.Globalization.CultureInfo.InvariantCulture), Operation);
        }

        /// <summary>
        /// Returns information about the script, write and read file paths
        /// </summary>
        /// <returns>The logging information</returns>
        protected override string GetDefaultFileTemplate(bool aWithLoader = false)
        {
            // Builds one section per non-empty path, with a blank line between sections. With a
            // script path and a read path, the script line ends in its own "\n", and another "\n"
            // is added before the read line because the text is no longer empty. With no paths the
            // result is the empty string.
            string loggingInfo = string.Empty;
            if (!string.IsNullOrEmpty(ScriptFilePath))
            {
                loggingInfo = string.Format(Resources.ScriptFilePath, ScriptFilePath);
                loggingInfo += "\n";
            }

            if (!string.IsNullOrEmpty(WriteFilePath))
            {
                if (!string.IsNullOrEmpty(loggingInfo))
                {
                    loggingInfo += "\n";
                }

                loggingInfo += string.Format(Resources.WritingIntoTheEcu, WriteFilePath);
            }

            if (!string.IsNullOrEmpty(ReadFilePath))
            {
                if (!string.IsNullOrEmpty(loggingInfo))
                {
                    loggingInfo += "\n";
                }

                // The ReadingFromEcuInto template takes a line break as its first argument and the
                // path as its second.
                loggingInfo += string.Format(Resources.ReadingFromEcuInto, "\n", ReadFilePath);
            }

            return loggingInfo;
        }

        /// <summary>
        /// Actual worker function that starts the worker 
        /// </summary>
        /// <param name="sender">Contains a reference to the controller/object </param>
        /// <param name="e">Contains no event data</param>
        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            // Uploads run only when DataIn was set, in the order I-Flash, D-Flash, E-Flash,
            // EEPROM. Each block is framed by a message before it and a Done after it, both in the
            // UI culture and the invariant culture.
            if (DataIn != null)
            {
                // The counter is a byte, the type SendEcuData takes for the block number; blocks
                // are numbered from 0.
                for (byte i = 0; i < DataIn.IFlashDataCount; i++)
                {
                    ShowMsgBox(string.Format(Resources.UploadIFlashData, i), string.Format(Resources.ResourceManager.GetString("UploadIFlashData", System.Globalization.CultureInfo.InvariantCulture), i), true);
                    byte[] lDataToSend = DataIn.GetIFlashData(i);
                    SendEcuData(MiddleWareProxy.DeviceMode, DataType.IFLASH, i, lDataToSend);
                    ShowMsgBox(Resources.Done, Resources.ResourceManager.GetString("Done", System.Globalization.CultureInfo.InvariantCulture), true);
                }

                for (byte i = 0; i < DataIn.DFlashDataCount; i++)
                {
                    ShowMsgBox(string.Format(Resources.UploadDFlashData, i), string.Format(Resources.ResourceManager.GetString("UploadDFlashData", System.Globalization.CultureInfo.InvariantCulture), i), true);
                    byte[] lDataToSend = DataIn.GetDFlashData(i);
                    SendEcuData(MiddleWareProxy.DeviceMode, DataType.DFLASH, i, lDataToSend);
                    ShowMsgBox(Resources.Done, Resources.ResourceManager.GetString("Done", System.Globalization.CultureInfo.InvariantCulture), true);
                }

                if (DataIn.EFlashData != null)
                {
                    ShowMsgBox(Resources.UploadEFlashData, Resources.ResourceManager.GetString("UploadEFlashData", System.Globalization.CultureInfo.InvariantCulture), true);
                    // E-Flash goes out as the I-Flash block numbered right after the regular ones.
                    // With 3 I-Flash blocks (0 to 2) it is sent as block 3, the slot
                    // DownloadDataFromDevice reads it back from.
                    SendEcuData(MiddleWareProxy.DeviceMode, DataType.IFLASH, (byte)DataIn.IFlashDataCount, DataIn.EFlashData);
                    ShowMsgBox(Resources.Done, Resources.ResourceManager.GetString("Done", System.Globalization.CultureInfo.InvariantCulture), true);
                }

                if (DataIn.EepromData != null)
                {
                    ShowMsgBox(Resources.UploadEEPROMData, Resources.ResourceManager.GetString("UploadEEPROMData", System.Globalization.CultureInfo.InvariantCulture), true);
                    // EEPROM likewise goes out as the D-Flash block after the last one: with 2
                    // D-Flash blocks it becomes D-Flash block 2.
                    SendEcuData(MiddleWareProxy.DeviceMode, DataType.DFLASH, (byte)DataIn.DFlashDataCount, DataIn.EepromData);
                    ShowMsgBox(Resources.Done, Resources.ResourceManager.GetString("Done", System.Globalization.CultureInfo.InvariantCulture), true);
                }
            }

            // The script starts only after every upload above has returned.
            if (withLoader)
                MiddleWareProxy.Interface.ExecuteScriptWithLoader(new ATCustomScript(scriptData), this, HandleUserMessageScript, Protocol, Operation, HandleUserChallengeScript);
            else
                MiddleWareProxy.Interface.ExecuteScript(new ATCustomScript(scriptData), this, HandleUserMessageScript, Protocol, Operation, HandleUserChallengeScript);

            if (getResultAfterScript)
            {
                ShowMsgBox(string.Format(Resources.RetrievingDataFromATDevice), string.Format(Resources.ResourceManager.GetString("RetrievingDataFromATDevice", System.Globalization.CultureInfo.InvariantCulture), Resources.ATDevice), true);
                // Only an operation named exactly "Read Flash" (ordinal, case-sensitive compare)
                // gets the full read, laid out after DataIn; every other operation reads I-Flash
                // block 0 only.
                if (Operation.Equals("Read Flash"))
                {
                    e.Result = DownloadDataFromDevice(DataIn);
                    // A failed block was reported as an error and gives no result: the operation
                    // ends as failed.
                    if (e.Result == null)
                        throw new OperationException(Resources.OperationCompletedWithErrors);
                }
                else
                    e.Result = RetrieveDataFromDevice(MiddleWareProxy.DeviceMode, DataType.IFLASH, (byte)0);
            }

            // Reached only when nothing above threw, so the success message in both cultures is
            // the last progress update.
            UpdateProgress(ProgressType.OPERATION_SUCCESS, OperationSuccessfulMessage, OperationSuccessfulMessageInvariantCulture, true);
        }

        /// <summary>
        /// Reads back the layout of aResultIn into a new EcuData named for the protocol's ECU: all
        /// of its I-Flash and D-Flash blocks, then EEPROM and E-Flash only where its Has flags are
        /// set. The first block that fails stops the read: the error is logged, reported as
        /// OPERATION_ERROR in both cultures, and null is returned, which OnDoWork turns into an
        /// OperationException. Example: 3 I-Flash blocks, 2 D-Flash blocks and EEPROM are read as
        /// I-Flash 0 to 2, D-Flash 0 to 1, then D-Flash 2 as EEPROM.
        /// </summary>
        protected EcuData DownloadDataFromDevice(EcuData aResultIn)
        {
            var lEcuData = new EcuData(Protocol.Ecu.Name);
            // Declared outside the loops so both can use it as the device block number.
            uint lIndex;
            for (lIndex = 0; lIndex < aResultIn.IFlashDataCount; lIndex++)
            {
                try
                {
                    lEcuData.AddIFlashData(MiddleWareProxy.Interface.DownloadData(MiddleWareProxy.DeviceMode, DataType.IFLASH, lIndex, 0, 0));
                }
                catch (InterfaceCommandException ice)
                {
                    // InterfaceCommandException carries a device error code, which goes into both
                    // the log and the user message; the MiddleWareException branch has no code to
                    // report.
                    LOG.Error(ice, string.Format("Error while executing ECU operation. Download of I Flash data element {0} failed. Interface reported error code {1}", lIndex, ice.Code));
                    UpdateProgress(ProgressType.OPERATION_ERROR, "\n" + string.Format(Resources.DownloadIFlashInterfaceError, lIndex, ice.Code), "\n" + string.Format(Resources.ResourceManager.GetString("DownloadIFlashInterfaceError", System.Globalization.CultureInfo.InvariantCulture), lIndex, ice.Code), true);
                    return null;
                }
                catch (MiddleWareException mwe)
                {
                    LOG.Error(mwe, string.Format("Error while executing ECU operation. Download of I Flash data element {0} failed, Interface setup may be invalid.", lIndex));
                    UpdateProgress(ProgressType.OPERATION_ERROR, "\n" + string.Format(Resources.DownloadIFlashMiddlewareError, lIndex), "\n" + string.Format(Resources.ResourceManager.GetString("DownloadIFlashMiddlewareError", System.Globalization.CultureInfo.InvariantCulture), lIndex), true);
                    return null;
                }
            }

            for (lIndex = 0; lIndex < aResultIn.DFlashDataCount; lIndex++)
            {
                try
                {
                    lEcuData.AddDFlashData(MiddleWareProxy.Interface.DownloadData(MiddleWareProxy.DeviceMode, DataType.DFLASH, lIndex, 0, 0));
                }
                catch (InterfaceCommandException ice)
                {
                    LOG.Error(ice, string.Format("Error while executing ECU operation. Download of D Flash data element {0} failed. Interface reported error code {1}", lIndex, ice.Code));
                    UpdateProgress(ProgressType.OPERATION_ERROR, "\n" + string.Format(Resources.DownloadDFlashInterfaceError, lIndex, ice.Code), "\n" + string.Format(Resources.ResourceManager.GetString("DownloadDFlashInterfaceError", System.Globalization.CultureInfo.InvariantCulture), lIndex, ice.Code), true);
                    return null;
                }
                catch (MiddleWareException mwe)
                {
                    LOG.Error(mwe, string.Format("Error while executing ECU operation. Download of D Flash data element {0} failed.", lIndex));
                    UpdateProgress(ProgressType.OPERATION_ERROR, "\n" + string.Format(Resources.DownloadDFlashMiddlewareError, lIndex), "\n" + string.Format(Resources.ResourceManager.GetString("DownloadDFlashMiddlewareError", System.Globalization.CultureInfo.InvariantCulture), lIndex), true);
                    return null;
                }
            }

            if (aResultIn.HasEepromData)
            {
                try
                {
                    // EEPROM sits at the D-Flash index after the last regular block, the slot
                    // OnDoWork uploads it to.
                    lEcuData.EepromData = MiddleWareProxy.Interface.DownloadData(MiddleWareProxy.DeviceMode, DataType.DFLASH, (uint)aResultIn.DFlashDataCount, 0, 0);
                }
                catch (InterfaceCommandException ice)
                {
                    LOG.Error(ice, string.Format("Error while executing ECU operation. Download of EEPROM data failed. Interface reported error code {0}", ice.Code));
                    UpdateProgress(ProgressType.OPERATION_ERROR, "\n" + string.Format(Resources.DownloadEEPROMInterfaceError, ice.Code), "\n" + string.Format(Resources.ResourceManager.GetString("DownloadEEPROMInterfaceError", System.Globalization.CultureInfo.InvariantCulture), ice.Code), true);

                    return null;
                }
                catch (MiddleWareException mwe)
                {
                    LOG.Error(mwe, string.Format("Error while executing ECU operation. Download of EEPROM data failed."));
                    UpdateProgress(ProgressType.OPERATION_ERROR, "\n" + Resources.DownloadEEPROMMiddlewareError, "\n" + Resources.ResourceManager.GetString("DownloadEEPROMMiddlewareError", System.Globalization.CultureInfo.InvariantCulture), true);

                    return null;
                }
            }

            if (aResultIn.HasEFlashData)
            {
                try
                {
                    // E-Flash sits at the I-Flash index after the last regular block.
                    lEcuData.EFlashData = MiddleWareProxy.Interface.DownloadData(MiddleWareProxy.DeviceMode, DataType.IFLASH, (uint)aResultIn.IFlashDataCount, 0, 0);
                }
                catch (InterfaceCommandException ice)
                {
                    LOG.Error(ice, string.Format("Error while executing ECU operation. Download of EFlash data failed. Interface reported error code {0}", ice.Code));
                    UpdateProgress(ProgressType.OPERATION_ERROR, "\n" + string.Format(Resources.DownloadEFlashInterfaceError, ice.Code), "\n" + string.Format(Resources.ResourceManager.GetString("DownloadEFlashInterfaceError", System.Globalization.CultureInfo.InvariantCulture), ice.Code), true);

                    return null;
                }
                catch (MiddleWareException mwe)
                {
                    LOG.Error(mwe, "Error while executing ECU operation. Download of EFlash data failed.");
                    UpdateProgress(ProgressType.OPERATION_ERROR, "\n" + Resources.DownloadEFlashMiddlewareError, "\n" + Resources.ResourceManager.GetString("DownloadEFlashMiddlewareError", System.Globalization.CultureInfo.InvariantCulture), true);

                    return null;
                }
            }
            // Reached only when every requested block was read.
            return lEcuData;
        }
    }
}
