/*
 * Data contract returning a list of names, either categories, counter names or instance names.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Sensor.PerformanceCounter
{
   [DataContract]
   public class GetActionResult
   {
      [DataMember]
      public List<string> Names { get; set; }
   }
}
