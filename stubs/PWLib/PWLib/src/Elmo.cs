// Stands in for PWLib.Hardware.Elmo (the client of Elmo servo drives and of the Elmo Maestro
// controller) and PWLib.Hardware.PWECat (the PWECat / Edge controller client). The devices they
// reach are the simulations in SimulatedDevices.cs: no socket or serial port is opened.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PWLib.Hardware.Elmo
{
    public class ElmoRequest
    {
        public readonly string Command;
        public string Response;

        public ElmoRequest(string command) { Command = command; }

        public double ResponseAsDouble => double.Parse(Response, CultureInfo.InvariantCulture);
        public int ResponseAsInt => (int)Math.Round(ResponseAsDouble);
    }

    /// <summary>A link to one Elmo drive over serial (L-Mount protocol or USB), TCP or UDP.</summary>
    public class ElmoCommSession
    {
        readonly NLog.Logger _log;
        readonly List<ElmoRequest> _requests = new List<ElmoRequest>();
        internal SimulatedElmoDrive Device;
        bool _nativeUsb;

        public bool DoSingleWriteForRequests;
        public int NumAttempts = 1;
        public int MaxRequestsToBundle = 16;
        public string Address { get; private set; }

        public ElmoCommSession(NLog.Logger log)
        {
            _log = log;
        }

        public bool IsConnected => Device != null;

        public void ConnectSerial(string port, bool useLMountProtocol)
        {
            Open($"serial:{port}");
            _nativeUsb = SimulatedElmoDrive.UsbPorts.Contains(port);
        }

        public void ConnectTcp(string ip, int port, bool useLMountProtocol, bool noDelay) => Open($"tcp:{ip}:{port}");

        public void ConnectUdp(string ip, int port) => Open($"udp:{ip}:{port}");

        void Open(string address)
        {
            Address = address;
            Device = SimulatedElmoDrive.At(address);
            _nativeUsb = false;
            _log?.Info("Connected to Elmo drive at " + address);
        }

        public bool HasNativeUsb() => _nativeUsb;

        public void Disconnect() => Device = null;

        public void ClearRequests() => _requests.Clear();

        public ElmoRequest AddIntRequest(string command) => AddRequest(command);

        public ElmoRequest AddDoubleRequest(string command) => AddRequest(command);

        ElmoRequest AddRequest(string command)
        {
            var request = new ElmoRequest(command);
            _requests.Add(request);
            return request;
        }

        /// <summary>Sends the pending requests, at most MaxRequestsToBundle to an exchange, and fills their responses.</summary>
        public void SendReceiveThrow()
        {
            var pending = _requests.ToList();
            _requests.Clear();
            int bundle = Math.Max(1, MaxRequestsToBundle);
            for (int i = 0; i < pending.Count; i += bundle)
            {
                Exchange(pending.Skip(i).Take(bundle));
            }
        }

        void Exchange(IEnumerable<ElmoRequest> requests)
        {
            if (Device == null) throw new DeviceException("Elmo drive is not connected");
            foreach (var r in requests) r.Response = Device.Execute(r.Command);
        }

        ElmoRequest Query(string command)
        {
            var request = new ElmoRequest(command);
            Exchange(new[] { request });
            return request;
        }

        public int GetInt(string command) => Query(command).ResponseAsInt;

        public double GetDouble(string command) => Query(command).ResponseAsDouble;

        public void SetValue(string name, int value) => SendCommand($"{name}={value}");

        public void SetValue(string name, double value) => SendCommand(name + "=" + value.ToString("R", CultureInfo.InvariantCulture));

        public void SendCommand(string command) => Query(command);
    }

    public static class ElmoUsb
    {
        /// <summary>Finds the ports of the two Elmo drives on USB, axis 0 first.</summary>
        public static void FindSerialPorts(out string port0, out string port1)
        {
            var ports = SimulatedElmoDrive.UsbPorts;
            if (ports.Length < 2) throw new DeviceException("Two Elmo USB drives were not found");
            port0 = ports[0];
            port1 = ports[1];
        }
    }

    public class ElmoStatusRegister
    {
        public readonly int Value;
        public ElmoStatusRegister(int value) { Value = value; }
        public bool MotorEnabled => (Value & 0x10) != 0;
        public bool FaultOccurred => (Value & 0x40) != 0;
        public bool IsCurrentLimited => (Value & 0x2000) != 0;
        public override string ToString() => $"0x{Value:X}";
    }

    public static class ElmoDriveFault
    {
        static readonly Dictionary<uint, string> Faults = new Dictionary<uint, string>
        {
            [0x1] = "Feedback loss",
            [0x1000] = "Over-voltage",
            [0x2000] = "Under-voltage",
            [0x4000] = "Short circuit",
            [0x8000] = "Over-temperature",
            [0x20000] = "Peak current exceeded",
            [0x200000] = "Speed tracking error (ER[2] exceeded)",
            [0x400000] = "Position tracking error (ER[3] exceeded)",
        };

        public static string[] GetDescriptions(uint motorFault) =>
            Faults.Where(f => (motorFault & f.Key) != 0).Select(f => f.Value)
                .Concat((motorFault & ~Faults.Keys.Aggregate(0u, (a, b) => a | b)) != 0 ? new[] { $"Unknown fault 0x{motorFault:X}" } : new string[0])
                .ToArray();
    }

    public enum ElmoFilterType { None, DoubleNotchComplex }

    public class ElmoFilter
    {
        public ElmoFilterType FilterType;
        public double[] Param = new double[4];
    }

    /// <summary>The tuning of a drive's control loops: gains, feed forward and velocity loop filters.</summary>
    public class ElmoTuningParameters
    {
        public double AccelerationFeedForward;
        public double VelocityGain;
        public double VelocityIntegral;
        public double PositionGain;
        public ElmoFilter[] VelFilter = Enumerable.Range(0, 4).Select(i => new ElmoFilter()).ToArray();

        /// <summary>Each parameter with the drive register that holds it (filter i at KV[10i] type, KV[10i+1..4] parameters).</summary>
        IEnumerable<(string Register, Func<double> Get, Action<double> Set)> Registers()
        {
            yield return ("FF[1]", () => AccelerationFeedForward, v => AccelerationFeedForward = v);
            yield return ("KP[2]", () => VelocityGain, v => VelocityGain = v);
            yield return ("KI[2]", () => VelocityIntegral, v => VelocityIntegral = v);
            yield return ("KP[3]", () => PositionGain, v => PositionGain = v);
            for (int i = 0; i < VelFilter.Length; i++)
            {
                var f = VelFilter[i];
                yield return ($"KV[{10 * i}]", () => (double)f.FilterType, v => f.FilterType = (ElmoFilterType)(int)v);
                for (int p = 0; p < f.Param.Length; p++)
                {
                    int n = p;
                    yield return ($"KV[{10 * i + 1 + n}]", () => f.Param[n], v => f.Param[n] = v);
                }
            }
        }

        public static ElmoTuningParameters FromController(ElmoCommSession axis)
        {
            var p = new ElmoTuningParameters();
            foreach (var r in p.Registers()) r.Set(axis.GetDouble(r.Register));
            return p;
        }

        public void SendToController(ElmoCommSession axis)
        {
            foreach (var r in Registers()) axis.SetValue(r.Register, r.Get());
        }

        public string ToGprmSubsetText()
        {
            var text = new StringBuilder();
            foreach (var r in Registers()) text.AppendLine(r.Register + "=" + r.Get().ToString("R", CultureInfo.InvariantCulture));
            return text.ToString();
        }

        public void Save(string path) => File.WriteAllText(path, ToGprmSubsetText());
    }

    /// <summary>A short-lived client of an Elmo Maestro controller.</summary>
    public class SimpleMaestroClient
    {
        SimulatedController _controller;

        public void Connect(string ip, int port) => _controller = SimulatedController.At($"maestro:{ip}:{port}");

        /// <summary>Asks the Maestro to leave its drives alone (EtherCAT pre-operational), so they answer UDP.</summary>
        public void BestEffortPreOpMode()
        {
            if (_controller == null) throw new DeviceException("Maestro is not connected");
            _controller.State = "PreOp";
        }

        public void Disconnect() => _controller = null;
    }
}

