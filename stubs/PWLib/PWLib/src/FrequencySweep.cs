// Stands in for PWLib.ControlSystems: the frequency sweep that measures an axis' answer (gain and
// phase of position over current) to a sine current at each frequency, its results and the
// frequency spacing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PWLib.Datastruct;
using PWLib.Hardware.Elmo;
using PWLib.Scripting;

namespace PWLib.ControlSystems
{
    public static class FreqSpacing
    {
        /// <summary>numPoints frequencies spaced evenly on a log scale from startHz to endHz (0.01 Hz steps, no repeats).</summary>
        public static List<double> GetFreqs(int numPoints, double startHz, double endHz)
        {
            if (numPoints <= 0) return new List<double>();
            if (numPoints == 1) return new List<double> { startHz };
            return Enumerable.Range(0, numPoints)
                .Select(i => Math.Round(startHz * Math.Pow(endHz / startHz, i / (double)(numPoints - 1)), 2))
                .Distinct().ToList();
        }
    }

    public class PlantSample
    {
        public double FrequencyHz;
        public double CurrentAmps;
        /// <summary>Amplitude of position over amplitude of current.</summary>
        public double GainDegsPerAmp;
        public double PhaseDegs;
        /// <summary>Share of the position signal's power that lies at the injected frequency (0..1).</summary>
        public double Quality;
    }

    public class PlantSweep
    {
        public string Name = "";
        public readonly List<PlantSample> Samples = new List<PlantSample>();

        public string ToCsvString()
        {
            var csv = new StringBuilder();
            csv.AppendLine("# " + Name);
            csv.AppendLine("FrequencyHz,CurrentAmps,GainDegsPerAmp,PhaseDegs,Quality");
            foreach (var s in Samples.OrderBy(s => s.FrequencyHz))
            {
                csv.AppendLine(string.Join(",", new[] { s.FrequencyHz, s.CurrentAmps, s.GainDegsPerAmp, s.PhaseDegs, s.Quality }
                    .Select(v => v.ToString("G6", CultureInfo.InvariantCulture))));
            }
            return csv.ToString();
        }
    }

    /// <summary>
    /// Injects a sine current into the axis' drive at each frequency in turn and measures the
    /// position it answers with. With Simulate set, the drive is left alone and the answer is
    /// worked out at once from a model of the axis.
    /// </summary>
    public class FrequencySweepScript : YieldScript
    {
        public enum ControlModeType { Position }
        public enum CurrentLevelType { Pingpong, Fixed }

        const int SettleCycles = 3, MeasureCycles = 10;
        const double SettleSec = 0.2, TargetMotionDegs = 0.02, LowQuality = 0.9;

        readonly ElmoCommSession _axis;
        public event Action<string> ReportStatus;
        public event Action<PlantSample> SampleMeasured;
        public PlantSweep SweepData = new PlantSweep();
        public bool OverrideVelPosErrorLimits;
        public ControlModeType ControlMode = ControlModeType.Position;
        public List<double> Frequencies = new List<double>();
        public bool UseAdaptiveSampling;
        public bool Simulate;
        public CurrentLevelType CurrentLevelMethod = CurrentLevelType.Pingpong;
        public double RampMinCurrentAmps = 0.2;
        public double RampMaxCurrentAmps = 1.5;
        public double FixedCurrentAmps = 1.0;
        public int LowQualityRetryCount;

        public int CurrentPointIndex { get; private set; }
        public double CurrentFrequencyHz { get; private set; }
        public double EstimatedTimeToRunSeconds { get; private set; }
        public double EstimatedTimeRemainingSeconds { get; private set; }

        public FrequencySweepScript(ElmoCommSession axis)
        {
            _axis = axis;
        }

        static double PointSeconds(double freqHz) => SettleSec + (SettleCycles + MeasureCycles) / freqHz;

