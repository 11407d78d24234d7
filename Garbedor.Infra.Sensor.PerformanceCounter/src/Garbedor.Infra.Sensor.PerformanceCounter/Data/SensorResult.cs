/*
 * Serializable sensor result that adds maximum, minimum, average, last value, sample count and log
 * text to the float result base. Members go out under short names such as X, N and A.
 */
using System.Runtime.Serialization;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.PerformanceCounter
{
    [DataContract]
    public class SensorResult : SensorResultBase<float>
    {
        [DataMember(Name = "X")]
        public float? Max { get; set; }

        [DataMember(Name = "N")]
        public float? Min { get; set; }

        [DataMember(Name = "A")]
        public float? Avg { get; set; }

        [DataMember(Name = "V")]
        public float? LastValue { get; set; }

        /// <summary>
        /// LastTime is not a data member, so it travels only through this string form, which
        /// NullableDateTime.ToString writes and NullableDateTime.Parse reads back.
        /// </summary>
        [DataMember(Name = "LT")]
        public string _LastTime
        {
            get { return LastTime.ToString(); }
            set { LastTime = NullableDateTime.Parse(value); }
        }

        public NullableDateTime LastTime { get; set; }

        [DataMember(Name = "C")]
        public int Count { get; set; }

        [DataMember(Name = "LL")]
        public string LogLines { get; set; }
    }
}
