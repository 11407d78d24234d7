/*
 * Serialized form of a sensor value: a type id byte plus a byte array stored under the key V.
 */
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared
{
    [DataContract]
    public class SensorValueDataContract
    {
        [DataMember]
        public byte ValueTypeId { get; set; }

        [DataMember(Name="V")]
        public byte[] ValueAsByteArray { get; set; }
    }
}
