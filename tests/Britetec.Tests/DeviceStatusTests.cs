/*
 * Checks the value converters that turn a device's id, mode and hardware version into status bar
 * text and flags. Every converter is called through one helper with the same target type,
 * parameter and culture. The first test reads live values from a device opened inside the shared
 * "Simulated device" collection and builds its expected texts from those values. The second test
 * feeds fixed edge values such as zero, null and the disconnected mode.
 */
using System;
using System.Globalization;
using Britetec.Hardware;
using Britetec.Models;
using Britetec.Properties;
using Britetec.Tools;
using Xunit;
using static Britetec.Hardware.BritetecInterface;

namespace Britetec.Tests
{
    /// <summary>
    /// xUnit does not run tests of one collection in parallel, so only one test at a time opens the
    /// device shared by this collection.
    /// </summary>
    [Collection("Simulated device")]
    public class DeviceStatusTests
    {
        public DeviceStatusTests()
        {
            // xUnit creates a new instance for each test, so this call runs before every test in
            // the class.
            PresentationFrameworkStandIn.Use();
        }

        /// <summary>
        /// Takes a converter's Convert as a delegate so that any converter with the four-argument
        /// signature is checked the same way: object target type, null parameter and invariant
        /// culture.
        /// </summary>
        private static object Convert(Func<object, Type, object, CultureInfo, object> convert, object value) =>
            convert(value, typeof(object), null, CultureInfo.InvariantCulture);

        [Fact]
        public void StatusBarShowsTheConnectedDevicesIdModeAndVersion()
        {
            // The using block disposes the device even when an assertion fails partway through.
            using (var device = new BritetecInterface(8137, 131, 13854, 1, null))
            {
                uint id = device.GetDeviceId();
                DeviceMode mode = device.GetDeviceMode();
                ATHardwareVersion version = device.GetHardwareVersion();

                // The expected texts use the id and version the device returned, so these checks
                // hold for any values it reports. Only the mode is fixed: it must be Locked, so
                // the not-locked flag is false and the connected flag is true.
                Assert.Equal(string.Format(Resources.ConnectedToAutotunerInterfaceId, id), Convert(new DeviceIDToConnectedText().Convert, id));
                Assert.Equal(Resources.Locked, Convert(new DeviceModeToText().Convert, mode));
                Assert.Equal(false, Convert(new DeviceModeNotLocked().Convert, mode));
                Assert.Equal(true, Convert(new DeviceModeConnected().Convert, mode));
                Assert.Equal(Resources.Bootloader + ": " + version.BootloaderVersion + Environment.NewLine + Resources.Firmware + ": " + version.FirmwareVersion,
                    Convert(new HardwareVersionToText().Convert, version));
                Assert.Equal("v" + version.FirmwareVersion, Convert(new HardwareVersionToShortText().Convert, version));
            }
        }

        [Fact]
        public void ModeConvertersTellConnectionLockAndMasterOrSlave()
        {
            // A zero uint and a boxed int of 42 both give the not-connected text, while the
            // connected text above used the uint id the device returned.
            Assert.Equal(Resources.NotConnectedToATInterface, Convert(new DeviceIDToConnectedText().Convert, 0u));
            Assert.Equal(Resources.NotConnectedToATInterface, Convert(new DeviceIDToConnectedText().Convert, 42));
            Assert.Equal(Resources.NotConnectedToATInterface, Convert(new DeviceModeToText().Convert, DeviceMode.Disconnected));
            // None gives empty text, not the not-connected text used for Disconnected.
            Assert.Equal(string.Empty, Convert(new DeviceModeToText().Convert, DeviceMode.None));
            Assert.Equal(string.Empty, Convert(new HardwareVersionToText().Convert, null));
            Assert.Equal(false, Convert(new DeviceModeConnected().Convert, DeviceMode.Disconnected));
            Assert.Equal(false, Convert(new DeviceModeNotBootloader().Convert, DeviceMode.Bootloader));
            // Null is read as not out of bootloader, giving false just as the Bootloader mode
            // does.
            Assert.Equal(false, Convert(new DeviceModeNotBootloader().Convert, null));

            // Master and Slave count as master-or-slave and Locked does not, and the inverted
            // converter must give the opposite value for each.
            foreach (var (mode, masterOrSlave) in new[] { (DeviceMode.Master, true), (DeviceMode.Slave, true), (DeviceMode.Locked, false) })
            {
                Assert.Equal(masterOrSlave, Convert(new DeviceModeMasterSlaveBooleanConverter().Convert, mode));
                Assert.Equal(!masterOrSlave, Convert(new DeviceModeMasterSlaveBooleanConverterInverted().Convert, mode));
            }
            // On null the plain converter gives false and the inverted one gives true, so null
            // does not throw.
            Assert.Equal(false, Convert(new DeviceModeMasterSlaveBooleanConverter().Convert, null));
            Assert.Equal(true, Convert(new DeviceModeMasterSlaveBooleanConverterInverted().Convert, null));
        }
    }
}
