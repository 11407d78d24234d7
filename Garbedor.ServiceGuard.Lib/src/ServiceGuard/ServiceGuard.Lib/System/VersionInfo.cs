using System.Diagnostics;
using System.Linq;

using Garbedor.ServiceGuard.Lib.Helper;

using Garbedor.Shared.Messaging;

using System;
using System.Collections.Generic;
using System.Reflection;

namespace Garbedor.ServiceGuard.Lib.System
{
    /// <summary>
    /// Helper class for version and operating system related info.
    /// </summary>
    public class VersionInfo
    {
        private readonly string _operatingSystem;
        private readonly Version _version;
        private readonly Assembly _assembly;

        /// <summary>
        /// A version information class with empty information for testing purposes.
        /// </summary>
        /// <param name="operatingSystem">The operating system that is used.</param>
        public VersionInfo(string operatingSystem)
        {
            // Leaves the version and assembly fields null.
            _operatingSystem = operatingSystem;
        }

        /// <summary>
        /// A version information class for the executing agent.
        /// </summary>
        /// <param name="operatingSystem">The operating system that is used, for caching purposes.</param>
        /// <param name="version">Version containing Major, Minor, Build and Revision.</param>
        public VersionInfo(string operatingSystem, Version version)
        {
            _operatingSystem = operatingSystem;
            _version = version;
            _assembly = Assembly.GetExecutingAssembly();
        }

        /// <summary>
        /// A version information class for the executing agent.
        /// </summary>
        /// <param name="operatingSystem">The operating system that is used, for caching purposes.</param>
        /// <param name="version">Version containing Major, Minor, Build and Revision.</param>
        /// <param name="assembly">The assembly containing the version.</param>
        public VersionInfo(string operatingSystem, Version version, Assembly assembly)
        {
            _operatingSystem = operatingSystem;
            _version = version;
            _assembly = assembly;
        }

        /// <summary>
        /// Get version from currently executing assembly
        /// </summary>
        /// <returns>Version of the executing assembly</returns>
        public static Version GetVersion()
        {
            return GetVersion(Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// Get version from the given assembly
        /// </summary>
        /// <returns>Version of the given assembly</returns>
        public static Version GetVersion(Assembly assembly)
        {
            FileVersionInfo assemblyVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
            if (!string.IsNullOrEmpty(assemblyVersionInfo.FileVersion))
            {
                string fileVersion = assemblyVersionInfo.FileVersion;
                if (fileVersion.Count(c => c == '.') == 2)
                {
                    ////to ensure the correct version string with 4 parts
                    fileVersion += ".0";
                }

                // Throws FormatException when FileVersion has non-numeric parts such as
                // "1.2.3-beta".
                return new Version(fileVersion);
            }

            // Used only when the file carries no FileVersion.
            return assembly.GetName().Version;
        }

        /// <summary>
        /// Get the version of the executing agent.
        /// </summary>
        /// <returns>A composed version instance with Major, Minor, Build and Revision.</returns>
        public ComposedVersion GetAgentVersion()
        {
            // Reads the entry assembly, not the assembly held by this instance.
            var result = GetVersion(Assembly.GetEntryAssembly());
            return new ComposedVersion(result.Major, result.Minor, result.Build, result.Revision);
        }

        /// <summary>
        /// Get the product version of the executing agent, this can contain additional info like -RC and git commit.
        /// </summary>
        /// <returns>Product version.</returns>
        public string GetProductVersion()
        {
            var executingAssembly = Assembly.GetEntryAssembly();
            var informationVersion = "";

            ////Get the Informational version if available
            var fileVersionAttributes = executingAssembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
            if (fileVersionAttributes.Length > 0)
            {
                informationVersion = ((AssemblyInformationalVersionAttribute)fileVersionAttributes[0]).InformationalVersion;
            }

            if (string.IsNullOrWhiteSpace(informationVersion))
            {
                var devVersion = GetVersion(executingAssembly);
                return $"{devVersion.Major}.{devVersion.Minor}.{devVersion.Build}.{devVersion.Revision} (dev)";
            }

            return informationVersion;
        }

        /// <summary>
        /// Get the message version supported by the server.
        /// </summary>
        /// <returns>The message version supported by the server.</returns>
        public int GetMessageVersion()
        {
            // Fixed value that does not depend on the constructor arguments.
            return 1;
        }

        /// <summary>
        /// Get operating system.
        /// </summary>
        /// <returns>The operating system this code is running on.</returns>
        public string GetOperatingSystem()
        {
            return _operatingSystem;
        }

        /// <summary>
        /// Get descriptions for this system.
        /// </summary>
        /// <returns>A dictionary with information about this system.</returns>
        public Dictionary<string, string> GetDescriptions()
        {
            // Each call builds a new dictionary and runs the lookups again, including the DNS
            // query. LocalIP may be an empty string.
            return new Dictionary<string, string>
                  {
                      { "MachineName", Environment.MachineName },
                      { "DefaultNIC", DetectNic.GetDefaultNIC() },
                      { "OsName", OSVersionInfo.Name },
                      { "OsEdition", OSVersionInfo.Edition },
                      { "OsServicePack", OSVersionInfo.ServicePack },
                      { "OsVersion", OSVersionInfo.VersionString },
                      { "LocalIP", NetworkLib.GetLocalIPAddress() }
                  };
        }
    }
}
