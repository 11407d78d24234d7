using System;
using Garbedor.Infra.SensorHelper;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Sensor.Linux.Memory
{
	/// <summary>
	/// This uses the same short member names as SensorResult but has no TS member. Its memory
	/// values are nullable, unlike Sample's.
	/// </summary>
	[DataContract]
	public class SensorSnapshot : SensorSnapshotBase, ITotalAndFreeMemory
	{

        /// <summary>
        /// Total memory in bytes
        /// </summary>
        [DataMember(Name = "T")]
        public Int64? TotalMemory { get; set; }

        /// <summary>
        /// Free memory in bytes
        /// </summary>
        [DataMember(Name = "F")]
        public Int64? FreeMemory { get; set; }

        /// <summary>
        /// Used memory in bytes
        /// </summary>
        [DataMember(Name = "U")]
        public Int64? UsedMemory { get; set; }

        /// <summary>
        /// Used memory in bytes, used in cache, in bytes
        /// </summary>
        [DataMember(Name = "C")]
        public Int64? CacheMemory { get; set; }

        /// <summary>
        /// Gets or sets the IP address that was used at sensor request time. If this has not been resolved in the states, this will be null by default.
        /// </summary>
        [DataMember(Name = "IP")]
        public String IPAddressResolved { get; set; }

    }
}
