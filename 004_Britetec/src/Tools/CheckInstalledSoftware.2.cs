/*
 * Checks whether any uninstall entry in the Windows registry has a display name containing a given
 * text. It opens HKLM and HKCU in both 32-bit and 64-bit views and looks under two Uninstall paths
 * in each. It reads each subkey's DisplayName and stops at the first match. Any exception ends the
 * search, is logged and gives false.
 */
using Britetec.Models.Properties;
using Microsoft.Win32;
using NLog;
using System;

namespace Britetec.Tools
{
    /// <summary>
    /// Diese Klasse prüft ob eine bestimmte Software installiert ist.
    /// </summary>
    public sealed class CheckInstalledSoftware
    {
        private static readonly Logger NLOG = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Diese Methode prüft ob eine bestimmte Software installiert ist.
        /// </summary>
        /// <param name="searchNames">Der gesuchte Software-Namen</param>
        /// <returns>True = Software installiert; False = Software nicht installiert</returns>
        public static bool IsApplicationInstalled(string searchNames)
        {
            // Registry-Keys
            RegistryKey[] registryKeys = new RegistryKey[]
            {
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry32),
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64),
                RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry32),
                RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,RegistryView.Registry64),
            };

            // Pfade in der Registry
            string[] softwarePaths = new string[]
            {
                "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"
            };

            try
            {
                // Four base keys times two paths give up to eight Uninstall keys to search. The
                // order only decides which match is found first.
                foreach (var registryItem in registryKeys)
                {
                    foreach (var appPath in softwarePaths)
                    {
                        RegistryKey appName = registryItem.OpenSubKey(appPath);

                        // A path that is missing in a view gives null and is skipped, so it does
                        // not fail the whole search.
                        if (appName != null)
                        {
                            foreach (var item in appName.GetSubKeyNames())
                            {
                                if (item != null)
                                {

                                    RegistryKey key = appName.OpenSubKey(item);

                                    if (key != null)
                                    {

                                        string iteminfo = key.GetValue($"DisplayName") as string;

                                        // string.Contains is an ordinal, case-sensitive substring
                                        // test: "Tool" matches "My Tool Suite" but not "my tool".
                                        // An empty search text matches any entry that has a
                                        // DisplayName.
                                        if (iteminfo != null && iteminfo.Contains(searchNames))
                                        {
                                            return true;
                                        }
                                    }
                                }
                            }
                        }
                    }

                }

                return false;
            }
            catch (Exception e)
            {
                // This is reached on a registry access error, or when a null search text is
                // compared with a DisplayName. The keys not yet visited are not searched.
                NLOG.Error(Resources.SearchNames + searchNames + Resources.InstalledSoftware, e.Message);
                return false;
            }
        }
    }
}
