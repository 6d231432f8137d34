using System;


namespace AutoTuner
{
    /// <summary>
    /// Details of an experiment that sweeps a chirp signal over a frequency range
    /// on one mount axis.
    /// </summary>
    public class Experiment
    {
        /// <summary>
        /// If non zero, the axis0 will be moved to this position before any data collection is
        /// started.
        /// </summary>
        public double Axis0Degs;

        /// <summary>
        /// If non zero, the axis1 will be moved to this position before any data collection is
        /// started.
        /// </summary>
        public double Axis1Degs;
        /// <summary>
        /// True only when Axis0Degs is exactly -999; a value of 0 does not count as stationary
        /// here. There is no matching property for Axis1Degs, and AxisToScan is not consulted.
        /// </summary>
        public bool IsAxis0Stationary { get { return Axis0Degs == -999; } }

        /// <summary>
        /// Index of the axis to be moved. The other axis will be stationary.
        /// </summary>
        public int AxisToScan;

        /// <summary>
        /// Lower limit for the chirp frequency range.
        /// </summary>
        public double StartFreqHz = 2;

        /// <summary>
        /// Upper limit for the chirp frequency range.
        /// </summary>
        public double EndFreqHz = 1250;

        /// <summary>
        /// Number of sampling points to be collected and the same number of signal amplitude
        /// values to be calculated from the collected sampling position values. For
        /// log spaced frequencies, the number of points calculated will be lower
        /// because it will not generate more points than there are samples. 
        /// </summary>
        public int NumPoints;

        /// <summary>
        /// Flag indicates how to generate the frequencies.
        /// </summary>
        public bool DoAdaptiveResampling = false;

        /// <summary>
        /// Flag indicates whether to use user-defined current limit.
        /// </summary>
        public bool HasCustomCurrent = false;

        /// <summary>
        /// User-defined current limit.
        /// </summary>
        public double CustomCurrentAmps = 0;
    }
}
