/*
 * Serializable sample of byte and packet rates, all held as longs under short data-contract keys;
 * SensorState uses it as the sample type of its LinuxStateBase.
 */
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.Linux.Network
{
    [DataContract]
    public class Sample : SampleBase
    {
        /// <summary>
        /// Byte rates are longs here, unlike the float kilobyte rates in SensorResult and
        /// SensorSnapshot.
        /// </summary>
        [DataMember(Name = "BTS")]
        public long BytesTotalPerSecond { get; set; }

        [DataMember(Name = "BRS")]
        public long BytesReceivedPerSecond { get; set; }

        [DataMember(Name = "BSS")]
        public long BytesSentPerSecond { get; set; }

        [DataMember(Name = "PTS")]
        public long PacketsTotalPerSecond { get; set; }

        [DataMember(Name = "PRS")]
        public long PacketsReceivedPerSecond { get; set; }

        [DataMember(Name = "PSS")]
        public long PacketsSentPerSecond { get; set; }

    }
}
