// Stands in for the maths, astronomy and data structure parts of PWLib that the mount-tuning
// program calls.
using System;
using System.Collections.Generic;

namespace PWLib.Maths
{
    public static class MathUtil
    {
        public static int RoundInt(double value) => (int)Math.Round(value);

        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    }

    public struct Angle
    {
        public double Revs;
        public double Degs => Revs * 360.0;

        public static Angle FromRevs(double revs) => new Angle { Revs = revs };

        public override string ToString() => $"{Degs:0.000}°";
    }
}

namespace PWLib.Astro
{
    public enum MountType { AltAz, Equatorial }
}

namespace PWLib.Datastruct
{
    /// <summary>Samples recorded at one rate: time, motor current and position of an axis.</summary>
    public class SampleBuffer
    {
        public readonly List<double> TimeSec = new List<double>();
        public readonly List<double> CurrentAmps = new List<double>();
        public readonly List<double> PositionCounts = new List<double>();

        public void Add(double t, double amps, double counts)
        {
            TimeSec.Add(t);
            CurrentAmps.Add(amps);
            PositionCounts.Add(counts);
        }
    }
}

namespace PWLib.Hardware
{
    /// <summary>A device refused or could not carry out a command.</summary>
    public class DeviceException : Exception
    {
        public DeviceException(string message) : base(message) { }
    }
}
