/*
 * Drives a two-axis Elmo-controlled mount through a tuning data-collection run as a step-by-step
 * yield script. It backs up each axis's tuning parameters and ER[2]/ER[3] values, loads a generic
 * parameter set and enables both motors. It then optionally homes both axes at once and, for each
 * Experiment, slews to its position and runs a FrequencySweepScript on the chosen axis, saving
 * each sweep as a .fswp file under the project directory. Main runs in slices: each yield hands
 * control back until the next Step, so hardware polling is spread across calls. InitProgressReport
 * must have built its items from the current Experiments list, because Main looks up slew and scan
 * items by experiment index. Enable, homing and slew failures turn the motors off and run the
 * local restore routine, leaving the reason in Status and ErrorMessage.
 */
using PWLib.Hardware.Elmo;
using PWLib.Config;
using PWLib.Scripting;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PWLib;
using PWLib.ControlSystems;
using PWLib.Hardware;
using PWLib.Maths;

namespace AutoTuner
{
    /// <summary>
    /// Holds the run's shared state: the two axis sessions, the experiment list, the progress items
    /// and the status and percent fields that callers poll while Main advances.
    /// </summary>
    class DataCollectionScript : YieldScript
    {
        public const double Axis0StationaryPosition = -999.0;
        /// <summary>
        /// Run in list order; each entry produces one slew and one sweep, and its index is also the
        /// key into prSlew and prScan.
        /// </summary>
        public List<Experiment> Experiments = new List<Experiment>();
        /// <summary>
        /// Passed to Paths.AutoTuner for the project, sweep and tuning-parameter folders, so
        /// backups, telemetry.csv and sweep files of one run sit together.
        /// </summary>
        public string ProjectName = "(project not specified)"; // We'll put all our files in a directory that uses this name.

        /// <summary>
        /// Axis0 and Axis1 receive motor enable, homing, slew and sweep commands; backup, restore
        /// and the ER limits go through App.Mount.Axis[0] and [1] instead.
        /// </summary>
        public ElmoCommSession Axis0;
        public ElmoCommSession Axis1;

        /// <summary>
        /// Stays -1 until the experiment loop starts, then holds the index being slewed or scanned,
        /// and keeps the last index after the run ends.
        /// </summary>
        public int CurrentExperimentIndex { get; private set; } = -1;

        /// <summary>
        /// Idle until Main starts, InProgress while it runs, then Failed or Complete; each place in
        /// Main that sets Failed also sets ErrorMessage.
        /// </summary>
        public DataCollectionStatus Status { get; private set; } = DataCollectionStatus.Idle;

        /// <summary>
        /// True if we have successfully run the full shutdown sequence, which looks for the hard
        /// stops. This sequence needs to happen before we can do certain operations.
        /// </summary>
        public bool IsHomed = false;
        /// <summary>
        /// When true, homing is not run and both homing items are marked succeeded with "(skipped)"
        /// as their action.
        /// </summary>
        public bool SkipHoming = false;

        /// <summary>
        /// Null until a failure path in Main stores the reason there.
        /// </summary>
        public string ErrorMessage = null;

        /// <summary>
        /// Replaced by a freshly started stopwatch when Main begins, so it times only the latest
        /// run.
        /// </summary>
        public System.Diagnostics.Stopwatch RunningTime = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// Top of the pingpong current ramp for sweeps on axis 0 (the next field for axis 1); not
        /// used when an experiment has a custom current.
        /// </summary>
        public double PeakSweepCurrentAmpsAxis0 = 1.5;
        public double PeakSweepCurrentAmpsAxis1 = 1.5;
        /// <summary>
        /// Subscribers receive every line of progress text, including the original parameter dumps
        /// and the per-pass axis readouts.
        /// </summary>
        public event Action<string> ReportStatus;
        /// <summary>
        /// Raised after each measured sample with the scanned axis index and the sweep's data so
        /// far.
        /// </summary>
        public event Action<int, PlantSweep> CollectedNewSample;
        /// <summary>
        /// Raised once per experiment, after its sweep file has been written.
        /// </summary>
        public event Action<int, PlantSweep> SweepFinished;
        /// <summary>
        /// Copied onto each FrequencySweepScript before it starts.
        /// </summary>
        public int LowQualityRetryCount = 0;
        /// <summary>
        /// When true, the generic tuning parameters are not sent, but the ER[2]/ER[3] limits are
        /// still written and later restored.
        /// </summary>
        public bool SkipGenericParameters = false;
        /// <summary>
        /// Converted into the ER[2] and ER[3] count limits for the run; at 36000 counts per
        /// revolution, 100 deg/s gives ER[2]=10000 and 40 degrees gives ER[3]=4000.
        /// </summary>
        public double MaxSlewVelocityErrorDegsPerSec = 100.0;
        public double MaxSlewPositionErrorDegs = 40.0;

        /// <summary>
        /// Derived from the sweep's time estimates, clamped to 0-100, and set to 100 when a sweep
        /// finishes.
        /// </summary>
        public double CurrentSweepProgressPercent { get; private set; }
        /// <summary>
        /// Share of experiments finished; with 4 experiments it steps through 25, 50, 75 and 100 as
        /// each scan is saved.
        /// </summary>
        public double TotalProgressPercent { get; private set; }
        public Experiment CurrentExperiment
        {
            get
            {
                // Returns null before the loop starts (index -1) or if Experiments has shrunk
                // below the stored index.
                if (CurrentExperimentIndex < 0 || CurrentExperimentIndex >= NumExperiments)
                {
                    return null;
                }
                else return Experiments[this.CurrentExperimentIndex];
            }
        }
        public int NumExperiments { get => Experiments.Count; }

        /// <summary>
        /// Makes sure the sweep and tuning-parameter folders exist and returns the project folder,
        /// where telemetry.csv is written.
        /// </summary>
        private string CreateDirectories()
        {
            PathUtil.EnsureDirectoryExists(Paths.AutoTuner.FreqSweepDir(ProjectName));
            PathUtil.EnsureDirectoryExists(Paths.AutoTuner.TuningParamDir(ProjectName));
            return Paths.AutoTuner.ProjectDir(ProjectName);
        }

