/*
 * Checks whether the .NET Framework 4.x release number in the registry is at least the value a
 * Framework member carries; a missing Release value reads as 0.
 */
using Microsoft.Win32;
using System;
using System.Security.AccessControl;

namespace PwlmLicenseInstaller
{
    enum Framework
    {
        Net462 = 394802,
    }

    class NetFramework
    {
        public static bool Installed(Framework version)
        {
            using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.ExecuteKey))
            {
                return Convert.ToUInt32(ndpKey.GetValue("Release", 0u)) >= (uint)version;
            }
        }
    }
}
