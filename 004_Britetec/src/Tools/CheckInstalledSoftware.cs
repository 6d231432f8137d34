/*
 * Reports whether any installed program's uninstall entry has a DisplayName containing the given
 * text. It scans the Uninstall keys of the local machine and current user hives in both the 32-bit
 * and 64-bit registry views. The scan runs synchronously and returns true on the first match. Any
 * exception during the scan is logged and reported as not found.
 */
using Microsoft.Win32;
using System;
using NLog;

#nullable enable
namespace Britetec.Tools;

public sealed class CheckInstalledSoftware
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    public static bool CheckInstalledSoftwareAsync(string softwareName)
    {
        bool found;
        // Covering both views and both the plain and Wow6432Node paths reaches entries from 32-bit
        // and 64-bit installers. The same entry may be visited more than once, which only repeats
        // work.
        RegistryKey?[] registryKeys =
        {
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32),
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64),
            RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32),
            RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64),
        };

        string[] uninstallKeys =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        };

        try
        {
            foreach (RegistryKey? registryKey in registryKeys)
            {
                foreach (string uninstallKey in uninstallKeys)
                {
                    if (registryKey != null)
                    {
                        using RegistryKey? uninstall = registryKey.OpenSubKey(uninstallKey);
                        if (uninstall != null)
                        {
                            foreach (string? skName in uninstall.GetSubKeyNames())
                            {
                                if (skName == null)
                                {
                                    continue;
                                }
                                RegistryKey? sk = uninstall.OpenSubKey(skName);
                                // Contains is an ordinal, case-sensitive substring test, so "Tool"
                                // matches "Tool Suite" but not "tool". A subkey without a string
                                // DisplayName is skipped.
                                if ((sk?.GetValue(@"DisplayName") as string)?.Contains(softwareName) == true)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            found = false;
        }
        catch (Exception e)
        {
            Log.Error(
                $@"Cannot look up specified software (""{softwareName}"") in registries (will show) ",
                e.Message);
            found = false;
        }

        return found;
    }
}
