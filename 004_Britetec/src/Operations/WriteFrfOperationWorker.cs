using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Threading;
using Britetec.Hardware;
using Britetec.Models;
using Britetec.Properties;
using Britetec.Controllers;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Operations
{
    /// <summary>
    /// Converts a tuning file on the server, uploads the converted bytes to the device, then pings
    /// it. eventArgs.Argument must be the file as a byte array.
    /// </summary>
    public sealed class WriteFrfOperationWorker : AbstractWriteOperationWorker
    {
        // C'tors
        public WriteFrfOperationWorker(MwProxy middleWareProxy, Dispatcher dispatcher, ATProtocol protocol)
           : base(middleWareProxy, dispatcher, "WriteFrfOperationWorker", protocol)
        {
        }

        // Event Handlers
        protected override void OnDoWork(object sender, DoWorkEventArgs eventArgs)
        {
            // Any other argument, null included, ends the job with no message and no result.
            if (!(eventArgs.Argument is byte[] frfFileBytes))
                return;

            InvokeUserInformation(Resources.ConvertingFrf, Resources.ResourceManager.GetString("ConvertingFrf", CultureInfo.InvariantCulture), true);
            ReportProgress(ProgressType.Information, Resources.ResourceManager.GetString("ConvertingFrf", CultureInfo.InvariantCulture));

            byte[] convertedFrf = null;
            try
            {
                // .Result blocks this worker thread until the server conversion finishes. Failures
                // arrive wrapped in an AggregateException.
                convertedFrf = Task.Run(
                    async () =>
                    {
                        return await MiddleWareProxy.ServerMgr.ConvertFrfAsync(frfFileBytes);
                    })
                .Result;
            }
            catch (AggregateException ex)
            {
                // Rethrows the first flattened inner exception, so the caller sees the underlying
                // error type rather than AggregateException; a second inner exception is never
                // reached.
                foreach (var e in ex.Flatten().InnerExceptions)
                {
                    throw e;
                }
            }

            InvokeUserInformation(Resources.Done, Resources.ResourceManager.GetString("Success", CultureInfo.InvariantCulture), true);
            ReportProgress(ProgressType.Information, Resources.ResourceManager.GetString("Success", CultureInfo.InvariantCulture));

            InvokeUserInformation(Resources.UploadingData, Resources.ResourceManager.GetString("UploadingData", CultureInfo.InvariantCulture), true);
            ReportProgress(ProgressType.Information, Resources.ResourceManager.GetString("UploadingData", CultureInfo.InvariantCulture));

            // Uploads the server's converted bytes, not the original file, at offset 0.
            TransferData(DeviceMode.GotoProduction, DataType.Frf, 0, convertedFrf);

            InvokeUserInformation(Resources.Done, Resources.ResourceManager.GetString("Success", CultureInfo.InvariantCulture), true);
            ReportProgress(ProgressType.Information, Resources.ResourceManager.GetString("Success", CultureInfo.InvariantCulture));

            InvokeUserInformation(Resources.FlashingFrf, Resources.ResourceManager.GetString("FlashingFrf", CultureInfo.InvariantCulture), true);
            ReportProgress(ProgressType.Information, Resources.ResourceManager.GetString("FlashingFrf", CultureInfo.InvariantCulture));

            // The ping is the only step between the FlashingFrf message and the success report.
            PingDevice();

            InvokeUserInformation(string.Format("{0}", Resources.Done), string.Format("{0}", Resources.ResourceManager.GetString("Success", CultureInfo.InvariantCulture)), true);
            ReportProgress(ProgressType.Information, Resources.ResourceManager.GetString("Success", CultureInfo.InvariantCulture));

            if (Protocol.Ecu.IsTCU)
            {
                ReportProgress(ProgressType.OperationComplete, Resources.TcuSuccessfulWrite, Resources.ResourceManager.GetString("TcuSuccessfulWrite", CultureInfo.InvariantCulture), true);
                ReportProgress(ProgressType.OperationComplete, Resources.ResourceManager.GetString("TcuSuccessfulWrite", CultureInfo.InvariantCulture));
            }
            else
            {
                ReportProgress(ProgressType.OperationComplete, Resources.EcuSuccessfulWrite, Resources.ResourceManager.GetString("EcuSuccessfulWrite", CultureInfo.InvariantCulture), true);
                ReportProgress(ProgressType.OperationComplete, Resources.ResourceManager.GetString("EcuSuccessfulWrite", CultureInfo.InvariantCulture));
            }
        }
    }
}
