/*
 * Implemented by receivers of single message parts, which also get a parent logger.
 */
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent
{
    interface IMessagePartListener
    {
        void HandleMessagePart(IMessagePart part, IndentedDebugLogger parentLog);
    }
}
