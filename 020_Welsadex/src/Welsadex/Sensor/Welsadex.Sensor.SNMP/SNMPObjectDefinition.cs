using System;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Sensor.SNMP
{
  [DataContract]
  public class SNMPObjectDefinition
  {
    public string ObjectId { get; set; }
    public SNMPOperationEnum SNMPOperation { get; set; }
    public int? Index { get; set; }
    public string TypeName { get; set; }
    public bool UseFullRange { get; set; } = true;

    internal Type Type { get; private set; }
    
    internal void Initialize()
    {
      Type = Type.GetType(TypeName);
    }
  }
}
