/*
 * Holds two small workers. GenericOperationWorker verifies the calibration through its ECU base
 * class and, if that returns, reports completion with a success text that callers can replace.
 * GenericScriptByNameWorker runs a generic script looked up by name on a background worker,
 * answers any user feedback with Ok and only logs the outcome. The script worker's name doubles as
 * its operation identifier, and outside listeners attach to its completion through a delegate list
 * updated without locks.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Windows.Threading;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Executors;
using Britetec.Hardware.Models;
using Britetec.Hardware.Scripts;
using static Britetec.Hardware.ServerManager;
using Britetec.Models;
using NLog;

namespace Britetec.Operations
{
    /// <summary>
    /// Class <c>GenericOperationWorker</c> implements a basic ECU operation that needs to be done to ECU.
    /// </summary>
    internal sealed class GenericOperationWorker : AbstractEcuOperationWorker, IDisposable
    {
        /// <summary>
        /// Message to be presented when the operation is successful. 
        /// </summary>
        private string operationSuccessfulMessage;
        /// <summary>
        /// Localized success text sent with the Complete report; the constructor sets it to
        /// OperationSuccessful, and a caller can replace it before the worker runs.
        /// </summary>
        public string OperationSuccessfulMessage
        {
            get
            {
                return operationSuccessfulMessage;
            }

            set
            {
                operationSuccessfulMessage = value;
            }
        }

        /// <summary>
        /// Culture Invariant version of OperationSuccessfulMessage
        /// </summary>
        private string operationSuccessfulMessageCultureInvariant;
        /// <summary>
        /// Invariant counterpart of OperationSuccessfulMessage; it is sent both beside the
        /// localized text and on its own.
        /// </summary>
        public string OperationSuccessfulMessageCultureInvariant
        {
            get
            {
                return operationSuccessfulMessageCultureInvariant;
            }

            set
            {
                operationSuccessfulMessageCultureInvariant = value;
            }
        }

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="mwProxy"></param>
        /// <param name="dispatcher"></param>
        /// <param name="operation"></param>
        /// <param name="pr"></param>
        public GenericOperationWorker(Controllers.MwProxy mwProxy, Dispatcher dispatcher, string operation, ATProtocol pr)
            : base(mwProxy, dispatcher, operation, pr)
        {
            // Defaults are read from resources here, so a replacement set later by a caller wins.
            OperationSuccessfulMessage = Properties.Resources.OperationSuccessful;
            // Reading the resource with the invariant culture gives the same text whatever the
            // user's language is.
            OperationSuccessfulMessageCultureInvariant = Properties.Resources.ResourceManager.GetString("OperationSuccessful", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Function <c>DoWork</c> do the bulk of the work just like OnWorkerDoWork() in the BackWorker.
        /// </summary>
        /// <param name="sender">Refer to <c>BackgroundWorker</c> class</param>
        /// <param name="e">Refer to <c>BackgroundWorker</c> class</param>
        protected override void DoWork(object sender, DoWorkEventArgs e)
        {
            // Completion is reported only after verification returns; if it throws, neither report
            // is sent.
            VerifyCalibration();
            // First report carries both texts and a message box; the next sends the invariant text
            // alone.
            this.OnProgress(ProgressType.Complete, this.OperationSuccessfulMessage, OperationSuccessfulMessageCultureInvariant, showMessageBox: true);
            this.OnProgress(ProgressType.Complete, OperationSuccessfulMessageCultureInvariant);
        }

    }


    /// <inheritdoc />
    internal sealed class GenericScriptByNameWorker : AbstractOperationWorker, IDisposable
    {
        private static readonly Logger LOGGER = LogManager.GetCurrentClassLogger();

        #region Class properties

        /// <summary>
        /// Name of the script to run; the same string is passed to the base class as the operation
        /// identifier.
        /// </summary>
        private readonly string scriptName;

        /// <summary>
        /// Outside completion listeners, held as one multicast delegate that is changed without
        /// locks.
        /// </summary>
        private RunWorkerCompletedEventHandler WorkerCompletedCallback;

        #endregion

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="mwProxy"></param>
        /// <param name="dispatcher"></param>
        /// <param name="scriptName"></param>
        public GenericScriptByNameWorker(Controllers.MwProxy mwProxy, Dispatcher dispatcher, string scriptName)
            : base(mwProxy, dispatcher, scriptName)
        {
            // Only the name is stored; the script itself is looked up by the interface when DoWork
            // runs.
            this.scriptName = scriptName;
        }


        /// <summary>
        /// Swaps in the combined list only if the field still holds the list that was read;
        /// otherwise the loop retries, so adds from other threads are kept.
        /// </summary>
        public void AddWorkerCompletedCallback(RunWorkerCompletedEventHandler callback)
        {
            RunWorkerCompletedEventHandler callbackList = WorkerCompletedCallback;
            RunWorkerCompletedEventHandler tempCallbackList;
            do
            {
                tempCallbackList = callbackList;
                var newCallbackList = (RunWorkerCompletedEventHandler)Delegate.Combine(tempCallbackList, callback);
                callbackList = Interlocked.CompareExchange(ref WorkerCompletedCallback, newCallbackList, tempCallbackList);
            } while (callbackList != tempCallbackList);
        }

        /// <summary>
        /// Same compare-and-swap pattern; removing an absent callback changes nothing.
        /// </summary>
        public void RemoveWorkerCompletedCallback(RunWorkerCompletedEventHandler callback)
        {
            RunWorkerCompletedEventHandler callbackList = WorkerCompletedCallback;
            RunWorkerCompletedEventHandler tempCallbackList;
            do
            {
                tempCallbackList = callbackList;
                var newCallbackList = (RunWorkerCompletedEventHandler)Delegate.Remove(tempCallbackList, callback);
                callbackList = Interlocked.CompareExchange(ref WorkerCompletedCallback, newCallbackList, tempCallbackList);
            } while (callbackList != tempCallbackList);
        }

        /// <summary>
        /// User feedback handler.
        /// </summary>
        private ScriptExecutor.UserFeedbackResult UserFeedbackHandler(string message, ScriptExecutor.UserFeedbackType messageType, ScriptExecutor.UserFeedbackButton buttons, int durationInSeconds, ServerRequestType serverRequestType)
        {
            // Logs only when the request type is Disconnected; every prompt, whatever buttons or
            // duration it asks for, is answered with Ok.
            if (serverRequestType == ServerRequestType.Disconnected)
            {
                LOGGER.Info(string.Format("Script: {0}: Got feedback type '{1}' message '{2}'", scriptName, messageType, message));
            }
            return ScriptExecutor.UserFeedbackResult.Ok;
        }

        #region BackgroundWorker

        /// <inheritdoc/>
        protected override void OnWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Listeners are called before the identifier reset and before the outcome is logged.
            WorkerCompletedCallback?.Invoke(sender, e);

            ResetWorkingOperationIdentifierIfMatch();

            // Any exception from the script arrives here, since OnWorkerDoWork does not catch it,
            // and is only logged.
            if (e.Error != null)
            {
                LOGGER.Error(e.Error, string.Format("Generic script '{0}' threw an error.", scriptName));
            }
            else if (e.Cancelled)
            {
                LOGGER.Warn(string.Format("Script '{0}' was cancelled. '", scriptName));
            }
            else LOGGER.Info("Generic script '{0}' was executed successfully.", scriptName);
        }

        /// <inheritdoc/>
        protected override void OnWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            SetWorkingOperationIdentifier();

            ReportProgress(-1); // Report progress indefinitely
            MiddleWareProxy.UnlockIfNeeded(); // Unlock a pending server command if exists.
            // The finally block resets the identifier whether DoWork returns or throws.
            try
            {
                DoWork(sender, e);

                // A cancellation request that DoWork returns from normally is turned into
                // e.Cancel, so completion logs it as cancelled.
                if (CancellationPending)
                {
                    LOGGER.Warn("DoWork() was cancelled, stopping operation...");
                    e.Cancel = true;
                }
            }
            finally
            {
                ResetWorkingOperationIdentifierIfMatch();
            }
        }

        /// <inheritdoc/>
        protected override void DoWork(object sender, DoWorkEventArgs e)
            => MiddleWareProxy.Interface.ExecuteGenericScript(scriptName, null, this, UserFeedbackHandler);

        #endregion
    }
}
