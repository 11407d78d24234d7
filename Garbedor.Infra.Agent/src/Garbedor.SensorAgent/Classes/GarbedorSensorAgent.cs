/*
 * Runs the agent as a Windows service and forwards its start, stop, pause and continue events to a
 * WorkerWrapper that is created anew on each start.
 */
using Garbedor.Infra.Shared.Log;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Garbedor.Infra.Agent
{
  public class GarbedorInfraAgent : ServiceBase
  {
    private WorkerWrapper agentServiceWorker;

    public GarbedorInfraAgent()
    {
      ServiceName = "GarbedorInfraAgent";
      CanStop = true;
      CanPauseAndContinue = true;
      AutoLog = true;
    }

    protected override void OnStart(string[] args)
    {
      agentServiceWorker = new WorkerWrapper(true);
      agentServiceWorker.Start();
    }

    protected override void OnStop()
    {
      // Stop runs before Dispose. The field is then cleared so that the next OnStart builds a
      // fresh wrapper.
      agentServiceWorker.Stop();
      agentServiceWorker.Dispose();
      agentServiceWorker = null;
    }

    protected override void OnPause()
    {
      agentServiceWorker.Pause();
    }

    protected override void OnContinue()
    {
      agentServiceWorker.Continue();
    }
  }

}
