/*
 * Extends the address request with the category name and the instance whose counter names
 * GetCounterNamesAction lists.
 */
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Garbedor.Infra.Sensor.PerformanceCounter
{
   [DataContract]
   public class GetCounterNamesActionDefinition : AddressActionDefinition
   {
      [DataMember]
      public string CategoryName { get; set; }

      [DataMember]
      public string InstanceName { get; set; }

   }
}
