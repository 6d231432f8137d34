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
    /// <summary>
    /// Reads map data through a virtual device for the given controller layout.
    /// </summary>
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
            PingDevice();

            // With a maps size of zero or less nothing is read, eventArgs.Result stays unset and
            // no completion is reported.
            if (_ecuLayout.MapsFileSize > 0)
            {
                InvokeUserInformation(
                       string.Format("{0}", Resources.RetrievingDataFromATDevice),
                       string.Format("{0}", Resources.ResourceManager.GetString("Maps", CultureInfo.InvariantCulture)), true);

                ReportProgress(ProgressType.Information, Resources.ResourceManager.GetString("Maps", CultureInfo.InvariantCulture));

                var ecuData = TunerCatMetaDataRead(_ecuLayout, MiddleWareProxy.DeviceMode);
                // The cast to object makes this a plain reference check, bypassing any == overload
                // on the result type. A null result leaves eventArgs.Result unset with no success
                // or completion report.
                if ((object)ecuData != null)
                {
                    InvokeUserInformation(string.Format("{0}", Resources.Done), string.Format("{0}", Resources.ResourceManager.GetString("Success", CultureInfo.InvariantCulture)), true);
                    ReportProgress(ProgressType.Information, Resources.ResourceManager.GetString("Success", CultureInfo.InvariantCulture));
                    eventArgs.Result = ecuData;

                    // IsTCU selects the TCU completion message; every other controller gets the
                    // ECU one.
                    if (Protocol.Ecu.IsTCU)
                    {
                        ReportProgress(ProgressType.OperationComplete, Resources.TcuSuccessfulRead, Resources.ResourceManager.GetString("TcuSuccessfulRead", CultureInfo.InvariantCulture), true);
                        ReportProgress(ProgressType.OperationComplete, Resources.ResourceManager.GetString("TcuSuccessfulRead", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        ReportProgress(ProgressType.OperationComplete, Resources.EcuSuccessfulRead, Resources.ResourceManager.GetString("EcuSuccessfulRead", CultureInfo.InvariantCulture), true);
                        ReportProgress(ProgressType.OperationComplete, Resources.ResourceManager.GetString("EcuSuccessfulRead", CultureInfo.InvariantCulture));
                    }
                }
            }
        }
    }
}
