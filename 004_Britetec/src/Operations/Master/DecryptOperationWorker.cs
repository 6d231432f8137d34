using System.ComponentModel;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Hardware.Models;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Operations.Master
{
    /// <summary>
    /// Added (the slave files panel's decrypt calls it): the blocks of a slave file go to the
    /// device as the slave sent them and come back in master form, decrypted; for maps, only the
    /// blocks the layout's maps lie in. The decrypted data is the worker's result.
    /// </summary>
    internal sealed class DecryptOperationWorker : AbstractMasterOperationWorker
    {
        private readonly EcuData slaveData;
        private readonly ATEcuLayout layout;
        private readonly bool mapsOnly;

        public DecryptOperationWorker(MwProxy middleWareProxy, Dispatcher dispatcher, uint slaveId, EcuData slaveData, ATEcuLayout layout, bool mapsOnly)
            : base(middleWareProxy, dispatcher, "decrypt", slaveId)
        {
            this.slaveData = slaveData;
            this.layout = layout;
            this.mapsOnly = mapsOnly;
        }

        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            EcuData decrypted = TransferBlocks(slaveData, DeviceMode.Slave, DeviceMode.Master, EcuData.CreateInstance(DeviceMode.Master, layout),
                mapsOnly ? layout.DefaultMapsAreas : null);
            decrypted.VirtualRead = slaveData.VirtualRead;
            e.Result = decrypted;
        }
    }
}
