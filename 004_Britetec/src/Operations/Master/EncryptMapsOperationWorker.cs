using System.ComponentModel;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Hardware;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Operations.Master
{
    /// <summary>
    /// Added (the slave files panel's encrypt calls it): a maps file goes to the device as the
    /// tuned block (I-Flash, as the write worker sends tuned data) and comes back encrypted for
    /// the slave. Its bytes are the worker's result, which the slave file keeps as its tuned data.
    /// </summary>
    internal sealed class EncryptMapsOperationWorker : AbstractMasterOperationWorker
    {
        private readonly byte[] maps;

        public EncryptMapsOperationWorker(MwProxy middleWareProxy, Dispatcher dispatcher, uint slaveId, byte[] maps)
            : base(middleWareProxy, dispatcher, "encrypt maps", slaveId)
        {
            this.maps = maps;
        }

        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            var data = new EcuData(string.Empty);
            data.AddIFlashData(maps);
            e.Result = TransferBlocks(data, DeviceMode.Master, DeviceMode.Slave, new EcuData(string.Empty)).GetIFlashData(0);
        }
    }
}
