/*
 * Runs a datalog teardown script through the middleware on a BackgroundWorker and reports the
 * outcome as progress. HandleDoWork prepares the progress column, unlocks the proxy if needed,
 * subscribes to middleware message events and runs the script through OnDoWork.
 * HandleRunWorkerCompleted raises OnDatalogTearDownCompletedAsync, detaches the message handler,
 * maps any error to a message by its type and posts it as an ERROR progress entry. A cancelled run
 * is posted as an ERROR entry and the handler returns normally. The subscription made in
 * HandleDoWork is removed only in HandleRunWorkerCompleted, so the two must run in that order.
 */
using NLog;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Hardware.Exceptions;
using Britetec.Models;
using static Britetec.Hardware.BritetecInterface;
using Britetec.Hardware.Scripts;

namespace Britetec.Operations.Datalog
{
    sealed class DatalogTearDownWorker : AbstractOperationWorker
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public event RunWorkerCompletedEventHandler OnDatalogTearDownCompletedAsync;

        /// <summary>
        /// Both values are set once in the constructor and handed to ExecuteScript on each run.
        /// </summary>
        private readonly ATDatalogScript datalogScript;
        private readonly ATProtocol protocol;

        public DatalogTearDownWorker(
            MwProxy mwProxy,
            Dispatcher dispatcher,
            ATDatalogScript datalogScript,
            ATProtocol protocol,
            String initialMessage)
            : base(mwProxy, dispatcher, initialMessage)
        {
            this.datalogScript = datalogScript;
            this.protocol = protocol;
        }

