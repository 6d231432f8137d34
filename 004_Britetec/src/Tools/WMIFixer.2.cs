/*
 * Runs an escalating WMI repair, one step per call, keeping the step reached as an integer
 * WmiFixerLevel under a current-user registry key so it survives restarts. Level 0 resets the WMI
 * repository with winmgmt and asks for a computer restart. Level 1 silently registers wbemdisp.dll
 * with regsvr32 and relaunches the program. Any higher level shows a fatal message. Each step
 * stores the next level before shutting the application down through the window's dispatcher, so
 * the next run moves on one step; past level 1 the value is no longer raised, and every later call
 * ends at the fatal message.
 */
using Britetec.Properties;
using Microsoft.Win32;
using NLog;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace Britetec.Tools
{
    public static class WMIFixer
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public static void RepairWmi(Window myWindow)
        {
            // CreateSubKey opens the key for writing, creating it if needed, so the level can be
            // both read and updated.
            using (var rk = Registry.CurrentUser.CreateSubKey(@"Software\EvviFen\Britetec"))
            {
                if (rk != null)
                {
                    int wmiFixerLevel = 0;
                    // A missing value, or one stored with a non-integer type, is overwritten with
                    // 0 and treated as the first step.
                    if (rk.GetValue("WmiFixerLevel") is Int32)
                    {
                        wmiFixerLevel = (int)rk.GetValue("WmiFixerLevel");
                        Log.Info("Load WmiFixerLevel from registry (Value = {0}).", wmiFixerLevel);
                    }
                    else
                    {
                        rk.SetValue("WmiFixerLevel", 0);
                        Log.Info("Initial setup of WmiFixerLevel key in registry.");
                        wmiFixerLevel = 0;
                    }

                    // check
                    Process proc = new Process();
                    switch (wmiFixerLevel)
                    {
                        case 0:
                            ATMessageBox.Show(myWindow, string.Format(Resources.WmiFixerErrorMsg, Environment.NewLine, "Running step 1: Re-install 32 bit Wmi repository"), MessageBoxButton.OK);
                            Log.Info("Running step 1: Re-install 32 bit Wmi repository.");
                            var @oldValue = IntPtr.Zero;
                            // Disabling WOW64 file system redirection for this thread lets a
                            // 32-bit process reach winmgmt in the native System32 folder instead
                            // of SysWOW64; the finally block restores it even if starting the
                            // process throws.
                            WMIFixer.Wow64DisableWow64FsRedirection(ref @oldValue);
                            proc.StartInfo.FileName = "winmgmt";
                            proc.StartInfo.Arguments = "/resetrepository";
                            // The runas verb asks Windows for elevation when the process is
                            // started through the shell, and WaitForExit blocks until the tool
                            // finishes.
                            proc.StartInfo.Verb = "runas";
                            try
                            {
                                proc.Start();
                                proc.WaitForExit();
                            }
                            finally
                            {
                                WMIFixer.Wow64RevertWow64FsRedirection(@oldValue);
                            }
                            ATMessageBox.ShowInformation(myWindow, string.Format(Resources.WmiFixerRestartComputer, Environment.NewLine), MessageBoxButton.OK);
                            // The level is saved before shutdown, so the next call runs the level
                            // 1 step.
                            rk.SetValue("WmiFixerLevel", 1);
                            myWindow.Dispatcher.Invoke(() =>
                            {
                                Log.Info("Shutting down.");
                                Application.Current.Shutdown();
                            });
                            break;
                        case 1:
                            ATMessageBox.Show(myWindow, string.Format(Resources.WmiFixerErrorMsg, Environment.NewLine, "Running step 2: Register DCOM services"), MessageBoxButton.OK);
                            Log.Info("Running step 2: Register DCOM services.");
                            proc.StartInfo.FileName = @"regsvr32.exe";
                            // /S keeps regsvr32 from showing its own dialog boxes.
                            proc.StartInfo.Arguments = @"/S ""wbemdisp.dll""";
                            proc.StartInfo.Verb = "runas";
                            proc.Start();
                            proc.WaitForExit();
                            rk.SetValue("WmiFixerLevel", 2);
                            myWindow.Dispatcher.Invoke(() =>
                            {
                                Log.Info("Shutting down.");
                                Application.Current.Shutdown();
                                // Code after Shutdown in this delegate still runs, so the new
                                // instance is started while this one is closing.
                                Log.Info("Create new instance automatically.");
                                try
                                {
                                    var codeBase = Assembly.GetExecutingAssembly().CodeBase;
                                    var builder = new UriBuilder(codeBase);
                                    // CodeBase is a file URI; taking its path and unescaping it
                                    // turns sequences such as %20 back into characters, giving a
                                    // launchable file path.
                                    Process.Start(Uri.UnescapeDataString(builder.Path));
                                }
                                catch (Exception e)
                                {
                                    Log.Error(e, "Error creating new instance.");
                                }
                            });
                            break;
                        default:
                            ATMessageBox.Show(myWindow, string.Format(Resources.WmiFixerFatalMsg, Environment.NewLine), "Error while running step 3: give up");
                            myWindow.Dispatcher.Invoke(() =>
                            {
                                Log.Info("Shutting down.");
                                Application.Current.Shutdown();
                            });
                            break;
                    }
                    return;
                }
                // Reached only when CreateSubKey returned null; the return above skips this after
                // any step.
                Log.Error("Failed to open key 'Software/EvviFen/Britetec' in registry.");
            }
        }
    }
}
