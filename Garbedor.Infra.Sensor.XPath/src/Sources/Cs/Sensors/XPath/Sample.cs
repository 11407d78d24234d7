/*
 * One collected reading, kept as the string form of a typed sensor value.
 */
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.XPath
{
    [DataContract]
    public class Sample : SampleBase
    {
        [DataMember]
        public string Value { get; set; }
    }
}
