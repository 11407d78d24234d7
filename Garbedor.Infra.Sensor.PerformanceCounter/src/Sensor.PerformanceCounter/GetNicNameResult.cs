/*
 * Data contract carrying the chosen network interface name, empty when none was found.
 */
using System.Runtime.Serialization;

namespace Garbedor.Infra.Sensor.PerformanceCounter
{
   [DataContract]
   public class GetNicNameResult
   {
      [DataMember]
      public string NicName { get; set; }
   }
}
