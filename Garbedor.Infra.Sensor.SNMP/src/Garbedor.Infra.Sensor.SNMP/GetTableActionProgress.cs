/*
 * Progress report for the table-walk action, serialized under the member name S.
 */
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Sensor.SNMP
{
  [DataContract]
  public class GetTableActionProgress
  {
    [DataMember(Name = "S")]
    public string Step { get; set; }
  }
}
