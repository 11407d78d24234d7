/*
 * Sample kept in the sensor state, adding a string value to SampleBase.
 */
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.SNMP
{    
  public class Sample : SampleBase
  {
    [DataMember]
    public string Value { get; set; }
  }
}
