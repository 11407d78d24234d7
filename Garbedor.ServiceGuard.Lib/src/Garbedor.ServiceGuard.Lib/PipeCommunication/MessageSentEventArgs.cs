/*
 * Event data raised after a write completes, carrying the Id of the sending pipe.
 */
namespace Garbedor.ServiceGuard.Lib.PipeCommunication
{
    public class MessageSentEventArgs : EventArgs
    {
        public Guid ClientId { get; set; }
    }
}
