using System;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Shared.Messaging
{
    /// <summary>
    /// Represents a discovery logitem (used by infra discovery job)
    /// </summary>
    public class DiscoveryLogItem
    {
        /// <summary>
        /// Gets or sets the timestamp of when the job took place.
        /// </summary>
        public DateTime TimestampUtc { get; set; }

        /// <summary>
        /// Gets or sets the message that was returned from the job.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the (error) level of the log item
        /// </summary>
        public ErrorLevel ErrorLevel { get; set; }
    }
}
