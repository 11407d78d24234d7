/*
 * Holds one storage period of network figures under short serialized names. Kilobyte rates are
 * floats and packet rates are whole numbers, and each value is nullable so a missing measurement
 * can stay empty.
 */
using System.Runtime.Serialization;

namespace Garbedor.Infra.Sensor.Linux.Network
{
    [DataContract]
    public class StoragePeriodResult
    {
        /// <summary>
        /// Stored data is keyed by these Name values, not by the property names, so changing a Name
        /// changes the serialized form.
        /// </summary>
        [DataMember(Name = "KBTS")]
        public float? KBytesTotalPerSecond { get; set; }

        [DataMember(Name = "KBRS")]
        public float? KBytesReceivedPerSecond { get; set; }

        [DataMember(Name = "KBSS")]
        public float? KBytesSentPerSecond { get; set; }

        [DataMember(Name = "PTS")]
        public long? PacketsTotalPerSecond { get; set; }

        [DataMember(Name = "PRS")]
        public long? PacketsReceivedPerSecond { get; set; }
		
        [DataMember(Name = "PSS")]
        public long? PacketsSentPerSecond { get; set; }
    }
}
