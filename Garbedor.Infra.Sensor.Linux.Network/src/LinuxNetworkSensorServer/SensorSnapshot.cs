/*
 * Holds a live reading with the same fields and keys as SensorResult, but no timestamp;
 * GetLogBlocksForSnapshot supplies the time from its own argument instead.
 */
using System.Runtime.Serialization;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.Linux.Network
{
    [DataContract]
    public class SensorSnapshot : SensorSnapshotBase
    {
        [DataMember(Name = "TBR")]
        public long? TotalBytesReceived { get; set; }

        [DataMember(Name = "TBS")]
        public long? TotalBytesSent { get; set; }

        [DataMember(Name = "TPR")]
        public long? TotalPacketsReceived { get; set; }

        [DataMember(Name = "TPS")]
        public long? TotalPacketsSent { get; set; }

        /// <summary>
        /// Kilobyte rates are floats; ComputeSensorValue maps a null one to
        /// SensorValueFactory.Null.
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

        /// <summary>
        /// Passed with the device address to Utils.GetFriendlyIPDetails when the overview block is
        /// built.
        /// </summary>
        [DataMember(Name = "IP")]
        public string IPAddressResolved { get; set; }


    }
}
