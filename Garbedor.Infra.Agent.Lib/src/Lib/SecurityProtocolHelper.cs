using System.Net;

namespace Garbedor.Infra.Agent.Lib
{
    /// <summary>Ensures that a specific security protocol is used.</summary>
    public class SecurityProtocolHelper
    {
        /// <summary>Initializes the security protocol for the runtime.</summary>
        public static void InitializeSecurityProtocol()
        {
            // Assignment replaces the whole set, so every other protocol is disabled process-wide.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }
    }
}
