// Stands in for the general part of the PWLib library (platform, paths, log files, single instance,
// CSV files, timestamps, progress reports, combo box items) as the mount-tuning program calls it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PWLib
{
    public static class Platform
    {
        public static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;
    }

    public static class PathUtil
    {
        public static void EnsureDirectoryExists(string dir) => Directory.CreateDirectory(dir);
    }

    /// <summary>Where each program keeps its files: under the user's application data folder.</summary>
    public static class Paths
    {
        public static class AutoTuner
        {
            public static string HomeDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AutoTuner");
            public static string Logs(string filename) => Path.Combine(HomeDir, "Logs", filename);
            public static string ProjectDir(string project) => Path.Combine(HomeDir, "Projects", project);
            public static string FreqSweepDir(string project) => Path.Combine(ProjectDir(project), "FreqSweeps");
            public static string FreqSweep(string project, string filename) => Path.Combine(FreqSweepDir(project), filename);
            public static string TuningParamDir(string project) => Path.Combine(ProjectDir(project), "TuningParams");
            public static string TuningParam(string project, string filename) => Path.Combine(TuningParamDir(project), filename);
        }
    }

    public static class LogUtil
    {
        /// <summary>Sends every logger whose name matches one of the patterns, at minLevel and above, to one file.</summary>
        public static void SetupFileLogging(string path, NLog.LogLevel minLevel, string[] loggerNamePatterns)
        {
            var config = new NLog.Config.LoggingConfiguration();
            var file = new NLog.Targets.FileTarget("file")
            {
                FileName = path,
                Layout = "${longdate} ${level:uppercase=true} ${logger} ${message} ${exception:format=tostring}",
                KeepFileOpen = false,
                CreateDirs = true,
            };
            config.AddTarget(file);
            foreach (var pattern in loggerNamePatterns)
            {
                config.AddRule(minLevel, NLog.LogLevel.Fatal, file, pattern);
            }
            NLog.LogManager.Configuration = config;
        }
    }

    /// <summary>
    /// Runs the program only when no other copy runs: a named mutex on Windows, elsewhere (where
    /// Mono's named mutexes are local to a process) a lock file holding the running copy's process id.
    /// </summary>
    public class SingleInstanceApp
    {
        readonly string _name;
        public event EventHandler AppAlreadyRunning;
        public event EventHandler RunApp;

        public SingleInstanceApp(string name) { _name = name; }

        public void Run()
        {
            Mutex mutex = null;
            string lockFile = Path.Combine(Path.GetTempPath(), _name + ".lock");
            bool first;
            if (Platform.IsWindows)
            {
                mutex = new Mutex(true, @"Local\" + _name, out first);
            }
            else
            {
                first = !IsHeldByOtherProcess(lockFile);
                if (first) File.WriteAllText(lockFile, Process.GetCurrentProcess().Id.ToString());
            }
            if (!first)
            {
                AppAlreadyRunning?.Invoke(this, EventArgs.Empty);
                return;
            }
            try
            {
                var thread = new Thread(() => RunApp?.Invoke(this, EventArgs.Empty)) { Name = "AppThread" };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();
            }
            finally
            {
                if (mutex != null) mutex.ReleaseMutex();
                else File.Delete(lockFile);
            }
        }

        static bool IsHeldByOtherProcess(string lockFile)
        {
            if (!File.Exists(lockFile) || !int.TryParse(File.ReadAllText(lockFile).Trim(), out int pid)) return false;
            if (pid == Process.GetCurrentProcess().Id) return false;
            try { return !Process.GetProcessById(pid).HasExited; }
            catch (ArgumentException) { return false; }
        }

        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>Brings the other copy's main window to the front; false when none can be found.</summary>
        public static bool ShowOtherInstance()
        {
            if (!Platform.IsWindows) return false;
            var me = Process.GetCurrentProcess();
            var other = Process.GetProcessesByName(me.ProcessName).FirstOrDefault(p => p.Id != me.Id && p.MainWindowHandle != IntPtr.Zero);
            if (other == null) return false;
            ShowWindow(other.MainWindowHandle, 9); // SW_RESTORE
            return SetForegroundWindow(other.MainWindowHandle);
        }
    }

    /// <summary>
    /// Writes comma separated rows, numbers in the invariant culture. Rows are kept until Flush,
    /// which appends them to the file; the file is open only while it does.
    /// </summary>
    public class CsvWriter
    {
        readonly string _path;
        readonly StringBuilder _pending = new StringBuilder();

        public CsvWriter(string path, bool append)
        {
            _path = path;
            if (!append) File.WriteAllText(path, "");
        }

        public void WriteHeader(string header) => _pending.AppendLine(header);

        public void WriteLine(params double[] values) =>
            _pending.AppendLine(string.Join(",", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture))));

        public void Flush()
        {
            File.AppendAllText(_path, _pending.ToString());
            _pending.Clear();
        }
    }

    public struct Timestamp
    {
        public DateTime Time;

        public static Timestamp Now => new Timestamp { Time = DateTime.Now };

        public string YearToSecond_FilenameSafe() => Time.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);
    }

    public enum ProgressState { Pending, Active, Succeeded, Failed, Cancelled }

    /// <summary>An ordered list of the steps of a long job, each with its state and progress.</summary>
    public class ProgressReport
    {
        public readonly List<ProgressReportItem> Items = new List<ProgressReportItem>();

        public void Clear() => Items.Clear();

        public ProgressReportItem Add(string name)
        {
            var item = new ProgressReportItem(name);
            Items.Add(item);
            return item;
        }

        public void CancelPendingOrActive()
        {
            foreach (var item in Items.Where(i => i.State == ProgressState.Pending || i.State == ProgressState.Active))
            {
                item.State = ProgressState.Cancelled;
            }
        }
    }

    public class ProgressReportItem
    {
        public readonly string Name;
        public ProgressState State = ProgressState.Pending;
        public string CurrentAction = "";
        public double ProgressPercent;

        public ProgressReportItem(string name) { Name = name; }

        public void Starting() => State = ProgressState.Active;

        public void Succeeded()
        {
            State = ProgressState.Succeeded;
            ProgressPercent = 100;
        }

        public void Failed() => State = ProgressState.Failed;
    }
}

namespace PWLib.ComboBoxItems
{
    /// <summary>A combo box entry that shows its text and is told apart by reference.</summary>
    public class ComboBoxItem
    {
        public readonly string Text;
        public ComboBoxItem(string text) { Text = text; }
        public override string ToString() => Text;
    }
}
