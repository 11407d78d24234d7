/*
 * Serialized sensor result carrying min, max, average, last value and count under one-letter
 * member names.
 */
using Garbedor.Infra.Shared;
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.SNMP
{
  [DataContract]
  public class SensorResult : SensorResultBase<string>
  {
    [DataMember(Name = "N")]
    public string Min { get; set; }

    [DataMember(Name = "X")]
    public string Max { get; set; }

    [DataMember(Name = "A")]
    public string Avg { get; set; }

    [DataMember(Name = "V")]
    public string LastValue { get; set; }

    /// <summary>
    /// Carries LastTime as text: the getter formats it with ToString and the setter parses it back
    /// with NullableDateTime.Parse.
    /// </summary>
    [DataMember(Name = "L")]
    public string _LastTime
    {
      get { return LastTime.ToString(); }
      set { LastTime = NullableDateTime.Parse(value); }
    }

    public NullableDateTime LastTime { get; set; }

    [DataMember(Name = "C")]
    public int Count { get; set; }
  }
}
