/*
 * Runs the data collection script end to end against the drives of the shared App.Mount. A full
 * two-experiment run over an LMount serial connection must home, slew, sweep, write its project
 * files and give back each drive's tuning unchanged. A cancel in mid-sweep over UDP must turn both
 * motors off and restore the tuning too. Both tests set the process-wide App.Settings, connect,
 * and capture DriveSettings before the run to compare after it. They disconnect in finally so that
 * a failed assertion doesn't leave the mount connected for the next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PWLib;
using PWLib.Hardware.Elmo;
using Xunit;

namespace AutoTuner.Tests
{
    public class DataCollectionTests
    {
        readonly string _home = TestHome.Dir;

        static void ConnectUdp(string axis0, string axis1)
        {
            App.Settings.Mount.Value = MountInterface.UDP;
            // The chained assignment clears all three flags, so neither Maestro, PWECat nor the
            // edge controller is chosen and the two per-axis addresses below are used.
            App.Settings.UseMaestro.Value = App.Settings.UsePWECat.Value = App.Settings.UseEdgeController.Value = false;
            App.Settings.UdpIpAddressAxis0.Value = axis0;
            App.Settings.UdpIpAddressAxis1.Value = axis1;
            App.Mount.Connect();
        }

        /// <summary>What a run must give back: each drive's tuning and its ER[2]/ER[3] limits.</summary>
        static string DriveSettings() => string.Concat(App.Mount.Axis.Select(a =>
            ElmoTuningParameters.FromController(a).ToGprmSubsetText() + a.GetInt("ER[2]") + "/" + a.GetInt("ER[3]") + "\n"));

        static DataCollectionScript NewScript(string project, params Experiment[] experiments) => new DataCollectionScript
        {
            Axis0 = App.Mount.Axis0,
            Axis1 = App.Mount.Axis1,
            ProjectName = project,
            Experiments = experiments.ToList(),
            ProgressReport = new ProgressReport(),
        };

        /// <summary>
        /// Every experiment sweeps 20 to 80 Hz in 3 points; the first test's check that each .fswp
        /// file has 2 + 3 lines depends on that 3.
        /// </summary>
        static Experiment At(double axis0Degs, double axis1Degs, int axisToScan) => new Experiment
        {
            Axis0Degs = axis0Degs, Axis1Degs = axis1Degs, AxisToScan = axisToScan, StartFreqHz = 20, EndFreqHz = 80, NumPoints = 3,
        };

        [Fact]
        public void ALMountCollectionHomesSlewsSweepsWritesItsFilesAndRestoresTheDrives()
        {
            App.Settings.Mount.Value = MountInterface.LMount;
            App.Settings.LMountConnectionMethod.Value = "serial";
            App.Settings.LMountSerialPort1.Value = "COM41";
            App.Settings.LMountSerialPort2.Value = "COM42";
            App.Mount.Connect();
            try
            {
                string before = DriveSettings();
                // Homing sets azimuth to 180° and altitude to 59.8°; the second experiment keeps azimuth where it is.
                var script = NewScript("Job4", At(180.5, 60.5, 0), At(DataCollectionScript.Axis0StationaryPosition, 63, 1));
                script.InitProgressReport();
                // Single throws unless exactly one item's name starts with "2/2 Slew", which is
                // the second experiment's slew; its progress figures are gathered below.
                var stationarySlew = script.ProgressReport.Items.Single(i => i.Name.StartsWith("2/2 Slew"));
                var figures = new List<double>();
                var timeout = Stopwatch.StartNew();
                // Step advances the run and returns false once it has ended; the loop drives it to
                // the end and fails after 60 s rather than hanging.
                while (script.Step())
                {
                    // Figures are taken only while that slew is active and reports degrees to go,
                    // so the first one is its progress at the start.
                    if (stationarySlew.State == ProgressState.Active && stationarySlew.CurrentAction.EndsWith("degrees to go")) figures.Add(stationarySlew.ProgressPercent);
                    Assert.True(timeout.Elapsed.TotalSeconds < 60, "the run did not end");
                    System.Threading.Thread.Sleep(2);
                }

                Assert.Equal(DataCollectionStatus.Complete, script.Status);
                Assert.True(script.IsHomed);
                // The stationary axis' target (-999°) takes no part in the progress: the slew starts at 0% done.
                Assert.InRange(figures.First(), 0, 10);
                Assert.All(script.ProgressReport.Items, i => Assert.Equal(ProgressState.Succeeded, i.State));
                var project = Paths.AutoTuner.ProjectDir("Job4");
                Assert.True(File.ReadAllLines(Path.Combine(project, "telemetry.csv")).Length > 3);
                // There is one backup tuning file per axis and one sweep file per experiment.
                Assert.Equal(2, Directory.GetFiles(Paths.AutoTuner.TuningParamDir("Job4"), "Backup Axis*.tprm").Length);
                var sweeps = Directory.GetFiles(Paths.AutoTuner.FreqSweepDir("Job4"), "*.fswp");
                Assert.Equal(2, sweeps.Length);
                Assert.All(sweeps, f => Assert.Equal(2 + 3, File.ReadAllLines(f).Length));
                Assert.Equal(before, DriveSettings());
                Assert.Equal(0, App.Mount.Axis0.GetInt("MO") + App.Mount.Axis1.GetInt("MO"));
            }
            finally
            {
                App.Mount.Disconnect();
            }
        }

        [Fact]
        public void CancelDuringASweepTurnsTheMotorsOffAndRestoresTheDrives()
        {
            ConnectUdp("127.0.4.1", "127.0.4.2");
            try
            {
                string before = DriveSettings();
                var script = NewScript("Job4Cancel", At(0.5, 0.5, 1));
                script.InitProgressReport();
                var scan = script.ProgressReport.Items.Single(i => i.Name.Contains(" Scan "));
                var timeout = Stopwatch.StartNew();
                // Stepping stops either when the run ends or once the scan is active and at least
                // 20% done, so the cancel below lands in mid-sweep; the assertion after the loop
                // tells the two cases apart.
                while (script.Step() && (scan.State != ProgressState.Active || scan.ProgressPercent < 20))
                {
                    Assert.True(timeout.Elapsed.TotalSeconds < 30, "the sweep did not start");
                }
                Assert.Equal(ProgressState.Active, scan.State);
                // Axis 1 is the scanned axis (AxisToScan = 1), so its motor must be on during the
                // sweep.
                Assert.Equal(1, App.Mount.Axis1.GetInt("MO"));

                script.Cancel();

                // After Cancel the very next Step must end the run; by then both motors are off
                // and the drives' tuning matches the captured text.
                Assert.False(script.Step());
                Assert.Equal(0, App.Mount.Axis0.GetInt("MO") + App.Mount.Axis1.GetInt("MO"));
                Assert.Equal(before, DriveSettings());
                Assert.Equal(ProgressState.Cancelled, scan.State);
            }
            finally
            {
                App.Mount.Disconnect();
            }
        }
    }
}
