using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Models;
using Britetec.Operations;

namespace Britetec.Diagnostic
{
    /// <summary>
    /// Operational class containing the logic to execute the read DTC operation
    /// </summary>
    internal sealed class ReadDtcOperationWorker
        : AbstractEcuOperationWorker
    {
        #region Private Members

        private readonly ATEcuScriptList _actionsList;

        #endregion Private Members

        #region Constructors

        /// <summary>
        /// Create a new operation that will read DTCs
        /// </summary>
        /// <param name="mwProxy">The mwProxy</param>
        /// <param name="dispatcher">The dispatcher</param>
        /// <param name="protocol">The protocol</param>
        /// <param name="actionsList">The scripts list to execute</param>
        public ReadDtcOperationWorker(
            MwProxy mwProxy, Dispatcher dispatcher, ATProtocol protocol,
            ATEcuScriptList actionsList)
            : base(mwProxy, dispatcher, Properties.Resources.ReadDTCsOperationName, protocol)
        {
            _actionsList = actionsList;
        }

        #endregion Constructors

        #region Event handlers

        /// <summary>
        /// Runs on the background worker thread; the read sequence is delegated to the middleware
        /// in one call.
        /// </summary>
        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            MiddleWareProxy.Interface.ExecuteScriptList(_actionsList, this, HandleUserMessageScript, Protocol, Operation, null);
        }

        /// <summary>
        /// Reading adds nothing to the operation header, so an empty string is returned
        /// whatever the flag says.
        /// </summary>
        protected override string GetDefaultFileTemplate(bool _)
        {
            return string.Empty;
        }

        #endregion Event handlers
    }
}
