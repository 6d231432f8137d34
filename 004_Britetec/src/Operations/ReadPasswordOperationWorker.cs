using System.ComponentModel;
using System.Globalization;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Hardware.Models;
using Britetec.Models;
using Britetec.Properties;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Operations
{
    /// <summary>
    /// Added (the operation panel's password-only read calls it): runs the ECU's password read,
    /// whose script reports the password; nothing is downloaded and no file is written.
    /// </summary>
    public sealed class ReadPasswordOperationWorker : AbstractReadOperationWorker
    {
        public ReadPasswordOperationWorker(MwProxy middleWareProxy, Dispatcher dispatcher, ATProtocol protocol, ATEcuLayout ecuLayout)
            : base(middleWareProxy, dispatcher, "readpassword", protocol)
        {
        }

        protected override void OnDoWork(object sender, DoWorkEventArgs e)
        {
            ShowMsgBox(Resources.DownloadingPassword, Resources.ResourceManager.GetString("DownloadingPassword", CultureInfo.InvariantCulture), true);
            AddMsgToLog(ProgressType.LOG, Resources.ResourceManager.GetString("DownloadingPassword", CultureInfo.InvariantCulture));

            ExecuteEcuOperation();

            ShowMsgBox(Resources.Done, Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture), true);
            AddMsgToLog(ProgressType.LOG, Resources.ResourceManager.GetString("Done", CultureInfo.InvariantCulture));
        }
    }
}
