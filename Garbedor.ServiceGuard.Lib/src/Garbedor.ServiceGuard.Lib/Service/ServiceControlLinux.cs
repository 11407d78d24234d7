/*
 * Controls a systemd unit: start and stop run systemctl with ServiceName, while status is judged
 * from a running process whose name equals ProcessName. A cached Process handle is refreshed by
 * RefreshProcess before status and name reads, closed and cleared once the process has exited, and
 * looked up again when absent. StartService skips systemctl when a matching process already exists
 * and, after systemctl succeeds, waits a second and requires the process to be found. StopService
 * waits the full ServiceActionTimeout after systemctl before checking the handle for exit.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Garbedor.ServiceGuard.Lib.PipeCommunication;

namespace Garbedor.ServiceGuard.Lib.Service
{
    public class ServiceControlLinux : ServiceControl
    {
        /// <summary>
        /// Holds null whenever no matching process is known.
        /// </summary>
        private Process _process;

        public ServiceControlLinux(IOptions<ServiceControlSettings> settings, IPipe pipe, ILogger<ServiceControl> logger) : base(settings, pipe, logger)
        {
            _process = GetProcess();
        }

        private Process? GetProcess()
        {
            Process[] processes = Process.GetProcesses();

            try
            {
                // The first match wins when several processes share the name; no match yields null
                // rather than an exception.
                return processes.FirstOrDefault(p => p.ProcessName == _settings.ProcessName);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Process " + _settings.ServiceName + " cannot be found in active processes");
                return null;
            }
        }


        public override ServiceStatus GetStatus()
        {
            _logger.LogTrace("Start getting status");

            // After RefreshProcess an exited handle is already cleared, so the HasExited branch
            // below only catches an exit between the two checks.
            RefreshProcess();

            if (_process is not null)
            {
                try
                {
                    if (_process.HasExited)
                    {
                        _logger.LogTrace("Process has exited, returning stopped and deleting process handle");
                        return ServiceStatus.Stopped;
                    }
                    else
                    {
                        _logger.LogTrace("Process is running");
                        return ServiceStatus.Running;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unable to get process status");
                    return ServiceStatus.Unknown;
                }
            }
            else
            {
                return ServiceStatus.Stopped;
            }
        }

        public override string GetName()
        {
            _logger.LogTrace("Getting process name");

            // Refreshing here may also pick up a newly started process.
            RefreshProcess();


            if (_process is not null)
            {
                try
                {
                    return _process.ProcessName;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unable to get process name");
                    return _settings.ProcessName;
                }
            }
            return _settings.ProcessName;
        }

        protected override bool StartService()
        {
            _logger.LogDebug("Starting new service");

            // Refreshing first lets an already running process count as success without calling
            // systemctl.
            RefreshProcess();

            try
            {
                if (_process is not null)
                {
                    return true;
                }
                else
                {

                    // A systemctl exit code of 0 is not enough; the process must also show up by
                    // name afterwards.
                    if (ExecuteStart())
                    {
                        // give some extra processing time for the service to start
                        Thread.Sleep(1000);
                        // Looked up one second after systemctl returned; a service slower to spawn
                        // its process makes this start return false.
                        _process = GetProcess();


                        if (_process is null)
                        {
                            _logger.LogError("Unable to start service: " + _settings.ServiceName);
                            return false;
                        }
                        else
                        {
                            return true;
                        }

                    }
                    else
                    {
                        return false;
                    }

                }
            }
            catch (Exception ex)
            {
                // An exception, for example from launching systemctl, is logged and turned into
                // false.
                _logger.LogError(ex, "Unable to start service: " + _settings.ServiceName);
                return false;
            }

        }

        protected override bool StopService()
        {
            try
            {

                // Uses the cached handle without refreshing; a null handle counts as already
                // stopped.
                if (_process is null)
                {
                    return true;
                }
                else
                {
                    if (ExecuteStop())
                    {

                        // Sleeps the whole ServiceActionTimeout (30 seconds by default) even if
                        // the process exits sooner; CheckService calls this while holding its
                        // lock.
                        Thread.Sleep(TimeSpan.FromSeconds(_settings.ServiceActionTimeout));

                        // True when the cached process has exited; a null handle also counts as
                        // stopped.
                        return _process?.HasExited ?? true;
                    }
                    else
                    {
                        return false;
                    }

                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unable to stop service");
                return false;
            }
        }

        public override string GetServiceType()
        {
            return "Linux";
        }

        /// <summary>
        /// Keeps _process either null or pointing at a live process, so callers only need a null
        /// check.
        /// </summary>
        private void RefreshProcess()
        {
            if (_process is not null)
            {
                if (_process.HasExited)
                {
                    _process.Close();
                    _process = null;
                }
                else
                {
                    _process.Refresh();
                }
            }
            else
            {
                // try getting a handle 
                _process = GetProcess();
            }

        }

        private bool ExecuteStart()
        {
            _logger.LogDebug("Create bash shell command");
            // Only used in the failure log; the real arguments go through ArgumentList.
            var arguments = $"start {_settings.ServiceName}";
            var errorString = string.Empty;

            // ArgumentList passes each item as its own argument, so the service name is not split
            // or interpreted by a shell.
            var startInfo = new ProcessStartInfo
            {
                FileName = "systemctl",
                ArgumentList = { "start", _settings.ServiceName },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            var process = new Process
            {
                StartInfo = startInfo
            };
            // Collects stderr lines, joined without separators, for the failure log.
            process.ErrorDataReceived += (process, args) =>
            {

                if (!string.IsNullOrEmpty(args.Data))
                {
                    errorString += args.Data;
                }
            };
            _logger.LogDebug("Execute bash shell command");
            process.Start();
            // Async stderr reading must begin after Start; the parameterless WaitForExit then also
            // waits for the redirected stream to drain, so errorString is complete below.
            process.BeginErrorReadLine();

            _logger.LogDebug("Wait for bash exit");
            process.WaitForExit();

            var exitCode = process.ExitCode;
            // Exit code 0 means success; any other code returns false after logging the collected
            // error text.
            if (exitCode == 0)
            {
                _logger.LogDebug($"Shell exited with exit code: {exitCode}");
                process.Close();
                return true;
            }
            _logger.LogInformation($"Unable to run shell with arguments \"{arguments}\". Exit code: {exitCode}. Error message: {errorString}");
            process.Close();
            return false;


        }

        /// <summary>
        /// Same steps as ExecuteStart with the stop verb: same argument handling, error capture and
        /// exit-code rule.
        /// </summary>
        private bool ExecuteStop()
        {
            _logger.LogDebug("Create bash shell command");
            var arguments = $"stop {_settings.ServiceName}";
            var errorString = string.Empty;

            var startInfo = new ProcessStartInfo
            {
                FileName = "systemctl",
                ArgumentList = { "stop", _settings.ServiceName },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            var process = new Process
            {
                StartInfo = startInfo
            };
            process.ErrorDataReceived += (process, args) =>
            {

                if (!string.IsNullOrEmpty(args.Data))
                {
                    errorString += args.Data;
                }
            };
            _logger.LogDebug("Execute bash shell command");
            process.Start();
            process.BeginErrorReadLine();

            _logger.LogDebug("Wait for bash exit");
            process.WaitForExit();

            var exitCode = process.ExitCode;
            if (exitCode == 0)
            {
                _logger.LogDebug($"Shell exited with exit code: {exitCode}");
                process.Close();
                return true;
            }

            _logger.LogInformation($"Unable to run shell with arguments \"{arguments}\". Exit code: {exitCode}. Error message: {errorString}");
            process.Close();
            return false;


        }


    }
}
