// Stands in for the devices behind PWLib's clients: the Elmo servo drives of a mount's two axes
// and the Maestro and PWECat (Edge) controllers. They are in-process simulations that open no
// socket: each is found by the address it is reached at, keeps its registers while nothing is
// connected, and moves in real time toward the targets it is given.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using PWLib.Datastruct;
using PWLib.Hardware;

namespace PWLib.Hardware.Elmo
{
    /// <summary>
    /// How a mount axis answers a disturbance current while its position loop holds it: a mass on
    /// the spring and damper of the servo loop, in encoder counts.
    /// </summary>
    internal class SimulatedPlant
    {
        const double CountsPerSec2PerAmp = 2.0e6;
        const double NaturalFreqHz = 6.0;
        const double DampingRatio = 0.7;
        public double Pos, Vel;

        public void Step(double amps, double dt)
        {
            double wn = 2 * Math.PI * NaturalFreqHz;
            double acc = CountsPerSec2PerAmp * amps - wn * wn * Pos - 2 * DampingRatio * wn * Vel;
            Vel += acc * dt;
            Pos += Vel * dt;
        }
    }

    /// <summary>A sine current injected into a drive, with the recording of the axis' answer.</summary>
    internal class Injection
    {
        public double FreqHz, Amps, StartSec;
        public readonly SampleBuffer Record = new SampleBuffer();
        public double At(double t) => Amps * Math.Sin(2 * Math.PI * FreqHz * (t - StartSec));
        public double StepSec => Math.Min(1e-3, 1.0 / (FreqHz * 40));
    }

    internal class SimulatedElmoDrive
    {
        static readonly Dictionary<string, SimulatedElmoDrive> Drives = new Dictionary<string, SimulatedElmoDrive>();

        /// <summary>The serial ports at which the Elmo drives of the USB bus appear.</summary>
        public static readonly string[] UsbPorts = { "ElmoUSB0", "ElmoUSB1" };

        public static SimulatedElmoDrive At(string address)
        {
            lock (Drives)
            {
                if (!Drives.TryGetValue(address, out var drive)) Drives[address] = drive = new SimulatedElmoDrive();
                return drive;
            }
        }

        // The mechanism: region (home) sensor on input 1 over 3°..30° from where the axis stood
        // at power on, and an index mark every 2° of the axis (one motor turn).
        const double CountsPerDeg = 10000;
        const double RegionLo = 3 * CountsPerDeg, RegionHi = 30 * CountsPerDeg, IndexPeriod = 2 * CountsPerDeg;
        const double TrackingTimeSec = 0.005, AmpsPerCountsPerSec2 = 1e-5, FrictionAmps = 0.05;

        const int SrMotorOn = 0x10, SrFault = 0x40, SrCurrentLimit = 0x2000;
        const uint MfSpeedTracking = 0x200000, MfPositionTracking = 0x400000;

        readonly Dictionary<string, double> _reg = new Dictionary<string, double>
        {
            ["CA[18]"] = 360 * CountsPerDeg, ["ER[2]"] = 200000, ["ER[3]"] = 20000, ["PL[1]"] = 10,
            ["KP[2]"] = 0.0025, ["KI[2]"] = 40, ["KP[3]"] = 60, ["FF[1]"] = 0.8,
            ["AC"] = 100000, ["DC"] = 100000, ["SD"] = 1000000, ["SP"] = 50000, ["PA"] = 0, ["JV"] = 0,
            ["HM[1]"] = 0, ["HM[2]"] = 0, ["HM[3]"] = 0, ["HM[4]"] = 0, ["HM[5]"] = 0,
        };

        readonly Stopwatch _clock = Stopwatch.StartNew();
        double _t;
        bool _mo;
        double _motorOnSec;
        uint _mf;
        enum Mode { Hold, PointToPoint, Jog, Stop }
        Mode _mode, _beginMode = Mode.PointToPoint;
        double _cmdPos, _cmdVel, _basePos, _vel, _acc, _origin;
        readonly SimulatedPlant _plant = new SimulatedPlant();
        Injection _injection;

        SimulatedElmoDrive()
        {
            for (int i = 0; i < 40; i++) _reg[$"KV[{i}]"] = 0;
        }

