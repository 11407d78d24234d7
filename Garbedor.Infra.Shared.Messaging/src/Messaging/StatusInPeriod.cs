/*
 * Serializes a period's status history as its starting status plus the status changes in it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Shared.Messaging
{
    [DataContract]
    public class StatusInPeriod
    {
        [DataMember(Name = "St")]
        public StatusInfo StartStatus { get; set; }

        [DataMember(Name = "Ch")]
        public List<StatusChange> StatusChanges { get; set; }

    }

}
