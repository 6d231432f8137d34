/*
 * Runs an ATDatalogScript with its ATProtocol on a background worker and reports how the run
 * ended. OnWorkerDoWork marks the working operation, unlocks any pending server command,
 * subscribes to the interface's MessageEvent and calls DoWork, which executes the script through
 * the interface. OnWorkerCompleted notifies outside listeners, resets the identifier, removes the
 * subscription and maps the outcome to log entries and progress. Errors are reported to progress
 * with DEVICEID_FAIL_PREFIX, and a cancellation is only reported, with no exception thrown
 * afterwards. Listeners are kept in a delegate list that is updated without locks.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using Britetec.Exceptions;
using Britetec.Hardware.BritetecInterface;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using static Britetec.Hardware.ServerManager;
using Britetec.Models;
using NLog;

namespace Britetec.Operations.Datalog
{
    /// <inheritdoc />
    internal sealed class DatalogTearDownWorker : AbstractOperationWorker, IDisposable
    {
        private static readonly Logger LOGGER = LogManager.GetCurrentClassLogger();

        #region Class properties

        /// <summary>
        /// Script executed by DoWork; set once in the constructor.
        /// </summary>
        private readonly ATDatalogScript script;
        /// <summary>
        /// Protocol sent to the interface along with the script.
        /// </summary>
        private readonly ATProtocol protocol;

        /// <summary>
        /// Outside completion listeners as one multicast delegate; null when none are registered.
        /// </summary>
        private RunWorkerCompletedEventHandler WorkerCompletedCallback;

        #endregion

        public DatalogTearDownWorker(Controllers.MwProxy mwProxy, Dispatcher dispatcher, ATDatalogScript datalogScript, ATProtocol proto, string operation)
            : base(mwProxy, dispatcher, operation)
        {
            this.script = datalogScript;
            this.protocol = proto;
        }

        /// <summary>
        /// Lock-free add: combines the callback with the list read last and swaps it in only if no
        /// other thread has changed the field in between, otherwise the loop retries with the newer
        /// list.
        /// </summary>
        public void AddWorkerCompletedCallback(RunWorkerCompletedEventHandler callback)
        {
            RunWorkerCompletedEventHandler callbackList = WorkerCompletedCallback;
            RunWorkerCompletedEventHandler tempCallbackList;
            do
            {
                tempCallbackList = callbackList;
                var newCallbackList = (RunWorkerCompletedEventHandler)Delegate.Combine(tempCallbackList, callback);
                // The returned value is what the field held before the attempt; a mismatch with
                // the snapshot means another thread won and the combine is redone.
                callbackList = Interlocked.CompareExchange(ref WorkerCompletedCallback, newCallbackList, tempCallbackList);
            } while (callbackList != tempCallbackList);
        }

        /// <summary>
        /// Lock-free remove on the same pattern; removing a callback that is not in the list leaves
        /// it as it was.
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
        /// Receives interface messages only while subscribed by OnWorkerDoWork and passes each one
        /// on as both localized and invariant text with a message box.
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
        protected override void OnWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Listeners are called before any of the worker's own handling, so they see the raw
            // completion arguments.
            WorkerCompletedCallback?.Invoke(sender, e);

            // Repeats the reset also done in the finally block of OnWorkerDoWork.
            ResetWorkingOperationIdentifierIfMatch();

            // Pairs with the subscription in OnWorkerDoWork so that later interface messages no
            // longer reach this worker.
            MiddleWareProxy.Interface.MessageEvent -= OnWorkerMessageEvent;

            // An exception wins over the Cancelled flag, so a ScriptVrMissingException that also
            // set e.Cancel is handled here.
            if (e.Error != null)
            {
                string resultMessage = null;
                bool showMessageBox = true; // Default.

                if (e.Error is InterfaceCommandException workerException)
                {
                    // Code14 gets no message of its own; resultMessage stays null and is replaced
                    // with OperationCompletedWithErrors below.
                    if (workerException.Code != InterfaceCommandException.ErrorCode.Code14)
                    {
                        resultMessage = string.Format("{0} '{1}': {2}", Properties.Resources.InterfaceCommandReturnedError, workerException.Command, workerException.Code);
                        LOGGER.Error("Interface returned error", resultMessage);
                    }
                }
                else if (e.Error is InvalidClientIpServerError)
                {
                    // This branch reports to progress itself, with its own title.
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
                    // Only logged; with showMessageBox false the fallback overwrites it before it
                    // is reported.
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

                // Any branch that left the text empty or asked for no message box ends with the
                // generic OperationCompletedWithErrors text.
                if (!showMessageBox || string.IsNullOrEmpty(resultMessage))
                {
                    resultMessage = Properties.Resources.OperationCompletedWithErrors;
                    LOGGER.Error("Operation completed with errors.");
                }

                // The network branch has already reported to progress with its own NetworkError
                // title, so it is skipped here to avoid reporting twice.
                if (!(e.Error is InvalidClientIpServerError))
                {
                    /*
                     * Report error status to progress.
                     */
                    OnProgress(ProgressType.Error, DEVICEID_FAIL_PREFIX + resultMessage, DEVICEID_FAIL_PREFIX + resultMessage, showMessageBox);
                }
            }
            else if (e.Cancelled)
            {
                // No exception follows this report, so the cancellation reaches callers only
                // through progress and the listeners already invoked.
                LOGGER.Info(e.Error, "Operation was cancelled.");
                /*
                 * Report cancellation status to progress.
                 */
                OnProgress(ProgressType.Error, DEVICEID_FAIL_PREFIX + Properties.Resources.OperationCancelled, DEVICEID_FAIL_PREFIX + Properties.Resources.ResourceManager.GetString("OperationCancelled", System.Globalization.CultureInfo.InvariantCulture), showMessageBox: true);
            }
            else
            {
                LOGGER.Info("Operation completed successfully.");
            }
        }

        /// <inheritdoc/>
        protected override void OnWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // Marks the working operation; the finally block below resets it on every exit,
            // including return and rethrow.
            SetWorkingOperationIdentifier();

            ReportProgress(-1); // Report progress indefinitely
            MiddleWareProxy.UnlockIfNeeded(); // Unlock a pending server command if exists.
            // Subscribed only after any pending server command has been unlocked;
            // OnWorkerCompleted removes it.
            MiddleWareProxy.Interface.MessageEvent += OnWorkerMessageEvent;

            try
            {
                DoWork(sender, e);

                // Converts a cancellation request that DoWork did not turn into an exception into
                // e.Cancel, so completion reports it as cancelled.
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
                // The exception is swallowed, so completion sees a cancellation with no Error.
                e.Cancel = true;
                return; // Return before 'finally' block.
            }
            catch (ScriptVrMissingException vme)
            {
                // Script was cancelled either by user.
                LOGGER.Warn("Script was aborted, because VR is missing");
                // Both e.Cancel and the rethrown exception reach completion, where the Error check
                // takes precedence.
                e.Cancel = true;
                throw vme;
            }
            catch (ScriptException exec)
            {
                LOGGER.Error(exec, "Error while executing script");
                // Rethrown so completion can log it and report the generic failure text.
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