        protected override IEnumerator Main()
        {
            var queue = new List<double>(Frequencies);
            EstimatedTimeToRunSeconds = EstimatedTimeRemainingSeconds = queue.Sum(PointSeconds);
            double countsPerDeg = _axis.GetDouble("CA[18]") / 360.0;
            int er2 = 0, er3 = 0;
            if (OverrideVelPosErrorLimits && !Simulate)
            {
                er2 = _axis.GetInt("ER[2]");
                er3 = _axis.GetInt("ER[3]");
                _axis.SetValue("ER[2]", int.MaxValue);
                _axis.SetValue("ER[3]", int.MaxValue);
            }
            void restoreLimits()
            {
                if (!OverrideVelPosErrorLimits || Simulate) return;
                _axis.SetValue("ER[2]", er2);
                _axis.SetValue("ER[3]", er3);
            }
            AddCancelHandler(() =>
            {
                if (!Simulate) _axis.Device.StopInjection();
                restoreLimits();
                ReportStatus?.Invoke("Sweep cancelled");
            });

            double amps = CurrentLevelMethod == CurrentLevelType.Fixed ? FixedCurrentAmps : RampMinCurrentAmps;
            bool addedPoints = false;
            for (int index = 0; index < queue.Count; index++)
            {
                CurrentPointIndex = index;
                CurrentFrequencyHz = queue[index];
                double laterSec = queue.Skip(index + 1).Sum(PointSeconds);
                PlantSample sample = null;
                for (int attempt = 0; attempt <= LowQualityRetryCount; attempt++)
                {
                    double seconds = PointSeconds(CurrentFrequencyHz);
                    SampleBuffer record;
                    if (Simulate)
                    {
                        record = SimulateRecord(CurrentFrequencyHz, amps, seconds);
                    }
                    else
                    {
                        _axis.Device.StartInjection(CurrentFrequencyHz, amps);
                        var end = DateTime.UtcNow.AddSeconds(seconds);
                        while (DateTime.UtcNow < end)
                        {
                            EstimatedTimeRemainingSeconds = laterSec + (end - DateTime.UtcNow).TotalSeconds;
                            yield return null;
                        }
                        record = _axis.Device.StopInjection();
                    }
                    sample = Analyse(record, CurrentFrequencyHz, amps, countsPerDeg);
                    ReportStatus?.Invoke($"{sample.FrequencyHz:0.00} Hz at {amps:0.00} A: gain {sample.GainDegsPerAmp:0.00000} °/A, phase {sample.PhaseDegs:0.0}°, quality {sample.Quality:0.000}");
                    if (sample.Quality >= LowQuality) break;
                }
                SweepData.Samples.Add(sample);
                SampleMeasured?.Invoke(sample);
                EstimatedTimeRemainingSeconds = laterSec;

                if (CurrentLevelMethod == CurrentLevelType.Pingpong)
                {
                    // The level bounces between the limits to keep the motion near the target size.
                    double motion = sample.GainDegsPerAmp * amps;
                    if (motion < TargetMotionDegs) amps = Math.Min(amps * 1.5, RampMaxCurrentAmps);
                    else if (motion > 2 * TargetMotionDegs) amps = Math.Max(amps / 1.5, RampMinCurrentAmps);
                }

                if (UseAdaptiveSampling && !addedPoints && index == queue.Count - 1)
                {
                    // Add a point between neighbours whose phase differs by more than 20°.
                    addedPoints = true;
                    var sorted = SweepData.Samples.OrderBy(s => s.FrequencyHz).ToList();
                    var extra = sorted.Zip(sorted.Skip(1), (a, b) => (a, b))
                        .Where(p => Math.Abs(p.a.PhaseDegs - p.b.PhaseDegs) > 20)
                        .Select(p => Math.Round(Math.Sqrt(p.a.FrequencyHz * p.b.FrequencyHz), 2)).ToList();
                    queue.AddRange(extra);
                    EstimatedTimeToRunSeconds += extra.Sum(PointSeconds);
                    EstimatedTimeRemainingSeconds += extra.Sum(PointSeconds);
                }
                yield return null;
            }
            restoreLimits();
            EstimatedTimeRemainingSeconds = 0;
            ReportStatus?.Invoke($"Sweep finished: {SweepData.Samples.Count} points");
        }

        static SampleBuffer SimulateRecord(double freqHz, double amps, double seconds)
        {
            var plant = new SimulatedPlant();
            var injection = new Injection { FreqHz = freqHz, Amps = amps };
            for (double t = 0; t < seconds; t += injection.StepSec)
            {
                plant.Step(injection.At(t), injection.StepSec);
                injection.Record.Add(t + injection.StepSec, injection.At(t + injection.StepSec), plant.Pos);
            }
            return injection.Record;
        }

        /// <summary>Gain and phase at the injected frequency over the last MeasureCycles whole cycles of the record.</summary>
        static PlantSample Analyse(SampleBuffer record, double freqHz, double amps, double countsPerDeg)
        {
            double end = record.TimeSec.LastOrDefault();
            double start = end - MeasureCycles / freqHz;
            double w = 2 * Math.PI * freqHz;
            double iRe = 0, iIm = 0, xRe = 0, xIm = 0, xMean = 0, power = 0;
            var window = Enumerable.Range(0, record.TimeSec.Count).Where(k => record.TimeSec[k] > start).ToList();
            if (window.Count < 4) return new PlantSample { FrequencyHz = freqHz, CurrentAmps = amps };
            // The axis may still drift (end of a slew): take the straight line through the window away.
            double tMean = window.Average(k => record.TimeSec[k]);
            xMean = window.Average(k => record.PositionCounts[k]);
            double slope = window.Sum(k => (record.TimeSec[k] - tMean) * (record.PositionCounts[k] - xMean))
                / window.Sum(k => (record.TimeSec[k] - tMean) * (record.TimeSec[k] - tMean));
            foreach (int k in window)
            {
                double t = record.TimeSec[k], x = record.PositionCounts[k] - xMean - slope * (t - tMean);
                iRe += record.CurrentAmps[k] * Math.Cos(w * t);
                iIm -= record.CurrentAmps[k] * Math.Sin(w * t);
                xRe += x * Math.Cos(w * t);
                xIm -= x * Math.Sin(w * t);
                power += x * x;
            }
            double n = window.Count;
            double xAmp = 2 * Math.Sqrt(xRe * xRe + xIm * xIm) / n, iAmp = 2 * Math.Sqrt(iRe * iRe + iIm * iIm) / n;
            double phase = (Math.Atan2(xIm, xRe) - Math.Atan2(iIm, iRe)) * 180 / Math.PI;
            phase = (phase + 540) % 360 - 180;
            return new PlantSample
            {
                FrequencyHz = freqHz,
                CurrentAmps = amps,
                GainDegsPerAmp = iAmp > 0 ? xAmp / iAmp / countsPerDeg : 0,
                PhaseDegs = phase,
                Quality = power > 0 ? Math.Min(1, xAmp * xAmp / 2 / (power / n)) : 0,
            };
        }
    }
}
