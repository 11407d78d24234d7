/*
 * Serializable holder for a single HTTP heartbeat sample, stored under key S.
 */
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared
{
    [DataContract]
    public class HeartbeatSensorExternalHttpSnapshot
    {
        [DataMember(Name = "S")]
        public HeartbeatSensorExternalHttpSample Sample { get; set; }
    }
}
