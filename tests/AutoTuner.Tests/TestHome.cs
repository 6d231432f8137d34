using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The program's App is one static instance, so these tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoTuner.Tests
{
    /// <summary>
    /// A fresh home for the program's files (the user's application data folder) for this test
    /// run, and the program started as a child process with its own home.
    /// </summary>
    static class TestHome
    {
        public static readonly string Dir = NewDir();

        static TestHome()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
        }

        public static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "AutoTunerTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string OutputFile(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);

        public static string Log(string home) => Path.Combine(home, "AutoTuner", "Logs", "AutoTuner.log");

        /// <summary>Runs an exe of the test output folder under Mono with home as its application data and temp folder.</summary>
        public static Process Start(string home, string exe, string args = "")
        {
            var info = new ProcessStartInfo("mono", $"\"{OutputFile(exe)}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            };
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
            info.EnvironmentVariables["TMPDIR"] = home;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            var process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            return process;
        }

        public static void Kill(Process process)
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit(10000);
        }

        public static string ReadShared(string path)
        {
            if (!File.Exists(path)) return "";
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                return reader.ReadToEnd();
            }
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
