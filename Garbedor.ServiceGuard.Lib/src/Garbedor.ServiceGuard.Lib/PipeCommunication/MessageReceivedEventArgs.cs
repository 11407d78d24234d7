/*
 * Carries a received message both as raw text and as the PipeMessage that PipeMessageHandler
 * parsed from it.
 */
using Newtonsoft.Json;
using Garbedor.ServiceGuard.Lib.PipeMessage;

namespace Garbedor.ServiceGuard.Lib.PipeCommunication
{
    public class MessageReceivedEventArgs : EventArgs
    {
        public PipeMessage.PipeMessage Message { get; set; }

        public string MessageString { get; set; }
    }
}
