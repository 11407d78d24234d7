/*
 * Contract for a handler that processes one deserialized message part.
 */
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Agent.Collector
{
    internal interface IMessagePartListener
    {
        void HandleMessagePart(IMessagePart part);
    }
}
