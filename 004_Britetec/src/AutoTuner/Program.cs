/*
 * Main first loads bundled assemblies from an archive and hooks the assembly resolver, then hands
 * off to RealMain. RealMain routes unhandled exceptions to crash-report handlers, starts file
 * logging, and runs the main form under a single-instance guard. An exception on the GUI thread
 * shows a crash form from which the user may continue. Any other unhandled exception logs, shows
 * one non-continuable crash form on its own thread, and exits the process with code 1.
 */
using System;
using System.Diagnostics;
using System.Threading;
using PWLibForms.Forms;
using PWLib.Config;
using System.Windows.Forms;
using PWLibForms;
using EncodeAssemblies;


namespace AutoTuner
{
    /// <summary>
    /// Mount.Connect takes the LMount branch only for LMount; any other value goes down the UDP
    /// path.
    /// </summary>
    enum MountInterface { LMount, UDP };

    enum DataCollectionStatus { Idle, InProgress, Complete, Failed };

    /// <summary>
    /// Main program for AutoTuner
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Set by the first non-GUI unhandled exception, so any later one gets a plain message box
        /// instead of a second crash form.
        /// </summary>
        static bool _hasUnhandledExceptionAlreadyOccurred;

        /// <summary>
        /// Stays null until RealMain sets up logging, which is why the exception handlers log
        /// through ?.
        /// </summary>
        static NLog.Logger _log;

        /// <summary>
        /// Windows Forms, including the message boxes shown from Main, expects a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // http://stackoverflow.com/questions/318449/how-do-you-change-the-filename-of-an-executable-in-visual-studio
            //  The first exception that will be thrown will be AssemblyResolveException if the assembly can not be found.  For this reason we
            //  can load the rest of the program in a separate method and catch any missing files that we know about.
            try
            {
                // If app.eaa is not beside the entry assembly, nothing is loaded and no error is
                // raised here.
                var archive = new AssemblyArchiveLoader("app.eaa");
                // Must be hooked before RealMain runs, because RealMain is where the packaged
                // assemblies are first needed.
                archive.RegisterAssemblyResolver();
            }
            catch (Exception ex)
            {
                //the logger does not exist at this early point in loading so can't log with it
                MessageBox.Show(@"Error loading AutoTuner: " + ex.Message, @"AutoTuner error");
                // Without the resolver, the rest of the program cannot be loaded, so startup stops
                // here.
                return;
            }

            // Do the actual program
            try
            {
                // A resolve failure while RealMain is being prepared also lands in the catch
                // below.
                RealMain(args);
            }
            catch (Exception ex)
            {
                MessageBox.Show("AutoTuner error: " + ex?.ToString(), @"AutoTuner error");
            }
        }

        private static void RealMain(string[] args)
        {
            // This helps Console.WriteLine() output be shown inside Visual Studio output window
            Trace.Listeners.Add(new ConsoleTraceListener(true));

            // This handler only reports; it cannot stop the process from ending, so it exits
            // explicitly.
            AppDomain.CurrentDomain.UnhandledException += AppDomain_CurrentDomain_UnhandledException;
            // CatchException makes GUI-thread exceptions go to ThreadException instead of ending
            // the app.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += Application_ThreadException;

            // Setup logging
            PWLib.LogUtil.SetupFileLogging(PWLib.Paths.AutoTuner.Logs("AutoTuner.log"), NLog.LogLevel.Debug, new string[] { "*" });
            _log = NLog.LogManager.GetLogger("AutoTuner");

            _log.Info("Starting AutoTuner");
            // Logging local time, UTC and the offset lets log timestamps be matched across time
            // zones.
            _log.Info("Local time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            _log.Info("UTC time: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            _log.Info($"UTC offset: {TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now)}");

            var singleInstanceApp = new PWLib.SingleInstanceApp("AutoTunerSingleInstanceMutex");
            // Raised when the named mutex is already held by another process.
            singleInstanceApp.AppAlreadyRunning += delegate
            {
                _log.Info("Another instance of this program is already running");
                // The message box is shown only when the other instance's window could not be
                // brought forward.
                if (!PWLib.SingleInstanceApp.ShowOtherInstance())
                {
                    MessageBox.Show(@"Another copy of AutoTuner is already running", @"AutoTuner already running",
                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            };
            singleInstanceApp.RunApp += delegate
            {
                // Runs in its own thread
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                var f = new AutoTunerMainForm();
                // Blocks until the main form closes, which ends the application.
                Application.Run(f);
            };
            GuiUtil.SetDefaultFormIcon(AutoTuner.Properties.Resources.wavecircle);
            singleInstanceApp.Run();
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            _log?.Error(e.Exception, $"Error in GUI thread: {e.Exception?.ToString()}");

            // The crash form is disposed after the dialog closes, whichever button was chosen.
            using (var form = new CrashReportForm(e.Exception))
            {
                form.CanContinueRunning = true;
                var ret = form.ShowDialog();
                // Abort quits with exit code 1; any other result returns, and the GUI keeps
                // running.
                if (ret == DialogResult.Abort)
                {
                    Environment.Exit(1);
                }
            }
        }

        static void AppDomain_CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            _log?.Error($"Unhandled Exception: {e.ExceptionObject?.ToString()}");
            Console.WriteLine(@"UnhandledException: " + e.ExceptionObject.ToString());

            // Under a debugger the exception is rethrown with its original stack trace, so the
            // debugger stops at the fault.
            if (Debugger.IsAttached)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture((Exception)e.ExceptionObject).Throw();
            }

            if (_hasUnhandledExceptionAlreadyOccurred)
            {
                MessageBox.Show(e.ExceptionObject.ToString());
            }
            else
            {
                _hasUnhandledExceptionAlreadyOccurred = true;

                // The crash form gets its own thread and message loop, and Join holds this thread
                // until the user closes it.
                var errThread = new Thread(() =>
                {
                    try
                    {
                        // Runs in its own thread
                        var f = new CrashReportForm(e.ExceptionObject as Exception);
                        f.CanContinueRunning = false;
                        Application.Run(f);
                    }
                    catch (Exception)
                    {
                        // If the crash form itself fails, a plain message box still shows the
                        // original exception.
                        MessageBox.Show(e.ExceptionObject.ToString());
                    }
                });
                errThread.Name = "ErrorReporterThread";
                errThread.Start();
                errThread.Join();
            }

            // Reached on every path after reporting; the process never continues past an unhandled
            // exception.
            Environment.Exit(1);
        }
    }
}
