/*
 * Runs one binary script on the interface device, and can upload ECU memory blocks to it first and
 * read memory back afterwards. A caller builds the worker with the script bytes and flags, and may
 * set DataIn and the success messages before the run. OnExecute runs the steps in a fixed order:
 * upload the I-FLASH, D-FLASH, E-FLASH and EEPROM blocks from DataIn, execute the script,
 * optionally download, and report success. UploadECUData and DownloadECUData forward the
 * interface's transfer percentage while one transfer is running. DownloadEcuData reads back the
 * block layout that DataIn describes and returns null on the first failed block.
 */
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Hardware;
using Britetec.Hardware.BritetecInterface;
using Britetec.Hardware.Exceptions;
using Britetec.Models;
using Britetec.Operations.Master;
using Britetec.Properties;
using NLog;
using System;
using System.ComponentModel;
using System.Windows.Threading;

namespace Britetec.Operations
{
    internal sealed class GenericScriptWorker : AbstractEcuOperationWorker
    {
        #region Properties

        /// <summary>
        /// Raw script bytes from the constructor, wrapped in a new ATCustomScript each time
        /// OnExecute runs it.
        /// </summary>
        private readonly byte[] BinaryToProcess;
        /// <summary>
        /// When true, OnExecute reads memory back after the script and stores it in
        /// DoWorkEventArgs.Result.
        /// </summary>
        private readonly bool DownloadAfterOperation;
        private string _ScriptFilePath;
        private string _ReadFilePath;
        private string _WriteFilePath;
        private EcuData _DataIn;
        private byte[]? _DataInOri;
        private string _OperationSuccessfulMessage;
        private string _OperationSuccessfulMessageInvariantCulture;
        /// <summary>
        /// Chooses ExecuteScriptWithLoader over ExecuteScript in OnExecute; fixed at construction
        /// and exposed read-only through WithLoader.
        /// </summary>
        private readonly bool _WithLoader;

        public string ScriptFilePath
        {
            get => this._ScriptFilePath;
            set => this._ScriptFilePath = value;
        }

        public string ReadFilePath
        {
            get => this._ReadFilePath;
            set => this._ReadFilePath = value;
        }

        public string WriteFilePath
        {
            get => this._WriteFilePath;
            set => this._WriteFilePath = value;
        }

        public EcuData DataIn
        {
            get => this._DataIn;
            set => this._DataIn = value;
        }

        public byte[] DataInOri
        {
            get => this._DataInOri;
            set => this._DataInOri = value;
        }

        public string OperationSuccessfulMessage
        {
            get => this._OperationSuccessfulMessage;
            set => this._OperationSuccessfulMessage = value;
        }

        public string OperationSuccessfulMessageInvariantCulture
        {
            get => this._OperationSuccessfulMessageInvariantCulture;
            set => this._OperationSuccessfulMessageInvariantCulture = value;
        }

        public bool WithLoader => this._WithLoader;

        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        #endregion



