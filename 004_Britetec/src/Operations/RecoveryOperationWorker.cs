using System.ComponentModel;
using System.Globalization;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Properties;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Operations
{
    /// <summary>
    /// Added (the operation panel's write of a backup calls it): sends every area of a backup to
    /// the device in the way the device mode's operations send data, then runs the ECU's recovery
    /// operation, which flashes it back.
    /// </summary>
    public sealed class RecoveryOperationWorker : AbstractWriteOperationWorker
    {
        /// <summary>
        /// The argument of RunWorkerAsync: the backup's data, and whether the recovery may skip
        /// reading the ECU first (the GM backups).
        /// </summary>
        public sealed class RecoveryArgs
        {
            public EcuData EcuData { get; set; }

            public bool SkipRead { get; set; }
        }

        private readonly ATEcuLayout ecuLayout;
        private readonly AbstractOperations operations;
        private RecoveryArgs lastArgs;

        public RecoveryOperationWorker(MwProxy middleWareProxy, Dispatcher dispatcher, ATProtocol protocol, ATEcuLayout ecuLayout, AbstractOperations operations)
            : base(middleWareProxy, dispatcher, "recovery", protocol)
        {
            this.ecuLayout = ecuLayout;
            this.operations = operations;
        }

        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            // A redo from the main window passes the panel's data instead: the arguments of the
            // first run are used again.
            var args = e.Argument as RecoveryArgs ?? lastArgs;
            lastArgs = args;
            if (args?.EcuData == null)
            {
                return;
            }
            EcuData data = args.EcuData;
            AddParameter("skipRead", args.SkipRead ? 1 : 0);

            ShowMsgBox(Resources.UploadingData, Resources.ResourceManager.GetString("UploadingData", CultureInfo.InvariantCulture), true);
            AddMsgToLog(ProgressType.LOG, Resources.ResourceManager.GetString("UploadingData", CultureInfo.InvariantCulture));

            MiddleWareProxy.Interface.TransferProgressEvent += UpdateProgress;
            try
            {
                for (int i = 0; i < data.IFlashDataCount; i++)
                {
                    operations.WriteDataBlock(DataType.IFLASH, (byte)i, data.GetIFlashData(i));
                }
                for (int i = 0; i < data.DFlashDataCount; i++)
                {
                    operations.WriteDataBlock(DataType.DFLASH, (byte)i, data.GetDFlashData(i));
                }
                // EEPROM and E-Flash go where a read finds them: after the D-Flash and I-Flash blocks.
                if (data.HasEepromData && ecuLayout.EepromSize > 0)
                {
                    operations.WriteDataBlock(DataType.EEPROM, (byte)ecuLayout.DFlashCount, data.EepromData);
                }
                if (data.HasEFlashData && ecuLayout.EFlashSize > 0)
                {
                    operations.WriteDataBlock(DataType.EFLASH, (byte)ecuLayout.IFlashCount, data.EFlashData);
                }
            }
            finally
            {
                MiddleWareProxy.Interface.TransferProgressEvent -= UpdateProgress;
            }

            ShowMsgBox(Resources.Done, Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture), true);
            AddMsgToLog(ProgressType.LOG, Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture));
            ReportProgress(100);

            ShowMsgBox(Resources.FlashingEcu, Resources.ResourceManager.GetString("FlashingEcu", CultureInfo.InvariantCulture), true);
            AddMsgToLog(ProgressType.LOG, Resources.ResourceManager.GetString("FlashingEcu", CultureInfo.InvariantCulture));
            ReportProgress(0);
            ExecuteEcuOperation();

            string success = Protocol.Ecu.IsTCU ? "TcuSuccessfulWrite" : "EcuSuccessfulWrite";
            UpdateProgress(ProgressType.RESULT, Resources.ResourceManager.GetString(success), Resources.ResourceManager.GetString(success, CultureInfo.InvariantCulture), true);
            AddMsgToLog(ProgressType.RESULT, Resources.ResourceManager.GetString(success, CultureInfo.InvariantCulture));
        }
    }
}
