using System.Collections.Generic;
using System.Net;

namespace Garbedor.Infra.SensorHelper.Linux
{
    /// <summary>
    /// Caches one LinuxClient per host, user name and password under _padlock, so callers with the
    /// same credentials share a client unless AlwaysUseNewClient is set.
    /// </summary>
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
                // one client per host and account: another user on the same host gets a session of its own
                var key = string.Join("\n", ipAddress, username, password);
                // With AlwaysUseNewClient set, the cache is neither read nor filled.
                if (!AlwaysUseNewClient && _clientDictionary.ContainsKey(key))
                {
                    return _clientDictionary[key];
                }

                // When the client invokes this callback, its key leaves the cache and the next
                // call for the same host and account builds a new client.
                var newClient = new LinuxClient(ipAddress, username, password, _ => RemoveClient(key));

                if (!AlwaysUseNewClient)
                {
                    _clientDictionary.Add(key, newClient);
                }

                return newClient;
            }
        }

        /// <summary>
        /// Receives the composite key built in CreateClient, not a bare address.
        /// </summary>
        private static void RemoveClient(string ipAddress)
        {
            lock (_padlock)
            {
                _clientDictionary.Remove(ipAddress);
            }
        }
    }
}
