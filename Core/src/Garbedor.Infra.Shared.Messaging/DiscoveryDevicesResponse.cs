using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
    /// <summary>
    /// Represents the response to a discovery devices request
    /// </summary>
    [DataContract]
    public class DiscoveryDevicesResponse
    {
    }
}
