/*
 * Serializable result of the ad hoc query, holding one property-name-to-value dictionary per
 * returned object.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Sensor.WMI
{
    [DataContract]
    public class GetQueryResultsActionResult
    {
        [DataMember]
        public List<Dictionary<string, string>> Result { get; set; }
    }
}