        /// <summary>
        /// Handles into the progress report, filled by InitProgressReport; Main treats a null
        /// prBackup as the signal to build them.
        /// </summary>
        ProgressReportItem prBackup;
        ProgressReportItem prHoming0;
        ProgressReportItem prHoming1;

        /// <summary>
        /// One slew item and one scan item per experiment, in the same order as Experiments.
        /// </summary>
        List<ProgressReportItem> prSlew;
        List<ProgressReportItem> prScan;
        ProgressReportItem prRestore;

        /// <summary>
        /// Optional report shown to the user; when it is null, the items live in a private report
        /// that nothing displays.
        /// </summary>
        public ProgressReport ProgressReport;
        /// <summary>
        /// Builds the items in run order: backup, two homing items, a slew and scan pair per
        /// experiment, then restore. Call it once the experiment list is final, since Main indexes
        /// prSlew and prScan by experiment.
        /// </summary>
        public void InitProgressReport()
        {
            // Without a ProgressReport, the items are kept in a private report that is not shown.

            // Create progress report items
            var pr = this.ProgressReport ?? new ProgressReport();
            // Clearing first lets a reused report be rebuilt without stale items from an earlier
            // run.
            pr.Clear();
            this.prBackup = pr.Add("Back up existing parameters");
            this.prHoming0 = pr.Add("Find " + App.Mount.AxisName(0) + " home position");
            this.prHoming1 = pr.Add("Find " + App.Mount.AxisName(1) + " home position");
            this.prSlew = new List<ProgressReportItem>();
            this.prScan = new List<ProgressReportItem>();
            int count = this.Experiments.Count;
            for (int i=0; i<count; i++)
            {
                Experiment ex = this.Experiments[i];
                string posText = "";

                // For an experiment with axis 0 stationary, only the axis 1 angle is shown, e.g.
                // "2/5 Slew to 30.000".
                if (!ex.IsAxis0Stationary)
                {
                    posText += $"{ex.Axis0Degs:0.000}, ";
                }
                posText += $"{ex.Axis1Degs:0.000}";

                ProgressReportItem slew = pr.Add($"{i+1}/{count} Slew to {posText}");
                // Produces text such as "1/3 Scan 50 points from 10.0 - 500 Hz"; the end frequency
                // has no format string, so it prints in the double's default form.
                ProgressReportItem scan = pr.Add($"{i+1}/{count} Scan {ex.NumPoints} points from {ex.StartFreqHz:0.0} - {ex.EndFreqHz} Hz");

                prSlew.Add(slew);
                prScan.Add(scan);
            }
            // Added last, so it appears after every experiment's items.
            prRestore = pr.Add("Restore original parameters");
        }

