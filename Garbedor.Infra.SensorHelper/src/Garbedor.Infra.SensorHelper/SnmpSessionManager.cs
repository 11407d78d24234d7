/*
 * Caches one IPEndPoint per address, keyed by the address's string form, with the port fixed at
 * 161. A lock guards the shared dictionary across threads.
 */
using System.Collections.Generic;
using System.Net;

namespace Garbedor.Infra.SensorHelper
{
    public static class SnmpSessionManager
    {
        private static Dictionary<string, IPEndPoint> _ipEndPointDictionary = new Dictionary<string, IPEndPoint>();
        private static readonly object _padlock = new object();

        public static IPEndPoint GetSNMPIPEndPoint(IPAddress ipAddress)
        {
            return CreateIPEndPoint(ipAddress);
        }

        private static IPEndPoint CreateIPEndPoint(IPAddress ipAddress)
        {
            lock (_padlock)
            {
                // Repeated calls for the same address return the same IPEndPoint instance, so all
                // callers share it. The check and the insert happen under one lock, so two threads
                // cannot add the same key.
                if (_ipEndPointDictionary.ContainsKey(ipAddress.ToString()))
                {
                    return _ipEndPointDictionary[ipAddress.ToString()];
                }

                // 161 is the standard SNMP agent port.
                var newSNMPEndpoint = new IPEndPoint(ipAddress, 161);

                _ipEndPointDictionary.Add(ipAddress.ToString(),newSNMPEndpoint);

                return newSNMPEndpoint;
            }
        }

        private static void RemoveIPEndPoint(string ipAddress)
        {
            lock (_padlock)
            {
                _ipEndPointDictionary.Remove(ipAddress);
            }
        }
    }
}
