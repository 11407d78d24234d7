/*
 * Data-contract request carrying the device address each performance counter action targets; a
 * blank address makes the counter calls read the local machine.
 */
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Garbedor.Infra.Sensor.PerformanceCounter
{
   [DataContract]
   public class AddressActionDefinition
   {
      [DataMember]
      public string DeviceAddress { get; set; }
   }
}
