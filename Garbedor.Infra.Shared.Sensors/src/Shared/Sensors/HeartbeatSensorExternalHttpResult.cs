/*
 * Serializable wrapper that carries a list of HTTP heartbeat samples under the short key S.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared
{
    [DataContract]
    public class HeartbeatSensorExternalHttpResult
    {
        [DataMember(Name = "S")]
        public List<HeartbeatSensorExternalHttpSample> Samples { get; set; }
    }
}
