/*
 * Each property is read fresh from RuntimeInformation or Environment.OSVersion on every access.
 */
using System;
using System.Runtime.InteropServices;

namespace Garbedor.ServiceGuard.Lib.Helper
{
    /// <summary>
    /// Name, edition, service pack and version of the operating system.
    /// </summary>
    public static class OSVersionInfo
    {
        public static string Name
        {
            get { return RuntimeInformation.OSDescription; }
        }

        public static string Edition
        {
            // Gives the OS architecture, such as X64 or Arm64, not a product edition.
            get { return RuntimeInformation.OSArchitecture.ToString(); }
        }

        public static string ServicePack
        {
            // Gives an empty string when there is no service pack.
            get { return Environment.OSVersion.ServicePack; }
        }

        public static string VersionString
        {
            get { return Environment.OSVersion.Version.ToString(); }
        }
    }
}
