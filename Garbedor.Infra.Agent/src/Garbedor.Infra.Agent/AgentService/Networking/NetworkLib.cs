using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Garbedor.Infra.Agent
{
    /// <summary>
    /// Provides network-related logic.
    /// </summary>
    internal class NetworkLib
    {
        /// <summary>
        /// Gets the local IP address.
        /// </summary>
        /// <returns>IP address as string.</returns>
        internal static string GetLocalIPAddress()
        {
            try
            {
                IPAddress localIPAddress = null;
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    // Only the first IPv4 address of the host entry is used, and IPv6 addresses
                    // are skipped. An empty result can mean no network, no IPv4 address, or a
                    // failed lookup, and callers can't tell which.
                    localIPAddress = Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(
                        ip => ip.AddressFamily == AddressFamily.InterNetwork);
                }
                return localIPAddress == null ? string.Empty : localIPAddress.ToString();
            }
            catch (Exception)
            {
                // The Network Interface or IP address information could not be retrieved
                // from the machine being monitored, for whatever reason. Return empty string.
                return string.Empty;
            }
        }
    }
}
