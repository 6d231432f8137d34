using System.ComponentModel;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Hardware.Models;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Operations.Master
{
    /// <summary>
    /// Added (the slave files panel's encrypt calls it): the blocks of a backup go to the device in
    /// master form and come back as the slave reads them, encrypted for it. The slave's data is
    /// the worker's result.
    /// </summary>
    internal sealed class EncryptBackupOperationWorker : AbstractMasterOperationWorker
    {
        private readonly EcuData backup;
        private readonly ATEcuLayout layout;

        public EncryptBackupOperationWorker(MwProxy middleWareProxy, Dispatcher dispatcher, uint slaveId, EcuData backup, ATEcuLayout layout)
            : base(middleWareProxy, dispatcher, "encrypt backup", slaveId)
        {
            this.backup = backup;
            this.layout = layout;
        }

        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = TransferBlocks(backup, DeviceMode.Master, DeviceMode.Slave, EcuData.CreateInstance(DeviceMode.Slave, layout));
        }
    }
}
