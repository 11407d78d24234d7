/*
 * Watches a program as a plain process, found by matching its process name against ServiceName,
 * for when it runs as a console application. Status comes from a cached Process handle that is
 * dropped once the process exits and looked up again on the next status check. Start and stop do
 * nothing but report success, so ServiceControl's restart logic never records a failure here; Exit
 * asks the process to close its main window.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Diagnostics;
using System.Linq;
using Garbedor.ServiceGuard.Lib.PipeCommunication;

namespace Garbedor.ServiceGuard.Lib.Service
{
    public class ServiceControlConsole : ServiceControl
    {
        private Process? _process;

        public ServiceControlConsole(IOptions<ServiceControlSettings> settings, IPipe pipe, ILogger<ServiceControl> logger) : base(settings, pipe, logger)
        {
            _process = GetProcess();
        }

        private Process? GetProcess()
        {
            Process[] processes = Process.GetProcesses();

            try
            {
                // Single throws when zero or several processes share the name; both cases are
                // caught and treated as not found.
                return processes.Single(p => p.ProcessName == _settings.ServiceName);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Process " + _settings.ServiceName + " cannot be found in active processes");
                return null;
            }

        }


        public override ServiceStatus GetStatus()
        {
            if (_process is not null)
            {
                try
                {
                    // Refresh discards cached process information before it is read.
                    _process.Refresh();

                    if (_process.HasExited)
                    {
                        _process = null;
                        return ServiceStatus.Stopped;
                    }
                    return ServiceStatus.Running;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unable to get process status");
                    return ServiceStatus.Unknown;
                }
            }
            else
            {
                // try getting a handle 
                _process = GetProcess();

                // Even if a handle was just found, this call still reports Stopped; the next call
                // reports Running.
                return ServiceStatus.Stopped;
            }
        }

        public override string GetName()
        {
            _logger.LogTrace("Getting process name");

            // Falls back to the configured ServiceName when there is no handle or the process
            // cannot be queried.
            if (_process is not null)
            {
                try
                {
                    return _process.ProcessName;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unable to get process name");
                    return _settings.ServiceName;
                }
            }
            return _settings.ServiceName;
        }

        protected override bool StartService()
        {
            // Returning true makes CheckService log a successful start and reset its clock, though
            // nothing was launched.
            _logger.LogInformation("Running in console mode. Ignoring start service command for " + _settings.ServiceName + ".");
            return true;
        }

        protected override bool StopService()
        {
            _logger.LogInformation("Running in console mode. Ignoring stop service command for " + _settings.ServiceName + ".");
            return true;
        }

        public override string GetServiceType()
        {
            return "Console";
        }

        public override void Exit()
        {
            if (_process is not null)
            {
                _process.CloseMainWindow();
            }
        }
    }
}
