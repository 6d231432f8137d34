// Stands in for the USB driver library (namespace Britetec.Usb) through which Britetec.Hardware talks to
// the program's interface device, and for the device behind it; neither can be had here. The device is
// simulated in-process, one per program, and keeps its mode and its log while the program opens and
// closes it: its id, mode, hardware version, voltages and the data it gives while locked. It holds no
// unlock key: every unlock answer is refused, so it stays locked and refuses each ECU command (read,
// write, script, datalog).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Britetec.Usb
{
    /// <summary>The modes the device reports.</summary>
    public enum UsbDeviceMode : byte
    {
        Locked = 1,
        Master = 2,
        Bootloader = 3
    }

    /// <summary>A command the device refused or could not carry out: the command and its status.</summary>
    public sealed class UsbCommandException : IOException
    {
        public const int StatusCancelled = 1;
        public const int StatusOperationFailed = 2;
        public const int StatusNoData = 3;

        public UsbCommandException(byte command, int status, string message) : base(message)
        {
            Command = command;
            Status = status;
        }

        public byte Command { get; }

        public int Status { get; }
    }

    /// <summary>An open connection to the device.</summary>
    public sealed class UsbInterface : IDisposable
    {
        public const byte CmdRead = 0x10;
        public const byte CmdWrite = 0x11;
        public const byte CmdScript = 0x20;
        public const byte CmdUnlock = 0x30;
        public const byte CmdFlash = 0x40;
        public const byte CmdLog = 0x50;

        private const string Vin = "SIMULATEDVEHICLE1";
        private const string SoftwareId = "SIM0000001";

        private static readonly object Sync = new object();
        private static readonly List<string> Log = new List<string>();
        private static UsbDeviceMode mode = UsbDeviceMode.Locked;

        private bool closed;

        private UsbInterface()
        {
        }

        /// <summary>Whether the device is plugged in; the simulated device is, until told otherwise.</summary>
        public static bool Present { get; set; } = true;

        public static bool IsConnected(int vendorId, int productId, int release, int interfaceNumber)
        {
            return Present;
        }

        /// <summary>Opens the device; a serial number, when given, must be the device's.</summary>
        public static UsbInterface Open(int vendorId, int productId, int release, int interfaceNumber, string serialNumber)
        {
            if (!Present || (serialNumber != null && serialNumber != DeviceId.ToString("X8")))
                throw new IOException("Device not found");
            return new UsbInterface();
        }

        public const uint DeviceId = 0x0001E240;

        public uint Id
        {
            get
            {
                Check();
                return DeviceId;
            }
        }

        public UsbDeviceMode Mode
        {
            get
            {
                Check();
                return mode;
            }
        }

        /// <summary>Bootloader and firmware versions: major, minor, revision.</summary>
        public int[] BootloaderVersion => new[] { 1, 2, 0 };

        public int[] FirmwareVersion => new[] { 3, 4, 0 };

        public string Driver => "drv1";

        /// <summary>The master a slave device is bound to; this device is a master.</summary>
        public uint MasterId => 0;

        public ulong Capabilities => 0x0F;

        /// <summary>Seconds the device stays unlocked; it is never unlocked here.</summary>
        public uint RemainingTtl => 0;

        public uint ObdVoltage => 12400;

        public uint BootVoltage => 12100;

        public uint BootCurrent => 150;

        public bool BootPowerState => true;

        /// <summary>Only a script fills the named slots, and none runs on the locked device.</summary>
        public byte[] GetSlot(string name) => null;

        public void ClearSlots()
        {
            Record("slots cleared");
        }

        /// <summary>Data the device gives while locked: 0 the VIN, 1 the software id, 2 the device id.</summary>
        public byte[] GetInsecureData(uint index)
        {
            switch (index)
            {
                case 0: return Encoding.ASCII.GetBytes(Vin);
                case 1: return Encoding.ASCII.GetBytes(SoftwareId);
                case 2: return Encoding.ASCII.GetBytes(DeviceId.ToString("X8"));
                default: throw new UsbCommandException(CmdRead, UsbCommandException.StatusNoData, "No such data");
            }
        }

        public byte[] Read(byte area, uint index, int offset, int length, Action<int> progress) => throw Locked(CmdRead);

        public void Write(byte area, uint index, int offset, byte[] data, Action<int> progress) => throw Locked(CmdWrite);

        public void RunScript(string name, byte[] code, IDictionary<string, string> parameters, Action<int> progress, Action<string> message, Func<bool> cancelled) => throw Locked(CmdScript);

        /// <summary>No script runs on the locked device, so there is none to stop.</summary>
        public void CancelScript()
        {
        }

        public byte[] GetChallenge()
        {
            Check();
            var challenge = new byte[16];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(challenge);
            return challenge;
        }

        /// <summary>The device holds no key, so no answer to its challenge passes.</summary>
        public void Unlock(byte[] answer)
        {
            Check();
            Record("unlock refused");
            throw new UsbCommandException(CmdUnlock, UsbCommandException.StatusOperationFailed, "Unlock answer refused");
        }

        public void Lock()
        {
            Check();
            mode = UsbDeviceMode.Locked;
        }

        public void EnterBootloader()
        {
            Check();
            mode = UsbDeviceMode.Bootloader;
        }

        /// <summary>Restarts the device; it comes back locked.</summary>
        public void Reset()
        {
            Check();
            mode = UsbDeviceMode.Locked;
        }

        /// <summary>Writes the bootloader (0) or firmware (1) image; only in bootloader mode.</summary>
        public void Flash(uint block, byte[] image, Action<int> progress)
        {
            Check();
            if (mode != UsbDeviceMode.Bootloader || block > 1)
                throw new UsbCommandException(CmdFlash, UsbCommandException.StatusOperationFailed, "Not in bootloader mode");
            Transfer(image.Length, progress);
            Record("flash {0}: {1} bytes", block, image.Length);
        }

        public bool TestMeasure(ushort did) => throw Locked(CmdLog);

        public void EnableMeasure(ushort did, ushort idDb, bool enable) => throw Locked(CmdLog);

        public void StopLog()
        {
            Check();
        }

        public IList<KeyValuePair<ushort, float>> PollSamples() => throw Locked(CmdLog);

        /// <summary>The device's own log of the commands it ran, one line each.</summary>
        public byte[] GetLog()
        {
            lock (Sync)
                return Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, Log));
        }

        /// <summary>The CAN frames the device recorded; the simulated vehicle sends none.</summary>
        public byte[] GetCanHistory()
        {
            Check();
            return new byte[0];
        }

        public void Dispose()
        {
            closed = true;
        }

        /// <summary>Reports a transfer's progress, one step per 4 KB packet.</summary>
        private static void Transfer(int length, Action<int> progress)
        {
            for (int sent = 0; sent < length; sent += 4096)
                progress(sent * 100 / length);
            progress(100);
        }

        private void Check()
        {
            if (closed || !Present)
                throw new IOException("Device not connected");
        }

        /// <summary>The refusal of an ECU command, which needs the device unlocked: it never is.</summary>
        private UsbCommandException Locked(byte command)
        {
            Check();
            return new UsbCommandException(command, UsbCommandException.StatusOperationFailed, "Device is locked");
        }

        private static void Record(string format, params object[] args)
        {
            lock (Sync)
            {
                Log.Add(DateTime.Now.ToString("s") + " " + string.Format(format, args));
                if (Log.Count > 1000)
                    Log.RemoveAt(0);
            }
        }
    }
}
