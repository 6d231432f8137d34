/*
 * Asks the ECU operation to write a stock file chosen by a server status. The constructor keeps
 * the vehicle value and splits a three-entry status array into file type, table and row. OnDoWork
 * sends all four values as named parameters before it runs the Write_Server operation, and then
 * reports success. GetDefaultFileTemplate builds the progress label from the same three status
 * values joined with underscores.
 */
using Britetec.Controllers;
using static Britetec.Hardware.BritetecInterface;
using Britetec.Models;
using NLog;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Threading;

namespace Britetec.Operations
{
    internal sealed class WriteServerECUBackToStockFileOperationWorker : AbstractWriteOperationWorker
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds the constructor's vin argument and is sent under the parameter key "type".
        /// </summary>
        private readonly string type;

        /// <summary>
        /// Set only from a three-entry status array, and null otherwise.
        /// </summary>
        private readonly string ftype, table,row;

        public WriteServerECUBackToStockFileOperationWorker(MwProxy mwProxy, Dispatcher dispatcher, ATProtocol protocol, string vin, string[] ecuStatus)
            : base(mwProxy, dispatcher, ATOperation.Write_Server, protocol)
        {
            this.type = vin;

            // Any other length, including null, only logs an error. The fields then stay null, and
            // the ToLower calls in OnDoWork would throw on them.
            if (ecuStatus != null && ecuStatus.Length == 3)
            {
                ftype = ecuStatus[0];
                table = ecuStatus[1];
                row = ecuStatus[2];
            }
            else
            {
                logger.Error("Exception_ServerStatus");
            }
        }

        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            // Parameters must be added before ExecuteEcuOperation so that the operation receives
            // them. The type value is sent as given, and the other three are lowercased with
            // invariant culture. For example, status {"Stage1","Maps","R2"} is sent as "stage1",
            // "maps" and "r2".
            AddParameter("type", type);
            AddParameter("ftype", ftype.ToLower(CultureInfo.InvariantCulture));
            AddParameter("table", table.ToLower(CultureInfo.InvariantCulture));
            AddParameter("row", row.ToLower(CultureInfo.InvariantCulture));

            ExecuteEcuOperation();

            // Done
            ShowMsgBox(string.Format(CultureInfo.InvariantCulture, Properties.Resources.ResourceManager.GetString("InMildBrackets", CultureInfo.InvariantCulture), Properties.Resources.Done), string.Format(CultureInfo.InvariantCulture, Properties.Resources.ResourceManager.GetString("InMildBrackets", CultureInfo.InvariantCulture), Properties.Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture)), true);
            AddMsgToLog(ProgressType.LOG, Properties.Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture));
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
        /// The detailed form uses the invariant-culture resource, and the plain form uses the
        /// current culture. Both insert the values without lowercasing, so the status above gives
        /// "Stage1_Maps_R2".
        /// </summary>
        protected override string GetDefaultFileTemplate(bool detailed = false)
        {
            if (detailed)
            {
                return string.Format(Properties.Resources.ResourceManager.GetString("WritingIntoTheEcu", CultureInfo.InvariantCulture), ftype + "_" + table + "_" + row);
            }
            else
            {
                return string.Format(Properties.Resources.WritingIntoTheEcu, ftype + "_" + table + "_" + row);
            }
        }
    }
}
