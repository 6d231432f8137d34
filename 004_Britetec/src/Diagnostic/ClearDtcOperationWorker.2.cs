using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Models;
using Britetec.Operations;

namespace Britetec.Diagnostic
{
    /// <summary>
    /// Operational class containing the logic to execute the Clear DTC operation
    /// </summary>
    internal sealed class ClearDtcOperationWorker
        : AbstractEcuOperationWorker
    {
        #region Private Members

        /// <summary>
        /// Scripts handed to the middleware unchanged; this worker does not inspect or reorder
        /// them.
        /// </summary>
        private readonly ATEcuScriptList _actionsList;

        #endregion Private Members

        #region Constructors

        /// <summary>
        /// Create a new operation that will clear DTCs
        /// </summary>
        /// <param name="mwProxy">The mwProxy</param>
        /// <param name="dispatcher">The dispatcher</param>
        /// <param name="protocol">The protocol</param>
        /// <param name="actionsList">The scripts list to execute</param>
        public ClearDtcOperationWorker(
            MwProxy mwProxy, Dispatcher dispatcher, ATProtocol protocol,
            ATEcuScriptList actionsList)
            : base(mwProxy, dispatcher, Properties.Resources.ClearDTCsOperationName, protocol)
        {
            _actionsList = actionsList;
        }

        #endregion Constructors

        #region Event handlers

        /// <summary>
        /// Runs on the background worker thread, so the script list is executed away from the UI
        /// dispatcher; the whole clear sequence is delegated to the middleware in one call.
        /// </summary>
        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            MiddleWareProxy.Interface.ExecuteScriptList(_actionsList, this, HandleUserMessageScript, Protocol, Operation, null);
        }

        /// <summary>
        /// The clear operation adds nothing to the operation header, so an empty string is returned
        /// whatever the flag says.
        /// </summary>
        protected override string GetDefaultFileTemplate(bool _)
        {
            return string.Empty;
        }

        #endregion Event handlers
    }
}
