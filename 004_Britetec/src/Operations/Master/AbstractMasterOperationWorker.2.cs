/*
 * Base for master operations on one slave. DoWork attaches progress and message handlers to the
 * interface, resets memory slots and download counters, and runs the subclass's OnExecute. During
 * that run, transfer percentages are rescaled onto the whole download. OnWorkCompleted first calls
 * the registered end handlers, then turns any error into a message, a progress line and telemetry.
 * Finally it re-enables the system and removes the handlers that DoWork attached, so each DoWork
 * needs a matching completion call.
 */
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Hardware;
using Britetec.Hardware.BritetecInterface;
using Britetec.Hardware.Exceptions;
using Britetec.Properties;
using NLog;
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Britetec.Operations.Master
{
    /// <summary>
    /// Abstract class containing common methods for all subclasses.
    /// </summary>
    internal abstract class AbstractMasterOperationWorker : AbstractOperationWorker
    {
        /// <summary>
        /// Delegate chain invoked at the start of OnWorkCompleted; changed only through the
        /// lock-free add and remove methods.
        /// </summary>
        private RunWorkerCompletedEventHandler? _OperationEnded;
        private int _DownloadPosition;
        private int _DownloadCurSize;
        private int _DownloadTotalSize;
        /// <summary>
        /// Set once in the constructor; the private setter keeps subclasses from changing it.
        /// </summary>
        private uint _SlaveId;

        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="operation">Operation to perform.</param>
        /// <param name="slaveId">Slave identifier.</param>
        public AbstractMasterOperationWorker(MwProxy proxy, Dispatcher dispatcher, string operation, uint slaveId)
            : base(proxy, dispatcher, operation)
        {
            this.SlaveId = slaveId;
        }

        /// <summary>
        /// Adds an event handler for operation ending.
        /// </summary>
        /// <param name="handler"></param>
        public void AddOperationEndedEventHandler(RunWorkerCompletedEventHandler handler)
        {
            // Delegates cannot be changed, so Combine builds a new chain. CompareExchange installs
            // it only if the field still holds the chain that was read. If another thread changed
            // it in between, the loop retries with the newer value, and no concurrent add is lost.
            RunWorkerCompletedEventHandler oldHandler;
            RunWorkerCompletedEventHandler curHandler = this._OperationEnded;
            do
            {
                oldHandler = curHandler;
                RunWorkerCompletedEventHandler newHandler = (RunWorkerCompletedEventHandler) Delegate.Combine(oldHandler, handler);
                curHandler = Interlocked.CompareExchange(ref _OperationEnded, newHandler, oldHandler);
            } while(curHandler != oldHandler);
        }

        /// <summary>
        /// Removes an event handler for operation ending.
        /// </summary>
        /// <param name="handler"></param>
        public void RemoveOperationEndedEventHandler(RunWorkerCompletedEventHandler handler)
        {
            // Same retry loop as adding. Removing a handler that is not registered leaves the
            // chain as it was, and removing the last one sets the field to null.
            RunWorkerCompletedEventHandler oldHandler;
            RunWorkerCompletedEventHandler curHandler = this._OperationEnded;
            do
            {
                oldHandler = curHandler;
                RunWorkerCompletedEventHandler newHandler = (RunWorkerCompletedEventHandler) Delegate.Remove(oldHandler, handler);
                curHandler = Interlocked.CompareExchange(ref _OperationEnded, newHandler, oldHandler);
            } while (curHandler != oldHandler);
        }

        /// <summary>
        /// Sets current download position (for percentage calculation).
        /// </summary>
        protected int DownloadPosition
        {
            get => this._DownloadPosition;
            set => this._DownloadPosition = value;
        }

        /// <summary>
        /// Sets current upload size.
        /// </summary>
        protected int DownloadCurSize
        {
            get => this._DownloadCurSize;
            set => this._DownloadCurSize = value;
        }

        /// <summary>
        /// Sets total download size.
        /// </summary>
        protected int DownloadTotalSize
        {
            get => this._DownloadTotalSize;
            set => this._DownloadTotalSize = value;
        }

        protected uint SlaveId
        {
            get => this._SlaveId;
            private set => this._SlaveId = value;
        }

        /// <summary>
        /// End handlers run before the gauge is reset and before any error is reported, so they see
        /// the raw RunWorkerCompletedEventArgs.
        /// </summary>
        protected override void OnWorkCompleted(object? sender, RunWorkerCompletedEventArgs e)
        {
            // Perform this.OperationEnded
            this._OperationEnded?.Invoke(sender, e);

            // Reset Gauge
            this.ClearCurrentGauge();

            if (e.Error != null)
            {
                string errorMessage = null;
                bool showMessageDialog = true;

                if (e.Error is InterfaceCommandException ice)
                {
                    // A NO_DATA code leaves errorMessage null, so the generic
                    // completed-with-errors text below is used instead of the command and code
                    // details.
                    if (ice.Code != InterfaceCommandException.ErrorCode.NO_DATA)
                    {
                        errorMessage = String.Format(
                            Britetec.Properties.Resources.InterfaceErrorMessage,
                            Britetec.Properties.Resources.InterfaceCommandReturnedError, ice.Command, ice.Code);
                        Logger.Error(ExceptionMessages.InterfaceError, errorMessage);
                    }
                }
                else if (e.Error is InvalidClientIpServerError)
                {
                    errorMessage = Britetec.Properties.Resources.InvalidClientIpServerError + Environment.NewLine +
                                   Environment.NewLine + Britetec.Properties.Resources.PleaseRestartApplication;
                    Logger.Error(ExceptionMessages.InvalidClientError, errorMessage);
                    // Only this error type also sends an immediate message with a network-error
                    // caption, in addition to the shared error report below.
                    OnMessage(ProgressType.ERROR, errorMessage, Britetec.Properties.Resources.NetworkError, true);

                }
                else if (e.Error is InterfaceException ie)
                {
                    errorMessage = String.Format(Britetec.Properties.Resources.InterfaceError,
                        Britetec.Properties.Resources.InterfaceReturnedError, e.Error.Message);
                    Logger.Error(ExceptionMessages.InterfaceException, errorMessage);
                }
                else if (e.Error is ScriptException)
                {
                    // Script errors log the script's own message, but the text the user sees is
                    // replaced by the generic completed-with-errors text below.
                    showMessageDialog = false;
                    errorMessage = e.Error.Message;
                    Logger.Error(ExceptionMessages.ScriptError, errorMessage);
                }
                else if (e.Error is MiddleWareException)
                {
                    errorMessage = e.Error.Message;
                    Logger.Error(ExceptionMessages.MiddlewareError, errorMessage);
                }
                else if (e.Error is OperationException)
                {
                    errorMessage = e.Error.Message;
                    Logger.Error(ExceptionMessages.OperationError, errorMessage);
                }
                else if (e.Error != null)
                {
                    errorMessage = String.Format(Britetec.Properties.Resources.ExceptionMessage,
                        Britetec.Properties.Resources.UnexpectedException, e.Error.Message);
                    Logger.Error(ExceptionMessages.UnknownErrorOccurred, errorMessage);
                }

                // Covers three cases: a script error, a NO_DATA interface error, and an error that
                // produced an empty message. All of them end up with the same generic text.
                if (!showMessageDialog || string.IsNullOrEmpty(errorMessage))
                {
                    errorMessage = Britetec.Properties.Resources.OperationCompletedWithErrors;
                    Logger.Error(ExceptionMessages.OperationCompletedWithError, errorMessage);
                }

                this.OnProgressChanged(Hardware.BritetecInterface.ProgressType.ERROR,
                    Environment.NewLine + errorMessage, Environment.NewLine + errorMessage, true);
                // The last argument is false for errors and true for both cancellation and normal
                // completion.
                MiddleWareProxy.SendTelemetry(Operation, errorMessage, ElapsedMilliseconds, false);
            }
            else if (e.Cancelled)
            {
                Logger.Info(e.Error, ExceptionMessages.OperationCancelled);
                this.OnProgressChanged(ProgressType.ERROR,
                    Environment.NewLine + Britetec.Properties.Resources.OperationCancelled,
                    Environment.NewLine + Britetec.Properties.Resources.ResourceManager.GetString(Am.St(495387273), System.Globalization.CultureInfo.InvariantCulture), true);
                MiddleWareProxy.SendTelemetry(Operation, ExceptionMessages.OperationCancelled, ElapsedMilliseconds, true);
            }
            else
            {
                Logger.Info(ExceptionMessages.OperationCompleted);
                MiddleWareProxy.SendTelemetry(Operation, ExceptionMessages.OperationCompleted, ElapsedMilliseconds, true);
            }

            // Runs on every outcome, after the result has been reported.
            this.EnableSystem();

            // Restore event handling
            this.MiddleWareProxy.Interface.MessageEvent -= this.MiddleWareProxy_MessageEvent;
            this.MiddleWareProxy.Interface.ProgressEvent -= this.OnProgressChanged;
            this.OnMessage(string.Empty, string.Empty, true);
        }


        /// <summary>
        /// This method is called when the operation is being perfomed.
        /// </summary>
        /// <param name="sender">BackgroundWorker object.</param>
        /// <param name="e">Event Argument containing the result of the operation.</param>
        protected override void DoWork(object? sender, DoWorkEventArgs e)
        {
            // These two handlers stay attached after DoWork returns; only OnWorkCompleted removes
            // them.
            this.MiddleWareProxy.Interface.ProgressEvent += this.OnProgressChanged;
            this.MiddleWareProxy.Interface.MessageEvent += this.MiddleWareProxy_MessageEvent;

            // Prepare interface for operation.
            this.ReportProgress(0);

            this.SetCurrentGaugePercentage();
            this.MiddleWareProxy.Interface.ResetMemorySlots();

            // DownloadCurSize is not reset here, so it keeps its value from the previous run until
            // a subclass sets it.
            this.DownloadPosition = 0;
            this.DownloadTotalSize = 0;
            this.MiddleWareProxy.Interface.TransferProgressEvent += this.DownloadProgressChanged;
            try
            {
                // Progress is set to 0 before the slots are reset and to -1 just before the
                // subclass work begins.
                this.ReportProgress(-1);
                this.OnExecute(sender, e);
            }
            catch (Exception exc)
            {
                // The exception is logged here and rethrown, so it still reaches the error
                // handling that runs after the work.
                Logger.Error(exc, "Exception catched in AbstractMasterOperationWorker.DoWork().");
                throw;
            }
            finally
            {
                // The transfer handler is removed in finally even when OnExecute throws, unlike
                // the progress and message handlers.
                this.MiddleWareProxy.Interface.TransferProgressEvent -= this.DownloadProgressChanged;
                this.ClearCurrentGauge();
            }
        }

        /// <summary>
        /// Modify the progress percentage to take care of the transfer done.
        /// </summary>
        /// <param name="percentage"></param>
        private void DownloadProgressChanged(int percentage)
        {
            // Add DownloadPosition to percentage
            double dp = this.DownloadPosition + (percentage * this.DownloadCurSize) / 100;
            if(this.DownloadTotalSize > 0)
            {
                double p = dp * 100d / this.DownloadTotalSize;
                this.ReportProgress((int)p);
            }            
        }
    }
}
