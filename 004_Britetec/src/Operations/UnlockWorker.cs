using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Threading;
using Britetec.Controllers;
using Britetec.Hardware;
using Britetec.Hardware.Exceptions;
using Britetec.Models;
using NLog;

namespace Britetec.Operations
{
    /// <summary>
    /// Added: connects the device that arrived and unlocks it (MainWindow.ReconnectToDevice starts
    /// it, MainWindow.OnUnlockWorkerCompleted finishes the start with its result). The unlock is a
    /// licence check answered by the server: a refusal ends the work in UnlockException, a server
    /// failure in MiddleWareException, a blocked client in InvalidClientIpServerError.
    /// </summary>
    public sealed class UnlockWorker : BackgroundWorker
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly MwProxy proxy;

        /// <summary>
        /// The window and its dispatcher are the caller's; the work itself runs on the proxy.
        /// </summary>
        public UnlockWorker(MainWindow mainWindow, MwProxy proxy, Dispatcher dispatcher)
        {
            this.proxy = proxy;
        }

        public uint DeviceId { get; private set; }

        public ATHardwareVersion HardwareVersion { get; private set; }

        /// <summary>
        /// True while the interface's firmware is being flashed. This worker flashes nothing: the
        /// firmware and bootloader updates run in UpgradeWorker.
        /// </summary>
        public bool Upgrading { get; private set; }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            // Each arrival opens the device afresh, so a re-plugged one's mode is read again.
            if (!proxy.Connect())
            {
                throw new InterfaceNotActiveException(Properties.Resources.InterfaceNotActive);
            }

            DeviceId = proxy.DeviceId;
            HardwareVersion = proxy.GetHardwareVersion();
            Logger.Info("Unlocking device {DeviceId} in mode {DeviceMode}", DeviceId, proxy.DeviceMode);

            // A device in its bootloader has no application to unlock; it can only be flashed. One
            // whose unlock period still runs is not asked again (MwProxy.UnlockIfNeeded).
            if (proxy.DeviceMode != BritetecInterface.DeviceMode.Bootloader)
            {
                proxy.UnlockIfNeeded();
            }
        }

        /// <summary>
        /// The token the server gives to finish linking the device to an account (the courtesy
        /// ticket); null when the device is linked already. TokenNotFoundException when the server
        /// knows no account of it.
        /// </summary>
        public Task<string> FinishAccountLinkAsync()
        {
            return proxy.GetAccountToken();
        }
    }
}
