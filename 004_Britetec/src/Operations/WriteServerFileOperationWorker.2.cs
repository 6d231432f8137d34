/*
 * Asks the ECU operation to write a file chosen by its hash. The worker stores a vehicle value and
 * a file hash, sends them as the "type" and "file" parameters, and runs the Write_Server
 * operation. It then reports a success message specific to a TCU or to an engine ECU.
 * GetDefaultFileTemplate labels the progress with the hash as it was given.
 */
using Britetec.Controllers;
using static Britetec.Hardware.BritetecInterface;
using Britetec.Models;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Threading;

namespace Britetec.Operations
{
    public sealed class WriteServerFileOperationWorker : AbstractWriteOperationWorker
    {
        private readonly string vin;
        /// <summary>
        /// Identifies the file for the operation. It must be non-null, because OnDoWork lowercases
        /// it.
        /// </summary>
        private readonly string md5;

        public WriteServerFileOperationWorker(MwProxy mwProxy, Dispatcher dispatcher, ATProtocol protocol, string vin, string md5)
            : base(mwProxy, dispatcher, ATOperation.Write_Server, protocol)
        {
            this.vin = vin;
            this.md5 = md5;
        }

        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            // Both parameters must be in place before ExecuteEcuOperation runs. The hash is
            // lowercased with invariant culture, so "A1B2" is sent as "a1b2", while vin goes out
            // unchanged under the key "type".
            AddParameter("type", vin);
            AddParameter("file", md5.ToLower(CultureInfo.InvariantCulture));

            ExecuteEcuOperation();

            // Done
            ShowMsgBox(string.Format(CultureInfo.InvariantCulture, Properties.Resources.ResourceManager.GetString("InMildBrackets", CultureInfo.InvariantCulture), Properties.Resources.Done), string.Format(CultureInfo.InvariantCulture, Properties.Resources.ResourceManager.GetString("InMildBrackets", CultureInfo.InvariantCulture), Properties.Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture)), true);
            AddMsgToLog(ProgressType.LOG, Properties.Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture));
            // The result text depends on whether the protocol's target is a TCU.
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

        /// <summary>
        /// Inserts the unlowered hash into the WritingIntoTheEcu text. The invariant resource is
        /// used when detailed is true, and the current culture otherwise.
        /// </summary>
        protected override string GetDefaultFileTemplate(bool detailed = false)
        {
            if (detailed)
            {
                return string.Format(Properties.Resources.ResourceManager.GetString("WritingIntoTheEcu", CultureInfo.InvariantCulture), md5);
            }
            else
            {
                return string.Format(Properties.Resources.WritingIntoTheEcu, md5);
            }
        }
    }


}
