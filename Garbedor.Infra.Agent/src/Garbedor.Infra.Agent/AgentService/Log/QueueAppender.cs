/*
 * log4net appender that keeps events in memory. GetEntries converts them to serialized message
 * parts and clears the list under the same lock as Append, so no event is lost or returned twice
 * between the two calls.
 */
using System.Collections.Generic;
using log4net.Appender;
using log4net.Core;
using Garbedor.Infra.Shared.Log;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent.Log
{
    internal class QueueAppender : AppenderSkeleton
    {
        private List<LoggingEvent> loggingEvents = new List<LoggingEvent>();

        protected override void Append(LoggingEvent loggingEvent)
        {
            lock (this)
            {
                this.loggingEvents.Add(loggingEvent);
            }
        }

        internal List<SerializedMessagePart> GetEntries()
        {
            lock (this)
            {
                // The events are converted and cleared in one locked step.
                var result = this.loggingEvents.ConvertAll(e => e.ToSerializedMessagePart());
                loggingEvents.Clear();
                return result;
            }
        }
    }
}
