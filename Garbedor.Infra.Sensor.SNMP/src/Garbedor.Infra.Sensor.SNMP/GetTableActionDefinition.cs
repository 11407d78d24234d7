/*
 * Serializable input for the table-walk action: target host, community, version number, timeout in
 * seconds and root object id.
 */
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Sensor.SNMP
{
  [DataContract]
  public class GetTableActionDefinition
  {
    [DataMember]
    public string ObjectId { get; set; }

    [DataMember]
    public string Community { get; set; }

    [DataMember]
    public short SnmpVersion { get; set; }

    [DataMember]
    public string IpAddress { get; set; }

    [DataMember]
    public int SnmpTimeout { get; set; }

    /// <summary>
    /// Defaults to true and is passed on to Messenger.UseFullRange before the walk.
    /// </summary>
    [DataMember]
    public bool UseFullRange { get; set; } = true;
  }
}
