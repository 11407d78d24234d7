/*
 * Point-in-time view of the sensor holding the last reported value and the time it was sampled,
 * with LastTime travelling as text through the L member.
 */
using System.Runtime.Serialization;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.XPath
{
    [DataContract]
    public class SensorSnapshot : SensorSnapshotBase
    {
        [DataMember(Name = "V")]
        public string LastValue { get; set; }

        [DataMember(Name = "L")]
        public string _LastTime
        {
            get
            {
                return LastTime.ToString();
            }
            set
            {
                LastTime = NullableDateTime.Parse(value);
            }
        }
        public NullableDateTime LastTime { get; set; }
    }
}
