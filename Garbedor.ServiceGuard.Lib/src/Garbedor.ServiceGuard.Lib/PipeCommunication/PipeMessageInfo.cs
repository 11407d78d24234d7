/*
 * Per-read state for BeginRead: a fresh buffer of the given size and the stream the read was
 * started on.
 */
using System.IO.Pipes;

namespace Garbedor.ServiceGuard.Lib.PipeCommunication
{
    internal class PipeMessageInfo
    {
        public readonly byte[] Buffer;
        public readonly PipeStream Pipe;

        public PipeMessageInfo(int bufferSize, PipeStream pipe)
        {
            Buffer = new byte[bufferSize];
            Pipe = pipe;
        }
    }
}
