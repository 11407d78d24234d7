/*
 * Serializable input for the ad hoc query action, with short member names on the wire: target
 * machine, WQL text, WMI authentication level and namespace.
 */
using System.Management;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Sensor.WMI
{
    [DataContract]
    public class GetQueryResultsActionDefinition
    {
        [DataMember(Name = "MN")] 
        public string MachineName { get; set; }
        [DataMember(Name = "WS")]
        public string WMIQuery { get; set; }
        [DataMember(Name = "WAL")]  
        public AuthenticationLevel WMIAuthenticationLevel {get; set; }
        [DataMember(Name = "WNS")]
        public string WMINamespace { get; set; }
    }
}
