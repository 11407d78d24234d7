/*
 * Persisted sensor state that holds samples plus the outcome of the last run: sample time, status
 * text, result and error codes, error message, and derived values for a single object and for a
 * table.
 */
using Garbedor.Infra.Shared;
using System.Runtime.Serialization;
using System.Collections.Generic;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.SNMP
{
  [DataContract]
  public class SensorState : StateBase<Sample>
  {
    //sensor specific elements

    [DataMember(Name = "LastSampleTime")]
    public string _LastSampleTime
    {
      get { return LastSampleTime.ToString(); }
      set { LastSampleTime = NullableDateTime.Parse(value); }
    }

    public NullableDateTime LastSampleTime { get; set; }


    [DataMember]
    public string LastSensorStatus { get; set; }

    [DataMember]
    public short LastSensorResultCode { get; set; }

    [DataMember]
    public int LastSensorErrorCode { get; set; }

    [DataMember]
    public string LastSensorErrorMessage { get; set; }

    /// <summary>
    /// Starts as a new DerivedValue, so the property is not null unless a setter assigns null.
    /// </summary>
    private DerivedValue _derivedValue = new DerivedValue();
    [DataMember]
    public DerivedValue DerivedValue
    {
      get
      {
        return _derivedValue;
      }
      set
      {
        _derivedValue = value;
      }
    }

    /// <summary>
    /// Unlike DerivedValue, this list has no initializer and stays null until it is assigned.
    /// </summary>
    private List<DerivedValue> _derivedTableValues;
    [DataMember]
    public List<DerivedValue> DerivedTableValues
    {
      get
      {
        return _derivedTableValues;
      }
      set
      {
        _derivedTableValues = value;
      }
    }

    public SensorState()
    {
    }

    /// <summary>
    /// Runs the base initialization first, then resets the last-run fields to a no-error result:
    /// status OK, both codes 0 and an empty message.
    /// </summary>
    public override void Initialize()
    {
      base.Initialize();
      LastSampleTime = NullableDateTime.Create();
      LastSensorStatus = "OK";
      LastSensorResultCode = 0;
      LastSensorErrorCode = 0;
      LastSensorErrorMessage = string.Empty;
    }
  }
}
