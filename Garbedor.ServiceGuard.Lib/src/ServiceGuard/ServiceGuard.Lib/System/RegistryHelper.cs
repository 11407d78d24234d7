/*
 * On Windows, finds the uninstall registry entry whose DisplayName matches a name
 * case-insensitively and blanks its DisplayVersion. CheckAppInfo searches the AppInfo32bit path
 * first and the AppInfo64bit path only if no match was found there. Any exception is swallowed,
 * including missing keys or denied write access.
 */
using System;
using System.Runtime.InteropServices;

using Microsoft.Win32;

using Garbedor.ServiceGuard.Lib.Helper;

namespace Garbedor.ServiceGuard.Lib.System
{
    public static class RegistryHelper
    {
        private static readonly string AppInfo64bit = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        private static readonly string AppInfo32bit = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        public static void CheckAppInfo(string name)
        {
            try
            {
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return;
                }

                // A match returns true even if DisplayVersion was already empty, so the second key
                // is then skipped.
                if (!ClearAppDisplayVersion(AppInfo32bit, name))
                {
                    ClearAppDisplayVersion(AppInfo64bit, name);
                }
            }
            catch
            {
                // ignore
            }
        }
        
        private static bool ClearAppDisplayVersion(string registryLocation, string name)
        {
            // If the key is absent, the loop throws on null, which CheckAppInfo catches.
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(registryLocation, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                foreach (string subKeyname in regKey.GetSubKeyNames())
                {
                    RegistryKey subKey = regKey.OpenSubKey(subKeyname, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    string subKeyDisplayName = (string)subKey?.GetValue("DisplayName");

                    if (subKeyDisplayName == null || !subKeyDisplayName.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty((string)subKey.GetValue("DisplayVersion")))
                    {
                        subKey.SetValue("DisplayVersion", string.Empty, RegistryValueKind.String);
                    }
                            
                    // Only the first matching entry is changed.
                    return true;
                }

                return false;
            }
        }
    }
}
