/*
 * One CPU reading as a nullable value with the resolved IP address, serialized under the short
 * names V and IP.
 */
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;
using System;

namespace Garbedor.Infra.Sensor.Linux.CPU
{
   [DataContract]
   public class SensorSnapshot : SensorSnapshotBase
   {
       [DataMember(Name="V")]
        public Single? Value { get; set; }

       [DataMember(Name="IP")]
       public string IPAddressResolved { get; set; }
    }
}
