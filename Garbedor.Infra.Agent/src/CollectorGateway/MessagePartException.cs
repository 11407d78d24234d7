/*
 * Thrown when handling a message part fails, keeping the cause as the inner exception and the part
 * serialized to JSON under the MessagePart data key.
 */
using System;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Agent.Collector
{
    public sealed class MessagePartException : ApplicationException
    {
        internal MessagePartException(IMessagePart part, Exception ex) : base("Agent exception during handling of a message part.", ex)
        {
            this.Data.Add("MessagePart", JsonEngine.ToJson(part));
        }
    }
}
