/*
 * Starts the built executables as separate processes in a fresh home directory and reads the log
 * they share. A second start while the first is running must be turned away. A test executable
 * whose window thread throws must show the crash report and exit with code 1.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace AutoTuner.Tests
{
    /// <summary>The program started as it is from the command line (a display is needed: xvfb-run).</summary>
    public class ProgramTests
    {
        [Fact]
        public void StartWritesTheLogAndOpensTheWindowAndASecondStartIsRefused()
        {
            var home = TestHome.NewDir();
            var log = TestHome.Log(home);
            var first = TestHome.Start(home, "AutoTuner.exe");
            try
            {
                // The log contents serve as the failure message, so a start that never shows its
                // window reports what it did log.
                Assert.True(TestHome.WaitFor(() => TestHome.ReadShared(log).Contains("Main window shown"), 60), TestHome.ReadShared(log));
                Assert.Contains("Starting AutoTuner", TestHome.ReadShared(log));

                var second = TestHome.Start(home, "AutoTuner.exe");
                try
                {
                    Assert.True(TestHome.WaitFor(() => TestHome.ReadShared(log).Contains("Another instance of this program is already running"), 60));
                    // The second copy waits in its message box and opens no window of its own.
                    Assert.False(second.WaitForExit(1000));
                    // Exactly one "Main window shown" line proves that the second process opened
                    // no window.
                    Assert.Single(Regex.Matches(TestHome.ReadShared(log), "Main window shown"));
                }
                finally
                {
                    TestHome.Kill(second);
                }
            }
            finally
            {
                TestHome.Kill(first);
            }
        }

        [Fact]
        public void AnErrorInTheWindowThreadOpensTheCrashReportAndAbortEndsWithExitCode1()
        {
            var home = TestHome.NewDir();
            var output = new System.Text.StringBuilder();
            var process = TestHome.Start(home, "AutoTuner.Tests.exe");
            process.OutputDataReceived += (s, e) => output.AppendLine(e.Data);
            try
            {
                Assert.True(process.WaitForExit(60000), "the program did not end");
                // In .NET, WaitForExit with a timeout can return before all redirected output has
                // been handled; the call without a timeout also waits for the output handlers.
                process.WaitForExit();
                Assert.Equal(1, process.ExitCode);
                Assert.Contains("Crash report shown", output.ToString());
                Assert.Contains("Error in GUI thread: System.InvalidOperationException: Test error in the window thread", TestHome.ReadShared(TestHome.Log(home)));
            }
            finally
            {
                TestHome.Kill(process);
            }
        }
    }
}
