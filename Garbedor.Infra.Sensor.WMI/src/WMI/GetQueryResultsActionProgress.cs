/*
 * Serializable progress message carrying a step text under the name S.
 */
using System.Runtime.Serialization;

namespace Garbedor.Infra.Sensor.WMI
{
    [DataContract]
    public class GetQueryResultsActionProgress
    {
        [DataMember(Name = "S")] 
        public string Step  { get; set; }
    }
}
