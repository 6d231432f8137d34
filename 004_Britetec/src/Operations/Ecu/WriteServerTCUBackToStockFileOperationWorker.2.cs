/*
 * Writes a file to one named block of the controller through the Write_Server operation and
 * reports success on progress and in the log. OnDoWork passes the file path and the lowercased
 * block name as operation parameters, runs the operation, then shows a Done message box and posts
 * a success result whose text depends on whether the protocol's ECU is a TCU.
 * GetDefaultFileTemplate builds the "writing into" text from the block name, either localized or
 * culture-invariant. Both methods read blockName, so a null block given to the constructor affects
 * both.
 */
using NLog;
using System;
using System.ComponentModel;
using System.Globalization;
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Hardware;
using Britetec.Models;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Operations.Ecu
{
    sealed class WriteServerTCUBackToStockFileOperationWorker : AbstractWriteOperationWorker
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Sent unchanged as the "file" parameter.
        /// </summary>
        private readonly string filePath;
        private readonly string blockName;
        

        public WriteServerTCUBackToStockFileOperationWorker(MwProxy mwProxy, System.Windows.Threading.Dispatcher dispatcher, ATProtocol protocol, string filePath, string block)
            : base(mwProxy, dispatcher, ATOperation.Write_Server, protocol)
        {
            this.filePath = filePath;

            // If block is null, the name stays null; this is only logged, and OnDoWork's ToLower
            // then throws.
            if (block != null)
            {
                blockName = block;
            }
            else
            {
                Log.Error("Block name could not be determined.");
            }
        }

        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            AddParameter("file", filePath);
            // Lowercasing with the invariant culture keeps the parameter the same on machines with
            // different regional settings.
            AddParameter("block", blockName.ToLower(System.Globalization.CultureInfo.InvariantCulture));
            // Success entries are added only after the operation returns; a failing write skips all of
            // them.
            ExecuteEcuOperation();

            // The message box gets the localized Done text and the invariant Done text, each used
            // as the format string.
            ShowMsgBox(
                string.Format(Properties.Resources.Done, Properties.Resources.Done),
                string.Format(Properties.Resources.Done, Properties.Resources.ResourceManager.GetString("Done", System.Globalization.CultureInfo.InvariantCulture)), true);

            this.AddMsgToLog(
                ProgressType.LOG,
                Properties.Resources.ResourceManager.GetString("Done", System.Globalization.CultureInfo.InvariantCulture));

            // The TCU branch logs its invariant text with AddMsgToLog; the other branch sends it
            // through a two-argument UpdateProgress instead.
            if (Protocol.Ecu.IsTCU)
            {
                this.UpdateProgress(
                    ProgressType.RESULT,
                    Properties.Resources.TcuSuccessfulWrite,
                    Properties.Resources.ResourceManager.GetString("TcuSuccessfulWrite", System.Globalization.CultureInfo.InvariantCulture),
                    true);

                
                this.AddMsgToLog(
                    ProgressType.RESULT, 
                    Properties.Resources.ResourceManager.GetString("TcuSuccessfulWrite", System.Globalization.CultureInfo.InvariantCulture));
            }
            else
            {
                this.UpdateProgress(
                    ProgressType.RESULT,
                    Properties.Resources.EcuSuccessfulWrite,
                    Properties.Resources.ResourceManager.GetString("EcuSuccessfulWrite", System.Globalization.CultureInfo.InvariantCulture),
                    true);

                
                this.UpdateProgress(
                    ProgressType.RESULT,
                    Properties.Resources.ResourceManager.GetString("EcuSuccessfulWrite", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Returns the invariant form when isInvariant is true, otherwise the localized one; both
        /// insert blockName as the first format argument.
        /// </summary>
        protected override string GetDefaultFileTemplate(bool isInvariant = false)
        {
            if (isInvariant)
            {
                return string.Format(Properties.Resources.ResourceManager.GetString("WritingIntoTheEcu", System.Globalization.CultureInfo.InvariantCulture), blockName);
            }
            return string.Format(Properties.Resources.WritingIntoTheEcu, blockName);
        }
    }
}
