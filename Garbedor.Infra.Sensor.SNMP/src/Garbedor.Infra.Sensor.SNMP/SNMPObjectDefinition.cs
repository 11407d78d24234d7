/*
 * Serializable description of one object to read; Initialize must run before Type is used, because
 * it resolves Type from TypeName.
 */
using System;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Sensor.SNMP
{
  [DataContract]
  public class SNMPObjectDefinition
  {
    [DataMember]
    public string ObjectId { get; set; }
    [DataMember]
    public SNMPOperationEnum SNMPOperation { get; set; }
    [DataMember]
    public int? Index { get; set; }
    [DataMember]
    public string TypeName { get; set; }
    /// <summary>
    /// Has no DataMember attribute, so it is not part of the serialized contract.
    /// </summary>
    public bool UseFullRange { get; set; } = true;

    internal Type Type { get; private set; }
    
    internal void Initialize()
    {
      // Type.GetType returns null when TypeName names no loadable type.
      Type = Type.GetType(TypeName);
    }
  }
}
