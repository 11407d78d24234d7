/*
 * Payload pairing an update result value with an error message text; properties only.
 */
using Garbedor.Shared.Messaging;
using Garbedor.ServiceGuard.Lib.Update;

namespace Garbedor.ServiceGuard.Lib.PipeMessage
{
    public class PipeMessageDataUpdateResult
    {
        public AgentUpdateResult ErrorType { get; set; }

        public string ErrorMessage { get; set; }
    }
}
