/*
 * Polls a managed service and decides whether to start or stop it, leaving the platform work to
 * subclasses through GetStatus, GetName, StartService and StopService. CheckService is where
 * decisions are made: a Stopped service is started once it has gone longer than ServiceTimeout
 * seconds without being seen Running, and start or stop requests flagged by RequestStart and
 * RequestStop are carried out on a later call. Those flags are shared between callers and guarded
 * by lockObject. Separately, a pipe subscription made in the constructor records the version
 * reported in Alive messages.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Threading;
using Garbedor.ServiceGuard.Lib.PipeCommunication;
using Garbedor.ServiceGuard.Lib.PipeMessage;
using Newtonsoft.Json;

namespace Garbedor.ServiceGuard.Lib.Service
{
    public abstract class ServiceControl : IServiceControl
    {

        /// <summary>
        /// Status vocabulary the subclasses map platform states onto; CheckService acts only on
        /// Stopped and Running, so Starting and Unknown cause no action.
        /// </summary>
        public enum ServiceStatus
        {
            Unknown = 0,
            Running = 1,
            Stopped = 2,
            Starting = 3
        }

        protected readonly ILogger<ServiceControl> _logger;
        protected readonly ServiceControlSettings _settings;
        protected readonly IPipe _pipe;

        public Version ServiceVersion { get; private set; }
        public string ServiceProductVersion { get; private set; }
        /// <summary>
        /// LastStartFailed and StartAttempts are set by failed starts in CheckService and cleared
        /// once the service is seen Running.
        /// </summary>
        public bool LastStartFailed { get; private set; }
        public int StartAttempts { get; private set; }

        /// <summary>
        /// Set at construction, on each Running check and after each auto-restart attempt; local
        /// time, compared only against DateTime.Now.
        /// </summary>
        public DateTime LastSeen => _lastTimeRunning;

        private DateTime _lastTimeRunning;
        /// <summary>
        /// The pending-request flags are set under lockObject by RequestStart/RequestStop and
        /// cleared under it by CheckService.
        /// </summary>
        private bool _startRequested = false;

        private object lockObject = new();

        private bool _stopRequested = false;

        private PipeMessageHandler _messageHandler;

        protected ServiceControl(IOptions<ServiceControlSettings> settings, IPipe pipe, ILogger<ServiceControl> logger)
        {
            _logger = logger;
            _settings = settings.Value;
            _pipe = pipe;

            // Starting the clock here means a service found Stopped is not auto-started until
            // ServiceTimeout seconds after construction (30 by default).
            _lastTimeRunning = DateTime.Now;
            _messageHandler = new PipeMessageHandler();

            // Version tracking runs on pipe events, independently of CheckService polling.
            _pipe.MessageReceivedEvent += CheckVersion;
            ServiceVersion = new Version(0, 0, 0, 0);

        }

        /// <summary>
        /// Checks service.
        /// </summary>
        public void CheckService()
        {
            _logger.LogDebug("Checking service");
            // Status is read once here and the branch is chosen from this snapshot.
            ServiceStatus status = GetStatus();

            if (status is ServiceStatus.Stopped)
            {
                // check if sgw has been dead to long
                // this happens when a service hangs
                var secondsSinceLastSignal = DateTime.Now - _lastTimeRunning;
                // Example: with ServiceTimeout 30, a service last seen Running 31 seconds ago
                // passes this test; at 20 seconds it falls through to the start-request check.
                if (secondsSinceLastSignal.TotalSeconds > _settings.ServiceTimeout)
                {
                    if (_settings.AutoRestart)
                    {
                        if (StartService())
                        {
                            _logger.LogInformation("Started service " + GetName());
                        }
                        else
                        {
                            LastStartFailed = true;
                            StartAttempts++;
                            _logger.LogInformation("Unable to start service " + GetName());
                        }

                        // Resetting the clock after every attempt, successful or not, spaces
                        // automatic retries at least ServiceTimeout seconds apart.
                        _lastTimeRunning = DateTime.Now;
                    }
                    else
                    {
                        _logger.LogDebug($"No action required. Auto-restart not enabled in settings {Environment.NewLine}"
                            + $"\t It has been {(int)(DateTime.Now - _lastTimeRunning).TotalSeconds} seconds since last running time signal");
                    }
                    // The timed-out path continues to request handling only when auto-restart is
                    // off and a start was requested; with auto-restart on, a pending request is
                    // handled on a later call, once the reset clock is within the timeout.
                    if (_settings.AutoRestart || !_startRequested)
                    {
                        return;
                    }
                }

                // check if start request was asked
                lock (lockObject)
                {
                    // A pending start is cleared whether or not StartService succeeds; a failure
                    // is recorded in LastStartFailed and StartAttempts.
                    if (_startRequested)
                    {
                        if (!StartService())
                        {
                            LastStartFailed = true;
                            StartAttempts++;
                        }

                        _startRequested = false;
                        _logger.LogInformation("A start request was received and processed");
                        return;
                    }
                }

                // Reached when Stopped, within the timeout, and no start is pending.
                _logger.LogDebug($"No action required. Timeout time of {_settings.ServiceTimeout} not exceeded. {Environment.NewLine}"
                           + $"\t It has been {(int)(DateTime.Now - _lastTimeRunning).TotalSeconds} seconds since last running time signal");

            }
            else if (status is ServiceStatus.Running)
            {
                // Seeing the service Running clears the failure state and restarts the timeout
                // clock.
                LastStartFailed = false;
                StartAttempts = 0;
                _lastTimeRunning = DateTime.Now;
                _logger.LogDebug("Service " + GetName() + " is running");

                lock (lockObject)
                {
                    // StopService runs while the lock is held, so RequestStart and RequestStop
                    // callers wait until it returns; its result is not checked and the flag is
                    // cleared either way.
                    if (_stopRequested)
                    {
                        StopService();
                        _stopRequested = false;
                        _logger.LogInformation("A stop request was received and processed");
                    }
                }
            }
        }

        /// <summary>
        /// True for Running and Starting; each access queries GetStatus up to twice, so the
        /// platform state is read every time.
        /// </summary>
        public bool IsRunning => GetStatus() is not ServiceStatus.Stopped && GetStatus() is not ServiceStatus.Unknown;

        /// <summary>
        /// Changes the settings object this instance holds, so the next CheckService call uses the
        /// new value.
        /// </summary>
        public void SetAutoRestart(bool autoRestart)
        {
            if (_settings is not null)
            {
                _settings.AutoRestart = autoRestart;
            }
        }

        /// <summary>
        /// Sets the flag only when the service is not running; a request made while it runs is
        /// dropped rather than queued.
        /// </summary>
        public void RequestStart()
        {
            lock (lockObject)
            {
                if (!IsRunning)
                {
                    _startRequested = true;
                }
            }
        }



        /// <summary>
        /// Mirror of RequestStart: a stop is queued only if the service currently counts as
        /// running.
        /// </summary>
        public void RequestStop()
        {
            lock (lockObject)
            {
                if (IsRunning)
                {
                    _stopRequested = true;
                }
            }
        }

        /// <summary>
        /// StartService and StopService return true on success; CheckService records a false from
        /// StartService as a failed attempt.
        /// </summary>
        public abstract ServiceStatus GetStatus();

        public abstract string GetName();

        protected abstract bool StartService();

        protected abstract bool StopService();

        public abstract string GetServiceType();

        public virtual void Exit()
        {

        }

        /// <summary>
        /// Pipe event handler that ignores every message type except Alive.
        /// </summary>
        private void CheckVersion (object? sender, MessageReceivedEventArgs e)
        {
            if (e.Message.Type is PipeMessage.PipeMessage.MessageType.Alive)
            {

                PipeMessageDataAlive message = JsonConvert.DeserializeObject<PipeMessageDataAlive>(e.Message.Data);

                if (message is not null)
                {
                    if (message.Version != ServiceVersion && message.Version >= new Version(1, 0))
                    {
                        ServiceVersion = message.Version;
                    }
                }

                // Unlike ServiceVersion, the product version is overwritten on every Alive
                // message, with null when the payload deserializes to null.
                ServiceProductVersion = message?.ProductVersion;
            }
        }
    }
}