        double Px => _basePos + _plant.Pos;
        double InjectedAmps => _injection?.At(_t) ?? 0;
        double Iq => _mo ? _acc * AmpsPerCountsPerSec2 + Math.Sign(_vel) * FrictionAmps + InjectedAmps : 0;

        /// <summary>Carries out one command ("PX", "MO=1", "BG", "DV[3]-PX") and returns its answer.</summary>
        public string Execute(string command)
        {
            lock (this)
            {
                Advance();
                command = command.Trim();
                int eq = command.IndexOf('=');
                if (eq > 0)
                {
                    Set(command.Substring(0, eq).Trim(), double.Parse(command.Substring(eq + 1), CultureInfo.InvariantCulture));
                    return "";
                }
                if (command == "BG")
                {
                    if (!_mo) throw new DeviceException("Elmo drive: motor is off (error 57)");
                    _mode = _beginMode;
                    return "";
                }
                if (command == "ST")
                {
                    if (_mo) _mode = Mode.Stop;
                    return "";
                }
                return Evaluate(command).ToString("R", CultureInfo.InvariantCulture);
            }
        }

        double Evaluate(string expression)
        {
            double sum = 0;
            int sign = 1, start = 0;
            for (int i = 0; i <= expression.Length; i++)
            {
                if (i == expression.Length || ((expression[i] == '-' || expression[i] == '+') && i > start))
                {
                    sum += sign * Get(expression.Substring(start, i - start).Trim());
                    if (i < expression.Length) sign = expression[i] == '-' ? -1 : 1;
                    start = i + 1;
                }
            }
            return sum;
        }

