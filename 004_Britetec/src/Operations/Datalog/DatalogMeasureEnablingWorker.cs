/*
 * Enables datalog measurements on the ECU in a background worker. HandleDoWork starts the
 * stopwatch, unlocks the proxy if needed and runs OnDoWork. OnDoWork tests and enables each
 * measure marked as enabled and returns the list of those enabled as the worker's result.
 * HandleRunWorkerCompleted then raises EnablingCompleted and logs the outcome.
 */
using System;
using Britetec.Controllers;

namespace Britetec.Operations.Datalog
{
    using static Britetec.Hardware.BritetecInterface;
    using Britetec.Models;
    using Britetec.Properties;
    using NLog;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows.Threading;

    /// <summary>
    /// Operation worker to enable datalog measurements on the ECU.
    /// </summary>
    internal sealed class DatalogMeasureEnablingWorker : AbstractOperationWorker
    {
        private static readonly Logger LOG = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Keyed by the ushort that OnDoWork copies into each enabled measure's IdDB.
        /// </summary>
        private Dictionary<ushort, ATDatalogMeasure> datalogMeasures;

        /// <summary>
        /// Raised when the enabling of the datalog measurements has completed.
        /// </summary>
        public event RunWorkerCompletedEventHandler EnablingCompleted;

        /// <summary>
        /// Creates a new <see cref="DatalogMeasureEnablingWorker"/> to enable datalog measurement on the given <paramref name="aProxy"/>.
        /// </summary>
        /// <param name="aProxy">The tuner service to enable datalog mesurements on.</param>
        /// <param name="dispatcher"></param>
        /// <param name="enableTable">The datalog measurements to enable.</param>
        /// <param name="name"></param>
        public DatalogMeasureEnablingWorker(MwProxy aProxy, Dispatcher dispatcher,
            Dictionary<ushort, ATDatalogMeasure> enableTable, string name)
            : base(aProxy, dispatcher, name)
        {
            // A null table is rejected at construction, and the resource text is passed as the
            // exception's parameter name.
            if (enableTable == null)
                throw new System.ArgumentNullException(Resources.DatalogNil);
            datalogMeasures = enableTable;
        }

        protected override void HandleRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Subscribers are notified before the error and cancel checks, so they receive every
            // outcome, failures included, and must inspect e themselves.
            EnablingCompleted?.Invoke(sender, e);
            ElapsedTimePause();
            if (e.Error != null)
            {
                LOG.Error(e.Error, Britetec.Properties.Resources.ErrorDuringEnablingOfDatalogMeasurements);
                return;
            }
            if (e.Cancelled)
            {
                // Errors were handled above, so e.Error is null here and only the message is
                // logged.
                LOG.Error(e.Error, Britetec.Properties.Resources.DatalogEnablingCancelled);
                return;
            }
            LOG.Info(Britetec.Properties.Resources.DatalogMeasurementsSuccessfullyEnabled);
        }

        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            List<ATDatalogMeasure> list = new List<ATDatalogMeasure>();
            foreach (KeyValuePair<ushort, ATDatalogMeasure> item in datalogMeasures)
            {
                ATDatalogMeasure value = item.Value;
                // Disabled measures are skipped silently; enabled ones whose Did fails
                // TestDatalogId are only reported as not enabled and are left out of the result.
                if (value.IsEnabled)
                {
                    if (MiddleWareProxy.Interface.TestDatalogId(value.Did))
                    {
                        // IdDB is taken from the dictionary key and passed with the Did to
                        // EnableDatalogId.
                        value.IdDB = item.Key;
                        MiddleWareProxy.Interface.EnableDatalogId(value.Did, value.IdDB, true);
                        list.Add(value);
                        UpdateProgress(ProgressType.INFO, string.Format(Properties.Resources.DatalogMeasurementWasEnabledOnTheECU, value.Did), string.Format(Properties.Resources.DatalogMeasurementWasEnabledOnTheECU, value.Did), true);
                    }
                    else
                    {
                        UpdateProgress(ProgressType.INFO, string.Format(Properties.Resources.DatalogMeasurementWasNOTEnabledOnTheECU, value.Did), string.Format(Properties.Resources.DatalogMeasurementWasNOTEnabledOnTheECU, value.Did), true);
                    }
                }
            }
            e.Result = list;
        }

        protected override void HandleDoWork(object sender, DoWorkEventArgs e)
        {
            ElapsedTimeStart();
            // -1 differs from the base worker's initial last value of 0, so this report is
            // forwarded to listeners.
            UpdateProgress(-1);
            MiddleWareProxy.UnlockIfNeeded();

            try
            {
                OnDoWork(sender, e);
                // Cancellation is checked only after all measures are processed, because OnDoWork
                // does not poll it. An exception from OnDoWork skips this check and reaches the
                // completion handler as e.Error.
                if (CancellationPending)
                {
                    LOG.Warn(Properties.Resources.WorkerThreadWasCancelled);
                    e.Cancel = true;
                }
            }
            finally
            {
                // Pausing in finally stops the clock on failure too; the completion handler pauses
                // again, which does nothing when the clock is already stopped.
                ElapsedTimePause();
            }
        }
    }
}
