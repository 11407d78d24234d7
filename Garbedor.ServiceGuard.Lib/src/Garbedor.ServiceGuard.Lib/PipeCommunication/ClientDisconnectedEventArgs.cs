/*
 * Event data for a disconnect; PipeBase fills ClientId with the Id of the pipe that raised the
 * event.
 */
namespace Garbedor.ServiceGuard.Lib.PipeCommunication
{
    public class ClientDisconnectedEventArgs : EventArgs
    {
        public Guid ClientId { get; set; }
    }
}
