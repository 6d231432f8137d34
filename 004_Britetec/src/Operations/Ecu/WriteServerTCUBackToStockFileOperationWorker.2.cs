using NLog;
using System;
using System.ComponentModel;
using System.Globalization;
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Hardware;
using Britetec.Models;

namespace Britetec.Operations.Ecu
{
    /// <summary>
    /// Writes a back-to-stock gearbox file to the block named at construction, then reports success
    /// for either a TCU or an ECU.
    /// </summary>
    sealed class WriteServerTCUBackToStockFileOperationWorker : AbstractWriteOperationWorker
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly string filePath;
        private readonly string blockName;
        

        public WriteServerTCUBackToStockFileOperationWorker(MwProxy mwProxy, System.Windows.Threading.Dispatcher dispatcher, ATProtocol protocol, string filePath, string block)
            : base(mwProxy, dispatcher, "Write Server", protocol)
        {
            this.filePath = filePath;

            // If block is null, the name stays null; this is only logged, and DoWorkCore's ToLower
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

        protected override void DoWorkCore(object sender, DoWorkEventArgs e)
        {
            SetFilename(filePath);
            // Lower-cased with the invariant culture so the name does not depend on the user's
            // locale.
            SetBlockName(blockName.ToLower(System.Globalization.CultureInfo.InvariantCulture));
            // Success entries are added only after Write returns; a failing write skips all of
            // them.
            Write();

            AddUpdateClusterProgress(
                string.Format(Properties.Resources.Done, Properties.Resources.Done),
                string.Format(Properties.Resources.Done, Properties.Resources.ResourceManager.GetString("Done", System.Globalization.CultureInfo.InvariantCulture)), true);

            this.AddUpdateClusterAction(
                BritetecInterface.ProgressType.Ok,
                Properties.Resources.ResourceManager.GetString("Done", System.Globalization.CultureInfo.InvariantCulture));

            // A TCU gets the TCU success text; any other ECU gets the generic ECU text.
            if (Protocol.Ecu.IsTCU)
            {
                this.AddUpdateClusterAction(
                    BritetecInterface.ProgressType.Information,
                    Properties.Resources.TcuSuccessfulWrite,
                    Properties.Resources.ResourceManager.GetString("OperationSuccessfulGeneric", System.Globalization.CultureInfo.InvariantCulture),
                    true);

                
                this.AddUpdateClusterAction(
                    BritetecInterface.ProgressType.Information, 
                    Properties.Resources.ResourceManager.GetString("OperationSuccessfulGeneric", System.Globalization.CultureInfo.InvariantCulture));
            }
            else
            {
                this.AddUpdateClusterAction(
                    BritetecInterface.ProgressType.Information,
                    Properties.Resources.EcuSuccessfulWrite,
                    Properties.Resources.ResourceManager.GetString("EcuSuccessfulWriteInvariant", System.Globalization.CultureInfo.InvariantCulture),
                    true);

                
                this.AddUpdateClusterAction(
                    BritetecInterface.ProgressType.Information,
                    Properties.Resources.ResourceManager.GetString("EcuSuccessfulWriteInvariant", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// The invariant variant uses the VR wording; the localized one does not.
        /// </summary>
        protected override string GetInitialMessage(bool isInvariant = false)
        {
            if (isInvariant)
            {
                return string.Format(Properties.Resources.ResourceManager.GetString("WritingIntoEcuViaVR", System.Globalization.CultureInfo.InvariantCulture), blockName);
            }
            return string.Format(Properties.Resources.WritingIntoTheEcu, blockName);
        }
    }
}
