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
    /// Added (the operation panel's read calls it): runs the ECU's read operation, then downloads
    /// every area of the layout from the device; the data is the worker's result. When the
    /// layout or the method asks for a backup, the data is also kept as a backup file.
    /// </summary>
    public sealed class ReadOperationWorker : AbstractReadOperationWorker
    {
        private readonly ATEcuLayout ecuLayout;
        private readonly AbstractOperations operations;

        public ReadOperationWorker(MwProxy middleWareProxy, Dispatcher dispatcher, ATProtocol protocol, ATEcuLayout ecuLayout, AbstractOperations operations)
            : base(middleWareProxy, dispatcher, "read", protocol)
        {
            this.ecuLayout = ecuLayout;
            this.operations = operations;
        }

        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            ExecuteEcuOperation();

            // A failed download has already reported its error and leaves the result unset.
            var ecuData = RetrieveLayoutData(ecuLayout, e);
            if (ecuData == null)
            {
                return;
            }

            if (ecuLayout.CreateBackup || Protocol.Method.CreateBackup)
            {
                KeepBackup(operations, ecuLayout, ecuData);
            }

            string success = Protocol.Ecu.IsTCU ? "TcuSuccessfulRead" : "EcuSuccessfulRead";
            UpdateProgress(ProgressType.RESULT, Resources.ResourceManager.GetString(success), Resources.ResourceManager.GetString(success, CultureInfo.InvariantCulture), true);
            AddMsgToLog(ProgressType.RESULT, Resources.ResourceManager.GetString(success, CultureInfo.InvariantCulture));
        }
    }
}
