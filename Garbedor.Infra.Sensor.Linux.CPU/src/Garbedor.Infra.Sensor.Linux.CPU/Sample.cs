/*
 * Holds one CPU usage reading in percent with its UTC time. It is serialized under short names,
 * and the timestamp travels as a string that is parsed back on read.
 */
using System.Runtime.Serialization;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.Linux.CPU
{
    [DataContract]
    public class Sample : SampleBase
    {
        [DataMember(Name = "V")]
        public float Value { get; set; }

        [DataMember(Name = "TS")]
        public string _TimestampUtc
        {
            get { return TimestampUtc.ToString(); }
            set { TimestampUtc = NullableDateTime.Parse(value); }
        }

        public NullableDateTime TimestampUtc { get; set; }
    }
}
