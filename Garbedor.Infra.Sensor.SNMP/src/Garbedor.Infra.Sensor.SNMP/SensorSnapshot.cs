/*
 * Snapshot of the last value and its time; the time is serialized as a string through _LastTime,
 * which formats and parses LastTime.
 */
using Garbedor.Infra.Shared;
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.SNMP
{
  [DataContract]
  public class SensorSnapshot : SensorSnapshotBase
  {
    //sensor specific elements

    [DataMember(Name = "V")]
    public string LastValue { get; set; }

    [DataMember(Name = "L")]
    public string _LastTime
    {
      get { return LastTime.ToString(); }
      set { LastTime = NullableDateTime.Parse(value); }
    }

    public NullableDateTime LastTime { get; set; }
  }
}
