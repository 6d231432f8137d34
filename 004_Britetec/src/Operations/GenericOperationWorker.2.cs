/*
 * Runs the protocol's operation on the ECU and, once it returns, posts an OPERATION_SUCCESS
 * progress entry and a matching log entry. The success texts are set by default in the
 * constructor, and callers can replace them through the two properties. OnDoWork reads the
 * properties when it runs, so any replacement has to be made before the worker starts.
 */
using Britetec.Controllers;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Threading;
using Britetec.Exceptions;
using Britetec.Hardware;
using Britetec.Hardware.Exceptions;
using Britetec.Models;
using NLog;

namespace Britetec.Operations
{   
    /// <summary>
    /// Runs the protocol's operation on the ECU and reports a configurable success message; callers can override both
    /// texts after construction.
    /// </summary>
    sealed class GenericOperationWorker : AbstractEcuOperationWorker
    {        
        /// <summary>
        /// Localized text shown on progress after a successful run.
        /// </summary>
        private string operationSuccessfulMessage;
        /// <summary>
        /// Invariant text, used both as the invariant progress text and as the log entry.
        /// </summary>
        private string operationSuccessfulMessageCultureInvariant;

        public GenericOperationWorker(
            MwProxy mwProxy, 
            Dispatcher dispatcher, 
            String initialMessage, 
            ATProtocol protocol) : base(mwProxy, dispatcher, initialMessage, protocol)
        {
            OperationSuccessfulMessage = Properties.Resources.OperationSuccessful;
            // The invariant default is read from the "OperationSuccessfulGeneric" key, while the
            // localized default comes from OperationSuccessful.
            OperationSuccessfulMessageCultureInvariant = Properties.Resources.ResourceManager.GetString("OperationSuccessfulGeneric", System.Globalization.CultureInfo.InvariantCulture);
        }

        public string OperationSuccessfulMessage { get { return operationSuccessfulMessage; } set { operationSuccessfulMessage = value; } }
        public string OperationSuccessfulMessageCultureInvariant { get { return operationSuccessfulMessageCultureInvariant; } set { operationSuccessfulMessageCultureInvariant = value; } }

        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            // Success is reported only if the operation returns without throwing.
            ExecuteEcuOperation();
            this.UpdateProgress(
                BritetecInterface.ProgressType.OPERATION_SUCCESS,
                OperationSuccessfulMessage,
                OperationSuccessfulMessageCultureInvariant, true);

            // Only the invariant text goes to the log, so log entries read the same whatever the
            // UI language.
            this.AddMsgToLog(
                BritetecInterface.ProgressType.OPERATION_SUCCESS,
                OperationSuccessfulMessageCultureInvariant);
        }
    }
}
