/*
 * Models the serialized outcome of a CPU sensor reading: nullable max, min, average and last
 * value, the resolved IP address and a count, each under a short data-contract name.
 */
using System;
using System.Runtime.Serialization;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.Linux.CPU
{
    [DataContract]
    public class SensorResult : SensorResultBase<Single>
    {
        [DataMember(Name="X")]
        public Single? Max { get; set; }
        
        [DataMember(Name="N")]
        public Single? Min { get; set; }
        
        [DataMember(Name="A")]
        public Single? Avg { get; set; }

        [DataMember(Name="V")]
        public Single? LastValue { get; set; }

        /// <summary>
        /// Only this string form is serialized, so setting TS during deserialization is what fills
        /// LastTime, through NullableDateTime.Parse.
        /// </summary>
        [DataMember(Name="TS")]
        public string _LastTime
        {
            get { return LastTime.ToString();}
            set { this.LastTime = NullableDateTime.Parse(value); }
        }

        public NullableDateTime LastTime { get; set; }
        
        [DataMember(Name="IP")]
        public string IPAddressResolved { get; set; }

        [DataMember(Name="C")]
        public int Count { get; set; }
    }
}
