// Stands in for the USB driver library (namespace Britetec.Usb) through which Britetec.Hardware talks to
// the program's interface device, and for the device behind it; neither can be had here. The device is
// simulated in-process, one per program, and keeps its state while the program opens and closes it: its
// id, mode, hardware version, named slots, voltages, an ECU memory image that reads return and writes
// change, and the measures it logs. It runs each script to its end, reporting progress, and does what
// the script's code says: a script's code is text, one command a line (a line it doesn't know, or code
// that isn't such text, it passes over):
//   message <TYPE> <text>                 reports a message of that type (INFO, MESSAGE, WARNING, ...)
//   slot <NAME> <value>                   fills a named slot (VIN, SWID, ECU_INFO, ...)
//   ask <TYPE> <BUTTONS> <REQUEST> <text> asks the program; an answer NO or LEFT_RIGHT (Cancel) stops the
//                                         script as cancelled
//   challenge <SLOT> <title>|<message>|<caption>  asks the user for a response, kept in the slot; one not
//                                         confirmed stops the script as cancelled
//   vr_missing <TYPE> <ID>                ends the script: the VR it needs is missing
//   fail <text>                           ends the script with that error
// A script run by name (an ECU operation, readvin) is the one ServerData/scripts.json holds under
// "operations" for that name, as the server hands it to the driver; a name it doesn't hold runs no command.
// It holds no unlock key: every unlock answer is refused. Only a test's own call (UnlockForTest, internal,
// seen by the test assemblies alone) puts it in its unlocked state, as a master or as a slave device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json.Linq;

[assembly: InternalsVisibleTo("Britetec.Tests")]
[assembly: InternalsVisibleTo("Britetec.Hardware.Tests")]

namespace Britetec.Usb
{
    /// <summary>The modes the device reports.</summary>
    public enum UsbDeviceMode : byte
    {
        Locked = 1,
        Master = 2,
        Bootloader = 3,
        Slave = 4
    }

    /// <summary>A command the device refused or could not carry out: the command and its status.</summary>
    public class UsbCommandException : IOException
    {
        public const int StatusCancelled = 1;
        public const int StatusOperationFailed = 2;
        public const int StatusNoData = 3;
        public const int StatusVrMissing = 4;

        public UsbCommandException(byte command, int status, string message) : base(message)
        {
            Command = command;
            Status = status;
        }

        public byte Command { get; }

        public int Status { get; }
    }

    /// <summary>A script ended because the VR it needs is missing: its type and id.</summary>
    public sealed class UsbVrMissingException : UsbCommandException
    {
        public UsbVrMissingException(string vrType, string vrId)
            : base(UsbInterface.CmdScript, StatusVrMissing, "VR missing")
        {
            VrType = vrType;
            VrId = vrId;
        }

        public string VrType { get; }

        public string VrId { get; }
    }

    /// <summary>What a running script asks of the program, and how it tells its progress.</summary>
    public interface IScriptHost
    {
        bool Cancelled { get; }

        void Progress(int percent);

        void Message(string type, string text);

        /// <summary>A question or notice; gives the answer's name (NONE, LEFT, RIGHT, NO, LEFT_RIGHT).</summary>
        string Ask(string type, string buttons, string request, int timeoutMs, string text);

        /// <summary>The user's response; null when it was not confirmed.</summary>
        byte[] Challenge(string title, string message, string caption, int timeoutMs);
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
        private const string SoftwareVersion = "0001";

        private static readonly object Sync = new object();
        private static readonly Dictionary<string, byte[]> Slots = new Dictionary<string, byte[]>();
        private static readonly Dictionary<string, byte[]> EcuImage = new Dictionary<string, byte[]>();
        private static readonly Dictionary<ushort, ushort> LoggedMeasures = new Dictionary<ushort, ushort>();
        private static readonly List<string> Log = new List<string>();
        private static readonly byte[][] Images = new byte[2][];
        private static UsbDeviceMode mode = UsbDeviceMode.Locked;
        private static uint masterId;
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

        /// <summary>The master a slave device is bound to; 0 for a master.</summary>
        public uint MasterId => mode == UsbDeviceMode.Slave ? masterId : 0;

        public ulong Capabilities => 0x0F;

        /// <summary>Seconds the device stays unlocked; only a test's own call unlocks it.</summary>
        public uint RemainingTtl => IsUnlocked ? 3600u : 0u;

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

        /// <summary>
        /// Data the device gives while locked: 0 the VIN, 1 the software id, 2 the running software
        /// version as id_version (the form the VAG versions dialog reads).
        /// </summary>
        public byte[] GetInsecureData(uint index)
        {
            switch (index)
            {
                case 0: return Encoding.ASCII.GetBytes(Vin);
                case 1: return Encoding.ASCII.GetBytes(SoftwareId);
                case 2: return Encoding.ASCII.GetBytes(SoftwareId + "_" + SoftwareVersion);
                default: throw new UsbCommandException(CmdRead, UsbCommandException.StatusNoData, "No such data");
            }
        }

