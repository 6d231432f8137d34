/*
 * Exercises the device side of the hardware layer in three xUnit classes. The first parses ECU
 * memory layouts from JSON and checks backups against them. The second covers the USB interface's
 * connect, unlock, read and hot-plug behaviour. The third covers a network traffic counter and its
 * byte formatting. Layout tests rebuild the layout and the backups for every assertion, so a
 * change made in one test never reaches another. The interface tests flip the static
 * UsbInterface.Present flag, which every later call sees, so the hot-plug test restores it in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Britetec.Hardware.Exceptions;
using Britetec.Hardware.Models;
using Britetec.Usb;
using Newtonsoft.Json;
using Xunit;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Hardware.Tests
{
    public class EcuLayoutTests
    {
        /// <summary>
        /// The layout has two 16-byte I-Flash blocks, one 8-byte D-Flash, 4 bytes of EEPROM and 8
        /// of E-Flash. One maps area is 8 bytes at offset 4 of I-Flash block 1, written to offset 0
        /// of the 32-byte maps file. The other is the whole E-Flash, written to offset 8.
        /// </summary>
        private const string LayoutJson = @"{ ""name"": ""EDC17"", ""iflash_count"": 2, ""iflash_size"": 16, ""dflash_count"": 1,
            ""dflash_size"": 8, ""eeprom_size"": 4, ""eflash_size"": 8, ""maps_file_size"": 32,
            ""default_maps_areas"": [
                { ""location_type"": ""IFLASH"", ""location_index"": 1, ""start_address"": 4, ""size"": 8, ""destination_offset"": 0 },
                { ""location_type"": ""EFLASH"", ""location_index"": 0, ""start_address"": 0, ""size"": 8, ""destination_offset"": 8 } ] }";

        /// <summary>
        /// This is a property rather than a field, so each read deserializes a new layout and a
        /// test can remove a maps area from its copy without affecting other tests.
        /// </summary>
        private static ATEcuLayout Layout => JsonConvert.DeserializeObject<ATEcuLayout>(LayoutJson);

        /// <summary>
        /// Builds a backup that matches the layout's block counts and sizes. An eflashSize of 0
        /// leaves the E-Flash unset, and any other value sets a block of that length so the size
        /// checks can be exercised.
        /// </summary>
        private static EcuData Backup(string name, int eflashSize)
        {
            var data = new EcuData(name) { EepromData = new byte[4] };
            data.AddIFlashData(new byte[16]);
            data.AddIFlashData(new byte[16]);
            data.AddDFlashData(new byte[8]);
            if (eflashSize > 0)
                data.EFlashData = new byte[eflashSize];
            return data;
        }

        [Fact]
        public void LayoutTellsTheReadSizeAndTheMapsTheDataHolds()
        {
            ATEcuLayout layout = Layout;
            // Only the memory blocks count toward the full read size, 32 + 8 + 4 + 8 = 52 bytes;
            // the 32-byte maps file is not part of it.
            Assert.Equal(2 * 16 + 8 + 4 + 8, layout.DownloadFullSize);
            // True because one of the two default maps areas lies in the E-Flash.
            Assert.True(layout.DefaultMapsAreasNeedsEFlash);

            // A maps-only read brings I-Flash block 0 alone: neither area's block is there.
            var mapsOnly = new EcuData("EDC17");
            mapsOnly.AddIFlashData(new byte[16]);
            Assert.Empty(layout.GetMapsAreasForData(mapsOnly));
            // Without E-Flash data only the I-Flash area is returned; with an 8-byte E-Flash both
            // areas are returned.
            Assert.Equal(DataType.IFLASH, Assert.Single(layout.GetMapsAreasForData(Backup("EDC17", 0))).LocationType);
            Assert.Equal(2, layout.GetMapsAreasForData(Backup("EDC17", 8)).Count());

            Assert.True(Backup("EDC17", 8).IsValidForLayout(layout));
            Assert.False(Backup("EDC17", 0).IsValidForLayout(layout));
            // An 11-byte I-Flash block added at index 1 breaks the 16-byte size rule, just as a
            // missing E-Flash does.
            var shortBlock = Backup("EDC17", 8);
            shortBlock.AddIFlashData(new byte[11], 1);
            Assert.False(shortBlock.IsValidForLayout(layout));
        }

        [Fact]
        public void RecoveryDataMustHoldEveryBlockTheLayoutNeeds()
        {
            ATEcuLayout layout = Layout;
            // Recovery data needs every block. The E-Flash must be exactly 8 bytes, so 7 fails,
            // and the EEPROM and D-Flash must also be present.
            Assert.True(Backup("EDC17", 8).IsValidRecoveryData(layout));
            Assert.False(Backup("EDC17", 0).IsValidRecoveryData(layout));
            Assert.False(Backup("EDC17", 7).IsValidRecoveryData(layout));

            var noEeprom = Backup("EDC17", 8);
            noEeprom.EepromData = null;
            Assert.False(noEeprom.IsValidRecoveryData(layout));
            var missingDFlash = new EcuData("EDC17") { EepromData = new byte[4], EFlashData = new byte[8] };
            missingDFlash.AddIFlashData(new byte[16]);
            missingDFlash.AddIFlashData(new byte[16]);
            Assert.False(missingDFlash.IsValidRecoveryData(layout));

            // Without maps in the E-Flash, a backup needs none.
            layout.DefaultMapsAreas.RemoveAt(1);
            // With only the I-Flash area left, the backup without E-Flash that failed above now
            // passes.
            Assert.True(Backup("EDC17", 0).IsValidRecoveryData(layout));

            // A backup whose name differs from the layout's throws instead of returning false, and
            // the exception message is that name.
            Assert.Equal("MED17", Assert.Throws<InvalidRecoveryDataNameException>(() => Backup("MED17", 8).IsValidRecoveryData(layout)).Message);
        }

        [Fact]
        public void DataObjectFollowsTheDeviceMode()
        {
            // Master and Slave modes each produce their own data subclass, while Locked yields no
            // data object at all.
            Assert.IsType<MasterEcuData>(EcuData.CreateInstance(DeviceMode.Master, Layout));
            Assert.IsType<SlaveEcuData>(EcuData.CreateInstance(DeviceMode.Slave, Layout));
            Assert.Null(EcuData.CreateInstance(DeviceMode.Locked, Layout));
        }
    }

    public class InterfaceTests
    {
        /// <summary>
        /// Each call opens a new instance on the same identifiers, which lets the hot-plug test
        /// check that opening fails while the device is absent.
        /// </summary>
        private static BritetecInterface Open() => new BritetecInterface(8137, 131, 13854, 1, null);

        [Fact]
        public void ConnectReportsIdModeAndVersionAndTheUnlockStaysInForce()
        {
            using (BritetecInterface device = Open())
            {
                // A freshly opened device reports the expected id and Locked mode, and the driver
                // named in its firmware version matches GetDriver.
                Assert.Equal(UsbInterface.DeviceId, device.GetDeviceId());
                Assert.Equal(DeviceMode.Locked, device.GetDeviceMode());
                Assert.Equal(device.GetDriver(), device.GetHardwareVersion().FirmwareVersion.Driver);

                // The server refuses: its error comes through and the device stays locked.
                Assert.Throws<ServerError>(() => device.Unlock(challenge => throw new ServerError(HttpStatusCode.Forbidden)));
                // An unlock callback that returns the challenge unchanged is rejected with
                // UnlockException. Neither failed attempt changes the mode or grants any time to
                // live.
                Assert.Throws<UnlockException>(() => device.Unlock(challenge => challenge));
                Assert.Equal(DeviceMode.Locked, device.GetDeviceMode());
                Assert.Equal(0u, device.GetRemainingTTL());

                // While the device is locked, a flash read fails with an operation-failed status
                // naming the read command. GetInsecureData still returns two bytes, and
                // CancelScript returns false.
                var read = Assert.Throws<InterfaceCommandException>(() => device.DownloadData(DeviceMode.Master, DataType.IFLASH, 0));
                Assert.Equal(InterfaceCommandException.ErrorCode.CMD_STATUS_OPERATION_FAILED, read.Code);
                Assert.Equal(UsbInterface.CmdRead, read.Command);
                Assert.Equal(new byte[] { (byte)'S', (byte)'I' }, device.GetInsecureData(0, 0, 2));
                Assert.False(device.CancelScript());
            }
        }

        [Fact]
        public void HotPlugReportsArrivalAndDepartureAndAClosedInterfaceFails()
        {
            // States are appended from the notifier's callback, hence the lock around both the
            // writes and the final check. The auto-reset event wakes the test once per callback.
            var states = new List<bool>();
            var changed = new AutoResetEvent(false);
            BritetecInterface device = Open();
            using (var notifier = new UsbNotifier(8137, 131, 13854, 1))
            {
                try
                {
                    // The expected sequence true, false, true means starting hot-plug first
                    // reports the device already present, before anything is unplugged.
                    notifier.StartHotPlug(state => { lock (states) states.Add(state); changed.Set(); }, driver => { });
                    Assert.True(changed.WaitOne(5000));
                    // Clearing the static presence flag simulates unplugging. While it is clear,
                    // calls on the open instance and new opens both throw.
                    UsbInterface.Present = false;
                    Assert.True(changed.WaitOne(5000));
                    Assert.Throws<UsbInterfaceException>(() => device.GetDeviceId());
                    Assert.Throws<UsbInterfaceException>(() => Open());
                    UsbInterface.Present = true;
                    Assert.True(changed.WaitOne(5000));
                }
                finally
                {
                    // The flag is restored even when an assertion fails, since it is static and
                    // other tests expect a present device.
                    UsbInterface.Present = true;
                }
                lock (states)
                    Assert.Equal(new[] { true, false, true }, states);
            }
            // After Close the mode reads Disconnected and further commands throw.
            device.Close();
            Assert.Equal(DeviceMode.Disconnected, device.GetDeviceMode());
            Assert.Throws<UsbInterfaceException>(() => device.GetDeviceId());
        }
    }

    public class NetworkUsageTests
    {
        [Fact]
        public void CounterReadsTheMachinesTrafficFromItsStartLessLoopback()
        {
            // Takes a snapshot of the machine's IPv4 totals over up, non-loopback interfaces
            // before the counter starts. It serves as the upper bound showing the counter starts
            // from zero rather than reporting these totals.
            long machineTotal = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Sum(n => n.GetIPv4Statistics().BytesReceived + n.GetIPv4Statistics().BytesSent);
            var counter = new NetworkUsageCounter(true);
            Assert.True(counter.IsReady);

            // Sends 1 << 20 = 1,048,576 bytes over loopback. Since loopback is excluded, neither
            // direction may reach that amount.
            const int loopbackBytes = 1 << 20;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (TcpClient server = listener.AcceptTcpClient())
                {
                    client.GetStream().Write(new byte[loopbackBytes], 0, loopbackBytes);
                    var buffer = new byte[loopbackBytes];
                    // A stream read can return fewer bytes than asked, so the loop accumulates
                    // until the whole payload has arrived.
                    for (int read = 0; read < loopbackBytes;)
                        read += server.GetStream().Read(buffer, 0, buffer.Length - read);
                }
            }
            listener.Stop();

            NetworkUsageCounter.NetworkUsageBytes usage = counter.NetworkUsage;
            // Each direction must stay below the loopback volume, which shows that traffic was not
            // counted.
            Assert.InRange(usage.TxBytes, 0, loopbackBytes - 1);
            Assert.InRange(usage.RxBytes, 0, loopbackBytes - 1);
            // Counted from the start, not the machine's totals.
            Assert.True(machineTotal == 0 || usage.TxBytes + usage.RxBytes < machineTotal);
        }

        [Fact]
        public void UsageIsFormattedAndCompared()
        {
            // Units step by 1024: 512 stays in bytes, 1536 is 1.5 KB, and 3 × 2^20 is exactly 3 MB
            // with no fraction. The KB text uses the current culture's decimal separator.
            Assert.Equal("512 B", NetworkUsageCounter.FormatBytesWithUnit(512));
            Assert.Equal(1.5.ToString("0.#", CultureInfo.CurrentCulture) + " KB", NetworkUsageCounter.FormatBytesWithUnit(1536));
            Assert.Equal("3 MB", NetworkUsageCounter.FormatBytesWithUnit(3L << 20));

            var usage = new NetworkUsageCounter.NetworkUsageBytes(10, 20);
            // A clone compares equal, and any instance ranks above null. Swapping Tx and Rx makes
            // the values unequal, and one more received byte ranks the other value higher.
            Assert.Equal(0, usage.CompareTo((NetworkUsageCounter.NetworkUsageBytes)usage.Clone()));
            Assert.True(usage.CompareTo(null) > 0);
            Assert.NotEqual(0, usage.CompareTo(new NetworkUsageCounter.NetworkUsageBytes(20, 10)));
            Assert.True(usage.CompareTo(new NetworkUsageCounter.NetworkUsageBytes(10, 21)) < 0);
        }
    }
}
