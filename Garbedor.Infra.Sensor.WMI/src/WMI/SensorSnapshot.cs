/*
 * Serializable point-in-time view of the sensor with the last value and result codes, where
 * LastTime travels as a string through _LastTime.
 */
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.Sensor.WMI
{
    [DataContract]
    public class SensorSnapshot : SensorSnapshotBase
    {
        [DataMember(Name = "V")]
        public string LastValue { get; set; }
        [DataMember(Name = "L")]
        public string _LastTime { get { return this.LastTime.ToString(); } set { this.LastTime = NullableDateTime.Parse(value); } }
        public NullableDateTime LastTime { get; set; }
    }
}
