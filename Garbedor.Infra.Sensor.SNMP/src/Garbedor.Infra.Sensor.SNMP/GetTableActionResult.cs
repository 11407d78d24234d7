/*
 * Result of the table walk: a map from each returned object id to its value text.
 */
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Garbedor.Infra.Sensor.SNMP
{
  [DataContract]
  public class GetTableActionResult
  {
    [DataMember]
    public Dictionary<string, string> Result { get; set; }
  }
}
