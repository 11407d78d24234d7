/*
 * Extends the address request with the category whose instance names GetInstancesAction returns.
 */
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Garbedor.Infra.Sensor.PerformanceCounter
{
   [DataContract]
   public class GetInstancesActionDefinition : AddressActionDefinition 
   {
      [DataMember]
      public string CategoryName { get; set; }
   }
}
