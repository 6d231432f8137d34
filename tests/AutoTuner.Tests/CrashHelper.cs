using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace AutoTuner.Tests
{
    /// <summary>
    /// Run as "mono AutoTuner.Tests.exe": starts the program through its Main, raises an
    /// exception in the main window's thread, then presses Abort on the crash report that opens.
    /// The exit code is the program's.
    /// </summary>
    static class CrashHelper
    {
        static int Main(string[] args)
        {
            var watcher = new Thread(() =>
            {
                var main = WaitForForm("AutoTunerMainForm");
                // Thrown from a handler of a window message, as the window's own handlers run.
                main.BeginInvoke(new Action(() =>
                {
                    main.Resize += (s, e) => throw new InvalidOperationException("Test error in the window thread");
                    main.Width += 1;
                }));
                var crash = WaitForForm("CrashReportForm");
                Console.WriteLine("Crash report shown");
                if (args.Contains("manual")) return; // Abort is left to the person at the screen
                crash.BeginInvoke(new Action(() => ((Button)crash.Controls.Find("buttonAbort", true)[0]).PerformClick()));
            }) { IsBackground = true };
            watcher.Start();
            var program = typeof(App).Assembly.GetType("AutoTuner.Program");
            program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            return 0;
        }

        static Form WaitForForm(string typeName)
        {
            while (true)
            {
                var form = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.GetType().Name == typeName && f.IsHandleCreated && f.Visible);
                if (form != null) return form;
                Thread.Sleep(100);
            }
        }
    }
}