        /// <summary>
        /// Reads from the ECU image; what was never written reads as erased flash (0xFF). A block
        /// read in master mode travels behind its header, one read in slave mode bare.
        /// </summary>
        public byte[] Read(byte area, uint index, int offset, int length, UsbDeviceMode transferMode, Action<int> progress)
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
                Record("read {0}:{1} {2}+{3} ({4})", area, index, offset, length, transferMode);
                Transfer(result.Length, progress);
                if (transferMode == UsbDeviceMode.Slave)
                    return result;
                // In master mode each block travels behind a header: its length, then its SHA-256.
                using (var sha = SHA256.Create())
                {
                    var length32 = BitConverter.GetBytes((uint)result.Length).Reverse();
                    return length32.Concat(sha.ComputeHash(result)).Concat(result).ToArray();
                }
            }
        }

        /// <summary>
        /// Writes to a block of the ECU image, as sent in either mode (no header); data sent from
        /// offset 0 is the whole block.
        /// </summary>
        public void Write(byte area, uint index, int offset, byte[] data, UsbDeviceMode transferMode, Action<int> progress)
        {
            Unlocked(CmdWrite);
            Transfer(data.Length, progress);
            lock (Sync)
            {
                // A block written from its start is replaced: what it held before is gone.
                EcuImage.TryGetValue(Key(area, index), out byte[] block);
                if (block == null || offset == 0 || block.Length < offset + data.Length)
                {
                    var grown = Enumerable.Repeat((byte)0xFF, offset + data.Length).ToArray();
                    if (offset > 0)
                        block?.CopyTo(grown, 0);
                    block = grown;
                }
                data.CopyTo(block, offset);
                EcuImage[Key(area, index)] = block;
            }
            Record("write {0}:{1} {2}+{3} ({4})", area, index, offset, data.Length, transferMode);
        }

        /// <summary>
        /// Runs a script to its end: the commands of its code (or, with no code, of the script
        /// ServerData/scripts.json holds under that name), then its progress in tenths.
        /// </summary>
        public void RunScript(string name, byte[] code, IDictionary<string, string> parameters, IScriptHost host)
        {
            Unlocked(CmdScript);
            cancelRequested = false;
            code = code ?? HeldScript(name);
            Record("script {0} ({1} bytes, {2} parameters)", name, code?.Length ?? 0, parameters?.Count ?? 0);
            foreach (string line in Encoding.UTF8.GetString(code ?? new byte[0]).Split('\n'))
            {
                CheckCancelled(host);
                Execute(line.Trim(), host);
            }
            for (int percent = 0; percent <= 100; percent += 10)
            {
                CheckCancelled(host);
                host.Progress(percent);
                Thread.Sleep(10);
            }
            host.Message("INFO", string.Format("{0}: done", name));
        }

        private void CheckCancelled(IScriptHost host)
        {
            if (cancelRequested || host.Cancelled)
                throw new UsbCommandException(CmdScript, UsbCommandException.StatusCancelled, "Script cancelled");
        }

        /// <summary>One command of a script; see the top of this file.</summary>
        private void Execute(string line, IScriptHost host)
        {
            string[] words = line.Split(new[] { ' ' }, 5);
            string Rest(int from) => string.Join(" ", words.Skip(from));
            switch (words[0])
            {
                case "message" when words.Length > 2:
                    host.Message(words[1], Rest(2));
                    break;
                case "slot" when words.Length > 2:
                    lock (Sync)
                        Slots[words[1]] = Encoding.UTF8.GetBytes(Rest(2));
                    break;
                case "ask" when words.Length > 4:
                    string answer = host.Ask(words[1], words[2], words[3], 0, words[4]);
                    Record("answer {0}", answer);
                    if (answer == "NO" || answer == "LEFT_RIGHT")
                        throw new UsbCommandException(CmdScript, UsbCommandException.StatusCancelled, "Refused by the user");
                    break;
                case "challenge" when words.Length > 2:
                    string[] texts = Rest(2).Split('|');
                    byte[] response = host.Challenge(texts[0], texts.ElementAtOrDefault(1), texts.ElementAtOrDefault(2), 0);
                    if (response == null)
                        throw new UsbCommandException(CmdScript, UsbCommandException.StatusCancelled, "Challenge not confirmed");
                    lock (Sync)
                        Slots[words[1]] = response;
                    break;
                case "fail" when words.Length > 1:
                    throw new UsbCommandException(CmdScript, UsbCommandException.StatusOperationFailed, Rest(1));
                case "vr_missing" when words.Length > 2:
                    Record("VR {0} {1} missing", words[1], words[2]);
                    throw new UsbVrMissingException(words[1], words[2]);
            }
        }

        /// <summary>The code of the script held under this name (its parts in position order); null when none.</summary>
        private static byte[] HeldScript(string name)
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerData", "scripts.json");
            JToken held = File.Exists(file) && name != null ? JObject.Parse(File.ReadAllText(file))["operations"]?[name] : null;
            if (held == null)
                return null;
            return held["scripts"].OrderBy(part => (int)part["position"])
                .SelectMany(part => Convert.FromBase64String((string)part["data"]).Concat(new[] { (byte)'\n' })).ToArray();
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

        /// <summary>
        /// The unlocked state, for a test's own call only: no answer of the program reaches it. With
        /// a master's id, the device is a slave bound to that master.
        /// </summary>
        internal static void UnlockForTest(uint boundToMaster = 0)
        {
            masterId = boundToMaster;
            mode = boundToMaster == 0 ? UsbDeviceMode.Master : UsbDeviceMode.Slave;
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

        private static bool IsUnlocked => mode == UsbDeviceMode.Master || mode == UsbDeviceMode.Slave;

        private void Unlocked(byte command)
        {
            Check();
            if (!IsUnlocked)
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
