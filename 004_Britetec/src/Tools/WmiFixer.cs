/*
 * Runs an escalating self-repair for a broken WMI, choosing the step from a counter kept in the
 * current user's registry value WmiSelfRepair. On the first call it reports the error, runs
 * wmiadap.exe elevated with WOW64 file redirection off, asks for a computer restart and shuts the
 * application down. The next call recompiles a local MOF file with mofcomp.exe elevated, then
 * shuts down and starts a new instance. Each of these two steps advances the counter only after
 * its tool has finished; from the third call on, the user gets a fatal message and the application
 * closes without running anything.
 */
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;

namespace Britetec.Tools
{
    public static class WMIFixer
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64DisableWow64FsRedirection(ref IntPtr pOldValue);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64RevertWow64FsRedirection(IntPtr oldValue);

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void Fix(Window parent)
        {
            using (var rk = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\EVTADOR-Team"))
            {
                // CreateSubKey opens the key if it exists and creates it otherwise; a null result
                // skips the repair with only a log entry.
                if (rk == null)
                {
                    Logger.Error($@"Could not set up a registry subkey for the WMI selfrepair despite previous checks");

                    return;
                }

                int counter;

                // А не получали ли мы раньше ошибку WMI?
                var wmiSelfRepair = rk.GetValue("WmiSelfRepair");
                // A DWORD value reads back as int; a missing value, or one of any other type,
                // restarts the sequence at 0.
                if (wmiSelfRepair is int)
                {
                    counter = (int)wmiSelfRepair;
                    Logger.Info($@"Found registry value WmiSelfRepair = {counter}");
                }
                else
                {
                    rk.SetValue("WmiSelfRepair", 0);
                    Logger.Info($@"Set registry value WmiSelfRepair to 0");
                    counter = 0;
                }

                // One Process object serves whichever branch runs; the default branch never starts
                // it.
                var process = new Process();

                switch (counter)
                {
                    case 0 :
                        ATMessageBox.Error(parent,
                            string.Format(Properties.Resources.WmiFixerErrorMsg, Environment.NewLine,
                                Properties.Resources.WmiFixerButton01), MessageBoxButton.OK);
                        Logger.Info($@"Error message to User OK , 1st attempt");
                        var preValue = IntPtr.Zero;
                        // With redirection off, a 32-bit process reaches the native System32 copy
                        // of wmiadap.exe instead of the SysWOW64 one.
                        Wow64DisableWow64FsRedirection(ref preValue);
                        // %SystemRoot%\Sysnative
                        process.StartInfo.FileName = @"wmiadap.exe";
                        process.StartInfo.Arguments = $"/RESYNC /U /TURNOFF";
                        process.StartInfo.Verb = @"runas";
                        // The finally restores redirection even when the elevated start fails, for
                        // example when the elevation prompt is declined. Such a failure skips the
                        // counter increment below, so the same step runs again next time.
                        try
                        {
                            process.Start();
                            process.WaitForExit();
                        }
                        finally
                        {
                            Wow64RevertWow64FsRedirection(preValue);
                        }
                        ATMessageBox.Information(parent,
                            string.Format(Properties.Resources.WmiFixerRestartComputer, Environment.NewLine),
                            MessageBoxButton.OK);
                        // Stored before shutdown so the next start goes on to the MOF step.
                        rk.SetValue("WmiSelfRepair", counter + 1);
                        // Абдыкаем, чтоб перезапустил машину, и так уже запущенная программа без WMI умрёт
                        parent.Dispatcher.Invoke(new Action(() =>
                        {
                            Logger.Info($@"Application shutdown by User choice");
                            Application.Current.Shutdown();
                        }));
                        break;
                    case 1 :
                        ATMessageBox.Error(parent, string.Format(
                            Properties.Resources.WmiFixerErrorMsg, Environment.NewLine,
                            Properties.Resources.WmiFixerButton02), MessageBoxButton.OK);
                        Logger.Info($@"Error message to User OK , 2nd attempt");
                        process.StartInfo.FileName = @"mofcomp.exe";
                        // The MOF path is resolved against the current working directory, not
                        // against the executable's folder.
                        process.StartInfo.Arguments = $"\"{Path.GetFullPath(@"mof\IPMIProv.mof")}\"";
                        process.StartInfo.Verb = @"runas";
                        process.Start();
                        process.WaitForExit();
                        rk.SetValue("WmiSelfRepair", counter + 1);
                        // Абдыкаем и перезапускаемся
                        parent.Dispatcher.Invoke(new Action(() =>
                        {
                            Logger.Info($@"Application shutdown by User choice");
                            Application.Current.Shutdown();
                            Logger.Info($@"Application restart");
                            try
                            {
                                // CodeBase is a file URI, and its unescaped path is the
                                // executable. That path is launched as a fresh instance after
                                // shutdown was requested, and a failed launch is only logged.
                                var uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                                Process.Start(Uri.UnescapeDataString(uri.Path));
                            }
                            catch (Exception e)
                            {
                                Logger.Error(e, $@"Could not restart the application");
                            }
                        }));
                        break;
                    // Any other counter, 2 and up or negative, lands here; nothing is stored, so
                    // every later call ends here as well.
                    default:
                        ATMessageBox.FatalError(parent,
                            string.Format(Properties.Resources.WmiFixerFatalMsg, Environment.NewLine),
                            Properties.Resources.WmiFixerFatalTitle);
                        // Абдыкаем и больше не запускаемся
                        parent.Dispatcher.Invoke(new Action(() =>
                        {
                            Logger.Info($@"Application shutdown by User choice");
                            Application.Current.Shutdown();
                        }));
                        break;
                }
            }
        }
    }
}
