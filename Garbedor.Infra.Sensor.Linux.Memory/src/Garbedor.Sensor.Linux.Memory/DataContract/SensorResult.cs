using System;
using Garbedor.Infra.SensorHelper;
using Garbedor.Infra.Shared;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Sensor.Linux.Memory
{
    /// <summary>
    /// The member names T, F, U, C, IP and TS match Sample's, so renaming one side breaks the
    /// other. TS carries LastTime as a string, so ToString and Parse must round-trip.
    /// </summary>
    [DataContract]
    public class SensorResult : SensorResultBase<StoragePeriodResult>, ITotalAndFreeMemory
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

        /// <summary>
        /// Gets or sets the timestamp of the sample      
        /// </summary>
        [DataMember(Name = "TS")]
        public String _LastTime { get { return this.LastTime.ToString(); } set { this.LastTime = NullableDateTime.Parse(value); } }

        /// <summary>
        /// Gets or sets the timestamp of the last communication
        /// </summary>
        public NullableDateTime LastTime { get; set; }
    }
}
