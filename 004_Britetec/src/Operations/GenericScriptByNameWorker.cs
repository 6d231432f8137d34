/*
 * Runs one middleware script chosen by name on a BackgroundWorker. The name is also used as the
 * worker's initial message, and no script parameters are passed. Every user feedback request is
 * answered with NONE, and notify dialog requests are logged. HandleDoWork prepares the progress
 * column and unlocks the proxy if needed before running the script. HandleRunWorkerCompleted
 * raises OnGenericScriptCompletedAsync and then only logs whether the script failed, was cancelled
 * or succeeded.
 */
using Britetec.Controllers;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Scripts;
using NLog;
using System.ComponentModel;
using System.Windows.Threading;
using static Britetec.Hardware.Scripts.ScriptExecutor;
using static Britetec.Hardware.ServerManager;

namespace Britetec.Operations
{
    sealed class GenericScriptByNameWorker : AbstractOperationWorker
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public event RunWorkerCompletedEventHandler OnGenericScriptCompletedAsync;

        /// <summary>
        /// Both selects the script to run and appears in every log line for this worker.
        /// </summary>
        private readonly string scriptName;

        public GenericScriptByNameWorker(
            MwProxy mwProxy,
            Dispatcher dispatcher,
            string scriptName)
            : base(mwProxy, dispatcher, scriptName)
        {
            this.scriptName = scriptName;
        }

        /// <summary>
        /// Never waits for a user: the result is NONE for every request, whatever its button or
        /// timeout.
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
                Log.Info($"Ignore message for script '{scriptName}' and type '{type}': {message}");
            }
            return UserFeedbackResult.NONE;
        }

        protected override void HandleRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Raised before the column is reset, so subscribers act first.
            OnGenericScriptCompletedAsync?.Invoke(sender, e);

            UnInitializeUpdateClusterProgressCompleteColumn();

            if (e.Error != null)
            {
                Log.Error(e.Error, $"Generic script '{scriptName}' thrown an error");
            }
            else if (e.Cancelled)
            {
                Log.Warn($"Generic script '{scriptName}' was cancelled.");
            }
            else
            {
                Log.Info($"Generic script '{scriptName}' succeeded.");
            }
        }

        protected override void HandleDoWork(object sender, DoWorkEventArgs e)
        {
            InitializeUpdateClusterProgressCompleteColumn();
            ReportProgress(-1);
            MiddleWareProxy.UnlockIfNeeded();            

            try
            {
                OnDoWork(sender, e);

                // Checked only once the script has returned; a cancel request made during the run
                // shows up only here.
                if (CancellationPending)
                {
                    Log.Warn("Operation was cancelled, reporting to BackgroundWorker thread");
                    e.Cancel = true;
                }
            }
            finally
            {                
                // Resets the column even if the script throws, and the exception then reaches
                // completion as e.Error.
                UnInitializeUpdateClusterProgressCompleteColumn();
            }
        }

        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {  
            // Null is passed where script parameters would go, so the script runs with none.
            MiddleWareProxy.Interface.ExecuteGenericScript(scriptName, null, this, UserFeedbackHandler);
        }
    }
}
