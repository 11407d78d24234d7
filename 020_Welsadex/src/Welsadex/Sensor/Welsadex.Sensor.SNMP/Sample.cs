using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.SNMP
{    
  public class Sample : SampleBase
  {
    public string Value { get; set; }
  }
}
