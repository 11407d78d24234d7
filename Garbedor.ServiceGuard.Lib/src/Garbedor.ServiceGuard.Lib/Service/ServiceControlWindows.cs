/*
 * Controls a Windows service through a ServiceController found by exact service name when the
 * instance is built; an unknown or ambiguous name makes construction throw ArgumentException.
 * Status, name, start and stop each refresh the controller first. Platform states are folded into
 * ServiceStatus so that pending and paused states count as Running, Starting or Stopped. Start and
 * stop issue the command, then block until the target state is reached or ServiceActionTimeout
 * seconds pass.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Linq;
using System.ServiceProcess;
using Garbedor.ServiceGuard.Lib.PipeCommunication;

namespace Garbedor.ServiceGuard.Lib.Service
{
    public class ServiceControlWindows : ServiceControl
    {
        private readonly ServiceController _service;

        public ServiceControlWindows(IOptions<ServiceControlSettings> settings, IPipe pipe, ILogger<ServiceControl> logger) : base(settings, pipe, logger)
        {
            _service = GetService(_settings.ServiceName);
        }

        private ServiceController? GetService(string name)
        {

            ServiceController[] services = ServiceController.GetServices();

            try
            {

                // String Equals is ordinal and case-sensitive, so the configured name must match
                // the service name exactly.
                return services.Single(s => s.ServiceName.Equals(name));
            }
            catch (InvalidOperationException ex)
            {
                // Single throws InvalidOperationException for no match or several matches; both
                // become an ArgumentException that ends construction.
                throw new ArgumentException("ServiceName argument has invalid value \"" + name + "\"", ex);
            }

        }

        public override ServiceStatus GetStatus()
        {
            _service.Refresh();

            switch (_service.Status)
            {
                case ServiceControllerStatus.StartPending:
                case ServiceControllerStatus.ContinuePending:
                    return ServiceStatus.Starting;
                // StopPending counts as Running, so CheckService will not try to start a service
                // that is still shutting down; Paused counts as Stopped and can trigger a start.
                case ServiceControllerStatus.StopPending:
                case ServiceControllerStatus.Running:
                case ServiceControllerStatus.PausePending:
                    return ServiceStatus.Running;
                case ServiceControllerStatus.Stopped:
                case ServiceControllerStatus.Paused:
                    return ServiceStatus.Stopped;
                default:
                    return ServiceStatus.Unknown;
            }
        }

        public override string GetName()
        {
            _service.Refresh();

            // Returns the display name, not the configured ServiceName, so log messages show the
            // display name.
            return _service.DisplayName;
        }

        protected override bool StartService()
        {
            _logger.LogDebug("Refreshing service information");
            _service.Refresh();

            // Refusing to start while Running or StopPending returns false, which CheckService
            // records as a failed attempt.
            if (_service.Status != ServiceControllerStatus.Running && _service.Status != ServiceControllerStatus.StopPending)
            {
                try
                {
                    _logger.LogDebug("Giving service " + GetName() + " start command");

                    _service.Start();

                    _logger.LogDebug("Waiting for service status");

                    // Blocks up to ServiceActionTimeout seconds (30 by default) and throws if
                    // Running is not reached in that time.
                    _service.WaitForStatus(ServiceControllerStatus.Running,
                                           TimeSpan.FromSeconds(_settings.ServiceActionTimeout));

                    _logger.LogDebug("Service " + GetName() + " started");

                    return true;
                }
                catch (global::System.ServiceProcess.TimeoutException ex)
                {
                    // The global-qualified catch names System.ServiceProcess.TimeoutException, the
                    // type WaitForStatus throws, which is a different class from
                    // System.TimeoutException.
                    _logger.LogError(ex, "Enable to start service " + GetName() + ".");
                    return false;
                }
                catch (InvalidOperationException ex)
                {
                    _logger.LogError(ex, "Unable to start service " + GetName() + ". Most probably service does not have valid credentials.");
                    return false;
                }

            }

            return false;
        }

        protected override bool StopService()
        {
            _service.Refresh();

            // When CanStop is false, no command is sent and the method returns false.
            if (_service.CanStop)
            {
                try
                {
                    _service.Stop();
                    _service.WaitForStatus(ServiceControllerStatus.Stopped,
                                           TimeSpan.FromSeconds(_settings.ServiceActionTimeout));

                    _logger.LogInformation("Stopped service " + GetName());
                    return true;
                }
                catch (global::System.ServiceProcess.TimeoutException ex)
                {
                    _logger.LogError(ex, "Enable to stop service " + GetName() + ".");
                    return false;
                }
                catch (InvalidOperationException ex)
                {
                    _logger.LogError(ex, "Unable to stop service " + GetName() + ". Most probably service does not have valid credentials.");
                    return false;
                }


            }

            return false;
        }

        public override string GetServiceType()
        {
            return "Windows";
        }
    }
}
