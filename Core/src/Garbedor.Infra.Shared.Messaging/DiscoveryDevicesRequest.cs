using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
    /// <summary>
    /// Contains the discovery devices to post back to Garbedor
    /// </summary>
    [DataContract]
    public class DiscoveryDevicesRequest : IHasCredentials
    {
        /// <summary>
        /// Gets or sets the user name
        /// </summary>
        [DataMember]
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the password
        /// </summary>
        [DataMember]
        public string Password { get; set; }


        /// <summary>
        /// Gets or sets the devices
        /// </summary>
        [DataMember]
        public List<DiscoveryDevice> DiscoveryDevices { get; set; }

        /// <summary>
        /// Gets or sets the log to return from the infra discovery job
        /// </summary>
        [DataMember]
        public List<DiscoveryLogItem> LogItems { get; set; }

      
    }
}
