/*
 * Serializable snapshot that adds a nullable last counter value, written under the name V.
 */
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.PerformanceCounter
{
    [DataContract]
    public class SensorSnapshot : SensorSnapshotBase
    {
        [DataMember(Name = "V")]
        public float? LastValue { get; set; }
    }
}
