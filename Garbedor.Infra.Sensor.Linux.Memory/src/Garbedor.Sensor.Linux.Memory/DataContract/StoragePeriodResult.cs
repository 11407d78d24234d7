using System;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Sensor.Linux.Memory
{
    /// <summary>
    /// DataMember has no Name here, so the full property names are serialized instead of the
    /// T/F/U/C names used elsewhere.
    /// </summary>
    [DataContract]
    public class StoragePeriodResult : ITotalAndFreeMemory
    {
        /// <summary>
        /// Total memory in bytes
        /// </summary>
        [DataMember]
        public Int64? TotalMemory { get; set; }

        /// <summary>
        /// Free memory in bytes
        /// </summary>
        [DataMember]
        public Int64? FreeMemory { get; set; }

        /// <summary>
        /// Used memory in bytes
        /// </summary>
        [DataMember]
        public Int64? UsedMemory { get; set; }

        /// <summary>
        /// Used memory in bytes, used in cache, in bytes
        /// </summary>
        [DataMember]
        public Int64? CacheMemory { get; set; }
    }
}
