/*
 * Exposes one named pipe endpoint to its users: its identity, name and connection state, a send
 * call, and events for connect, disconnect, received messages and sent messages.
 */
using Garbedor.ServiceGuard.Lib.PipeMessage;

namespace Garbedor.ServiceGuard.Lib.PipeCommunication
{
    public interface IPipe
    {
        Guid Id { get; }
        string PipeName { get; }
        bool IsConnected { get; }
        bool SendMessage(string message);

        event EventHandler<ClientConnectedEventArgs>? ClientConnectedEvent;
        event EventHandler<ClientDisconnectedEventArgs>? ClientDisconnectedEvent;
        event EventHandler<MessageReceivedEventArgs>? MessageReceivedEvent;
        event EventHandler<MessageSentEventArgs>? MessageSentEvent;
    }
}
