/*
 * Runs an ad hoc SNMP table walk. It resolves the configured host to an IP address, walks the
 * requested object subtree through SnmpLib.GetTable, and returns the map of object ids to values
 * as the action result.
 */
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;
using System.Net;

namespace Garbedor.Infra.Sensor.SNMP
{
  [Garbedor.Infra.Shared.AdhocActionType("SnmpGetTable", "4C95BEF5-D238-40B4-9A11-309E4512695C")]
  [Garbedor.Infra.Shared.DependenciesAttribute("System.ComponentModel.Annotations:4.2.1.0,SharpSnmpLib:12.0.0.0,Garbedor.Infra.SensorHelper:1.2,Garbedor.Infra.Shared.Sensors:1.2,Garbedor.Infra.Shared.Messaging:1.2,Garbedor.ServiceGuard.Messaging:1.2")]
  public class GetTableAction : AdhocActionBase<GetTableActionDefinition, GetTableActionResult, GetTableActionProgress>
  {
    protected override GetTableActionResult ExecuteAction(System.Action<GetTableActionProgress> progress)
    {
      IPAddress ipAddress = DnsLookup.FindIpAddress(_definition.IpAddress, true);

      // SnmpTimeout is given in seconds and passed on in milliseconds, so 5 becomes 5000.
      var result = SnmpLib.GetTable(
        _definition.Community,
        _definition.SnmpTimeout * 1000,
        _definition.SnmpVersion,
        ipAddress,
        _definition.ObjectId,
        _definition.UseFullRange);

      return new GetTableActionResult()
      {
        Result = result
      };
    }
  }
}
