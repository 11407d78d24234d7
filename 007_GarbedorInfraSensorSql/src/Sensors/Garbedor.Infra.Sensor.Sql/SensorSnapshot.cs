using System.Collections.Generic;
using System.Runtime.Serialization;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.Sensor.Sql
{
    [DataContract]
    public class SensorSnapshot
    {
        [DataMember(Name = "V")]
        public List<string> Values
        {
            get;
            set;
        }
    }
}