        /// <summary>
        /// Runs on the worker thread. Setup happens before the try block, so the finally below only
        /// undoes the column initialization.
        /// </summary>
        protected override void HandleDoWork(object sender, DoWorkEventArgs e)
        {
            InitializeUpdateClusterProgressCompleteColumn();
            ReportProgress(-1);
            MiddleWareProxy.UnlockIfNeeded();

            // The handler is removed in HandleRunWorkerCompleted rather than in the finally below,
            // so messages keep flowing until completion.
            MiddleWareProxy.Interface.MessageEvent += OnMessageEventAsync;
            try
            {
                OnDoWork(sender, e);

                if (CancellationPending)
                {
                    Log.Warn("Operation was cancelled, reporting to BackgroundWorker thread");
                    e.Cancel = true;
                }
            }
            catch (ScriptCancelledException )
            {
                // A user cancellation is not treated as an error: it only sets e.Cancel, so
                // completion sees Cancelled with no Error.
                Log.Warn("Operation was cancelled from user which is not a real exception, stepping out.");
                e.Cancel = true;
            }
            catch (ScriptVrMissingException exc)
            {
                // The rethrow makes this arrive in the completion handler as e.Error, where it is
                // given a lowlighted generic message.
                Log.Warn("VR is missing, stepping out.");
                e.Cancel = true;
                throw exc;
            }
            catch (ScriptException exc)
            {
                // Other script failures are logged with their exception and passed on as e.Error.
                Log.Error(exc, "Unexpected exception during ScriptExecutor.");
                throw exc;
            }
            finally
            {
                // Runs whether the script succeeded, was cancelled or threw.
                UnInitializeUpdateClusterProgressCompleteColumn();
            }

        }        

        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            // The script runs to its end inside this call; cancellation is checked only
            // afterwards.
            MiddleWareProxy.Interface.ExecuteScript(datalogScript, this, null, protocol, Operation);
        }

        protected override void HandleRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Subscribers see the unmodified completion args before cleanup and before any message
            // is posted.
            OnDatalogTearDownCompletedAsync?.Invoke(sender, e);

            UnInitializeUpdateClusterProgressCompleteColumn();
            MiddleWareProxy.Interface.MessageEvent -= OnMessageEventAsync;

            if (e.Error != null)
            {
                String errorMessage = null;
                bool errorMessageIsHighlighted = true;

                // Type checks run top to bottom and the first match wins.
                if (e.Error is InterfaceCommandException ice)
                {
                    // An ECU communication error keeps errorMessage null, so the generic text
                    // below is posted instead.
                    if (ice.Code != InterfaceCommandException.ErrorCode.ERROR_COMMUNICATION_ECU)
                    {
                        errorMessage = string.Format(
                            Properties.Resources.InterfaceCommandReturnedError,
                            ice.Command,
                            ice.Code);
                        Log.Error(
                            $"InterfaceCommandException with code '{ice.Code}' was thrown from command '{ice.Command}'.",
                            errorMessage);
                    }                     
                }
                else if (e.Error is InvalidClientIpServerError)
                {
                    // The final post below skips this type, so this is the only progress entry for
                    // it, with NetworkError as the invariant text.
                    errorMessage = Properties.Resources.InvalidClientIpServerError + Environment.NewLine + Environment.NewLine +
                                   Properties.Resources.PleaseRestartApplication;
                    Log.Error(
                        $"Invalid client IP exception from middleware was thrown, closing down operation",
                        errorMessage);
                    UpdateProgress(
                        ProgressType.ERROR,
                        errorMessage,
                        Properties.Resources.NetworkError,
                        true);
                }
                else if (e.Error is InterfaceException ie)
                {
                    errorMessage = string.Format(
                        Properties.Resources.InterfaceReturnedError,
                        e.Error.Message);
                    Log.Error($"InterfaceException with message '{e.Error.Message}' was thrown.", errorMessage);
                }
                else if (e.Error is ScriptVrMissingException sve)
                {
                    // VR missing sets no text and marks it lowlighted, so the generic message is
                    // posted.
                    errorMessageIsHighlighted = false;
                    Log.Info($"VR is not available, setting highlighted false");
                }
                else if (e.Error is ScriptException se)
                {
                    // Script errors keep their message only in the log; the lowlighted flag makes
                    // the check below replace it.
                    errorMessageIsHighlighted = false;
                    errorMessage = e.Error.Message;
                    Log.Error(
                        $"ScriptException with message '{e.Error.Message}' was thrown.",
                        errorMessage);
                }
                else if (e.Error is MiddleWareException mwe)
                {
                    errorMessage = e.Error.Message;
                    Log.Error(
                        $"MiddleWareException with message '{e.Error.Message}' was thrown.",
                        errorMessage);
                }
                else if (e.Error is OperationException oe)
                {
                    errorMessage = e.Error.Message;
                    Log.Error(
                        $"OperationException with message '{e.Error.Message}' was thrown.",
                        errorMessage);
                }
                else if (e.Error != null)
                {
                    errorMessage = string.Format(
                        Properties.Resources.UnexpectedException,
                        e.Error.Message);

                    Log.Error(
                        $"Unexpected Exception with message '{e.Error.Message}' was thrown.",
                        errorMessage);
                }

                // Example: a MiddleWareException with message "timeout" stays highlighted and
                // non-empty, so "timeout" is posted; a ScriptException with the same message is
                // posted as OperationCompletedWithErrors.
                if (!errorMessageIsHighlighted || string.IsNullOrEmpty(errorMessage))
                {
                    errorMessage = Properties.Resources.OperationCompletedWithErrors;

                    Log.Error(
                        $"No dedicated error message is available, using lowlighted generic one instead.");
                }

                // Skips the invalid client IP error, which has already been posted above with its
                // own invariant text.
                if (!(e.Error is InvalidClientIpServerError))
                {
                    this.UpdateProgress(
                        ProgressType.ERROR,
                        errorMessage,
                        errorMessage,
                        true);
                }
            }
            else
            {
                if (e.Cancelled)
                {
                    Log.Info(e.Error, "Operation was cancelled.");

                    // "" + keeps both texts non-null even if a resource lookup returns null.
                    this.UpdateProgress(
                        ProgressType.ERROR,
                        "" + Properties.Resources.OperationCancelled,
                        "" + Properties.Resources.ResourceManager.GetString(
                            "OperationCancelled",
                            System.Globalization.CultureInfo.InvariantCulture),
                        true);
                    // Returns after reporting, so "Operation completed." is logged only for a run
                    // that was neither failed nor cancelled.
                    return;
                }

                Log.Info("Operation completed.");
            }
        }        

        /// <summary>
        /// Forwards each middleware message with one text used as both the localized and the
        /// invariant form.
        /// </summary>
        private void OnMessageEventAsync(ProgressType type, string messageBase)
        {
            this.UpdateProgress(type, messageBase, messageBase, true);
        }
    }
}
