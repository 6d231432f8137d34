/*
 * Runs a tuning-file write in stages and announces each one in a message box and in the log. The
 * stages are server-side conversion, upload of the converted bytes to the device's IFLASH area at
 * offset 0, the protocol's ECU write operation, and a success report worded for a TCU or an ECU.
 * The stages run strictly in order on the worker thread. Any exception stops the sequence before
 * the later messages or the success report appear.
 */
using System;
using System.ComponentModel;
using System.IO;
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
    /// Converts a tuning file on the server, uploads the converted bytes to the device, then runs
    /// the write. eventArgs.Argument is the file as a byte array; without it the file at FilePath
    /// (which the operation panel sets) is read.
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
            // With neither bytes nor a path the job ends with no message and no result.
            byte[] frfFileBytes = eventArgs.Argument as byte[] ?? (string.IsNullOrEmpty(FilePath) ? null : File.ReadAllBytes(FilePath));
            if (frfFileBytes == null)
                return;

            // If the file at FilePath is missing, File.ReadAllBytes has already thrown, so
            // execution reaches this point only with bytes in hand.
            ShowMsgBox(Resources.ConvertingFrf, Resources.ResourceManager.GetString("ConvertingFrf", CultureInfo.InvariantCulture), true);
            AddMsgToLog(ProgressType.LOG, Resources.ResourceManager.GetString("ConvertingFrf", CultureInfo.InvariantCulture));

            byte[] convertedFrf = null;
            try
            {
                // Task.Run with .Result blocks this worker thread until the server conversion
                // finishes, and any failure comes back wrapped in an AggregateException rather
                // than as the original exception.
                convertedFrf = Task.Run(
                    async () =>
                    {
                        return await MiddleWareProxy.ServerMgr.ConvertFrfAsync(frfFileBytes);
                    })
                .Result;
            }
            catch (AggregateException ex)
            {
                // Flattening unwraps nested aggregates, and the throw inside the loop fires on the
                // first inner exception. The caller therefore sees the server's exception type
                // instead of AggregateException, and any further inner exceptions are not
                // rethrown.
                foreach (var e in ex.Flatten().InnerExceptions)
                {
                    throw e;
                }
            }

            // Reached only when the conversion returned without throwing.
            ShowMsgBox(Resources.Done, Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture), true);
            AddMsgToLog(ProgressType.LOG, Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture));

            ShowMsgBox(Resources.UploadingData, Resources.ResourceManager.GetString("UploadingData", CultureInfo.InvariantCulture), true);
            AddMsgToLog(ProgressType.LOG, Resources.ResourceManager.GetString("UploadingData", CultureInfo.InvariantCulture));

            // Offset 0 places the converted image at the start of the IFLASH area, and the upload
            // finishes before the flash step is announced.
            WriteDataBlock(DataType.IFLASH, 0, convertedFrf);

            ShowMsgBox(Resources.Done, Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture), true);
            AddMsgToLog(ProgressType.LOG, Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture));

            ShowMsgBox(Resources.FlashingFrf, Resources.ResourceManager.GetString("FlashingFrf", CultureInfo.InvariantCulture), true);
            AddMsgToLog(ProgressType.LOG, Resources.ResourceManager.GetString("FlashingFrf", CultureInfo.InvariantCulture));

            // The write operation is the only step between the FlashingFrf message and the success
            // report.
            ExecuteEcuOperation();

            ShowMsgBox(string.Format("{0}", Resources.Done), string.Format("{0}", Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture)), true);
            AddMsgToLog(ProgressType.LOG, Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture));

            // Only the wording of the result differs by unit type; both branches report RESULT
            // progress and log the same key they display.
            if (Protocol.Ecu.IsTCU)
            {
                UpdateProgress(ProgressType.RESULT, Resources.TcuSuccessfulWrite, Resources.ResourceManager.GetString("TcuSuccessfulWrite", CultureInfo.InvariantCulture), true);
                AddMsgToLog(ProgressType.RESULT, Resources.ResourceManager.GetString("TcuSuccessfulWrite", CultureInfo.InvariantCulture));
            }
            else
            {
                UpdateProgress(ProgressType.RESULT, Resources.EcuSuccessfulWrite, Resources.ResourceManager.GetString("EcuSuccessfulWrite", CultureInfo.InvariantCulture), true);
                AddMsgToLog(ProgressType.RESULT, Resources.ResourceManager.GetString("EcuSuccessfulWrite", CultureInfo.InvariantCulture));
            }
        }
    }
}
