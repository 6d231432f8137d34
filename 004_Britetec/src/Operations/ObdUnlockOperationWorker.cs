using System.ComponentModel;
using System.Globalization;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Properties;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Operations
{
    /// <summary>
    /// Added (the operation panel's OBD unlock patch calls it): runs the ECU's "obd_unlock"
    /// operation, which reads the ECU and writes the unlock patch, then downloads what the device
    /// read before patching (the areas of the layout from the server). That data is the worker's
    /// result and is kept as a backup, since the patch changes the ECU.
    /// </summary>
    public sealed class ObdUnlockOperationWorker : AbstractReadOperationWorker
    {
        private readonly ATEcuLayout ecuLayout;
        private readonly AbstractOperations operations;

        public ObdUnlockOperationWorker(MwProxy middleWareProxy, Dispatcher dispatcher, ATProtocol protocol, ATEcuLayout ecuLayout, AbstractOperations operations)
            : base(middleWareProxy, dispatcher, "obd_unlock", protocol)
        {
            this.ecuLayout = ecuLayout;
            this.operations = operations;
        }

        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            ShowMsgBox(Resources.ObdUnlockPatch, Resources.ResourceManager.GetString("ObdUnlockPatch", CultureInfo.InvariantCulture), true);
            AddMsgToLog(ProgressType.LOG, Resources.ResourceManager.GetString("ObdUnlockPatch", CultureInfo.InvariantCulture));
            ExecuteEcuOperation();

            // A failed download has already reported its error and leaves the result unset.
            var ecuData = RetrieveLayoutData(ecuLayout, e);
            if (ecuData == null)
            {
                return;
            }
            KeepBackup(operations, ecuLayout, ecuData);

            UpdateProgress(ProgressType.RESULT, Resources.ObdUnlockSuccessful, Resources.ResourceManager.GetString("ObdUnlockSuccessful", CultureInfo.InvariantCulture), true);
            AddMsgToLog(ProgressType.RESULT, Resources.ResourceManager.GetString("ObdUnlockSuccessful", CultureInfo.InvariantCulture));
        }
    }
}
