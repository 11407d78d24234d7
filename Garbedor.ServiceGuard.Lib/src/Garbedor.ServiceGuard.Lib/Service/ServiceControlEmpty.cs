/*
 * Control with no real target: it always reports Stopped and its start and stop succeed without
 * doing anything, so with AutoRestart on, CheckService logs a start after every ServiceTimeout
 * interval.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Garbedor.ServiceGuard.Lib.PipeCommunication;

namespace Garbedor.ServiceGuard.Lib.Service
{
    public class ServiceControlEmpty : ServiceControl
    {

        public ServiceControlEmpty(IOptions<ServiceControlSettings> settings, IPipe pipe, ILogger<ServiceControl> logger) : base(settings, pipe, logger)
        {

        }

        public override ServiceStatus GetStatus()
        {
            // Because IsRunning is then always false, RequestStop never queues a stop.
            return ServiceStatus.Stopped;
        }

        public override string GetName()
        {
            return _settings.ServiceName;
        }

        protected override bool StartService()
        {
            return true;
        }

        protected override bool StopService()
        {
            return true;
        }

        public override string GetServiceType()
        {
            return "Empty";
        }
    }
}