        /// <summary>
        /// Each yield return null ends one Step, and the next Step resumes after it; yield break
        /// ends the run. Errors are caught by explicit state checks that call MotorsOff and restore
        /// before yield break, rather than by try blocks around yields.
        /// </summary>
        protected override IEnumerator Main()
        {
            // This is an enumerator method. Each yield statement will result in
            // Main() returning to the caller, until the next call to Step().
            // Step returns true while there are still more yields coming, or false if
            // Main returns for the last time.

            if (this.prBackup == null) this.InitProgressReport();

            // Action!
            this.Status = DataCollectionStatus.InProgress;
            // Status is already InProgress at this point, so pollers see the change before any
            // hardware I/O happens.
            this.RunningTime = Stopwatch.StartNew();
            this.prBackup.Starting();
            // The first cancel handler marks pending or active progress items as cancelled and
            // writes MO=0 to both axes so nothing keeps driving.
            this.AddCancelHandler(() =>
            {
                this.ProgressReport?.CancelPendingOrActive();
                this.Report("Cancelled. Turning off motors...");
                this.Axis0.SetValue("MO", 0);
                this.Axis1.SetValue("MO", 0);
            });

            this.Report("Creating directories");
            // Later file writes depend on these folders, so they are created before telemetry.csv
            // is opened.
            string projectDir = this.CreateDirectories();
            string telemetryPath = Path.Combine(projectDir, "telemetry.csv");
            // One row is written per polling pass during homing and slewing, in the column order
            // of the header below.
            CsvWriter telemetry = new CsvWriter(telemetryPath, false);
            telemetry.WriteHeader("Axis0PosDegs, Axis0Current, Axis0PosErrDegs, Axis0VelErrDegs, Axis1PosDegs, Axis1Current, Axis1PosErrDegs, Axis1VelErrDegs");

            this.Report("Reading basic motor information");
            this.prBackup.CurrentAction = "Reading basic motor information";
            // Yielding here lets the new progress text show before the blocking controller reads
            // that follow.
            yield return null;

            double[] elmoEncoderCountsPerRev = new double[2];
            // CA[18] is reported as counts per revolution, and every degree-to-count conversion
            // below depends on these two values.
            elmoEncoderCountsPerRev[0] = this.Axis0.GetDouble("CA[18]");
            this.Report($"Axis0: {elmoEncoderCountsPerRev[0]} counts per revolution");
            elmoEncoderCountsPerRev[1] = this.Axis1.GetDouble("CA[18]");
            this.Report($"Axis1: {elmoEncoderCountsPerRev[1]} counts per revolution");
            // Counts per degree; e.g. 36000 counts per revolution gives 100 counts per degree.
            double[] elmoEncoderCountsPerDeg = {
                elmoEncoderCountsPerRev[0] / 360.0,
                elmoEncoderCountsPerRev[1] / 360.0
            };

            // Backup motor settings
            ElmoTuningParameters[] originalParameters = new ElmoTuningParameters[2];
            // Per-axis copies of ER[2] and ER[3], kept so restore can put back the limits that
            // this run overwrites.
            int[] backupER2 = new int[2];
            int[] backupER3 = new int[2];

            // One timestamp is shared by both backup files so they can be paired by name.
            string timestamp = Timestamp.Now.YearToSecond_FilenameSafe();
            for (int axis = 0; axis < 2; axis++)
            {
                this.Report($"Backing up existing parameters on axis {axis}...");
                this.prBackup.CurrentAction = $"Backing up axis {axis}";
                yield return null;

                // Captures the current tuning parameters from the controller; the same object is
                // kept in originalParameters for restore.
                ElmoTuningParameters p = ElmoTuningParameters.FromController(App.Mount.Axis[axis]);
                string original = p.ToGprmSubsetText();
                this.Report($"Original axis {axis} parameters:");
                this.Report(original);

                string path = Paths.AutoTuner.TuningParam(this.ProjectName, $"Backup Axis{axis} {timestamp}.tprm");
                this.Report($"Saving to '{path}'");
                this.prBackup.CurrentAction = $"Saving axis {axis} backup";
                yield return null;
                // Each backup is written to disk before any parameter is changed, so the original
                // values exist on disk even if the process stops mid-run.
                p.Save(path);
                originalParameters[axis] = p;

                int er2 = App.Mount.Axis[axis].GetInt("ER[2]");
                int er3 = App.Mount.Axis[axis].GetInt("ER[3]");
                backupER2[axis] = er2;
                backupER3[axis] = er3;

                this.Report($"Axis{axis}: saving ER2 value {er2}");
                this.Report($"Axis{axis}: saving ER3 value {er3}");
            }

            // Shared by cancellation and the failure and normal exit paths: sends each axis its
            // saved parameters and ER values. Each axis has its own try block, so an error on axis
            // 0 still lets axis 1 be restored; any error marks prRestore failed instead of
            // throwing.
            void restore()
            {
                this.prRestore.Starting();
                bool restored = true;
                for (int i = 0; i < 2; i++)
                {
                    this.Report($"Restoring original tuning parameters to Axis{i}");
                    try
                    {
                        ElmoCommSession axis = App.Mount.Axis[i];
                        originalParameters[i].SendToController(axis);

                        int backedupER2 = backupER2[i];
                        int backedupER3 = backupER3[i];
                        this.Report($"Restoring ER2={backedupER2}, ER3={backedupER3} to Axis{i}");
                        axis.SetValue("ER[2]", backedupER2);
                        axis.SetValue("ER[3]", backedupER3);
                    }
                    catch (Exception ex)
                    {
                        restored = false;
                        this.Report("Error restoring parameters: " + ex.Message);
                    }
                }
                if (restored) this.prRestore.Succeeded(); else this.prRestore.Failed();
            }
            // Registered only after both backups exist, so a cancel earlier in the run does not
            // call restore.
            this.AddCancelHandler(restore);


            // =========================================================================
            // Set up our generic tuning parameters for the duration of this script
            // =========================================================================
            ElmoTuningParameters genericP = new ElmoTuningParameters();
            // One parameter set is built here and sent unchanged to both axes.
            genericP.AccelerationFeedForward = 1.0;
            genericP.VelocityGain = 1.0000000000000002e-06;
            genericP.VelocityIntegral = 0.1;
            genericP.PositionGain = 1.0;
            // This VelFilter is the only one used with PLLOpt
            genericP.VelFilter[0].FilterType = ElmoFilterType.DoubleNotchComplex;
            genericP.VelFilter[0].Param[0] = 100.0;
            genericP.VelFilter[0].Param[1] = 0.6;

            for (int axis = 0; axis < 2; axis++)
            {
                // Limits are computed per axis from its own counts per revolution. The int cast
                // truncates, so 100.9 counts becomes 100.
                int er2 = (int)((MaxSlewVelocityErrorDegsPerSec / 360.0) * elmoEncoderCountsPerRev[axis]);
                int er3 = (int)((MaxSlewPositionErrorDegs / 360.0) * elmoEncoderCountsPerRev[axis]);
                string name = App.Mount.AxisName(axis);
                ElmoCommSession e = App.Mount.Axis[axis];
                this.Report($"{name}: Setting velocity limit ER[2] = {er2}");
                e.SetValue("ER[2]", er2);
                this.Report($"{name}: Setting position error limit ER[3] = {er3}");
                e.SetValue("ER[3]", er3);
            }

            if (!this.SkipGenericParameters)
            {
                this.prBackup.CurrentAction = "Sending generic parameters";
                yield return null;
                this.Report($"Sending generic parameters to {App.Mount.AxisName(0)} axis");
                // Sent over the Axis0 and Axis1 sessions, the same ones that are enabled and moved
                // next.
                genericP.SendToController(this.Axis0);
                this.Report($"Sending generic parameters to {App.Mount.AxisName(1)} axis");
                genericP.SendToController(this.Axis1);
            }


            // =========================================================================
            // Turn on motors so we can move them
            // =========================================================================
            this.prBackup.CurrentAction = "Enabling " + App.Mount.AxisName(1) + " axis";
            // Axis 1 is enabled and confirmed before axis 0 is touched.
            this.Report("Enabling " + App.Mount.AxisName(1) + " axis");
            yield return null;
            // After MO=1 is written, each pass reads MO and SO. Both reading 1 means the axis is
            // enabled. MO reading 0 means the drive did not enable and the run fails. Any other
            // combination waits one Step and polls again.
            this.Axis1.SetValue("MO", 1);
            while (true)
            {
                int mo = this.Axis1.GetInt("MO");
                int motionStatus = this.Axis1.GetInt("SO");
                if (mo == 1 && motionStatus == 1)
                {
                    this.Report($"Axis1 enabled enabled");
                    break;
                }
                else if (mo == 0)
                {
                    // This failure turns the motors off and restores the backups before the run
                    // ends as Failed.
                    this.MotorsOff();
                    restore();
                    this.Status = DataCollectionStatus.Failed;
                    this.ErrorMessage = "Unable to enable Axis1 motor. Aborting...";
                    yield break;
                }
                else yield return null;
            }
            this.prBackup.CurrentAction = "Enabling " + App.Mount.AxisName(0) + " axis";
            this.Report("Enabling " + App.Mount.AxisName(0) + " axis");
            yield return null;
            // Same enable-and-poll sequence as axis 1; the loop ends only when MO and SO both read
            // 1, or when MO reads 0.
            this.Axis0.SetValue("MO", 1);
            while (true)
            {
                int mo = this.Axis0.GetInt("MO");
                int motionStatus = this.Axis0.GetInt("SO");
                if (mo == 1 && motionStatus == 1)
                {
                    this.Report($"Axis0 enabled enabled");
                    break;
                }
                else if (mo == 0)
                {
                    this.MotorsOff();
                    restore();
                    this.Status = DataCollectionStatus.Failed;
                    this.ErrorMessage = "Unable to enable Axis0 motor. Aborting...";
                    yield break;
                }
                else yield return null;
            }

            // The backup item is marked done only once both motors are enabled.
            this.prBackup.Succeeded();

            // With a UDP mount interface, the axes are treated as already homed, so the homing
            // block below is skipped.
            if (App.Settings.Mount.Value == MountInterface.UDP)
            {
                this.IsHomed = true;
            }


            // Homing is skipped when this object has already homed, when the mount is UDP, or when
            // SkipHoming is set.
            if (this.IsHomed || this.SkipHoming)
            {
                this.prHoming0.Succeeded();
                this.prHoming0.CurrentAction = "(skipped)";
                this.prHoming1.Succeeded();
                this.prHoming1.CurrentAction = "(skipped)";
            }
            else
            {
                // =========================================================================
                //  Move motors backward to hit both hard stops (home)
                // =========================================================================
                ElmoHomingScript homingScript1 = new ElmoHomingScript(this.Axis1);
                // Both homing scripts are configured first and then stepped together in one loop,
                // so the two axes home at the same time.
                this.prHoming1.Starting();
                this.prHoming1.CurrentAction = "Finding home";
                this.Report("Homing " + App.Mount.AxisName(1));
                homingScript1.ReportStatus += (string line) => this.Report("Homing Axis1: " + line);
                homingScript1.SetLMountAltitudeDefaultSettings();
                homingScript1.AccelDegsPerSecSqr = 2.0;
                homingScript1.VelDegsPerSec = 2.0;
                // Each search timeout allows 2.5 times the nominal travel time: a search distance
                // of D degrees at 2 deg/s gets D/2*2.5 seconds.
                homingScript1.RegionSensorSearchTimeoutSec = (homingScript1.RegionSensorPositiveSearchDistDegs / homingScript1.VelDegsPerSec) * 2.5;
                homingScript1.IndexMarkSearchTimeoutSec = (homingScript1.IndexMarkSearchDistDegs / homingScript1.VelDegsPerSec) * 2.5;
                homingScript1.SetMotorTicks = MathUtil.RoundInt(59.8 * elmoEncoderCountsPerDeg[1]);

                this.Report("Homing " + App.Mount.AxisName(0));
                ElmoHomingScript homingScript0 = new ElmoHomingScript(this.Axis0);
                homingScript0.ReportStatus += (string line) => this.Report("Homing Axis0: " + line);
                homingScript0.SetLMountAzimuthDefaultSettings();
                homingScript0.AccelDegsPerSecSqr = 2.0;
                homingScript0.VelDegsPerSec = 2.0;
                // With the index-mark search set to 95 degrees at 2 deg/s, its timeout works out
                // to 95/2*2.5 = 118.75 seconds.
                homingScript0.IndexMarkSearchDistDegs = 95.0;
                homingScript0.RegionSensorSearchTimeoutSec = (homingScript0.RegionSensorPositiveSearchDistDegs / homingScript0.VelDegsPerSec) * 2.5;
                homingScript0.IndexMarkSearchTimeoutSec = (homingScript0.IndexMarkSearchDistDegs / homingScript0.VelDegsPerSec) * 2.5;
                // SetMotorTicks is the given angle converted to counts; at 100 counts per degree,
                // 180 degrees becomes 18000, and 59.8 degrees on axis 1 becomes 5980.
                homingScript0.SetMotorTicks = MathUtil.RoundInt(180.0 * elmoEncoderCountsPerDeg[0]);

                this.prHoming0.Starting();
                this.prHoming0.CurrentAction = "Finding home";

                void cancel()
                {
                    homingScript0.Cancel();
                    homingScript1.Cancel();
                }
                // Cancelling the run cancels both homing scripts.
                var onCancel = this.AddCancelHandler(cancel);

                // Once a failure is seen, these hold it while the cancelled scripts are stepped
                // until both have finished.
                bool homingError = false;
                string errorMessage = null;
                while (true)
                {
                    // Call the next statement in each script
                    bool result0 = homingScript0.Step();
                    // Each pass advances each script by one step; Step returning false means that
                    // script has finished.
                    bool result1 = homingScript1.Step();

                    // Gather and print useful information
                    int pos0 = this.Axis0.GetInt("PX");
                    // PX, IQ and the DV[2]-VX and DV[3]-PX expressions are read as position,
                    // current, velocity error and position error, then converted to degrees with
                    // each axis's own counts per degree.
                    double currentA0 = this.Axis0.GetDouble("IQ");
                    int vel0 = this.Axis0.GetInt("DV[2]-VX");
                    int perr0 = this.Axis0.GetInt("DV[3]-PX");
                    int pos1 = this.Axis1.GetInt("PX");
                    double currentA1 = this.Axis1.GetDouble("IQ");
                    int vel1 = this.Axis1.GetInt("DV[2]-VX");
                    int perr1 = this.Axis1.GetInt("DV[3]-PX");

                    double pos0Degs = pos0 / elmoEncoderCountsPerDeg[0];
                    double pos1Degs = pos1 / elmoEncoderCountsPerDeg[1];
                    double vel0Degs = vel0 / elmoEncoderCountsPerDeg[0];
                    double vel1Degs = vel1 / elmoEncoderCountsPerDeg[1];
                    double pe0Degs = perr0 / elmoEncoderCountsPerDeg[0];
                    double pe1Degs = perr1 / elmoEncoderCountsPerDeg[1];
                    this.Report(
                        $"{App.Mount.AxisName(0)}: at {pos0Degs:0.0000}°, {currentA0:0.00}A, Ve {vel0Degs:0.000}°, Pe {pe0Degs:0.000}°; " +
                        $"{App.Mount.AxisName(1)}: at {pos1Degs:0.0000}°, {currentA1:0.00}A, Ve {vel1Degs:0.000}°, Pe {pe1Degs:0.000}°"
                    );
                    // The row order matches the header: position, current, position error and
                    // velocity error for axis 0, then the same for axis 1.
                    telemetry.WriteLine(pos0Degs, currentA0, pe0Degs, vel0Degs, pos1Degs, currentA1, pe1Degs, vel1Degs);


                    // Sort out the progress report. This page only shows the state of the current Scan,
                    // so we'll report its state but make no judgment of the overall on this item.
                    //
                    //  ex:  Axis0: Bouncing off stops, 70% complete
                    //
                    if (homingScript0.State == ElmoHomingScriptState.Succeeded)
                    {
                        this.prHoming0.Succeeded();
                    }
                    else if (homingScript0.State == ElmoHomingScriptState.Failed)
                    {
                        this.prHoming0.Failed();
                    }
                    else
                    {
                        // While a script is still running, its state name is shown as the item's
                        // current action.
                        this.prHoming0.CurrentAction = homingScript0.State.ToString();
                    }

                    if (homingScript1.State == ElmoHomingScriptState.Succeeded)
                    {
                        this.prHoming1.Succeeded();
                    }
                    else if (homingScript1.State == ElmoHomingScriptState.Failed)
                    {
                        this.prHoming1.Failed();
                    }
                    else
                    {
                        this.prHoming1.CurrentAction = homingScript1.State.ToString();
                    }

                    // Handle errors and success, if we've gotten to that point
                    //
                    //   Once you return a value with yield return from inside
                    //   a try block, you've pretty much given up the ability to
                    //   have error handling or cleanup. That's why errors are
                    //   handled the way they are here.
                    //
                    // After an error occurs, we'll finish running the scripts
                    // although they'll be cancelled so they just exit immediately
                    // on the next pass through.
                    if (homingError)
                    {
                        // The run ends only after both cancelled scripts report they are done, so
                        // neither is left mid-step; then the motors go off, the backups are
                        // restored and the saved message becomes ErrorMessage.
                        if (!result0 && !result1)
                        {
                            this.MotorsOff();
                            restore();
                            this.Status = DataCollectionStatus.Failed;
                            this.ErrorMessage = errorMessage;
                            yield break;
                        }
                    }
                    else
                    {
                        // Check for a successful result first in case not checking allows
                        // us to skip the error state.
                        if (homingScript0.State == ElmoHomingScriptState.Succeeded &&
                            homingScript1.State == ElmoHomingScriptState.Succeeded)
                        {
                            // Success!
                            this.Report("Homing complete");
                            // IsHomed is set so that a later run on this object can skip homing.
                            this.prHoming0.Succeeded();
                            this.prHoming1.Succeeded();
                            this.IsHomed = true;
                            telemetry.Flush();
                            break;
                        }
                        // Now check for an error state.
                        else if (homingScript0.State == ElmoHomingScriptState.Failed)
                        {
                            // Axis 0 is checked first, so if both axes fail in the same pass, the
                            // message names axis 0.
                            errorMessage = $"Error homing {App.Mount.AxisName(0)}: {homingScript0.ErrorMessage}";
                            homingScript0.Cancel();
                            homingScript1.Cancel();
                            homingError = true;
                        }
                        else if (homingScript1.State == ElmoHomingScriptState.Failed)
                        {
                            errorMessage = $"Error homing {App.Mount.AxisName(1)}: {homingScript1.ErrorMessage}";
                            homingScript0.Cancel();
                            homingScript1.Cancel();
                            homingError = true;
                        }
                    }


                    // Yields between passes so the caller keeps control while homing continues.
                    yield return null;
                }
            }

            // =========================================================================
            // Move motors to prepare for data collection
            // =========================================================================


            // Each experiment corresponds to an FSWP sweep script which does it's own work
            for (int experimentIndex = 0; experimentIndex < this.Experiments.Count; experimentIndex++)
            {
                // Each experiment goes through enable, slew, sweep and save before the next one
                // begins.
                Experiment experiment = this.Experiments[experimentIndex];
                this.CurrentExperimentIndex = experimentIndex;
                // True when axis 0 is to stay where it is: axis 0 is then not commanded, its error
                // is ignored, and its measured position is used in names.
                bool doingAxis0 = experiment.IsAxis0Stationary;

                this.Report("Enabling " + App.Mount.AxisName(0) + " axis");
                // Both motors are enabled again at the start of each experiment.
                this.Axis0.SetValue("MO", 1);
                this.Report("Enabling " + App.Mount.AxisName(1) + " axis");
                this.Axis1.SetValue("MO", 1);

                if (doingAxis0)
                {
                    this.Report($"Goto {App.Mount.AxisName(1)}={experiment.Axis1Degs:0.000} ({App.Mount.AxisName(0)} axis stationary)");
                }
                else
                {
                    this.Report($"Goto {App.Mount.AxisName(0)}={experiment.Axis0Degs:0.000}, {App.Mount.AxisName(1)}={experiment.Axis1Degs:0.000}");
                }

                var prSlewItem = this.prSlew[experimentIndex];
                prSlewItem.Starting();
                prSlewItem.CurrentAction = "Starting goto";

                // Slew profile of 5 deg/s² and 5 deg/s, converted per axis; at 100 counts per
                // degree both become 500 counts.
                double slewAccelDegsPerSecSqr = 5.0;
                double desiredPeakVelDegsPerSec = 5.0;
                int slewAccelCounts = MathUtil.RoundInt(slewAccelDegsPerSecSqr * elmoEncoderCountsPerDeg[0]);
                int slewAccelCounts_1 = MathUtil.RoundInt(slewAccelDegsPerSecSqr * elmoEncoderCountsPerDeg[1]);
                int desiredPeakVelCounts = MathUtil.RoundInt(desiredPeakVelDegsPerSec * elmoEncoderCountsPerDeg[0]);
                int desiredPeakVelCounts_1 = MathUtil.RoundInt(desiredPeakVelDegsPerSec * elmoEncoderCountsPerDeg[1]);
                // The axis 0 target is computed even when that axis stays still, but then only the
                // axis 1 move is sent and checked.
                int target = MathUtil.RoundInt(experiment.Axis0Degs * elmoEncoderCountsPerDeg[0]);
                int target_1 = MathUtil.RoundInt(experiment.Axis1Degs * elmoEncoderCountsPerDeg[1]);

                if (!doingAxis0)
                {
                    // AC, DC, SD and SP set the motion profile, PA sets the absolute target, and
                    // BG comes last so the move starts with these values in place.
                    this.Axis0.SetValue("AC", slewAccelCounts);
                    this.Axis0.SetValue("DC", slewAccelCounts);
                    this.Axis0.SetValue("SD", slewAccelCounts); // stop decel
                    this.Axis0.SetValue("SP", desiredPeakVelCounts);
                    this.Axis0.SetValue("PA", target);
                    this.Axis0.SendCommand("BG");
                }

                this.Axis1.SetValue("AC", slewAccelCounts_1);
                this.Axis1.SetValue("DC", slewAccelCounts_1);
                this.Axis1.SetValue("SD", slewAccelCounts_1); // stop decel
                this.Axis1.SetValue("SP", desiredPeakVelCounts_1);
                this.Axis1.SetValue("PA", target_1);
                this.Axis1.SendCommand("BG");
                yield return null;


                // In rare cases where an axis is continuously stalling without faulting, it
                // can make an infinite number of corrections toward the target. These can
                // erase any forward progress that had been made. This is an escape hatch.
                double maxSlewTimeSec = 300.0;



                // Keep a record of the initial error values so we can report
                // how far along the slew is.
                double azError = double.MinValue;
                // double.MinValue means "not yet recorded"; the first polling pass replaces both
                // values with the starting distance to go.
                double altError = double.MinValue;
                // Times the 300-second slew limit, starting once the moves have been commanded.
                var timeout = Stopwatch.StartNew();

                while (true)
                {
                    double tresholdDegs = 1.0;
                    // One degree expressed in counts; at 36000 counts per revolution, the
                    // on-target band is 100 counts.
                    int tresholdTicks0 = MathUtil.RoundInt((tresholdDegs / 360.0) * elmoEncoderCountsPerRev[0]);
                    int tresholdTicks1 = MathUtil.RoundInt((tresholdDegs / 360.0) * elmoEncoderCountsPerRev[1]);

                    int pos0 = this.Axis0.GetInt("PX");
                    double currentA0 = this.Axis0.GetDouble("IQ");
                    int stat0 = this.Axis0.GetInt("SR");
                    int vel0 = this.Axis0.GetInt("DV[2]-VX");
                    int perr0 = this.Axis0.GetInt("DV[3]-PX");
                    double vel0Degs = vel0 / elmoEncoderCountsPerDeg[0];
                    double perr0Degs = perr0 / elmoEncoderCountsPerDeg[0];
                    // Decoded status register, used for the current-limit, fault and motor-enabled
                    // checks below.
                    var sr0 = new ElmoStatusRegister(stat0);


                    int pos1 = this.Axis1.GetInt("PX");
                    double currentA1 = this.Axis1.GetDouble("IQ");
                    int stat1 = this.Axis1.GetInt("SR");
                    int vel1 = this.Axis1.GetInt("DV[2]-VX");
                    int perr1 = this.Axis1.GetInt("DV[3]-PX");
                    double vel1Degs = vel1 / elmoEncoderCountsPerDeg[1];
                    double perr1Degs = perr1 / elmoEncoderCountsPerDeg[1];
                    var sr1 = new ElmoStatusRegister(stat1);

                    // Signed counts still to travel; a positive value means the axis is below its
                    // target.
                    int azErrToo = target - pos0;
                    int altErrToo = target_1 - pos1;

                    double azDegsToo = azErrToo / elmoEncoderCountsPerDeg[0];
                    double altDegsToo = altErrToo / elmoEncoderCountsPerDeg[1];

                    double pos0Degs = pos0 / elmoEncoderCountsPerDeg[0];
                    double pos1Degs = pos1 / elmoEncoderCountsPerDeg[1];


                    if (doingAxis0)
                    {
                        // Ignore the position of axis 0
                        azErrToo = 0;
                        // Zeroing both values keeps the stationary axis out of the progress figure
                        // and the on-target test.
                        azDegsToo = 0;
                    }

                    // In the first pass, record the errors. In later passes we don't want to
                    // overwrite that memory.
                    if (azError == double.MinValue)
                    {
                        azError = azDegsToo;
                        altError = altDegsToo;
                    }


                    // Compares the larger remaining distance with the larger starting distance.
                    // Starting 20 degrees off and now 5 off gives 25 percent left, shown as 75
                    // percent done.
                    double progressPercent = (Math.Max(Math.Abs(azDegsToo), Math.Abs(altDegsToo)) / Math.Max(Math.Abs(azError), Math.Abs(altError))) * 100;
                    double progressInverted = 100 - progressPercent;
                    prSlewItem.CurrentAction = $"{azDegsToo:0.00}, {altDegsToo:0.00} degrees to go";
                    prSlewItem.ProgressPercent = progressInverted;

                    string status = "";
                    if (!doingAxis0)
                    {
                        status += $"{App.Mount.AxisName(0)}: " +
                            $"{azDegsToo:0.000}° to go, " +
                            $"{currentA0:0.00}A, " +
                            $"Ve {vel0Degs:0.000}, " +
                            $"Pe {perr0Degs:0.000}; ";
                    }

                    status += $"{App.Mount.AxisName(1)}: " +
                                $"{altDegsToo:0.000}° to go, " +
                                $"{currentA1:0.00}A, " +
                                $"Ve {vel1Degs:0.000}, " +
                                $"Pe {perr1Degs:0.000}";
                    this.Report(status);
                    telemetry.WriteLine(pos0Degs, currentA0, perr0Degs, vel0Degs, pos1Degs, currentA1, perr1Degs, vel1Degs);

                    // Both axes must be inside the one-degree band in the same pass; a stationary
                    // axis 0 always counts as on target.
                    bool azOnTarget = doingAxis0 || Math.Abs(azErrToo) < tresholdTicks0;
                    bool altOnTarget = Math.Abs(altErrToo) < tresholdTicks1;


                    if (azOnTarget && altOnTarget)
                    {
                        this.Report("On target!");
                        break;
                    }
                    else if (timeout.Elapsed.TotalSeconds > maxSlewTimeSec)
                    {
                        // After 300 seconds the slew is abandoned even if the axes are still
                        // moving toward the target.
                        this.MotorsOff();
                        restore();
                        this.Status = DataCollectionStatus.Failed;
                        this.ErrorMessage = $"Slew did not complete after {maxSlewTimeSec} seconds. Aborting...";
                        yield break;
                    }
                    else if (sr0.IsCurrentLimited || 
                        sr1.IsCurrentLimited ||
                        sr0.FaultOccurred ||
                        sr1.FaultOccurred ||
                        !sr0.MotorEnabled ||
                        !sr1.MotorEnabled )
                    {
                        // Current limiting, a fault or a motor switched off on either axis ends
                        // the run. The checks below choose a message in fixed order, so current
                        // limiting on axis 0 is reported ahead of anything on axis 1.
                        this.MotorsOff();
                        restore();

                        string axisName = "(unknown axis)";
                        string summary = "(unknown error)";

                        if (sr0.IsCurrentLimited)
                        {
                            axisName = "RA or Azimuth";
                            summary = "axis was drawing excessive current. Please check telescope balance, confirm there are no obstacles or cable snags, and confirm that the mount is not against a hardstop before trying again. Contact ZenbeTro Instruments if this problem persists.";
                        }
                        else if (sr1.IsCurrentLimited)
                        {
                            axisName = "Dec or Altitude";
                            summary = "axis was drawing excessive current. Please check telescope balance, confirm there are no obstacles or cable snags, and confirm that the mount is not against a hardstop before trying again. Contact ZenbeTro Instruments if this problem persists.";
                        }
                        else if (sr0.FaultOccurred)
                        {
                            axisName = "RA or Azimuth";
                            // The fault text is read from the drive only on this path, after the
                            // motors have been turned off.
                            string faultText = GetFaultDescription(this.Axis0);
                            summary = "axis reported a fault:  " + faultText;
                        }
                        else if (sr1.FaultOccurred)
                        {
                            axisName = "Dec or Altitude";
                            string faultText = GetFaultDescription(this.Axis1);
                            summary = "axis reported a fault:  " + faultText;
                        }
                        else if (!sr0.MotorEnabled)
                        {
                            axisName = "RA or Azimuth";
                            summary = "axis motor turned off unexpectedly.";
                        }
                        else if (!sr1.MotorEnabled)
                        {
                            axisName = "Dec or Altitude";
                            summary = "axis motor turned off unexpectedly.";
                        }

                        this.Status = DataCollectionStatus.Failed;
                        this.ErrorMessage = $"{axisName} {summary}";
                        yield break;
                    }

                    this.Delay(1000);
                    yield return null;
                }

                // The slew item is marked done only after a pass with both axes on target.
                prSlewItem.Succeeded();


                // =========================================================================
                // Start the scan
                // =========================================================================

                telemetry.Flush();

                // The axis 0 label used in names is normally the experiment's value; when axis 0
                // was left in place, the measured position is used instead, e.g. 12345 counts at
                // 100 per degree gives 123.45.
                double scanningAxis0Pos = experiment.Axis0Degs;
                if (doingAxis0)
                {
                    int pos0 = this.Axis0.GetInt("PX");
                    scanningAxis0Pos = pos0 / elmoEncoderCountsPerDeg[0];
                }


                // An AxisToScan of 1 selects axis 1; any other value scans axis 0.
                ElmoCommSession scanningAxis = this.Axis0;
                if (experiment.AxisToScan == 1)
                {
                    scanningAxis = this.Axis1;
                }
                var prScanItem = this.prScan[experimentIndex];
                prScanItem.Starting();
                this.Report($"Scanning position {App.Mount.AxisName(0)}={scanningAxis0Pos:0.000}, {App.Mount.AxisName(1)}={experiment.Axis1Degs:0.000}, {experiment.StartFreqHz:0.0}-{experiment.EndFreqHz:0.0}Hz, {experiment.NumPoints} base samples");
                // The sweep drives the chosen axis in position mode over the frequency list built
                // for this experiment, with the velocity and position error limits overridden.
                var sweepScript = new FrequencySweepScript(scanningAxis);
                sweepScript.OverrideVelPosErrorLimits = true;
                sweepScript.SweepData.Name = $"[{scanningAxis0Pos:0.0}, {experiment.Axis1Degs:0.0}], {experiment.StartFreqHz:0.0}-{experiment.EndFreqHz:0.0}x{experiment.NumPoints}";
                sweepScript.ReportStatus += (string line) => this.Report(line);
                // Each measured sample forwards the whole SweepData collected so far, not just the
                // new sample, to CollectedNewSample.
                sweepScript.SampleMeasured += (PlantSample line) =>
                {
                    this.CollectedNewSample?.Invoke(experiment.AxisToScan, sweepScript.SweepData);
                };
                sweepScript.ControlMode = FrequencySweepScript.ControlModeType.Position;
                List<double> frequencies = FreqSpacing.GetFreqs(experiment.NumPoints, experiment.StartFreqHz, experiment.EndFreqHz);
                sweepScript.Frequencies = frequencies;
                sweepScript.UseAdaptiveSampling = experiment.DoAdaptiveResampling;
                sweepScript.Simulate = App.Mount.SimulateDataCollection;
                // The default is a pingpong ramp from 0.2 A up to that axis's peak current; a
                // custom current replaces it with a fixed level.
                sweepScript.CurrentLevelMethod = FrequencySweepScript.CurrentLevelType.Pingpong;
                sweepScript.RampMinCurrentAmps = 0.2;
                if (scanningAxis == this.Axis0)
                {
                    sweepScript.RampMaxCurrentAmps = this.PeakSweepCurrentAmpsAxis0;
                }
                else
                {
                    sweepScript.RampMaxCurrentAmps = this.PeakSweepCurrentAmpsAxis1;
                }
                if (experiment.HasCustomCurrent)
                {
                    this.Report($"Motor will oscillate at {experiment.CustomCurrentAmps} amps");
                    sweepScript.CurrentLevelMethod = FrequencySweepScript.CurrentLevelType.Fixed;
                    sweepScript.FixedCurrentAmps = experiment.CustomCurrentAmps;
                }
                else
                {
                    this.Report($"Motor will oscillate between {sweepScript.RampMinCurrentAmps} and {sweepScript.RampMaxCurrentAmps} amps");
                }

                sweepScript.LowQualityRetryCount = this.LowQualityRetryCount;


                // On cancel, the sweep is cancelled and stepped until it finishes, so it does not
                // stop mid-step.
                void cancel() { sweepScript.Cancel(); while (sweepScript.Step()) { } }
                // This handler is removed once the sweep ends, so a later cancel does not touch a
                // finished sweep.
                var onCancel = this.AddCancelHandler(cancel);

                while (true)
                {
                    bool result = sweepScript.Step();

                    // Calculate the percentage of time remaining. The frequency sweep script will
                    // slow down its estimated time remaining until the last sample is finishing up.
                    double percentTimeRemaining = 100 * sweepScript.EstimatedTimeRemainingSeconds / sweepScript.EstimatedTimeToRunSeconds;
                    // With 600 s estimated in total and 150 s left, 25 percent remains and 75
                    // percent has elapsed. The report item gets the unclamped value, while
                    // CurrentSweepProgressPercent is clamped to 0-100.
                    double percentTimeElapsed = 100.0 - percentTimeRemaining;

                    this.CurrentSweepProgressPercent = MathUtil.Clamp(percentTimeElapsed, 0.0, 100.0);
                    prScanItem.CurrentAction = $"Point {sweepScript.CurrentPointIndex}, {sweepScript.CurrentFrequencyHz:0.00} Hz";
                    prScanItem.ProgressPercent = percentTimeElapsed;
                    
                    // Step returning false means the sweep has finished, and the loop exits
                    // without yielding again.
                    if (!result)
                    {
                        // Done!
                        this.CurrentSweepProgressPercent = 100;
                        break;
                    }

                    yield return null;
                }

                this.RemoveCancelHandler(onCancel);

                // Save the result
                string scanTimestamp = Timestamp.Now.YearToSecond_FilenameSafe();
                // AxisToScan 1 is labelled Altitude and any other value Azimuth, matching the axis
                // chosen above.
                string scanType = "Azimuth";
                if (experiment.AxisToScan == 1)
                {
                    scanType = "Altitude";
                }

                // Produces names such as "<timestamp>, Azimuth, [12.0, 45.0], 10.0-500.0x50.fswp".
                string scanFilename = $"{scanTimestamp}, {scanType}, [{scanningAxis0Pos:0.0}, {experiment.Axis1Degs:0.0}], {experiment.StartFreqHz:0.0}-{experiment.EndFreqHz:0.0}x{experiment.NumPoints}.fswp";
                string scanPath = Paths.AutoTuner.FreqSweep(this.ProjectName, scanFilename);

                this.Report($"Saving sweep to {scanFilename}");
                // The sweep is saved as CSV text under the .fswp name, replacing any file with the
                // same name.
                File.WriteAllText(scanPath, sweepScript.SweepData.ToCsvString());
                this.Report("Saved.");


                SweepFinished?.Invoke(experiment.AxisToScan, sweepScript.SweepData);


                // The double cast keeps the fraction: after the second of three experiments this
                // is 66.67.
                this.TotalProgressPercent = 100 * (experimentIndex + 1) / (double)this.Experiments.Count;
                prScanItem.Succeeded();
                yield return null;
            }


            // After the last experiment, the motors go off and the original parameters are put
            // back before Complete is set.
            this.MotorsOff();

            restore();

            // Done!
            this.Status = DataCollectionStatus.Complete;
            this.Report("FINISHED!");
        }

        /// <summary>
        /// Reads MF as an unsigned value and joins its decoded descriptions with "; ". Any
        /// exception is turned into text, so building an error message does not throw on the
        /// failure path.
        /// </summary>
        static string GetFaultDescription(ElmoCommSession axis)
        {
            try
            {
                uint mfValue = (uint)axis.GetInt("MF");
                string[] descs = ElmoDriveFault.GetDescriptions(mfValue);
                return string.Join("; ", descs);
            }
            catch (Exception ex)
            {
                return "(error retrieving fault: " + ex.Message;
            }
        }

        /// <summary>
        /// Sends MO=0 as raw commands, to axis 0 first and then axis 1; used before restore on both
        /// the failure paths and the normal end of the run.
        /// </summary>
        private void MotorsOff()
        {
            this.Report("Turning off Axis0 motor");
            this.Axis0.SendCommand("MO=0");
            this.Report("Turning off Axis1 motor");
            this.Axis1.SendCommand("MO=0");
        }

        /// <summary>
        /// Every status line goes through here; with no ReportStatus subscriber, lines are
        /// discarded.
        /// </summary>
        void Report(string line)
        {
            this.ReportStatus?.Invoke(line);
        }
    }
}