        #region Constructor and data transfer

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="operation">Middleware operation.</param>
        /// <param name="scriptToExecute">Script to execute.</param>
        /// <param name="downloadAfterOperation">Download memory after operation</param>
        /// <param name="protocol">Communication protocol.</param>
        /// <param name="withLoader">Flag to indicate whether a LoaderAPI needs to be used</param>
        public GenericScriptWorker(MwProxy proxy, Dispatcher dispatcher, string operation, byte[] scriptToExecute,
            bool downloadAfterOperation, ATProtocol protocol, bool withLoader = false) : base(proxy, dispatcher,
            operation, protocol)
        {
            this.BinaryToProcess = scriptToExecute;
            this.DownloadAfterOperation = downloadAfterOperation;
            this._WithLoader = withLoader;

            // Default success texts: one localized for the current culture and one taken in the
            // invariant culture. Both can be replaced through their setters before the run,
            // because OnExecute reads them only at its end.
            this.OperationSuccessfulMessage = Britetec.Properties.Resources.OperationSuccessful;
            this.OperationSuccessfulMessageInvariantCulture =
                Britetec.Properties.Resources.ResourceManager.GetString(Am.St(495387242), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Passes the transfer percentage straight through to ReportProgress, with no scaling
        /// across blocks.
        /// </summary>
        private void DownloadProgressChanged(int percentage) => this.ReportProgress(percentage);

        /// <summary>
        /// Subscribes to transfer progress only for this one send and unsubscribes in finally. If
        /// the send throws, the handler is still removed, so later transfers never report progress
        /// twice.
        /// </summary>
        private void UploadECUData(DeviceMode mode, DataType type, byte addr, byte[] toUpload)
        {
            this.MiddleWareProxy.Interface.TransferProgressEvent += this.DownloadProgressChanged;
            try
            {
                this.MiddleWareProxy.Interface.SendEcuData(mode, type, addr, toUpload);
            }
            finally
            {
                this.MiddleWareProxy.Interface.TransferProgressEvent -= this.DownloadProgressChanged;
            }
        }

        /// <summary>
        /// Same subscribe and unsubscribe pattern as UploadECUData, but returns the bytes of one
        /// memory slot, chosen by mode, type and index.
        /// </summary>
        private byte[]? DownloadECUData(DeviceMode mode, DataType type, byte index)
        {
            this.MiddleWareProxy.Interface.TransferProgressEvent += this.DownloadProgressChanged;
            try
            {
                return this.MiddleWareProxy.Interface.DownloadData(mode, type, index);
            }
            finally
            {
                this.MiddleWareProxy.Interface.TransferProgressEvent -= this.DownloadProgressChanged;
            }
        }

        #endregion



        #region Operation methods

        /// <summary>
        /// Copies Operation into OperationName as a side effect, then builds the start text from
        /// the operation name.
        /// </summary>
        protected override string GenerateStartMessage(bool waitAck = false)
        {
            this.OperationName = this.Operation;
            return string.Format(Britetec.Properties.Resources.StartingWorkerMessage, Operation);
        }

        /// <summary>
        /// Builds a telemetry text from whichever of the script, write and read paths are set. With
        /// none set it returns an empty string.
        /// </summary>
        protected override string GetTelemetryData(bool simplify = false)
        {
            var telemetryData = String.Empty;
            if (!string.IsNullOrEmpty(ScriptFilePath))
            {
                telemetryData = String.Format(Britetec.Properties.Resources.ScriptFilePath, ScriptFilePath);
                telemetryData += "; ";
            }

            if (!string.IsNullOrEmpty(WriteFilePath))
            {
                if (!string.IsNullOrEmpty(telemetryData))
                {
                    telemetryData += "; ";
                }
                telemetryData += String.Format(Britetec.Properties.Resources.WritingIntoTheEcu, WriteFilePath);
            }

            if (!string.IsNullOrEmpty(ReadFilePath))
            {
                if (!string.IsNullOrEmpty(telemetryData))
                {
                    telemetryData += "; ";
                }
                telemetryData += String.Format(Britetec.Properties.Resources.ReadingFromEcuInto, "; ", ReadFilePath);
            }

            return telemetryData;
        }

        /// <summary>
        /// The order matters: data goes into the device's memory slots before the script runs, so
        /// the script can work on it, and any download happens after the script has changed it.
        /// </summary>
        protected override void OnExecute(object? sender, DoWorkEventArgs e)
        {
            // Data in, if any
            if (this.DataIn != null)
            {
                // Each I-FLASH block i goes to I-FLASH slot i. For example, with two I-FLASH
                // blocks, one D-FLASH block and EEPROM data, the uploads go to I-FLASH 0 and 1,
                // D-FLASH 0, and then the EEPROM to D-FLASH 1.
                for (byte i = 0; i < this.DataIn.IFlashDataCount; i++)
                {
                    // Inform. User
                    OnMessage(String.Format(Britetec.Properties.Resources.UploadIFlashData, i),
                        String.Format(Britetec.Properties.Resources.ResourceManager.GetString(Am.St(495388641), System.Globalization.CultureInfo.InvariantCulture), i), true);

                    // Send data
                    var dataToUpload = this.DataIn.GetIFlashData(i);
                    // All uploads use boot mode. An exception here leaves the remaining blocks
                    // unsent and skips running the script.
                    this.UploadECUData(DeviceMode.BOOT_MODE, DataType.I_FLASH, i, dataToUpload);

                    // Inform user
                    OnMessage(Britetec.Properties.Resources.Done,
                        Britetec.Properties.Resources.ResourceManager.GetString(Am.St(495387819), System.Globalization.CultureInfo.InvariantCulture), true);
                }

                for (byte i = 0; i < this.DataIn.DFlashDataCount; i++)
                {
                    // Inform User
                    OnMessage(String.Format(Britetec.Properties.Resources.UploadDFlashData, i),
                        String.Format(Britetec.Properties.Resources.ResourceManager.GetString(Am.St(495388631), System.Globalization.CultureInfo.InvariantCulture), i), true);

                    // Send data
                    var dataToUpload = this.DataIn.GetDFlashData(i);
                    this.UploadECUData(DeviceMode.BOOT_MODE, DataType.D_FLASH, i, dataToUpload);

                    // Inform user
                    OnMessage(Britetec.Properties.Resources.Done,
                        Britetec.Properties.Resources.ResourceManager.GetString(Am.St(495387819), System.Globalization.CultureInfo.InvariantCulture), true);
                }

                // The E-FLASH block has no type of its own. It is sent as I-FLASH at index
                // IFlashDataCount, the slot just after the last I-FLASH block, which is where
                // DownloadEcuData reads it back.
                if (this.DataIn.EFlashData != null)
                {
                    // Inform user
                    OnMessage(Britetec.Properties.Resources.UploadEFlashData,
                        Britetec.Properties.Resources.ResourceManager.GetString(Am.St(495388621), System.Globalization.CultureInfo.InvariantCulture), true);

                    // Send data
                    this.UploadECUData(DeviceMode.BOOT_MODE, DataType.I_FLASH, (byte)this.DataIn.IFlashDataCount,
                        this.DataIn.EFlashData);

                    // Inform user
                    OnMessage(Britetec.Properties.Resources.Done,
                        Britetec.Properties.Resources.ResourceManager.GetString(Am.St(495387819), System.Globalization.CultureInfo.InvariantCulture), true);
                }

                // The EEPROM block is placed the same way, as D-FLASH at index DFlashDataCount,
                // just after the last D-FLASH block.
                if (this.DataIn.EepromData != null)
                {
                    // Inform User
                    OnMessage(Britetec.Properties.Resources.UploadEEPROMData,
                        Britetec.Properties.Resources.ResourceManager.GetString(Am.St(495388652), System.Globalization.CultureInfo.InvariantCulture), true);

                    // Send data
                    this.UploadECUData(DeviceMode.BOOT_MODE, DataType.D_FLASH, (byte)this.DataIn.DFlashDataCount,
                        this.DataIn.EepromData);

                    // Inform user
                    OnMessage(Britetec.Properties.Resources.Done,
                        Britetec.Properties.Resources.ResourceManager.GetString(Am.St(495387819), System.Globalization.CultureInfo.InvariantCulture), true);
                }
            }

            // Execute operation
            if (this.WithLoader)
            {
                // Hands the worker itself, its feedback and challenge callbacks, the protocol and
                // the operation name to the interface, so the script can interact with the user
                // while it runs.
                this.MiddleWareProxy.Interface.ExecuteScriptWithLoader(new ATCustomScript(BinaryToProcess), this,
                    this.PerformUserFeedback, this.Protocol, this.Operation, this.PerformUserChallenge);
            }
            else
            {
                this.MiddleWareProxy.Interface.ExecuteScript(new ATCustomScript(BinaryToProcess), this,
                    this.PerformUserFeedback, this.Protocol, this.Operation, this.PerformUserChallenge);
            }

            // Result is set only when this flag is true; otherwise DoWorkEventArgs.Result keeps
            // its default.
            if (DownloadAfterOperation)
            {
                OnMessage(
                    String.Format(Britetec.Properties.Resources.RetrievingDataFromATDevice,
                        Britetec.Properties.Resources.RetrievingDataFromATDevice),
                    String.Format(Britetec.Properties.Resources.RetrievingDataFromATDevice,
                        Britetec.Properties.Resources.ResourceManager.GetString(Am.St(495391926), System.Globalization.CultureInfo.InvariantCulture)), true);

                // Only an operation whose name equals this fixed string gets the structured,
                // block-by-block readback. Every other operation gets the single raw slot read
                // below.
                if (this.Operation.Equals(Am.St(495387807)))
                {
                    // The readback uses the block counts of the same DataIn that was uploaded, so
                    // the layout read back mirrors the layout sent.
                    e.Result = DownloadEcuData(DataIn);
                    // A failed block was reported as an error and gives no result: the operation
                    // ends as failed.
                    if (e.Result == null)
                    {
                        throw new OperationException(Britetec.Properties.Resources.OperationCompletedWithErrors);
                    }
                }
                else
                {
                    // Reads I-FLASH slot 0 only, as raw bytes. Result is a byte array here, not an
                    // EcuData.
                    e.Result = DownloadECUData(DeviceMode.BOOT_MODE, DataType.I_FLASH, 0);
                }
            }

            // Reached only when nothing above has thrown.
            this.OnProgressChanged(ProgressType.INFO, this.OperationSuccessfulMessage,
                this.OperationSuccessfulMessageInvariantCulture, true);
        }

        /// <summary>
        /// Reads every block that dataIn describes into a new EcuData, in this order: I-FLASH,
        /// D-FLASH, EEPROM, then E-FLASH. The first interface or middleware failure is logged and
        /// reported as an error line, and the method returns null. Any other exception type
        /// propagates to the caller.
        /// </summary>
        protected EcuData DownloadEcuData(EcuData dataIn)
        {
            uint i; // uint instead of byte to prevent an infinite loop
            var eData = new EcuData();

            // Block i of each type comes from slot i of that type, in boot mode. Returning early
            // on a failure leaves the partly filled eData unused.
            for (i = 0; i < dataIn.IFlashDataCount; i++)
            {
                try
                {
                    eData.AddIFlashData(
                        this.MiddleWareProxy.Interface.DownloadData(DeviceMode.BOOT_MODE, DataType.I_FLASH, i), -1);
                }
                catch (InterfaceCommandException ice)
                {
                    // The interface failure carries a code, which goes into both the log and the
                    // user message. The middleware branch below has no code to report.
                    Logger.Error(ice,
                        $"Error while downloading the I-FLASH block #{i}. \n\nException thrown: [{ice.Code}]");
                    this.OnProgressChanged(ProgressType.ERROR,
                        Environment.NewLine + String.Format(Britetec.Properties.Resources.DownloadIFlashInterfaceError, i, ice.Code),
                        Environment.NewLine + String.Format(Britetec.Properties.Resources.ResourceManager.GetString(Am.St(495392730), System.Globalization.CultureInfo.InvariantCulture), i, ice.Code),
                        true);
                    return null;
                }
                catch (MiddleWareException mwe)
                {
                    Logger.Error(mwe, $"Error while downloading the I-FLASH block #{i}.");
                    this.OnProgressChanged(ProgressType.ERROR,
                        Environment.NewLine + String.Format(Britetec.Properties.Resources.DownloadIFlashMiddlewareError, i),
                        Environment.NewLine + String.Format(Britetec.Properties.Resources.ResourceManager.GetString(Am.St(495392766), System.Globalization.CultureInfo.InvariantCulture), i),
                        true);
                    return null;
                }
            }

            // Same loop as for I-FLASH, over the D-FLASH slots.
            for (i = 0; i < dataIn.DFlashDataCount; i++)
            {
                try
                {
                    eData.AddDFlashData(
                        this.MiddleWareProxy.Interface.DownloadData(DeviceMode.BOOT_MODE, DataType.D_FLASH, i), -1);
                }
                catch (InterfaceCommandException ice)
                {
                    Logger.Error(ice,
                        $"Error while downloading the D-FLASH block #{i}. \n\nException thrown: [{ice.Code}]");
                    this.OnProgressChanged(ProgressType.ERROR,
                        Environment.NewLine + String.Format(Britetec.Properties.Resources.DownloadDFlashInterfaceError, i, ice.Code),
                        Environment.NewLine + String.Format(Britetec.Properties.Resources.ResourceManager.GetString(Am.St(495392704), System.Globalization.CultureInfo.InvariantCulture), i, ice.Code),
                        true);
                    return null;
                }
                catch (MiddleWareException mwe)
                {
                    Logger.Error(mwe, $"Error while downloading the D-FLASH block #{i}.");
                    this.OnProgressChanged(ProgressType.ERROR,
                        Environment.NewLine + String.Format(Britetec.Properties.Resources.DownloadDFlashMiddlewareError, i),
                        Environment.NewLine + String.Format(Britetec.Properties.Resources.ResourceManager.GetString(Am.St(495392517), System.Globalization.CultureInfo.InvariantCulture), i),
                        true);
                    return null;
                }
            }

            // Presence is tested through HasEepromData here, while the upload in OnExecute tests
            // EepromData against null.
            if (dataIn.HasEepromData)
            {
                try
                {
                    // Reads the EEPROM from D-FLASH slot DFlashDataCount, the position OnExecute
                    // uploads it to. With 3 D-FLASH blocks, that is slot 3.
                    eData.EepromData = this.MiddleWareProxy.Interface.DownloadData(DeviceMode.BOOT_MODE,
                        DataType.D_FLASH, (uint)dataIn.DFlashDataCount);
                }
                catch (InterfaceCommandException ice)
                {
                    Logger.Error(ice,
                        $"Error while downloading the EEPROM block. \n\nException thrown: [{ice.Code}]");
                    this.OnProgressChanged(ProgressType.ERROR,
                        Environment.NewLine + String.Format(Britetec.Properties.Resources.DownloadEEPROMInterfaceError, ice.Code),
                        Environment.NewLine + String.Format(Britetec.Properties.Resources.ResourceManager.GetString(Am.St(495392481), System.Globalization.CultureInfo.InvariantCulture), ice.Code), true);
                    return null;
                }
                catch (MiddleWareException mw)
                {
                    Logger.Error(mw, $"Error while downloading the EEPROM block.");
                    this.OnProgressChanged(ProgressType.ERROR,
                        Environment.NewLine + Britetec.Properties.Resources.DownloadEEPROMMiddlewareError,
                        Environment.NewLine + Britetec.Properties.Resources.ResourceManager.GetString(Am.St(495392579), System.Globalization.CultureInfo.InvariantCulture), true);
                    return null;
                }
            }

            // The E-FLASH block is read last, after the EEPROM, although OnExecute uploads it
            // before the EEPROM.
            if (dataIn.HasEFlashData)
            {
                try
                {
                    // Reads E-FLASH from I-FLASH slot IFlashDataCount, the slot just after the
                    // last I-FLASH block.
                    eData.EFlashData = this.MiddleWareProxy.Interface.DownloadData(DeviceMode.BOOT_MODE,
                        DataType.I_FLASH, (uint)dataIn.IFlashDataCount);
                }
                catch (InterfaceCommandException ice)
                {
                    Logger.Error(ice,
                        $"Error while downloading the E-FLASH block. \n\nException thrown: [{ice.Code}]");
                    this.OnProgressChanged(ProgressType.ERROR,
                        Environment.NewLine + String.Format(Britetec.Properties.Resources.DownloadEFlashInterfaceError, ice.Code),
                        Environment.NewLine + String.Format(Britetec.Properties.Resources.ResourceManager.GetString(Am.St(495392551), System.Globalization.CultureInfo.InvariantCulture), ice.Code),
                        true);
                    return null;
                }
                catch (MiddleWareException mw)
                {
                    Logger.Error(mw, $"Error while downloading the E-FLASH block.");
                    this.OnProgressChanged(ProgressType.ERROR,
                        Environment.NewLine + Britetec.Properties.Resources.DownloadEFlashMiddlewareError,
                        Environment.NewLine + Britetec.Properties.Resources.ResourceManager.GetString(Am.St(495392569), System.Globalization.CultureInfo.InvariantCulture), true);
                    return null;
                }
            }

            // Reached only when every requested block downloaded; a null return never means
            // success.
            return eData;
        }

        #endregion
    }
}
