/*
 * Checks the connection settings and the Mount that uses them. The settings dialog is answered
 * from a timer: OK must save what a fresh AutoTunerSettings loads back, and Cancel must leave both
 * the saved file and App.Settings as they were. A theory connects a new Mount for each connection
 * kind and checks each axis's address. It also checks that the status follows a small move of axis
 * 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace AutoTuner.Tests
{
    public class MountTests
    {
        readonly string _home = TestHome.Dir;

        /// <summary>When the dialog shows, changes it and presses the named button.</summary>
        static void AnswerDialog(Action<ConnectionSettingsForm> change, string button)
        {
            // A Windows Forms timer ticks on this thread's message loop, which keeps running while
            // a dialog is shown modally, so the timer is started before the call that opens the
            // dialog.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.OfType<ConnectionSettingsForm>().FirstOrDefault();
                // Ticks that come before the dialog is open and visible do nothing, and the timer
                // goes on polling every 50 ms.
                if (dialog == null || !dialog.Visible) return;
                // The timer is stopped first so that no later tick answers the dialog a second
                // time.
                timer.Stop();
                change(dialog);
                ((Button)dialog.Controls.Find(button, true)[0]).PerformClick();
            };
            timer.Start();
        }

        [Fact]
        public void ConnectionSettingsChangedInTheDialogComeBackAtTheNextStartAndCancelChangesNothing()
        {
            using (var form = new AutoTunerMainForm())
            {
                AnswerDialog(d =>
                {
                    d.IsUdp = true;
                    d.IsEdgeController = true;
                    d.EdgeControllerIP = "127.0.0.7";
                    d.LMountConnectionMethod = "ethernet";
                    d.LMountIPAddress = "127.0.0.8";
                }, "buttonOK");
                form.EditConnectionSettings();

                // A separate settings object loaded from disk shows what OK saved, not what
                // App.Settings holds in memory.
                var next = new AutoTunerSettings();
                Assert.True(next.Load());
                Assert.Equal(MountInterface.UDP, next.Mount.Value);
                Assert.True(next.UseEdgeController.Value);
                Assert.False(next.UseMaestro.Value);
                Assert.Equal("127.0.0.7", next.EdgeControllerIpAddress.Value);
                Assert.Equal("ethernet", next.LMountConnectionMethod.Value);
                Assert.Equal("127.0.0.8", next.LMountIPAddress.Value);

                var saved = File.ReadAllText(next.DefaultPath);
                AnswerDialog(d =>
                {
                    d.IsUdp = false;
                    d.LMountIPAddress = "127.0.0.9";
                }, "buttonCancel");
                form.EditConnectionSettings();
                // After Cancel the saved file is unchanged byte for byte, and the in-memory choice
                // is still UDP despite the dialog's IsUdp = false.
                Assert.Equal(saved, File.ReadAllText(next.DefaultPath));
                Assert.Equal(MountInterface.UDP, App.Settings.Mount.Value);
            }
        }

        [Theory]
        [InlineData("udp maestro", "udp:127.0.3.1:5001", "udp:127.0.3.2:5001")]
        [InlineData("udp pwecat", "udp:127.0.3.1:5001", "udp:127.0.3.2:5001")]
        [InlineData("udp edge", "udp:127.0.3.9:5051", "udp:127.0.3.9:5052")]
        [InlineData("udp direct", "udp:127.0.3.1:5001", "udp:127.0.3.2:5001")]
        [InlineData("lmount serial", "serial:COM31", "serial:COM32")]
        [InlineData("lmount ethernet", "tcp:127.0.3.5:2242", "tcp:127.0.3.5:2142")]
        [InlineData("lmount usb", "serial:ElmoUSB0", "serial:ElmoUSB1")]
        public void EachConnectionKindReachesBothAxesWhoseStatusShowsAndUpdates(string kind, string address0, string address1)
        {
            var s = App.Settings;
            s.Mount.Value = kind.StartsWith("udp") ? MountInterface.UDP : MountInterface.LMount;
            // The second word of the case name, such as "serial" or "edge", becomes the LMount
            // connection method, also for the UDP cases.
            s.LMountConnectionMethod.Value = kind.Split(' ')[1];
            s.LMountSerialPort1.Value = "COM31";
            s.LMountSerialPort2.Value = "COM32";
            s.LMountIPAddress.Value = "127.0.3.5";
            s.UseMaestro.Value = kind.EndsWith("maestro");
            s.UsePWECat.Value = kind.EndsWith("pwecat");
            s.UseEdgeController.Value = kind.EndsWith("edge");
            s.MaestroIpAddress.Value = s.PWECatIpAddress.Value = "127.0.3.3";
            s.EdgeControllerIpAddress.Value = "127.0.3.9";
            s.UdpIpAddressAxis0.Value = "127.0.3.1";
            s.UdpIpAddressAxis1.Value = "127.0.3.2";
            // A fresh Mount, not App.Mount, is expected to take these settings from App.Settings
            // when it connects.
            var mount = new Mount();

            mount.Connect();
            try
            {
                Assert.True(mount.IsConnected);
                Assert.Equal(address0, mount.Axis0.Address);
                Assert.Equal(address1, mount.Axis1.Address);
                mount.GetStatus();
                // At 3600000 ticks per revolution, the 2000-tick move below is 2000 × 360 /
                // 3600000 = 0.2 degrees, the figure checked to 2 decimals.
                Assert.All(mount.AxisStatus, a => Assert.Equal(3600000, a.TicksPerRev));
                Assert.All(mount.AxisStatus, a => Assert.False(a.IsMotorEnabled));

                double start0 = mount.AxisStatus[0].Pos.Degs, start1 = mount.AxisStatus[1].Pos.Degs;
                // The motor is turned on, an absolute target is set 2000 ticks past the current
                // position, and BG starts the move; 300 ms is left for it before the status is
                // read again.
                mount.Axis1.SetValue("MO", 1);
                mount.Axis1.SetValue("PA", mount.AxisStatus[1].PosTicks + 2000);
                mount.Axis1.SendCommand("BG");
                System.Threading.Thread.Sleep(300);
                mount.GetStatus();
                Assert.True(mount.AxisStatus[1].IsMotorEnabled);
                Assert.False(mount.AxisStatus[0].IsMotorEnabled);
                Assert.Equal(0.2, mount.AxisStatus[1].Pos.Degs - start1, 2);
                Assert.Equal(start0, mount.AxisStatus[0].Pos.Degs);
                mount.Axis1.SetValue("MO", 0);
            }
            finally
            {
                mount.Disconnect();
            }
            Assert.False(mount.IsConnected);
        }
    }
}
