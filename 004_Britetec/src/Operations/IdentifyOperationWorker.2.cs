/*
 * Worker that runs the inherited identify operation under a fixed operation name.
 * SetIsBackToStockContext sets the inherited flag, and it has to be called before the run for the
 * flag to take effect.
 */
using Britetec.Operations.Master;
using System.ComponentModel;
using System.Windows.Threading;
using Britetec.Properties;
using Britetec.Hardware;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.BritetecInterface;
using Britetec.Controllers;
using Britetec.Models;

namespace Britetec.Operations
{
    public sealed class IdentifyOperationWorker : AbstractEcuOperationWorker
    {
        /// <summary>
        /// Flag to indicate whether Gen3 is in back to stock context or not
        /// </summary>
        public void SetIsBackToStockContext(bool isBackToStockContext
        )
        {
            this.IsBackToStockContext = isBackToStockContext
            ;
        }

        public IdentifyOperationWorker(MwProxy proxy, Dispatcher dispatcher, ATProtocol protocol) : base(proxy, dispatcher, Am.St(495387284), protocol)
        {
        }

        /// <summary>
        /// Adds no steps of its own: all work, progress and errors come from
        /// ExecuteIdentifyOperation.
        /// </summary>
        protected override void OnExecute(object? sender, DoWorkEventArgs e)
        {
            ExecuteIdentifyOperation();
        }
    }
}
