/*
 * Flashes the original file back to the ECU without reading any worker argument. The worker
 * announces the step, runs the ECU operation under the Write_Origin operation chosen in its
 * constructor, and then reports a success message that is specific to a TCU or to an engine ECU.
 * No parameters are added before the operation runs, unlike the server-file workers.
 */
using Britetec.Controllers;
using static Britetec.Hardware.BritetecInterface;
using Britetec.Models;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Threading;

namespace Britetec.Operations
{
    public sealed class WriteOriginalOperationWorker : AbstractWriteOperationWorker
    {
        /// <summary>
        /// Takes no data of its own. The operation kind passed to the base decides what
        /// ExecuteEcuOperation writes.
        /// </summary>
        public WriteOriginalOperationWorker(MwProxy mwProxy, Dispatcher dispatcher, ATProtocol protocol)
            : base(mwProxy, dispatcher, ATOperation.Write_Origin, protocol)
        {
        }

        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            ShowMsgBox(Properties.Resources.FlashingOriginalFile, Properties.Resources.ResourceManager.GetString("FlashingOriginalFile", CultureInfo.InvariantCulture), true);
            AddMsgToLog(ProgressType.LOG, Properties.Resources.ResourceManager.GetString("FlashingOriginalFile", CultureInfo.InvariantCulture));

            // Runs synchronously on the worker thread. The success messages below are only reached
            // if it returns without throwing.
            ExecuteEcuOperation();

            // Done
            ShowMsgBox(string.Format(CultureInfo.InvariantCulture, Properties.Resources.ResourceManager.GetString("InMildBrackets", CultureInfo.InvariantCulture), Properties.Resources.Done), string.Format(CultureInfo.InvariantCulture, Properties.Resources.ResourceManager.GetString("InMildBrackets", CultureInfo.InvariantCulture), Properties.Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture)), true);
            AddMsgToLog(ProgressType.LOG, Properties.Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture));
            // Same TCU/ECU choice of result text as the other write workers.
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