namespace PWLib.Hardware.PWECat
{
    using PWLib.Hardware.Elmo;

    /// <summary>A client of a PWECat or Edge controller, which switches the mode of its Elmo drives.</summary>
    public class PWECatClient
    {
        SimulatedController _controller;
        bool _littleEndian = true;

        public void Connect(string ip) => _controller = SimulatedController.At($"pwecat:{ip}");

        /// <summary>Reads the controller's byte order marker (0x01020304) and reads its words in that order from then on.</summary>
        public void DetectAndSetEndianness()
        {
            var marker = Controller.EndianMarker;
            if (BitConverter.ToUInt32(marker, 0) == 0x01020304) _littleEndian = BitConverter.IsLittleEndian;
            else if (BitConverter.ToUInt32(marker.Reverse().ToArray(), 0) == 0x01020304) _littleEndian = !BitConverter.IsLittleEndian;
            else throw new DeviceException("PWECat: unknown byte order marker");
        }

        /// <summary>True sets all drives to S2 mode, false back to T11.</summary>
        public void SetOpMode(bool s2) => Controller.DriveMode = s2 ? "S2" : "T11";

        public void Disconnect() => _controller = null;

        SimulatedController Controller => _controller ?? throw new DeviceException("PWECat is not connected");
    }
}