        double Get(string name)
        {
            switch (name)
            {
                case "PX": return Math.Round(Px);
                case "VX": return Math.Round(_vel + _plant.Vel);
                case "PE": return Math.Round(_cmdPos - Px);
                case "DV[2]": return Math.Round(_cmdVel);
                case "DV[3]": return Math.Round(_cmdPos);
                case "IQ": return Iq;
                case "MO": return _mo ? 1 : 0;
                case "SO": return _mo && _t - _motorOnSec > 0.05 ? 1 : 0;
                case "MF": return _mf;
                case "IP": return InRegion() ? 1 << 16 : 0;
                case "SR": return (_mo ? SrMotorOn : 0) | (_mf != 0 ? SrFault : 0) | (Math.Abs(Iq) >= _reg["PL[1]"] ? SrCurrentLimit : 0);
            }
            if (_reg.TryGetValue(name, out var v)) return v;
            if (double.TryParse(name, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            throw new DeviceException($"Elmo drive: bad command '{name}'");
        }

        void Set(string name, double value)
        {
            switch (name)
            {
                case "MO":
                    if (value != 0 && !_mo)
                    {
                        _mf = 0;
                        _motorOnSec = _t;
                    }
                    _mo = value != 0;
                    _mode = Mode.Hold;
                    _cmdPos = _basePos;
                    _cmdVel = 0;
                    return;
                case "PX":
                    Redefine(value - Px);
                    return;
                case "PA": _beginMode = Mode.PointToPoint; break;
                case "JV": _beginMode = Mode.Jog; break;
                default:
                    if (!_reg.ContainsKey(name)) throw new DeviceException($"Elmo drive: bad command '{name}='");
                    break;
            }
            _reg[name] = value;
        }

        void Redefine(double offset)
        {
            _basePos += offset;
            _cmdPos += offset;
            _origin += offset;
        }

        bool InRegion()
        {
            double mech = Px - _origin;
            return mech >= RegionLo && mech <= RegionHi;
        }

        /// <summary>Moves the simulation on to the present time.</summary>
        void Advance()
        {
            double now = _clock.Elapsed.TotalSeconds;
            if (!_mo && _injection == null)
            {
                // A motor that is off stays where it is: nothing to integrate.
                _basePos += _plant.Pos;
                _plant.Pos = _plant.Vel = 0;
                StepMotion(0);
                _t = now;
            }
            while (_t < now)
            {
                double dt = Math.Min(now - _t, _injection?.StepSec ?? 1e-3);
                StepMotion(dt);
                _plant.Step(InjectedAmps, dt);
                _t += dt;
                _injection?.Record.Add(_t - _injection.StartSec, InjectedAmps, Px);
            }
        }

        void StepMotion(double dt)
        {
            if (!_mo)
            {
                _cmdPos = _basePos;
                _cmdVel = _vel = _acc = 0;
                return;
            }
            double oldVel = _cmdVel, target;
            double accel = _reg["AC"], decel = _reg["DC"];
            switch (_mode)
            {
                case Mode.PointToPoint:
                    double remaining = _reg["PA"] - _cmdPos;
                    target = Math.Sign(remaining) * Math.Min(_reg["SP"], Math.Sqrt(2 * decel * Math.Abs(remaining)));
                    if (Math.Abs(remaining) <= Math.Abs(_cmdVel) * dt + 1)
                    {
                        _cmdPos = _reg["PA"];
                        _cmdVel = target = 0;
                        _mode = Mode.Hold;
                    }
                    break;
                case Mode.Jog: target = _reg["JV"]; break;
                case Mode.Stop: target = 0; decel = _reg["SD"]; break;
                default: target = 0; break;
            }
            double limit = (Math.Abs(target) > Math.Abs(_cmdVel) ? accel : decel) * dt;
            _cmdVel += Math.Max(-limit, Math.Min(limit, target - _cmdVel));
            double maxAcc = Math.Max(accel, decel); // snapping onto the target is no jolt
            _acc = Math.Max(-maxAcc, Math.Min(maxAcc, (_cmdVel - oldVel) / dt));
            double error = _cmdPos - _basePos;
            _cmdPos += _cmdVel * dt;
            if (_mode == Mode.Stop && _cmdVel == 0) _mode = Mode.Hold;

            double before = Px;
            // The servo follows the command with velocity feed forward and takes out its position error over TrackingTimeSec.
            _vel = _cmdVel + error / TrackingTimeSec;
            _basePos += _vel * dt;
            CaptureIndex(before, Px);

            if (Math.Abs(_cmdVel - _vel) > _reg["ER[2]"]) Fault(MfSpeedTracking);
            else if (Math.Abs(_cmdPos - Px) > _reg["ER[3]"]) Fault(MfPositionTracking);
        }

        /// <summary>Homing on the index mark (HM[1]=1 armed): at the mark PX becomes HM[2], then the axis stops if HM[4]=2.</summary>
        void CaptureIndex(double before, double after)
        {
            if (_reg["HM[1]"] == 0 || _reg["HM[3]"] != 3) return;
            double a = Math.Floor((before - _origin) / IndexPeriod), b = Math.Floor((after - _origin) / IndexPeriod);
            if (a == b) return;
            double mark = _origin + Math.Max(a, b) * IndexPeriod;
            Redefine(_reg["HM[2]"] - mark);
            _reg["HM[1]"] = 0;
            if (_reg["HM[4]"] == 2) _mode = Mode.Stop;
        }

        void Fault(uint bit)
        {
            _mf |= bit;
            _mo = false;
            _mode = Mode.Hold;
        }

        public void StartInjection(double freqHz, double amps)
        {
            lock (this)
            {
                Advance();
                _injection = new Injection { FreqHz = freqHz, Amps = amps, StartSec = _t };
            }
        }

        /// <summary>Ends the injection and returns what was recorded while it ran.</summary>
        public SampleBuffer StopInjection()
        {
            lock (this)
            {
                Advance();
                var record = _injection?.Record;
                _injection = null;
                return record ?? new SampleBuffer();
            }
        }
    }

    /// <summary>A Maestro or PWECat (Edge) controller: it keeps its state and the mode of its drives.</summary>
    internal class SimulatedController
    {
        static readonly Dictionary<string, SimulatedController> Controllers = new Dictionary<string, SimulatedController>();

        public static SimulatedController At(string address)
        {
            lock (Controllers)
            {
                if (!Controllers.TryGetValue(address, out var c)) Controllers[address] = c = new SimulatedController();
                return c;
            }
        }

        /// <summary>The controller's byte order marker, as it lies in its memory (little endian).</summary>
        public readonly byte[] EndianMarker = { 4, 3, 2, 1 };
        public string State = "Op";
        public string DriveMode = "T11";
    }
}
