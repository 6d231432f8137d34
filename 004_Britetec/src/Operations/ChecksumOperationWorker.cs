/*
 * Declares a sealed write worker created with a protocol, an ECU layout and optionally existing
 * ECU data, named after the write-operation resource text, and keeps the layout and data in
 * fields.
 */
using Britetec.Controllers;
using NLog;
using System.ComponentModel;
using System.Windows.Threading;

namespace Britetec.Operations
{
    /// <summary>
    /// Operation Worker for the checksum of the ECU data.
    /// </summary>
    public sealed class ChecksumOperationWorker : AbstractWriteOperationWorker
    {
        private static readonly NLog.Logger LOG = LogManager.GetCurrentClassLogger();
        private Hardware.Models.ATEcuLayout layout;
        private Hardware.EcuData ecuData;

        /// <summary>
        /// data is optional and defaults to null.
        /// </summary>
        public ChecksumOperationWorker(MwProxy proxy, Dispatcher aDispatcher, Models.ATProtocol inProtocol, Hardware.Models.ATEcuLayout layout, Hardware.EcuData data = null) :
           base(proxy, aDispatcher, Properties.Resources.WritingIntoTheEcu, inProtocol)
        {
            this.layout = layout;
            ecuData = data;
        }

        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {

        }
    }
}
