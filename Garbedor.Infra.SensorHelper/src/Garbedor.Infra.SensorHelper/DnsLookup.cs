using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Garbedor.Infra.SensorHelper
{
    public class DnsLookup
    {
        /// <summary>
        /// errorCode values: 0 resolved, 1 empty hostname, 2 no IPv4/IPv6 address, 3 host not
        /// found, otherwise the SocketError value. resolveTime is null on failure and 0 for an IP
        /// literal.
        /// </summary>
        public static bool TryLookupHostname(string hostname, out IPAddress ipAddress, out int errorCode, out int? resolveTime)
        {
            if (string.IsNullOrWhiteSpace(hostname))
            {
                ipAddress = null;
                errorCode = 1;
                resolveTime = null;
                return false;
            }

            try
            {
                // Note: IPAddress.TryParse() is quicker then then Dns.GetHostAddresses()
                if (IPAddress.TryParse(hostname, out IPAddress parsedAddress))
                {
                    ipAddress = parsedAddress;
                    errorCode = 0;
                    resolveTime = 0;
                    return true;
                }

                // Timing starts only for real DNS lookups. The elapsed time is read when an
                // address is chosen.
                var stopWatch = new Stopwatch();
                stopWatch.Start();
                var ipHostEntry = Dns.GetHostEntry(hostname);

                // When both IP4 and IP6 available, prefer IP4
                foreach (var ipAdd in ipHostEntry.AddressList)
                {
                    if (ipAdd.AddressFamily == AddressFamily.InterNetwork) // IPv4
                    {
                        errorCode = 0;
                        ipAddress = ipAdd;
                        resolveTime = (int?)stopWatch.ElapsedMilliseconds;
                        return true;
                    }
                }

                // Reached only when no IPv4 address was returned.
                foreach (var ipAdd in ipHostEntry.AddressList)
                {
                    if (ipAdd.AddressFamily == AddressFamily.InterNetworkV6) // IPv6
                    {
                        errorCode = 0;
                        ipAddress = ipAdd;
                        resolveTime = (int?)stopWatch.ElapsedMilliseconds;
                        return true;
                    }
                }
            }
            catch (SocketException ex)
            {
                if (ex.SocketErrorCode == SocketError.HostNotFound)
                {
                    ipAddress = null;
                    errorCode = 3;
                    resolveTime = null;
                }
                else
                {
                    ipAddress = null;
                    errorCode = (int)ex.SocketErrorCode;
                    resolveTime = null;
                }

                return false;
            }

            // The lookup succeeded but returned no IPv4 or IPv6 address.
            ipAddress = null;
            errorCode = 2;
            resolveTime = null;
            return false;
        }

        /// <summary>
        /// Attempts to find an ipaddress based on given address
        /// </summary>
        /// <param name="address">IP or hostname</param>
        /// <param name="allowEmptyAddressAsLocal">Specify if empty string should default to localhost</param>
        /// <returns>If address was empty (and allowed) then localhost is resolved.
        /// If address was a parsable IP address then that IP address will be returned.
        /// Otherwise the host name will be resolved through DNS, preferring IPv4 over IPv6;
        /// if it cannot be resolved an AddressNotFoundException will be thrown.</returns>
        public static IPAddress FindIpAddress(string address, bool allowEmptyAddressAsLocal)
        {
            // Without this flag an empty address reaches TryLookupHostname and is thrown with
            // errorCode 1.
            if (allowEmptyAddressAsLocal)
            {
                if (string.IsNullOrWhiteSpace(address))
                {
                    address = "localhost";
                }
            }

            // Note: IPAddress.TryParse() is quicker then then Dns.GetHostAddresses()
            if (IPAddress.TryParse(address, out IPAddress resultAddress))
            {
                return resultAddress;
            }

            if (TryLookupHostname(address, out resultAddress, out int errorCode, out _))
            {
                return resultAddress;
            }

            throw new AddressNotFoundException(errorCode);
        }
    }
}
