using System.Collections.Generic;
using System.Net;

namespace Garbedor.Infra.SensorHelper.Linux
{
    public static class LinuxSessionManager
    {
        /// <summary>
        /// If set to true, a new LinuxClient is always instantiated when calling CreateLinuxSession.
        /// </summary>
        public static bool AlwaysUseNewClient { get; set; } = false;
        private static Dictionary<string, LinuxClient> _clientDictionary = new Dictionary<string, LinuxClient>();
        private static readonly object _padlock = new object();

        public static LinuxSession CreateLinuxSession(IPAddress ipAddress, string username, string password)
        {
            return CreateClient(ipAddress, username, password).CreateSession();
        }

        private static LinuxClient CreateClient(IPAddress ipAddress, string username, string password)
        {
            lock (_padlock)
            {
                if (!AlwaysUseNewClient && _clientDictionary.ContainsKey(ipAddress.ToString()))
                {
                    return _clientDictionary[ipAddress.ToString()];
                }

                var newClient = new LinuxClient(ipAddress, username, password, RemoveClient);

                if (!AlwaysUseNewClient)
                {
                    _clientDictionary.Add(ipAddress.ToString(), newClient);
                }

                return newClient;
            }
        }

        private static void RemoveClient(string ipAddress)
        {
            lock (_padlock)
            {
                _clientDictionary.Remove(ipAddress);
            }
        }
    }
}
