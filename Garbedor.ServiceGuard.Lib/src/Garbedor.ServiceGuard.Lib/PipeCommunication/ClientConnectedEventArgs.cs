/*
 * Event data for a connect; PipeBase fills ClientId with the Id of the pipe that raised the event.
 */
namespace Garbedor.ServiceGuard.Lib.PipeCommunication
{
    public class ClientConnectedEventArgs : EventArgs
    {
        public Guid ClientId { get; set; }
    }
}
