/*
 * Builds a WMI scope for the path \\machine\namespace, with impersonation and privileges enabled
 * and optional credentials.
 */
using System.Management;

namespace Garbedor.Infra.Sensor.WMI
{
    internal class ManagementScopeFactory
    {
        internal static ManagementScope CreateManagementScope(string machinename, AuthenticationLevel authenticationLevel, string username, string password, string wmiNamespace)
        {
            // An empty or null machine name targets localhost, and that name is also used to
            // qualify user names below.
            if (string.IsNullOrEmpty(machinename))
                machinename = "localhost";

            var connectionOptions = new ConnectionOptions
            {
                Authentication = authenticationLevel,
                Impersonation = ImpersonationLevel.Impersonate,
                EnablePrivileges = true
            };

            // A user name without a backslash is qualified with the machine name, so admin on
            // host1 becomes host1\admin; names that already contain a backslash are left alone.
            if (!string.IsNullOrEmpty(username) && !username.Contains("\\"))
            {
                username = $"{machinename}\\{username}";
            }

            // An empty user name or password is passed as null rather than as an empty string.
            connectionOptions.Username = !string.IsNullOrEmpty(username) ? username : null;
            connectionOptions.Password = !string.IsNullOrEmpty(password) ? password : null;

            return new ManagementScope($@"\\{machinename}\{wmiNamespace}", connectionOptions);
        }
    }
}
