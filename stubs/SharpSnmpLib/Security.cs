// Stand-in for Lextm.SharpSnmpLib.Security, written from its callers in Garbedor.Infra.Sensor.SNMP (SnmpLib.cs): the privacy
// provider of an SNMP v3 message, which the v1/v2c calls pass as null.
namespace Lextm.SharpSnmpLib.Security
{
    public interface IPrivacyProvider
    {
    }
}
