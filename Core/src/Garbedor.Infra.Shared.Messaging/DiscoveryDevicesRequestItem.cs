using System;
using System.Collections.Generic;

namespace Garbedor.Infra.Shared.Messaging
{
    /// <summary>
    /// Represents a network device
    /// </summary>
    public class DiscoveryDevice
    {
        /// <summary>
        /// Gets or sets the weight, if two devices are a match then the one with the highest weight wins.
        /// </summary>
        public double Weight { get; set; }

        /// <summary>
        /// Discovered devicename.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the devices IpAddresses
        /// </summary>
        public List<string> IpAddresses { get; set; }

        /// <summary>
        /// Gets or sets the hostname
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// Gets or sets the network device type
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the osfamily (linux Unix Windows)
        /// </summary>
        public string OsFamily { get; set; }
        /// <summary>
        /// Gets or sets the osname
        /// </summary>
        public string OsName { get; set; }

        /// <summary>
        /// Gets or sets the devicerole
        /// </summary>
        public List<string> Roles { get; set; }

        /// <summary>
        /// Gets or sets the device mac address
        /// </summary>
        public List<string> MacAddress { get; set; }

        /// <summary>
        /// Gets or sets the device mac vendor
        /// </summary>
        public string MacVendor { get; set; }

        /// <summary>
        /// Gets or sets the services
        /// </summary>
        public List<string> Services { get; set; }

        /// <summary>
        /// Gets or sets the providers that were used to identify this device
        /// </summary>
        public List<string> IdentificationProvidersUsed { get; set; }

        /// <summary>
        /// Gets or sets the device GUID
        /// </summary>
        public Guid? InfraDeviceId { get; set; }

        /// <summary>
        /// Gets or sets extra properties such as: Manufacturer, Model, ProductId, MachineName, etc
        /// </summary>
        public Dictionary<string, object> Properties { get; set; }
    }
}
