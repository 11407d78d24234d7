namespace Garbedor.Infra.Sensor.Connect
{
    using System.Runtime.Serialization;
    using Garbedor.Infra.SensorHelper;

    /// <summary>
    /// Specifies snapshot for Connect-sensors.
    /// </summary>
    [DataContract]
    public class SensorSnapshot : SensorSnapshotBase
    {
        /// <summary>
        /// Gets or sets the last value of the samples taken.
        /// </summary>
        [DataMember(Name = "V")]
        public int LastValue { get; set; }

        /// <summary>
        /// Uses the same short names, RC and IP, as SensorResult.
        /// </summary>
        [DataMember(Name = "RC")]
        public int RetryCount { get; set; }

        [DataMember(Name = "IP")]
        public string IPAddressResolved { get; set; }
    }
}
