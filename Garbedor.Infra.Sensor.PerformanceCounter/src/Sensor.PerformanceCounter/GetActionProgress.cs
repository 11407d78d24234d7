/*
 * Empty data contract that the lookup actions use as their progress type argument.
 */
using System.Runtime.Serialization;

namespace Garbedor.Infra.Sensor.PerformanceCounter
{
   [DataContract]
   public class GetActionProgress
   {
   }
}
