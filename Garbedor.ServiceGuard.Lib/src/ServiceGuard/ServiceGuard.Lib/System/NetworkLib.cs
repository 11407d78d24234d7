/*
 * Resolves the host's own name through DNS and returns its first IPv4 address as text, or an empty
 * string when no network is up, no IPv4 address exists, or any step throws.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Garbedor.ServiceGuard.Lib.System
{
    class NetworkLib
    {
        internal static string GetLocalIPAddress()
        {
            try
            {
                if (!NetworkInterface.GetIsNetworkAvailable())
                    return string.Empty;

                // Resolver order decides which IPv4 address wins on hosts with several.
                IPAddress ipAddress = Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
                return ipAddress == null ? string.Empty : ipAddress.ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
