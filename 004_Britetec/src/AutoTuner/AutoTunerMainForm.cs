/*
 * Main window of the tuning tool, built entirely in code, with App.Settings and App.Mount as the
 * shared state it reads and drives. The experiment grid gets one column per public field of
 * Experiment through reflection, and rows are read back into Experiment objects the same way. A 25
 * ms timer runs all the work on the UI thread. While no run exists it polls the mount status every
 * tenth tick; while a DataCollectionScript is held it advances the script one Step per tick and
 * mirrors its progress. Starting a run only builds the script and locks the controls; the timer
 * does the rest and clears the script when the run ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using PWLib;

namespace AutoTuner
{
    /// <summary>
    /// The main window: connection settings, connecting the mount and its axis status, the
    /// project's experiments, and the data collection run with its progress.
    /// </summary>
    class AutoTunerMainForm : Form
    {
        static readonly NLog.Logger _log = NLog.LogManager.GetLogger("AutoTuner");

        readonly Button buttonSettings = new Button { Text = "Connection settings...", AutoSize = true };
        readonly CheckBox checkSimulate = new CheckBox { Text = "Simulate data collection", AutoSize = true };
        readonly Button buttonConnect = new Button { Text = "Connect", AutoSize = true };
        readonly Label[] labelAxis = { new Label { AutoSize = true }, new Label { AutoSize = true } };
        readonly TextBox textProject = new TextBox { Text = "Project", Width = 300 };
        readonly DataGridView gridExperiments = new DataGridView { Dock = DockStyle.Fill, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        readonly Button buttonStart = new Button { Text = "Start", AutoSize = true };
        readonly Button buttonCancel = new Button { Text = "Cancel", AutoSize = true, Enabled = false };
        readonly ProgressBar progressTotal = new ProgressBar { Width = 300 };
        readonly ProgressBar progressSweep = new ProgressBar { Width = 300 };
        readonly ListView listProgress = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
        readonly TextBox textLog = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        readonly Label labelStatus = new Label { AutoSize = true, Text = "Idle" };
        /// <summary>
        /// Ticks arrive on the UI thread, so mount and script calls never overlap with button
        /// handlers.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 25 };
        /// <summary>
        /// Non-null exactly while a run is in progress; OnTick uses it to choose between polling
        /// and stepping.
        /// </summary>
        DataCollectionScript script;
        /// <summary>
        /// Counts ticks so that status polling can be throttled while idle.
        /// </summary>
        int ticks;

        public AutoTunerMainForm()
        {
            Text = "AutoTuner";
            ClientSize = new Size(900, 720);
            // Loaded before any control reads a setting.
            App.Settings.Load();

            foreach (var field in typeof(Experiment).GetFields())
            {
                // Bool fields get a check box column and all others a text column. Each column is
                // named after its field, and ReadExperiments and DefaultValuesNeeded find cells by
                // that name.
                var column = field.FieldType == typeof(bool)
                    ? (DataGridViewColumn)new DataGridViewCheckBoxColumn()
                    : new DataGridViewTextBoxColumn();
                column.Name = field.Name;
                column.ValueType = field.FieldType;
                gridExperiments.Columns.Add(column);
            }
            // A new grid row starts with the values of a freshly built Experiment.
            gridExperiments.DefaultValuesNeeded += (s, e) =>
            {
                var defaults = new Experiment();
                foreach (var field in typeof(Experiment).GetFields()) e.Row.Cells[field.Name].Value = field.GetValue(defaults);
            };
            listProgress.Columns.Add("Step", 300);
            listProgress.Columns.Add("State", 80);
            listProgress.Columns.Add("Progress", 70);
            listProgress.Columns.Add("Action", 400);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
            layout.Controls.Add(Row(buttonSettings, checkSimulate, buttonConnect));
            layout.Controls.Add(Row(labelAxis));
            layout.Controls.Add(Row(new Label { Text = "Project:", AutoSize = true }, textProject));
            layout.Controls.Add(gridExperiments);
            layout.Controls.Add(Row(buttonStart, buttonCancel, new Label { Text = "Total:", AutoSize = true }, progressTotal,
                new Label { Text = "Sweep:", AutoSize = true }, progressSweep));
            layout.Controls.Add(listProgress);
            layout.Controls.Add(textLog);
            layout.Controls.Add(labelStatus);
            // Row styles are added in control order, so each style matches its control. The grid
            // and the progress list each take 30% of the spare height and the log 40%; everything
            // else takes its own size.
            foreach (var c in layout.Controls.Cast<Control>())
            {
                layout.RowStyles.Add(c == gridExperiments || c == listProgress || c == textLog
                    ? new RowStyle(SizeType.Percent, c == textLog ? 40 : 30)
                    : new RowStyle(SizeType.AutoSize));
            }
            Controls.Add(layout);

            buttonSettings.Click += (s, e) => EditConnectionSettings();
            buttonConnect.Click += (s, e) => ConnectOrDisconnect();
            buttonStart.Click += (s, e) => StartDataCollection();
            // Does nothing when no run exists.
            buttonCancel.Click += (s, e) => script?.Cancel();
            timer.Tick += (s, e) => OnTick();
            Shown += (s, e) => _log.Info("Main window shown");
            FormClosed += (s, e) =>
            {
                // A run that is still going is cancelled before the mount is disconnected.
                script?.Cancel();
                App.Mount.Disconnect();
            };
            timer.Start();
            ShowAxisStatus();
        }

        static FlowLayoutPanel Row(params Control[] controls)
        {
            // WrapContents set to false keeps a row's controls on a single line.
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            row.Controls.AddRange(controls);
            return row;
        }

        /// <summary>Copies the settings into the dialog and, after OK, back into the settings file.</summary>
        internal void EditConnectionSettings()
        {
            var s = App.Settings;
            using (var f = new ConnectionSettingsForm())
            {
                f.IsUdp = s.Mount.Value == MountInterface.UDP;
                f.LMountConnectionMethod = s.LMountConnectionMethod;
                f.LMountSerialPort1 = s.LMountSerialPort1;
                f.LMountSerialPort2 = s.LMountSerialPort2;
                f.LMountIPAddress = s.LMountIPAddress;
                f.IsMaestro = s.UseMaestro;
                f.IsPWECat = s.UsePWECat;
                f.IsEdgeController = s.UseEdgeController;
                f.MaestroIP = s.MaestroIpAddress;
                f.PWECatIP = s.PWECatIpAddress;
                f.EdgeControllerIP = s.EdgeControllerIpAddress;
                f.Axis0IP = s.UdpIpAddressAxis0;
                f.Axis1IP = s.UdpIpAddressAxis1;
                // Cancelling the dialog returns before anything is written, so the settings stay
                // as they were.
                if (f.ShowDialog(this) != DialogResult.OK) return;

                // Any choice other than UDP is stored as LMount.
                s.Mount.Value = f.IsUdp ? MountInterface.UDP : MountInterface.LMount;
                s.LMountConnectionMethod.Value = f.LMountConnectionMethod;
                s.LMountSerialPort1.Value = f.LMountSerialPort1;
                s.LMountSerialPort2.Value = f.LMountSerialPort2;
                s.LMountIPAddress.Value = f.LMountIPAddress;
                s.UseMaestro.Value = f.IsMaestro;
                s.UsePWECat.Value = f.IsPWECat;
                s.UseEdgeController.Value = f.IsEdgeController;
                s.MaestroIpAddress.Value = f.MaestroIP;
                s.PWECatIpAddress.Value = f.PWECatIP;
                s.EdgeControllerIpAddress.Value = f.EdgeControllerIP;
                s.UdpIpAddressAxis0.Value = f.Axis0IP;
                s.UdpIpAddressAxis1.Value = f.Axis1IP;
                // Saved only after every value has been copied back.
                s.Save();
                _log.Info("Connection settings saved to " + s.DefaultPath);
            }
        }

        void ConnectOrDisconnect()
        {
            try
            {
                // The same button connects and disconnects, choosing by the mount's current state.
                if (App.Mount.IsConnected)
                {
                    App.Mount.Disconnect();
                }
                else
                {
                    App.Mount.Connect(checkSimulate.Checked);
                    _log.Info($"Connected to the mount ({App.Settings.Mount.Value}, {App.Settings.LMountConnectionMethod})");
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Connect failed");
                // A failure is logged and shown, and the window stays usable.
                MessageBox.Show(this, ex.Message, "Connection failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Read back after either outcome, so the button and labels show the mount's actual
            // state even after a failure.
            buttonConnect.Text = App.Mount.IsConnected ? "Disconnect" : "Connect";
            ShowAxisStatus();
        }

        void ShowAxisStatus()
        {
            for (int i = 0; i < 2; i++)
            {
                var a = App.Mount.AxisStatus[i];
                // An axis whose StatusRegister is null shows as not connected, even while the
                // mount is connected. Otherwise the label shows position and error in degrees to
                // four places and current to two.
                labelAxis[i].Text = !App.Mount.IsConnected || a.StatusRegister == null
                    ? $"{App.Mount.AxisName(i)}: not connected"
                    : $"{App.Mount.AxisName(i)}: {a.Pos.Degs:0.0000}°, error {a.PosError.Degs:0.0000}°, {a.CurrentAmps:0.00} A, motor {(a.IsMotorEnabled ? "on" : "off")}, SR {a.StatusRegister}";
            }
        }

        List<Experiment> ReadExperiments()
        {
            var experiments = new List<Experiment>();
            foreach (DataGridViewRow row in gridExperiments.Rows)
            {
                // The grid's empty entry row is skipped.
                if (row.IsNewRow) continue;
                var experiment = new Experiment();
                foreach (var field in typeof(Experiment).GetFields())
                {
                    var value = row.Cells[field.Name].Value;
                    // Empty cells keep the Experiment default. Other values are converted to the
                    // field's type with the current culture, so "0,5" under a French culture
                    // becomes 0.5 for a double field.
                    if (value != null) field.SetValue(experiment, Convert.ChangeType(value, field.FieldType, CultureInfo.CurrentCulture));
                }
                experiments.Add(experiment);
            }
            return experiments;
        }

        void StartDataCollection()
        {
            // A run needs a connected mount; otherwise only a message is shown.
            if (!App.Mount.IsConnected)
            {
                MessageBox.Show(this, "Connect to the mount first.", "AutoTuner");
                return;
            }
            var s = App.Settings;
            // Run parameters come from the settings, the axes from the mount, and the experiments
            // from the grid as it stands now.
            script = new DataCollectionScript
            {
                Axis0 = App.Mount.Axis0,
                Axis1 = App.Mount.Axis1,
                ProjectName = textProject.Text,
                Experiments = ReadExperiments(),
                ProgressReport = new ProgressReport(),
                LowQualityRetryCount = s.LowQualityRetryCount,
                PeakSweepCurrentAmpsAxis0 = s.PeakSweepCurrentAmpsAxis0,
                PeakSweepCurrentAmpsAxis1 = s.PeakSweepCurrentAmpsAxis1,
                MaxSlewVelocityErrorDegsPerSec = s.MaxSlewVelocityErrorDegs,
                MaxSlewPositionErrorDegs = s.MaxSlewPositionErrorDegs,
                SkipHoming = s.SkipHoming,
                SkipGenericParameters = s.SkipGenericParameters,
            };
            // Each status line goes both to the logger and to the text box.
            script.ReportStatus += line =>
            {
                _log.Info(line);
                textLog.AppendText(line + Environment.NewLine);
            };
            // The script is prepared here but not stepped; the next timer tick performs the first
            // Step.
            script.InitProgressReport();
            textLog.Clear();
            labelStatus.Text = "Running";
            // Settings, connection and Start stay locked until OnTick ends the run.
            buttonStart.Enabled = buttonConnect.Enabled = buttonSettings.Enabled = false;
            buttonCancel.Enabled = true;
        }

        void OnTick()
        {
            ticks++;
            if (script == null)
            {
                // Ticks come every 25 ms, so status is polled every 250 ms. A failed poll is
                // logged, and the labels are still refreshed.
                if (App.Mount.IsConnected && ticks % 10 == 0)
                {
                    try
                    {
                        App.Mount.GetStatus();
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "Status update failed");
                    }
                    ShowAxisStatus();
                }
                return;
            }

            bool running;
            string error = null;
            try
            {
                // Step returns whether the run should continue.
                running = script.Step();
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Data collection failed");
                error = ex.Message;
                // An exception cancels the script and ends the run, keeping the exception message
                // for the status line.
                script.Cancel();
                running = false;
            }
            // Drawn before the end check, so the final state of the run stays visible.
            ShowProgress();
            if (!running)
            {
                // A cancelled run says so; otherwise the script's own status is shown. After it
                // comes the script's error message or, when there is none, the caught exception's
                // message.
                var status = script.IsCancelled ? "Cancelled" : script.Status.ToString();
                labelStatus.Text = $"{status} {script.ErrorMessage ?? error}";
                _log.Info("Data collection ended: " + labelStatus.Text);
                // Clearing the script returns OnTick to idle polling on the next tick.
                script = null;
                buttonStart.Enabled = buttonConnect.Enabled = buttonSettings.Enabled = true;
                buttonCancel.Enabled = false;
            }
        }

        void ShowProgress()
        {
            // Brings the list view in line with the report: surplus rows are removed from the end,
            // missing rows are appended, and every row's four cells are rewritten. BeginUpdate and
            // EndUpdate hold back repaints until this is done.
            var items = script.ProgressReport.Items;
            listProgress.BeginUpdate();
            while (listProgress.Items.Count > items.Count) listProgress.Items.RemoveAt(listProgress.Items.Count - 1);
            for (int i = 0; i < items.Count; i++)
            {
                var texts = new[] { items[i].Name, items[i].State.ToString(), $"{items[i].ProgressPercent:0}%", items[i].CurrentAction };
                // Rows are visited in order, so a missing row's index always equals the current
                // count: with 2 rows and 4 items, rows are added at i = 2 and i = 3.
                if (i == listProgress.Items.Count) listProgress.Items.Add(new ListViewItem(texts));
                for (int c = 0; c < texts.Length; c++) listProgress.Items[i].SubItems[c].Text = texts[c];
            }
            listProgress.EndUpdate();
            progressTotal.Value = Percent(script.TotalProgressPercent);
            progressSweep.Value = Percent(script.CurrentSweepProgressPercent);
            // The experiment index is zero-based, so the first experiment shows as 1/N.
            labelStatus.Text = $"{script.Status}, experiment {script.CurrentExperimentIndex + 1}/{script.NumExperiments}, {script.RunningTime.Elapsed:hh\\:mm\\:ss}";
        }

        /// <summary>
        /// ProgressBar.Value throws outside its 0 to 100 range, so values are clamped and NaN
        /// becomes 0. For example, 104.7 gives 100, -3 gives 0, and 57.9 truncates to 57.
        /// </summary>
        static int Percent(double value) => double.IsNaN(value) ? 0 : (int)Math.Max(0, Math.Min(100, value));
    }
}
