/*
 * Returns the description of the up, non-loopback interface with the most gateway addresses, or an
 * empty string when there is none or anything throws.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Garbedor.ServiceGuard.Lib.Helper
{
    /// <summary>
    /// Finds the network interface that carries the default route.
    /// </summary>
    public static class DetectNic
    {
        public static string GetDefaultNIC()
        {
            try
            {
                // The sort is stable, so ties keep enumeration order: with no gateway anywhere,
                // the first up interface wins.
                var nic = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .OrderByDescending(n => n.GetIPProperties().GatewayAddresses.Count)
                    .FirstOrDefault();
                return nic == null ? string.Empty : nic.Description;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
