/*
 * Adds Start and Stop, which PipeServer and PipeClient implement to open and tear down their pipe.
 */
using Garbedor.ServiceGuard.Lib.PipeMessage;

namespace Garbedor.ServiceGuard.Lib.PipeCommunication
{
    public interface IPipeControl : IPipe
	{
		void Start();
		void Stop();
    }
}
