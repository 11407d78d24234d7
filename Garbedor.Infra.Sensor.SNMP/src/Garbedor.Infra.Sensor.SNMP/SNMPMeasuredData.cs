/*
 * Pairs a read value with its runtime type; both stay settable after construction.
 */
using System;

namespace Garbedor.Infra.Sensor.SNMP
{
  public class SNMPMeasuredData
  {
    public object Value { get; set; }
    public Type Type { get; set; }


    public SNMPMeasuredData(Type type, object value)
    {
      Type = type;
      Value = value;
    }
  }
}
