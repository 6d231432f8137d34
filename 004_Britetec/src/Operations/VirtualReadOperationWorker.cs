/*
 * Runs the protocol's ECU operation, then, if the layout declares a maps area, downloads only the
 * maps and returns them as the worker's result. Each stage shows a message box with localized text
 * and writes the invariant-culture text of the same resource key to the log. If the maps size is
 * zero or the download returns null, the job ends with no result and no success report.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows.Threading;
using Britetec.Models;
using Britetec.Properties;
using Britetec.Hardware;
using Britetec.Hardware.Models;
using Britetec.Controllers;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Operations
{
    internal sealed class VirtualReadOperationWorker : AbstractReadOperationWorker
    {
        private ATEcuLayout _ecuLayout;

        // C'tors
        public VirtualReadOperationWorker(MwProxy middleWareProxy, Dispatcher dispatcher, ATProtocol protocol, ATEcuLayout ecuLayout)
           : base(middleWareProxy, dispatcher, "VirtualReadOperationWorker", protocol)
        {
            _ecuLayout = ecuLayout;
        }

        protected override void OnDoWork(object sender, DoWorkEventArgs eventArgs)
        {
            // The ECU operation runs first and unconditionally, so it happens even when there are
            // no maps to fetch.
            ExecuteEcuOperation();

            if (_ecuLayout.MapsFileSize > 0)
            {
                ShowMsgBox(
                       string.Format("{0}", Resources.RetrievingDataFromATDevice),
                       string.Format("{0}", Resources.ResourceManager.GetString("Maps", CultureInfo.InvariantCulture)), true);

                AddMsgToLog(ProgressType.LOG, Resources.ResourceManager.GetString("Maps", CultureInfo.InvariantCulture));

                var ecuData = DownloadMapsOnly(_ecuLayout, MiddleWareProxy.DeviceMode);
                // Casting to object makes this a plain reference null test that no overloaded
                // equality operator on the returned type can change.
                if ((object)ecuData != null)
                {
                    ShowMsgBox(string.Format("{0}", Resources.Done), string.Format("{0}", Resources.ResourceManager.GetString("Success", CultureInfo.InvariantCulture)), true);
                    AddMsgToLog(ProgressType.LOG, Resources.ResourceManager.GetString("Success", CultureInfo.InvariantCulture));
                    eventArgs.Result = ecuData;

                    // Only the wording of the final report differs: a TCU gets the TCU read text,
                    // and anything else gets the ECU read text.
                    if (Protocol.Ecu.IsTCU)
                    {
                        UpdateProgress(ProgressType.RESULT, Resources.TcuSuccessfulRead, Resources.ResourceManager.GetString("TcuSuccessfulRead", CultureInfo.InvariantCulture), true);
                        AddMsgToLog(ProgressType.RESULT, Resources.ResourceManager.GetString("TcuSuccessfulRead", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        UpdateProgress(ProgressType.RESULT, Resources.EcuSuccessfulRead, Resources.ResourceManager.GetString("EcuSuccessfulRead", CultureInfo.InvariantCulture), true);
                        AddMsgToLog(ProgressType.RESULT, Resources.ResourceManager.GetString("EcuSuccessfulRead", CultureInfo.InvariantCulture));
                    }
                }
            }
        }
    }
}
