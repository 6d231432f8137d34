/*
 * Runs an ATDatalogScript with its ATProtocol on a background worker and turns the outcome into
 * log entries, progress reports and listener callbacks. OnWorkerDoWork marks the working
 * operation, unlocks any pending server command, subscribes to the interface's MessageEvent and
 * calls DoWork, which hands the script to the interface. OnWorkerCompleted later removes that
 * subscription, so the two must run as a pair. A script cancellation becomes e.Cancel, which
 * OnWorkerCompleted reports and then turns into an OperationCanceledException. Outside listeners
 * join through a delegate list that is updated without locks and invoked before the worker's own
 * completion handling.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using Britetec.Exceptions;
using Britetec.Hardware.BritetecInterface;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using Britetec.Hardware.Scripts;
using static Britetec.Hardware.ServerManager;
using Britetec.Models;
using NLog;

namespace Britetec.Operations.Datalog
{
    /// <inheritdoc />
    internal sealed class DatalogSetupWorker : AbstractOperationWorker, IDisposable
    {
        private static readonly Logger LOGGER = LogManager.GetCurrentClassLogger();

        #region Class properties

        /// <summary>
        /// Script handed to the interface by DoWork; set once in the constructor and never
        /// replaced.
        /// </summary>
        private readonly ATDatalogScript script;
        /// <summary>
        /// Protocol passed to the interface together with the script.
        /// </summary>
        private readonly ATProtocol protocol;

        /// <summary>
        /// Multicast delegate of outside completion listeners; it is null until the first
        /// AddWorkerCompletedCallback and becomes null again once every listener has been removed.
        /// </summary>
        private RunWorkerCompletedEventHandler WorkerCompletedCallback;

        #endregion

        public DatalogSetupWorker(Controllers.MwProxy mwProxy, Dispatcher dispatcher, ATDatalogScript datalogScript, ATProtocol proto, string operation)
            : base(mwProxy, dispatcher, operation)
        {
            this.script = datalogScript;
            this.protocol = proto;
        }

        /// <summary>
        /// Adds a listener with a compare-and-swap loop instead of a lock: it builds a combined
        /// delegate from the list it read and stores it only if the field still holds that same
        /// list, so an add made by another thread at the same moment is never lost.
        /// </summary>
        public void AddWorkerCompletedCallback(RunWorkerCompletedEventHandler callback)
        {
            RunWorkerCompletedEventHandler callbackList = WorkerCompletedCallback;
            RunWorkerCompletedEventHandler tempCallbackList;
            do
            {
                tempCallbackList = callbackList;
                var newCallbackList = (RunWorkerCompletedEventHandler)Delegate.Combine(tempCallbackList, callback);
                // CompareExchange returns the value it found; when that equals the snapshot the
                // swap took effect and the loop ends, otherwise the loop retries with the newer
                // list.
                callbackList = Interlocked.CompareExchange(ref WorkerCompletedCallback, newCallbackList, tempCallbackList);
            } while (callbackList != tempCallbackList);
        }

        /// <summary>
        /// Mirror of AddWorkerCompletedCallback; Delegate.Remove drops the last matching entry, and
        /// removing a callback that was never added returns the list unchanged, so the first swap
        /// succeeds and nothing changes.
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
        /// Subscribed to the interface's MessageEvent only from OnWorkerDoWork until
        /// OnWorkerCompleted; each message is used as both the localized and the invariant text,
        /// with a message box.
        /// </summary>
        protected override void OnWorkerMessageEvent(ProgressType type, string message)
        {
            /*
             * Forward MessageEvent to this MiddleWareProxy instance so that we do not have to write new message event handler for each worker.
             */
            OnProgress(type, message, message, showMessageBox: true);
        }

        #region BackgroundWorker

        /// <inheritdoc/>
        protected sealed override void OnWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Outside listeners run first, ahead of the identifier reset and ahead of the
            // cancelled branch that throws, so they are notified whatever the outcome.
            WorkerCompletedCallback?.Invoke(sender, e);

            // Second reset of the working identifier; the finally block in OnWorkerDoWork has
            // already attempted one.
            ResetWorkingOperationIdentifierIfMatch();

            // Undoes the subscription made in OnWorkerDoWork; without it the interface would keep
            // calling the handler of this finished worker.
            MiddleWareProxy.Interface.MessageEvent -= OnWorkerMessageEvent;

            // Error is tested before Cancelled, so an exception rethrown after e.Cancel was set,
            // such as ScriptVrMissingException, is handled here and not as a cancellation.
            if (e.Error != null)
            {
                string resultMessage = null;
                bool showMessageBox = true; // Default.

                if (e.Error is InterfaceCommandException workerException)
                {
                    // For Code14 no message is built, so resultMessage stays null and the fallback
                    // below substitutes OperationCompletedWithErrors.
                    if (workerException.Code != InterfaceCommandException.ErrorCode.Code14)
                    {
                        resultMessage = string.Format("{0} '{1}': {2}", Properties.Resources.InterfaceCommandReturnedError, workerException.Command, workerException.Code);
                        LOGGER.Error("Interface returned error", resultMessage);
                    }
                }
                else if (e.Error is InvalidClientIpServerError)
                {
                    // Only this branch reports to progress on its own, under the NetworkError
                    // title.
                    resultMessage = Properties.Resources.InvalidClientIpServerError + Environment.NewLine + Environment.NewLine + Properties.Resources.PleaseRestartApplication;
                    LOGGER.Error("Network issue", resultMessage);

                    /*
                     * Report network error to progress.
                     */
                    OnProgress(ProgressType.Error, resultMessage, Properties.Resources.NetworkError, showMessageBox: true);
                }
                else if (e.Error is InterfaceException interfaceException)
                {
                    resultMessage = string.Format("{0}: {1}", Properties.Resources.InterfaceReturnedError, interfaceException.Message);
                    LOGGER.Error("Interface returned error", resultMessage);
                }
                else if (e.Error is ScriptVrMissingException)
                {
                    showMessageBox = false; // Opt out - Handled by ScriptVrMissingException catch handler.
                    LOGGER.Info("Script was aborted, because VR is missing.");
                }
                else if (e.Error is ScriptException scriptException)
                {
                    showMessageBox = false; // Opt out - Handled by ScriptException catch handler outside.
                    // Used for the log line only; because showMessageBox is false, the fallback
                    // below replaces it.
                    resultMessage = e.Error.Message;
                    LOGGER.Error("Script error", resultMessage);
                }
                else if (e.Error is MiddleWareException)
                {
                    resultMessage = e.Error.Message;
                    LOGGER.Error("Middleware error", resultMessage);
                }
                else if (e.Error is OperationException /* OperationException has already been handled elsewhere (scripts/server steps). */)
                {
                    resultMessage = e.Error.Message;
                    LOGGER.Error("Operation error", resultMessage);
                }
                else if (e.Error != null /* Other Exceptions should be reported as unexpected. */)
                {
                    resultMessage = string.Format("{0}: {1}", Properties.Resources.UnexpectedException, e.Error.Message);
                    LOGGER.Error("Unexpected exception: {0}", resultMessage);
                }

                // Example: a ScriptException sets showMessageBox to false, so its message is
                // replaced with OperationCompletedWithErrors; an InterfaceException keeps its
                // formatted text because the flag stays true and the message is not empty.
                if (!showMessageBox || string.IsNullOrEmpty(resultMessage))
                {
                    resultMessage = Properties.Resources.OperationCompletedWithErrors;
                    LOGGER.Error("Operation completed with errors.");
                }
            }
            else if (e.Cancelled)
            {
                LOGGER.Info(e.Error, "Operation was cancelled.");
                /*
                 * Report cancellation status to progress.
                 */
                OnProgress(ProgressType.Error, DEVICEID_FAIL_PREFIX + Properties.Resources.OperationCancelled, DEVICEID_FAIL_PREFIX + Properties.Resources.ResourceManager.GetString("OperationCancelled", System.Globalization.CultureInfo.InvariantCulture), showMessageBox: true);
                /*
                 * 'RunWorkerCompletedEventArgs.Cancelled' does not cover every case when user cancels the operation (ScriptVrMissingException),
                 * throw OperationCanceledException to signal external handler for cancellation.
                 */
                throw new OperationCanceledException();
            }
            else
            {
                LOGGER.Info("Operation completed successfully.");
            }
        }

        /// <inheritdoc/>
        protected override void OnWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // Marks this worker's operation as the working one; every exit from the try block
            // below, whether return or rethrow, passes through the finally block that resets it.
            SetWorkingOperationIdentifier();

            ReportProgress(-1); // Report progress indefinitely
            MiddleWareProxy.UnlockIfNeeded(); // Unlock a pending server command if exists.
            // Subscribed after the unlock and removed in OnWorkerCompleted, so interface messages
            // are forwarded from here until the operation completes.
            MiddleWareProxy.Interface.MessageEvent += OnWorkerMessageEvent;
            try
            {
                DoWork(sender, e);

                // DoWork can return normally even when cancellation was requested; this check
                // turns that request into e.Cancel so that completion takes the cancelled path.
                if (CancellationPending)
                {
                    LOGGER.Warn("DoWork() was cancelled, stopping operation...");
                    e.Cancel = true;
                }
                // The finally block still runs after this return.
                return; // Return before 'finally' block.
            }
            catch (ScriptCancelledException)
            {
                // Script was cancelled either by user.
                LOGGER.Warn("Script was cancelled");
                // Swallowed rather than rethrown, so completion sees Cancelled without an Error
                // and ends by throwing OperationCanceledException.
                e.Cancel = true;
                return; // Return before 'finally' block.
            }
            catch (ScriptVrMissingException vme)
            {
                // Script was cancelled either by user.
                LOGGER.Warn("Script was aborted, because VR is missing");
                // Sets Cancel and still rethrows, so completion receives both flags; its Error
                // check wins and picks the ScriptVrMissingException branch, which shows no message
                // box.
                e.Cancel = true;
                throw vme;
            }
            catch (ScriptException exec)
            {
                LOGGER.Error(exec, "Error while executing script");
                // Rethrown so the exception becomes the completion Error, where a ScriptException
                // is logged and its shown text falls back to OperationCompletedWithErrors.
                throw exec;
            }
            finally
            {
                ResetWorkingOperationIdentifierIfMatch();
            }
        }

        /// <inheritdoc/>
        protected override void DoWork(object sender, DoWorkEventArgs e)
            => MiddleWareProxy.Interface.ExecuteScript(script, this, null, protocol, Operation);

        #endregion
    }
}
