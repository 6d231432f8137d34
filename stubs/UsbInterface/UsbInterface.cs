// Stands in for the USB driver library (namespace Britetec.Usb) through which Britetec.Hardware talks to
// the program's interface device, and for the device behind it; neither can be had here. The device is
// simulated in-process, one per program, and keeps its state while the program opens and closes it: its
// id, mode, hardware version, named slots, voltages, an ECU memory image that reads return and writes
// change, and the measures it logs. It runs each script to its end, reporting progress, and fills the
// named slots with the simulated vehicle's identity. It holds no unlock key: every unlock answer is refused.
// Only a test's own call (UnlockForTest, internal, seen by the test assemblies alone) puts it in its
// unlocked state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.CompilerServices;
using System.Threading;

[assembly: InternalsVisibleTo("Britetec.Tests")]
[assembly: InternalsVisibleTo("Britetec.Hardware.Tests")]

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
        private static readonly Dictionary<string, byte[]> Slots = new Dictionary<string, byte[]>();
        private static readonly Dictionary<string, byte[]> EcuImage = new Dictionary<string, byte[]>();
        private static readonly Dictionary<ushort, ushort> LoggedMeasures = new Dictionary<ushort, ushort>();
        private static readonly List<string> Log = new List<string>();
        private static readonly byte[][] Images = new byte[2][];
        private static UsbDeviceMode mode = UsbDeviceMode.Locked;
        private static bool logging;
        private static byte[] challenge;
        private static volatile bool cancelRequested;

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
        public uint RemainingTtl => mode == UsbDeviceMode.Master ? 3600u : 0u;

        public uint ObdVoltage => 12400;

        public uint BootVoltage => 12100;

        public uint BootCurrent => 150;

        public bool BootPowerState => true;

        public byte[] GetSlot(string name)
        {
            lock (Sync)
                return Slots.TryGetValue(name, out byte[] value) ? (byte[])value.Clone() : null;
        }

        public void ClearSlots()
        {
            lock (Sync)
                Slots.Clear();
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

        /// <summary>Reads from the ECU image; what was never written reads as erased flash (0xFF).</summary>
        public byte[] Read(byte area, uint index, int offset, int length, Action<int> progress)
        {
            Unlocked(CmdRead);
            lock (Sync)
            {
                EcuImage.TryGetValue(Key(area, index), out byte[] block);
                if (length <= 0)
                {
                    if (block == null)
                        throw new UsbCommandException(CmdRead, UsbCommandException.StatusNoData, "No data in this block");
                    length = block.Length - offset;
                }
                var result = Enumerable.Repeat((byte)0xFF, length).ToArray();
                if (block != null && offset < block.Length)
                    Array.Copy(block, offset, result, 0, Math.Min(length, block.Length - offset));
                Record("read {0}:{1} {2}+{3}", area, index, offset, length);
                Transfer(result.Length, progress);
                // In master mode each block travels behind a header: its length, then its SHA-256.
                using (var sha = SHA256.Create())
                {
                    var length32 = BitConverter.GetBytes((uint)result.Length).Reverse();
                    return length32.Concat(sha.ComputeHash(result)).Concat(result).ToArray();
                }
            }
        }

        public void Write(byte area, uint index, int offset, byte[] data, Action<int> progress)
        {
            Unlocked(CmdWrite);
            Transfer(data.Length, progress);
            lock (Sync)
            {
                // A block written from its start is replaced: what it held before is gone.
                EcuImage.TryGetValue(Key(area, index), out byte[] block);
                if (offset == 0)
                    block = null;
                if (block == null || block.Length < offset + data.Length)
                {
                    var grown = Enumerable.Repeat((byte)0xFF, offset + data.Length).ToArray();
                    block?.CopyTo(grown, 0);
                    block = grown;
                }
                data.CopyTo(block, offset);
                EcuImage[Key(area, index)] = block;
            }
            Record("write {0}:{1} {2}+{3}", area, index, offset, data.Length);
        }

        /// <summary>
        /// Runs a script to its end, reporting progress in tenths; the simulated vehicle's identity
        /// is then in the named slots.
        /// </summary>
        public void RunScript(string name, byte[] code, IDictionary<string, string> parameters, Action<int> progress, Action<string> message, Func<bool> cancelled)
        {
            Unlocked(CmdScript);
            cancelRequested = false;
            Record("script {0} ({1} bytes, {2} parameters)", name, code?.Length ?? 0, parameters?.Count ?? 0);
            for (int percent = 0; percent <= 100; percent += 10)
            {
                if (cancelRequested || cancelled())
                    throw new UsbCommandException(CmdScript, UsbCommandException.StatusCancelled, "Script cancelled");
                progress(percent);
                Thread.Sleep(10);
            }
            lock (Sync)
            {
                Slots["VIN"] = Encoding.ASCII.GetBytes(Vin);
                Slots["SWID"] = Encoding.ASCII.GetBytes(SoftwareId);
            }
            message(string.Format("{0}: done", name));
        }

        public void CancelScript()
        {
            cancelRequested = true;
        }

        public byte[] GetChallenge()
        {
            Check();
            challenge = new byte[16];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(challenge);
            return (byte[])challenge.Clone();
        }

        /// <summary>Checks the answer to the last challenge. The device holds no key, so none passes.</summary>
        public void Unlock(byte[] answer)
        {
            Check();
            Record("unlock refused");
            throw new UsbCommandException(CmdUnlock, UsbCommandException.StatusOperationFailed, "Unlock answer refused");
        }

        /// <summary>The unlocked state, for a test's own call only: no answer of the program reaches it.</summary>
        internal static void UnlockForTest()
        {
            mode = UsbDeviceMode.Master;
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
            logging = false;
        }

        /// <summary>Writes the bootloader (0) or firmware (1) image; only in bootloader mode.</summary>
        public void Flash(uint block, byte[] image, Action<int> progress)
        {
            Check();
            if (mode != UsbDeviceMode.Bootloader || block > 1)
                throw new UsbCommandException(CmdFlash, UsbCommandException.StatusOperationFailed, "Not in bootloader mode");
            Transfer(image.Length, progress);
            Images[block] = (byte[])image.Clone();
            Record("flash {0}: {1} bytes", block, image.Length);
        }

        /// <summary>The simulated ECU answers every measure id.</summary>
        public bool TestMeasure(ushort did)
        {
            Unlocked(CmdLog);
            return true;
        }

        public void EnableMeasure(ushort did, ushort idDb, bool enable)
        {
            Unlocked(CmdLog);
            lock (Sync)
            {
                if (enable)
                    LoggedMeasures[did] = idDb;
                else
                    LoggedMeasures.Remove(did);
                logging = LoggedMeasures.Count > 0;
            }
        }

        public void StopLog()
        {
            Check();
            lock (Sync)
            {
                LoggedMeasures.Clear();
                logging = false;
            }
        }

        /// <summary>One sample of each logged measure: a slow wave around 50, shifted by measure id.</summary>
        public IList<KeyValuePair<ushort, float>> PollSamples()
        {
            Unlocked(CmdLog);
            lock (Sync)
            {
                if (!logging)
                    throw new UsbCommandException(CmdLog, UsbCommandException.StatusOperationFailed, "Log not running");
                double t = DateTime.UtcNow.TimeOfDay.TotalSeconds;
                return LoggedMeasures.Keys.Select(did =>
                    new KeyValuePair<ushort, float>(did, (float)(50 + 50 * Math.Sin(t / 5 + did)))).ToList();
            }
        }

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

        private static string Key(byte area, uint index) => area + ":" + index;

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

        private void Unlocked(byte command)
        {
            Check();
            if (mode != UsbDeviceMode.Master)
                throw new UsbCommandException(command, UsbCommandException.StatusOperationFailed, "Device is locked");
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
