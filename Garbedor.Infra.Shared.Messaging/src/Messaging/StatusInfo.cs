/*
 * Pairs a status string with a snapshot string, serialized under short keys St and Sn.
 */
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
    [DataContract]
    public class StatusInfo
    {
        [DataMember(Name = "St")]
        public string Status { get; set; }

        [DataMember(Name = "Sn")]
        public string Snapshot { get; set; }
    }
}
