/*
 * Enables a set of datalog measures on the interface while datalog reading is paused.
 * OnPreWorkerStart stops datalog reading, reports progress -1, calls UnlockIfNeeded(0) on the
 * proxy and runs OnDoWork synchronously. It then restarts reading in a finally block. OnDoWork
 * returns the list of measures that passed the interface test as the worker result. Handlers
 * registered through AddRunWorkerCompleted run before the completion logging.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Threading;
using NLog;
using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Hardware.AutotunerInterface;
using Britetec.Models;

namespace Britetec.Operations.Datalog
{
    /// <summary>
    /// Background worker that is used to enable the datalog measures of a list already configured.
    /// </summary>
    internal sealed class DatalogMeasureEnablingWorker : AbstractOperationWorker
    {
        /// <summary>
        /// Keyed by the id that is assigned to each measure's IdDB when it is enabled.
        /// </summary>
        private readonly Dictionary<ushort, ATDatalogMeasure> _enabledMeasures;

        /// <summary>
        /// A private event, so outside code can subscribe only through the Add and Remove methods.
        /// </summary>
        private event RunWorkerCompletedEventHandler _RunWorkerCompleted;

        private static readonly NLog.Logger slog = NLog.LogManager.GetCurrentClassLogger();

        public DatalogMeasureEnablingWorker(MwProxy mwProxy, Dispatcher dispatcher,Dictionary<ushort, ATDatalogMeasure> enabledMeasures, string workerDescription)
    : base(mwProxy, dispatcher, workerDescription)
        {
            // A null dictionary is rejected at construction instead of failing later inside
            // OnDoWork.
            _enabledMeasures = enabledMeasures ?? throw new System.ArgumentNullException(nameof(enabledMeasures));
        }

        public void AddRunWorkerCompleted(RunWorkerCompletedEventHandler handler)
        {
            _RunWorkerCompleted += handler;
        }

        public void RemoveRunWorkerCompleted(RunWorkerCompletedEventHandler handler)
        {
            _RunWorkerCompleted -= handler;
        }


        /// <summary>
        /// Operation process completed handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void OnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // External handlers run first, before datalog reading is restarted and the outcome is
            // logged.
            _RunWorkerCompleted?.Invoke(sender, e);

            //restart the datalog reading (was stopped at the beginning)
            DatalogReadingWorkerStart();

            if (e.Error != null)
            {
                //Error on operation completition
                slog.Error(e.Error, "Datalog Operation ended with an error");
            }
            else if (e.Cancelled)
            {
                //Cancelled
                slog.Error(e.Error, "Datalog Operation cancelled");
            }
            else
            {
                //Done
                slog.Info("Datalog Operation ended with success");
            }
        }

        /// <summary>
        /// Worker main method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            // Collects only the measures that were actually enabled; this list becomes e.Result.
            List<ATDatalogMeasure> measures = new List<ATDatalogMeasure>();

            foreach (var enabledMeasure in _enabledMeasures)
            {
                ATDatalogMeasure item = enabledMeasure.Value;
                // Disabled entries are skipped without any report.
                if (item.IsEnabled)
                {
                    //In our collection, IsEnabled is only for checkbox list item.
                    // Test if the  Did of the item is found and enablable.
                    if (this.MiddleWareProxy.Interface.TestDatalogId(item.Did, 500))
                    {
                        // The dictionary key becomes the measure's IdDB, and that IdDB is the id
                        // passed to EnableDatalogId.
                        item.IdDB = enabledMeasure.Key;
                        this.MiddleWareProxy.Interface.EnableDatalogId(item.Did, item.IdDB, true, 500);
                        measures.Add(item);
                        ReportProgress(ProgressType.Info, string.Format(Properties.Resources.DatalogMeasureEnablingWorkerEnabledId, item.Did), string.Format(Properties.Resources.DatalogMeasureEnablingWorkerEnabledId, item.Did), true);
                    }
                    else
                    {
                        ReportProgress(ProgressType.Info, string.Format(Properties.Resources.DatalogMeasureEnablingWorkerTestDidFailed, item.Did), string.Format(Properties.Resources.DatalogMeasureEnablingWorkerTestDidFailed, item.Did), true);
                    }
                }
            }

            // The result holds the enabled measures in dictionary enumeration order and may be
            // empty.
            e.Result = measures;
        }

        protected override void OnPreWorkerStart(object sender, DoWorkEventArgs e)
        {
            // Reading is stopped before any test or enable call is sent to the interface. It is
            // restarted in the finally block below even if OnDoWork throws.
            this.DatalogReadingWorkerStop();

            ReportProgress(-1);

            this.MiddleWareProxy.UnlockIfNeeded(0);
            try
            {
                // Cancellation is checked only after OnDoWork has handled every measure. The loop
                // itself never reads CancellationPending, so a cancel request only sets e.Cancel
                // afterwards.
                OnDoWork(sender, e);
                if (this.CancellationPending)
                {
                    slog.Warn("Datalog operation has been aborted");
                    e.Cancel = true;
                }
            }
            finally
            {
                DatalogReadingWorkerStart();
            }
        }
    }
}
