/*
 * Runs a list of detection scripts through the middleware after an operation, passing that
 * operation's name as the script parameter "operation". Every user feedback request gets the
 * answer NONE, so the scripts never wait on a dialog; notify dialog requests are only logged.
 * HandleDoWork prepares the progress column, unlocks the proxy if needed and runs the scripts;
 * HandleRunWorkerCompleted raises OnDetectionScriptCompletedAsync and then only logs the outcome,
 * with nothing posted to progress.
 */
using Britetec.Controllers;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using Britetec.Hardware.Scripts;
using Britetec.Models;
using NLog;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Threading;
using static Britetec.Hardware.Scripts.ScriptExecutor;
using static Britetec.Hardware.ServerManager;

namespace Britetec.Operations
{
    sealed class DetectionScriptWorker : AbstractOperationWorker
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public event RunWorkerCompletedEventHandler OnDetectionScriptCompletedAsync;

        /// <summary>
        /// Supplies both the scripts to run and the operation name passed to them as a parameter.
        /// </summary>
        private readonly ATDetectionScriptList detectScripts;

        public DetectionScriptWorker(
            MwProxy mwProxy,
            Dispatcher dispatcher,
            string blId,
            string previousOperation,
            ATDetectionScriptList detectScripts)
            : base(mwProxy, dispatcher, $"Post operation script for operation '{previousOperation}' and baselevel ID '{blId}'")
        {
            this.detectScripts = detectScripts;
        }

        /// <summary>
        /// Answers every request with NONE, whatever its type, button or timeout; only notify
        /// dialog requests are logged.
        /// </summary>
        private UserFeedbackResult UserFeedbackHandler(
            string message,
            UserFeedbackType type,
            UserFeedbackButton buttonType,
            int timeout,
            ServerRequestType requestType)
        {
            if (requestType == ServerRequestType.CmdNotifyDialogRequest)
            {
                Log.Info($"Ignore message for operation '{Operation}' and type '{type}': {message}");
            }
            return UserFeedbackResult.NONE;
        }

        protected override void HandleRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Subscribers are called first, before the column is reset and the result logged.
            OnDetectionScriptCompletedAsync?.Invoke(sender, e);

            UnInitializeUpdateClusterProgressCompleteColumn();

            // Error takes precedence over Cancelled; with neither set the run counts as a success.
            if (e.Error != null)
            {
                Log.Error(e.Error, $"Post operation script for operation '{Operation}' thrown an error");
            }
            else if (e.Cancelled)
            {
                Log.Warn($"Post operation script for operation '{Operation}' was cancelled.");
            }
            else
            {
                Log.Info($"Post operation script for operation '{Operation}' succeeded.");
            }
        }

        protected override void HandleDoWork(object sender, DoWorkEventArgs e)
        {
            InitializeUpdateClusterProgressCompleteColumn();
            ReportProgress(-1);
            // No middleware message handler is attached here, so script messages are not forwarded
            // to progress.
            MiddleWareProxy.UnlockIfNeeded();            

            try
            {
                OnDoWork(sender, e);

                // Checked only after the scripts return, so a cancel request does not stop them
                // partway through.
                if (CancellationPending)
                {
                    Log.Warn("Operation was cancelled, reporting to BackgroundWorker thread");
                    e.Cancel = true;
                }
            }
            finally
            {                
                // Resets the column even when the scripts throw; any exception still reaches
                // completion as e.Error.
                UnInitializeUpdateClusterProgressCompleteColumn();
            }
        }

        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            // Example: if detectScripts.Operation is "Write", the scripts receive one parameter
            // named "operation" with value "Write".
            var operationParameters = new List<ATScriptParameter>() {
                new ATScriptParameter("operation",detectScripts.Operation)
            };

            MiddleWareProxy.Interface.ExecuteDetectionScript(detectScripts, operationParameters, this, UserFeedbackHandler);
        }
    }
}
