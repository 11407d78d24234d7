/*
 * Reports version data for the agent: the executing assembly's four-part version as a
 * ComposedVersion, a display string, and fixed message-version and agent-type values.
 */
using System.Linq;
using System.Reflection;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent;

internal class VersionInfo
{
    internal static ComposedVersion GetAgentVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return new ComposedVersion(version.Major, version.Minor, version.Build, version.Revision);
    }

    public static string GetProductVersion()
    {
        var currentAssembly = Assembly.GetExecutingAssembly();
        var result = "";
        var customAttributes = currentAssembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), inherit: false);
        if (customAttributes.Any())
        {
            result = ((AssemblyInformationalVersionAttribute)customAttributes[0]).InformationalVersion;
        }
        if (string.IsNullOrWhiteSpace(result))
        {
            // fallback to Version regardless
            var assemblyVersion = currentAssembly.GetName().Version;
            result = $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}.{assemblyVersion.Revision} (dev)";
        }
        return result;
    }

    internal static int GetMessageVersion()
    {
        return 1;
    }

    internal static string GetAgentType()
    {
        return "Windows";
    }
}
