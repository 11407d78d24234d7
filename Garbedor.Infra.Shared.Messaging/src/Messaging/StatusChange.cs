/*
 * Serializes one status transition: the new status and when it happened.
 */
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
    [DataContract]
    public class StatusChange
    {
        [DataMember(Name = "N")]
        public StatusInfo NewStatus { get; set; }

        /// <summary>
        /// On the wire the time is text, written via ToString and read back through
        /// MessagingDateTime.Parse.
        /// </summary>
        [DataMember(Name = "T")]
        public string _Timestamp {
            get { return Timestamp.ToString(); }
            set { Timestamp = Garbedor.Shared.Messaging.MessagingDateTime.Parse(value); }
        }
        public Garbedor.Shared.Messaging.MessagingDateTime Timestamp { get; set; }
    }
}
