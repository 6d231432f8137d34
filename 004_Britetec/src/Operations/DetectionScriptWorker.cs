/*
 * Runs one detection script for a device on a background worker, feeds it automatic answers to any
 * user feedback and logs how it ended. OnWorkerDoWork marks the working operation, unlocks any
 * pending server command and calls DoWork, which builds a single script parameter and calls the
 * interface with UserFeedbackHandler as the prompt handler. Exceptions are not caught here; they
 * surface in OnWorkerCompleted, which calls outside listeners and only logs the outcome, with no
 * progress report.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using Britetec.Hardware.Scripts;
using static Britetec.Hardware.ServerManager;
using Britetec.Models;
using NLog;

namespace Britetec.Operations
{
    /// <summary>
    /// The operation identifier combines device id and operation, so detections for different
    /// devices get different identifiers.
    /// </summary>
    internal sealed class DetectionScriptWorker : AbstractOperationWorker, IDisposable
    {
        private static readonly Logger LOGGER = LogManager.GetCurrentClassLogger();

        #region Class properties

        /// <summary>
        /// Detection script list to run; its Operation value is also sent as the script parameter.
        /// </summary>
        private readonly ATDetectionScriptList script;

        /// <summary>
        /// Outside completion listeners, held as one multicast delegate that is changed without
        /// locks.
        /// </summary>
        private RunWorkerCompletedEventHandler WorkerCompletedCallback;

        #endregion

        /// <summary>
        /// Example: deviceId "D1" and operation "detect" give the operation identifier "D1_detect".
        /// </summary>
        public DetectionScriptWorker(Controllers.MwProxy mwProxy, Dispatcher dispatcher, string operation, string deviceId, ATDetectionScriptList detectionScript)
            : base(mwProxy, dispatcher, $"{deviceId}_{operation}")
            => script = detectionScript;

        /// <summary>
        /// Compare-and-swap loop: the combined list is stored only if the field still holds the
        /// list that was read, otherwise the loop retries with the newer one.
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
        /// Same pattern as the add; a callback that was never added leaves the list unchanged.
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
            // Logs only when the request type is Disconnected; every other prompt passes without
            // any trace.
            if (serverRequestType == ServerRequestType.Disconnected)
            {
                LOGGER.Info($"Script: {Operation}: Got feedback type '{messageType}' message '{message}'");
            }
            // Every prompt is answered with Ok without showing anything, whatever buttons or
            // duration it asks for.
            return ScriptExecutor.UserFeedbackResult.Ok;
        }

        #region BackgroundWorker

        /// <inheritdoc/>
        protected override void OnWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Listeners run before the identifier reset and the logging.
            WorkerCompletedCallback?.Invoke(sender, e);

            ResetWorkingOperationIdentifierIfMatch();

            // Because OnWorkerDoWork has no catch block, any exception from the script arrives
            // here as e.Error and is only logged.
            if (e.Error != null)
            {
                LOGGER.Error(e.Error, $"{Operation}: Detection script worker terminated.");
            }
            else if (e.Cancelled)
            {
                LOGGER.Warn("{0}: Execution of the detection script was cancelled by user.", Operation);
            }
            else LOGGER.Info($"{Operation}: Execution of the detection script completed successfully.");
        }

        /// <inheritdoc/>
        protected override void OnWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            SetWorkingOperationIdentifier();

            ReportProgress(-1); // Report progress indefinitely
            MiddleWareProxy.UnlockIfNeeded(); // Unlock a pending server command if exists.
            // No catch block: exceptions leave the method after the finally block resets the
            // identifier.
            try
            {
                DoWork(sender, e);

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
        {
            // The script receives one parameter named detectionScript, whose value is the
            // Operation of the script list.
            var parameters = new List<ATScriptParameter>()
            {
                new ATScriptParameter("detectionScript", script.Operation)
            };
            // The null argument is passed in the last position; this worker is given as the worker
            // and UserFeedbackHandler as the prompt handler.
            MiddleWareProxy.Interface.ExecuteDetectionScript(
                script,
                parameters,
                this,
                UserFeedbackHandler,
                null);
        }

        #endregion
    }
}
