/*
 * Runs the identify operation; its whole work is the base ExecuteEcuOperation.
 */
using System.ComponentModel;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Models;

namespace Britetec.Operations
{
    public sealed class IdentifyOperationWorker : AbstractEcuOperationWorker
    {
        public IdentifyOperationWorker(MwProxy aMiddleWareProxy, Dispatcher aDispatcher, ATProtocol aDeviceType)
            : base(aMiddleWareProxy, aDispatcher, Britetec.Properties.Resources.Operation_Identify, aDeviceType)
        {
        }

        /// <summary>
        /// Sets the base IsBackToStockContext flag; call it before the worker starts so the run
        /// sees the value.
        /// </summary>
        public void SetIsBackToStockContext(bool aValue)
        {
            IsBackToStockContext = aValue;
        }

        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            ExecuteEcuOperation();
        }
    }
}
