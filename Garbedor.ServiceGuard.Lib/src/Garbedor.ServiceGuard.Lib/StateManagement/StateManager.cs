using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Garbedor.ServiceGuard.Lib.PipeCommunication;
using Garbedor.ServiceGuard.Lib.PipeMessage;
using Garbedor.ServiceGuard.Lib.Service;
using Garbedor.ServiceGuard.Lib.System;
using Garbedor.ServiceGuard.Lib.Update;
using Garbedor.Shared.Messaging;

namespace Garbedor.ServiceGuard.Lib.StateManagement
{
    /// <summary>
    /// StateManager provides control to the service that is controlled
    /// Manages if to update or restart service
    /// Also runs checks if service is alive 
    /// Manages linked components like update, file download and watching monitored service
    /// </summary>
    public class StateManager
    {
        /// <summary>
        /// A Pipe for IPC
        /// </summary>
        private readonly IPipe _pipe;
        /// <summary>
        /// Service that will be managed 
        /// </summary>
        private readonly IServiceControl _service;
        /// <summary>
        /// Logger
        /// </summary>
        private readonly ILogger<StateManager> _logger;
        /// <summary>
        /// State settings like timeouts
        /// </summary>
        private readonly StateSettings _settings;
        /// <summary>
        /// Downloader for update files
        /// </summary>
        private readonly IUpdateDownloader _downloader;
        /// <summary>
        /// Updater for update files
        /// </summary>
        private readonly IUpdateFiles _updater;
        /// <summary>
        /// TRUE when a reply on the load data request was received from the other end
        /// </summary>
        private readonly Lock<bool> _newRequiredLoadData = new Lock<bool>(false);
        /// <summary>
        /// Setting to load data from the other end before restarting
        /// </summary>
        private readonly Lock<bool> _requireLoadData = new Lock<bool>(false);
        /// <summary>
        /// Is monitor in console mode?
        /// </summary>
        private readonly Lock<bool> _isConsoleMode = new Lock<bool>(false);
        /// <summary>
        /// Value stored for last time manager received a alive message
        /// </summary>
        private DateTime _lastAliveDateTime = DateTime.UtcNow;
        /// <summary>
        /// Value stored for last time manager received a collector communication message
        /// </summary>
        private DateTime _lastCollectorComDateTime = DateTime.UtcNow;
        /// <summary>
        /// Action that will be used for requesting a stop from guard
        /// </summary>
        private Action? _stopAction;
        /// <summary>
        /// Task for stopping an agent that is processing
        /// </summary>
        private Task? _stopTask;
        /// <summary>
        /// Required update from the other service
        /// </summary>
        private bool _requireUpdate;
        /// <summary>
        /// We should update the other service, because we are updated (not console mode)
        /// </summary>
        private bool _updateMe;
        /// <summary>
        /// We should not download files, this means a update has already happened
        /// </summary>
        private bool _skipDownload;
        /// <summary>
        /// The update has failed
        /// </summary>
        private bool _updateFailed;
        /// <summary>
        /// Version that we need to update to
        /// </summary>
        private Version? _updateVersion;
        /// <summary>
        /// TRUE after the check alive method has determined that this service hangs
        /// </summary>
        private bool _serviceHangs;
        /// <summary>
        /// Actual state that the manager is handling
        /// </summary>
        private ControlState _stateValue;
        /// <summary>
        /// Last time we just changed the state 
        /// </summary>
        private DateTime _lastStateChange;
        /// <summary>
        /// Handler for sending messages
        /// </summary>
        private readonly PipeMessageHandler _messageHandler;
        /// <summary>
        /// Collection to hold queued messages. Used to handle messages in a instance update loop
        /// </summary>
        private readonly ConcurrentQueue<PipeMessage.PipeMessage> _queue;

        /// <summary>
        /// Actual state that the manager is handling
        /// </summary>
        public ControlState State
        {
            get => _stateValue;
            // OnStateChanged runs before the field is written so that it can compare against the
            // old value. Assigning the current state again leaves _lastStateChange alone, and so
            // leaves every timeout measured from it alone too.
            private set
            {
                OnStateChanged(value);
                _stateValue = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StateManager"/> class.
        /// </summary>
        /// <param name="pipe">The pipe.</param>
        /// <param name="service">The service.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="downloader">The downloader.</param>
        /// <param name="updater">The updater.</param>
        /// <param name="logger">The logger.</param>
        public StateManager(IPipe pipe, IServiceControl service, IOptions<StateSettings> settings, IUpdateDownloader downloader, IUpdateFiles updater, ILogger<StateManager> logger)
        {
            _pipe = pipe;
            _service = service;
            _logger = logger;
            _settings = settings.Value;
            _downloader = downloader;
            _updater = updater;
            // _logger must already be assigned here because the setter logs the change.
            State = ControlState.Starting;
            // This is set explicitly because the setter only records the time on a real change. If
            // Starting equals the field's default value, the time would otherwise stay unset.
            _lastStateChange = DateTime.UtcNow;
            _messageHandler = new PipeMessageHandler();
            _queue = new ConcurrentQueue<PipeMessage.PipeMessage>();
            // This handler runs on the pipe's receiving thread. Queued messages wait for the next
            // ExecuteSync. LoadData is also handled at once, so RequireLoadData can finish even
            // while it blocks the thread that calls ExecuteSync.
            _pipe.MessageReceivedEvent += ( sender,  args) =>
            {
                 // As pipe messages listener is running in background, it we process messages from our own thread,
                 // These messages get processed sooner
                _queue.Enqueue(args.Message);
                // Hotwire require load data in case we are already stuck during start and the main thread cannot be used
                OnLoadData(args.Message);
            };
        }

        /// <summary>
        /// Register action that will need to be called to stop the guard
        /// This way the guard can receive commands to exit after an update
        /// </summary>
        /// <param name="stopAction">The stop action.</param>
        public void RegisterStopAction(Action stopAction)
        {
            // Must be called before a Restart message arrives or Stopping is entered, because both
            // start a Task from this action.
            _stopAction = stopAction;
        }

        /// <summary>
        /// Executes a step in the state process
        /// It will check for message updates and alive checks
        /// Updates status
        /// </summary>
        public void ExecuteSync()
        {
            // Process all queued messages    
            ProcessesQueue();
            // Check alive on other service
            CheckAlive();
            // Update state
            UpdateState();
            _logger.LogTrace($"Current state is {State}");
        }

        /// <summary>
        /// Sets the console mode setting. When console mode is used, this agent will just wait and not respond to updates.
        /// </summary>
        /// <param name="consoleMode">TRUE to set console mode, FALSE to disable</param>
        public void SetConsoleMode(bool consoleMode)
        {
            _isConsoleMode.Set(consoleMode);
        }

        /// <summary>
        /// This will initiate a restart of the service. This is expected to be executed after a configuration update.
        /// </summary>
        /// <returns>TRUE if the service was able start the restart process</returns>
        public bool RestartService()
        {
            // In console mode restarts are refused. Running is the only state that enters
            // RestartMe.
            if (_isConsoleMode.Get())
            {
                _logger.LogWarning("Application is in console mode. Ignoring restart command.");
                return false;
            }

            if (State == ControlState.Running)
            {
                _logger.LogDebug("Restart service command received, starting restart");
                State = ControlState.RestartMe;
                return true;
            }
            else if (State == ControlState.UpdateStart || State == ControlState.UpdateDownloading)
            {
                // During update, the guard will restart the service after a update, 
                // so the calling party can ignore it
                _logger.LogDebug("Restart service command received, was already busy with update. Ignoring restart");
                // Both update states go on to restart the service, so the request is reported as
                // accepted without a state change. Later update states return false.
                return true;
            }
            else
            {
                _logger.LogWarning($"Not able to start restart action. Current communication state \"{State}\" is incorrect");
                return false;
            }
        }

        /// <summary>
        /// Does the new service need to load memory etc. from old service?
        /// </summary>
        /// <returns>TRUE if the service needs to load data</returns>
        public bool RequireLoadData()
        {
            if (_isConsoleMode.Get())
            {
                _logger.LogInformation("Skipping load memory data check. Application is in console mode,");
                return false;
            }

            // One start time covers both the connect wait and the first reply wait. The first
            // LoadDataTimeout interval is therefore shortened by however long connecting took.
            DateTime start = DateTime.UtcNow;
            // Wait until we are connected, but not forever
            while (!_pipe.IsConnected)
            {
                // Just to be sure, skip the sleep on loops
                if (_pipe.IsConnected)
                {
                    break;
                }

                if ((DateTime.UtcNow - start).TotalSeconds > _settings.LoadDataConnectTimeout)
                {
                    _logger.LogWarning("No pipe connection was available, assume fresh restart");
                    return false;
                }
                else
                {
                    Thread.Sleep(100);
                }
            }
            
            // Send a alive signals
            _pipe.SendMessage(_messageHandler.CreateAliveMessageString());
            
            // The Alive sent above lets the other end move from RestartServiceWaitAlive to
            // RestartServiceWaitData. That is the only state in which it answers a load-data
            // request with true. The flag is cleared before the request so that an answer left
            // over from an earlier call is not taken as this reply.
            _newRequiredLoadData.Set(false);
            if (_pipe.SendMessage(_messageHandler.CreateRequireLoadDataMessageString()))
            {
                // Create counter to count number of times it did send a request for data
                int msgCounter = 0;
                // Wait for a maximum number of attempts
                while (!_newRequiredLoadData.Get())
                {
                    // Handle lost connection
                    if (!_pipe.IsConnected)
                    {
                        _logger.LogWarning("Pipe unexpectedly disconnected, continuing with false for LoadData");
                        return false;
                    }

                    // Only wait for a load data message for a maximum number of seconds
                    if ((DateTime.UtcNow - start).TotalSeconds > _settings.LoadDataTimeout)
                    {
                        // The request is resent every LoadDataTimeout seconds and the timer
                        // restarts. Example with LoadDataTimeout 10: resends go out at about 10,
                        // 20, 30 and 40 seconds. The fourth makes msgCounter 4, so the method
                        // gives up at about 40 seconds without waiting for that last request.
                        if (!_pipe.SendMessage(_messageHandler.CreateRequireLoadDataMessageString()))
                        {
                            // short wait before assuming connection is lost
                            _logger.LogWarning("Unable to sent new request RequireLoadData");
                            return false;
                        }
                        else
                        {
                            _logger.LogDebug("Sent extra request for data");
                            msgCounter++;
                            // reset start date time 
                            start = DateTime.UtcNow;
                        }
                    }

                    // Handle max amount of attempts
                    if (msgCounter > 3)
                    {
                        _logger.LogWarning("No reply received from other pipe end for LoadData, continuing with assumption that answer is false");
                        return false;
                    }

                    // Use sleep to ease up on CPU
                    Thread.Sleep(100);
                }

                // Both handlers set _requireLoadData before _newRequiredLoadData, so the value
                // read here belongs to the reply that was received.
                return _requireLoadData.Get();
            }
            else
            {
                _logger.LogWarning("Unable to sent request RequireLoadData");
                return false;
            }
        }

        /// <summary>
        /// Handles the actions needed to update the current state.
        /// Will use the current state to determine the action that is required and will set a new state after completion
        /// </summary>
        private void UpdateState()
        {
            // Runs once per ExecuteSync, and each case moves at most one state. Timeouts compare
            // against _lastStateChange, the moment the current state was entered.
            switch (State)
            {
                case ControlState.Starting:
                    // A hang leads to a restart only while the pipe and the service are not both
                    // up. Once both hold, Running takes over.
                    if (_pipe.IsConnected && _service.IsRunning)
                    {
                        State = ControlState.Running;
                    }
                    else if (_serviceHangs && _settings.DoAliveCheck)
                    {
                        State = ControlState.RestartService;
                    }

                    break;
                // First request a restart
                case ControlState.Running:
                    // A lost connection or a stopped service takes precedence over a pending
                    // update or a hang. With _skipDownload the files are already in place, so the
                    // update goes straight to the restart.
                    if (!_pipe.IsConnected || !_service.IsRunning)
                    {
                        // connection is lost completely
                        State = ControlState.Starting;
                    }
                    else if (_requireUpdate)
                    {
                        State = _skipDownload ? ControlState.RestartService : ControlState.UpdateStart;
                    }
                    else if (_serviceHangs && _settings.DoAliveCheck)
                    {
                        State = ControlState.RestartService;
                    }
                    
                    break;
                // Send a restart msg
                case ControlState.RestartService:
                    // Stop service if it was hanging before continuing, to be sure
                    if (_serviceHangs && _settings.DoAliveCheck)
                    {
                        // Stop service
                        _service.RequestStop();
                        // A hung service cannot confirm a restart message, so it is stopped
                        // directly and the confirm step is skipped.
                        State = ControlState.RestartServiceWaitStopped;
                    }
                    else if (_pipe.SendMessage(_messageHandler.CreateRestartMessageString()))
                    {
                        // If the send fails the state stays as it is and the send is retried on
                        // the next step.
                        State = ControlState.RestartServiceWaitConfirm;
                    }

                    break;
                // Wait for restart confirmation
                case ControlState.RestartServiceWaitConfirm:
                    // Handle confirm time out
                    if ((DateTime.UtcNow - _lastStateChange).TotalSeconds > _settings.Timeout)
                    {
                        // The timer started when RestartServiceWaitConfirm was entered. A
                        // Restarting message moves on to RestartServiceWaitStopped instead.
                        _logger.LogError("No restarting confirmation received, stopping procedure");
                        State = ControlState.Running;
                    }
                    else if (!_service.IsRunning)
                    {
                        _logger.LogWarning("Service shutdown, without confirming");
                        // With a pending update the files are installed first; otherwise only the
                        // restart is awaited.
                        State = _requireUpdate ? ControlState.UpdateFiles : ControlState.RestartServiceWaitAlive;
                    }

                    break;

                case ControlState.RestartServiceWaitStopped:
                    // No alive tracking after restart confirmation
                    if (!_service.IsRunning)
                    {
                        // The stopped check comes before the timeout, so a service that stops
                        // right at the deadline still proceeds.
                        State = _requireUpdate ? ControlState.UpdateFiles : ControlState.RestartServiceWaitAlive;
                    }
                    // Handle confirm time out
                    else if ((DateTime.UtcNow - _lastStateChange).TotalSeconds > _settings.Timeout)
                    {
                        _logger.LogError("Service did not shutdown, stopping procedure");
                        State = ControlState.Running;
                    }

                    break;

                // Wait for service start
                case ControlState.RestartServiceWaitAlive:
                    // Check if we need to retry a restart after an install
                    if (_service.LastStartFailed
                        && _service.StartAttempts > _settings.UpdateAttempts
                        && _requireUpdate)
                    {
                        // Unable to start service after configured number of attempts, rollback
                        _updater.SetErrorFailedStart($"Unable to start service after {_service.StartAttempts} attempts");
                        // Rollback applies only to an update, and only once StartAttempts exceeds
                        // UpdateAttempts after a failed start.
                        State = ControlState.UpdateRestore;
                    }
                    else if ((DateTime.UtcNow - _lastStateChange).TotalSeconds > _settings.WaitRestart)
                    {
                        // Skip autorestart after settings.WaitRestart seconds, try restarting manually if failure
                        State = ControlState.RestartServiceManually;
                    }
                    else if ((DateTime.UtcNow - _lastStateChange).TotalSeconds > _settings.Timeout)
                    {
                        // WaitRestart is tested before Timeout, and a manual restart comes back
                        // here with a fresh timer. Example: WaitRestart 30 and Timeout 60 give a
                        // start request about every 30 seconds, and this branch is never reached.
                        // It ends the wait only when WaitRestart is above Timeout.
                        _logger.LogError("Waiting for other service to start timed out");
                        // UpdateFiles switched auto restart off. It is switched back on here
                        // whether or not the update goes on to restore.
                        _service.SetAutoRestart(true);
                        State = _requireUpdate ? ControlState.UpdateRestore : ControlState.Running;
                    }

                    break;

                case ControlState.RestartServiceManually:
                    // Always returns to RestartServiceWaitAlive, which restarts its timer. A start
                    // is requested only while the service is stopped.
                    if (!_service.IsRunning)
                    {
                        // Not running, use a new start request to start again
                        _service.RequestStart();
                    }

                    State = ControlState.RestartServiceWaitAlive;
                    break;

                // Wait for service data request
                case ControlState.RestartServiceWaitData:
                    // Handle alive time out
                    if ((DateTime.UtcNow - _lastStateChange).TotalSeconds > _settings.Timeout)
                    {
                        // Reached when no RequireLoadData message arrives in time. A pending or
                        // failed update still needs cleanup.
                        _logger.LogError("Waiting for other service to request data timed out after alive");
                        State = (_requireUpdate || _updateFailed) ? ControlState.UpdateCleanUp : ControlState.Running;
                    }
                    else if (_settings.IsAgent)
                    {
                        // Only the agent will handle cleanup, the guard has already done this
                        if (_requireUpdate && _updateFailed)
                        {
                            // Only the agent acts in this state. The guard leaves it either when
                            // ProcessesQueue answers a RequireLoadData message or through the
                            // timeout above.
                            State = ControlState.UpdateCleanUp;
                        }
                        else if (_requireUpdate)
                        {
                            // Send update complete with no further data wanted
                            if (_pipe.SendMessage(_messageHandler.CreateLoadDataMessageString(false, _updateVersion!)))
                            {
                                // _updateVersion is set whenever _requireUpdate is, by the Update
                                // and UpdateMe messages. A failed send keeps the state and
                                // retries.
                                State = ControlState.UpdateCleanUp;
                            }
                        }
                        else
                        {
                            //When no update just continue operation, because it is a restart and nothing is required
                            State = ControlState.Running;
                        }
                    }

                    break;
                
                // When console mode goes to restart it, restartme will be send
                case ControlState.RestartMe:
                    // Send a restart msg
                    if (_pipe.SendMessage(_messageHandler.CreateRestartMeMessageString()))
                    {
                        // The other end answers with Restart, which ProcessesQueue accepts while
                        // in WaitRestart.
                        State = ControlState.WaitRestart;
                    }

                    break;
                
                // Wait for restart of guard/agent
                case ControlState.WaitRestart:
                    // Handle confirm time out
                    if ((DateTime.UtcNow - _lastStateChange).TotalSeconds > _settings.Timeout)
                    {
                        _logger.LogError("No response received on restart me command, skip restarting for next time");
                        // A Restart that arrives after this is still accepted from Running.
                        State = ControlState.Running;
                    }

                    break;
                
                // Wait for agent to shutdown, before going for a restart
                case ControlState.Stopping:
                    // Check if we need to retry, when the task is faulted
                    if (_stopTask == null || _stopTask.IsCanceled || _stopTask.IsFaulted)
                    {
                        // Nothing in this class leaves Stopping. The stop task is restarted only
                        // when it is missing, cancelled or faulted, never while it runs or after
                        // it succeeds.
                        _logger.LogCritical(_stopTask?.Exception, "Failed to stop agent. Retrying");
                        _stopTask = new Task(_stopAction!);
                        _stopTask.Start();
                    }
                    break;
                
                // Indicate that we will wait for an update download
                case ControlState.UpdateStart:
                    // Start to download the files
                    _downloader.DownloadFiles();
                    // DownloadFiles is called once, and progress is then polled in
                    // UpdateDownloading.
                    State = ControlState.UpdateDownloading;
                    break;
                // Handle working for an update from stash
                case ControlState.UpdateDownloading:
                    // Wait for download to finish
                    if (!_downloader.Busy)
                    {
                        // Each failure clears _requireUpdate and _updateMe, reports the failure to
                        // the other end and returns to Running, so no restart happens.
                        if (_downloader.Error)
                        {
                            // Did not download, stop update
                            _requireUpdate = false;
                            _updateMe = false;
                            _pipe.SendMessage(_messageHandler.CreateUpdateFailedMessageString(_downloader.ErrorMessage, _downloader.ErrorType));
                            State = ControlState.Running;
                        }
                        else if (!_downloader.Done)
                        {
                            // Unknown download error, stop update
                            _requireUpdate = false;
                            _updateMe = false;
                            _pipe.SendMessage(_messageHandler.CreateUpdateFailedMessageString(_downloader.ErrorMessage, AgentUpdateResult.AU_ERROR_DOWNLOAD_FAILED));
                            State = ControlState.Running;
                        }
                        else if (!_downloader.CheckDownloads())
                        {
                            // Downloads file is in error
                            _requireUpdate = false;
                            _updateMe = false;
                            _pipe.SendMessage(_messageHandler.CreateUpdateFailedMessageString(_downloader.ErrorMessage, _downloader.ErrorType));
                            State = ControlState.Running;
                        }
                        else if (_updateMe)
                        {
                            // Send update message, for confirmation
                            if (_pipe.SendMessage(_messageHandler.CreateUpdateMeMessageString(null, _updateVersion!, false)))
                            {
                                // No need for actions after sending, it will check for Alive messages
                                _requireUpdate = false;
                                // These flags are cleared only after UpdateMe was sent; a failed
                                // send keeps the state and retries on the next step. On this path
                                // this side restarts nothing itself.
                                _updateMe = false;
                                State = ControlState.Running;
                            }
                        }
                        else
                        {
                            // No service update, just update the service
                            State = ControlState.RestartService;
                        }
                    }
                    else if ((DateTime.UtcNow - _lastStateChange).TotalSeconds > _settings.DownloadTimeout)
                    {
                        // Stop downloading
                        _downloader.StopDownload();
                        // DownloadTimeout counts from entering UpdateDownloading, because the
                        // state is not reassigned while the downloader is busy.
                        _logger.LogError($"Downloading files for version {_updateVersion} timed out");
                        _requireUpdate = false;
                        _updateMe = false;
                        _pipe.SendMessage(_messageHandler.CreateUpdateFailedMessageString(_downloader.ErrorMessage, _downloader.ErrorType));
                        State = ControlState.Running;
                    }

                    break;
                case ControlState.UpdateFiles:
                    // Prevent any services restart after a install, because the whole teardown is started here
                    _service.SetAutoRestart(false);
                    
                    // From here auto restart stays off until UpdateCleanUp or the
                    // RestartServiceWaitAlive timeout, so only this state machine starts the
                    // service. A failed install goes to rollback.
                    State = _updater.Update() ? ControlState.RestartServiceWaitAlive : ControlState.UpdateRestore;
                    break;

                /*
                 * Failure handling section 
                 */
                case ControlState.UpdateRestore:
                    // A failed restore keeps this state and retries on every step, with auto
                    // restart still off. After a successful restore, _updateFailed makes the later
                    // cleanup report the failure.
                    if (_updater.Restore())
                    {
                        _requireUpdate = false;
                        _updateFailed = true;
                        State = ControlState.RestartServiceWaitAlive;
                    }
                    else
                    {
                        _logger.LogError("Restore after update failed. Trying again.");
                    }
                    break;
                
                case ControlState.UpdateCleanUp:
                    _service.SetAutoRestart(true);
                    _updater.CleanUp();
                    _requireUpdate = false;
                    
                    if (_updateFailed)
                    {
                        // The flag is cleared after reporting, so each failure is sent only once.
                        _pipe.SendMessage(_messageHandler.CreateUpdateFailedMessageString(_updater.ErrorMessage, _updater.ErrorType));
                        _updateFailed = false;
                    }
                    
                    State = ControlState.Running;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// This process all queued messages as the just update it.
        /// </summary>
        private void ProcessesQueue()
        {
            // Drains everything queued so far, including messages added while draining, before the
            // alive check and the state update run.
            while (_queue.TryDequeue(out var message))
            {
                switch (message.Type)
                {
                    case PipeMessage.PipeMessage.MessageType.Alive:
                        // Just set alive timestamp
                        _lastAliveDateTime = DateTime.UtcNow;
                        // Moves on to waiting for data only if the service is also running.
                        // Otherwise the timeouts of RestartServiceWaitAlive still apply.
                        if (State == ControlState.RestartServiceWaitAlive
                            || State == ControlState.RestartServiceManually)
                        {
                            // When waiting for alive does an service, we just need a connection to get data
                            if (_service.IsRunning)
                            {
                                // Wait for other service to request data, first we need to wait for a connection
                                State = ControlState.RestartServiceWaitData;
                            }
                        }

                        break;
                    case PipeMessage.PipeMessage.MessageType.Restart:
                        // Add restart message to start the service
                        if (_isConsoleMode.Get())
                        {
                            _logger.LogInformation("Application is in console mode. Ignoring restart command");
                        }
                        else if (State == ControlState.WaitRestart || State == ControlState.Running || State == ControlState.Starting)
                        {
                            // confirm restart message
                            if (_pipe.SendMessage(_messageHandler.CreateRestartingMessageString()))
                            {
                                // The Restarting confirmation is sent before stopping, so the
                                // other end can leave RestartServiceWaitConfirm. A failed send
                                // falls back to Running, even from Starting.
                                _stopTask = new Task(_stopAction!);
                                _stopTask.Start();
                                State = ControlState.Stopping;
                            }
                            else
                            {
                                State = ControlState.Running;
                            }
                        }

                        break;
                    case PipeMessage.PipeMessage.MessageType.RestartMe:
                        // Guard has sent a restart
                        if (State == ControlState.Running)
                        {
                            // Ignored in every other state, including during an update.
                            State = ControlState.RestartService;
                        }

                        break;
                    case PipeMessage.PipeMessage.MessageType.Restarting:
                        // Other service has confirmed that it will restart service
                        if (State == ControlState.RestartServiceWaitConfirm)
                        {
                            State = ControlState.RestartServiceWaitStopped;
                        }

                        break;
                    case PipeMessage.PipeMessage.MessageType.RequireLoadData:
                        // Other service has send a require data request
                        if (State == ControlState.RestartServiceWaitData)
                        {
                            var version = _requireUpdate ? _updateVersion : null;
                            // Reply with load data request
                            if (_pipe.SendMessage(_messageHandler.CreateLoadDataMessageString(true, version)))
                            {
                                // Cleanup follows a pending or failed update. A failed send keeps
                                // RestartServiceWaitData, waiting for a later request or the
                                // timeout.
                                State = (_requireUpdate || _updateFailed) ? ControlState.UpdateCleanUp : ControlState.Running;
                                _logger.LogInformation("Sent LoadData message with value true");
                            }
                            else
                            {
                                _logger.LogWarning("Did receive RequireLoadData message, but was unable to reply");
                            }
                        }
                        else
                        {
                            // Send reply with false 
                            _pipe.SendMessage(_messageHandler.CreateLoadDataMessageString(false, null));
                            // Every other state answers false at once, so the asking side does not
                            // wait through its resend attempts.
                            _logger.LogInformation("Sent LoadData message with value false");
                        }

                        break;
                    case PipeMessage.PipeMessage.MessageType.LoadData:
                        // Check if a new message was received
                        if (!_newRequiredLoadData.Get())
                        {
                            // Determine reply
                            PipeMessageDataLoadData loadData = Newtonsoft.Json.JsonConvert.DeserializeObject<PipeMessageDataLoadData>(message.Data)!;
                            // The first reply after RequireLoadData cleared the flag wins.
                            // OnLoadData usually handles it first on the receiving thread, and
                            // only that path acts on CheckUpdate.
                            _requireLoadData.Set(loadData.RequireLoad);
                            _logger.LogInformation($"Required load data message with load data setting {_requireLoadData}");
                            // Signals for mainloop that we have a valid answer
                            // This is the critical path for exitting procedure, the _requireLoadData is still unsure 
                            _newRequiredLoadData.Set(true);
                        }
                        break;
                    case PipeMessage.PipeMessage.MessageType.Update:
                        // Update is from upstream in controlpanel, update server guard and agent
                        _requireUpdate = true;
                        // _updateMe makes UpdateDownloading forward the files with UpdateMe
                        // instead of restarting here. Guard archives are used.
                        _updateMe = true;
                        _skipDownload = false;
                        
                        PipeMessageDataUpdate updateMsg = Newtonsoft.Json.JsonConvert.DeserializeObject<PipeMessageDataUpdate>(message.Data)!;
                        _updateVersion = updateMsg.Version;
                        _downloader.SetDownloadData(updateMsg.Archives, UpdateType.ServiceGuard);
                        _updater.SetUpdateData(UpdateType.ServiceGuard);
                        break;
                    case PipeMessage.PipeMessage.MessageType.UpdateMe:
                        // Update me is actual package update for the update server or agent
                        _requireUpdate = true;
                        // Never send a updateme message back when the service update is request, because only the guard requests this, not the agent
                        _updateMe = false;

                        PipeMessageDataUpdateMe requireUpdate = Newtonsoft.Json.JsonConvert.DeserializeObject<PipeMessageDataUpdateMe>(message.Data)!;
                        _updateVersion = requireUpdate.Version;
                        
                        // console, only update guard
                        if (requireUpdate.IsConsole)
                        {
                            // _skipDownload sends Running straight to RestartService without
                            // UpdateStart. The archives are still recorded.
                            _skipDownload = true;
                            // When updating console, get files based on guard setting as the console mode is not installed
                            if (_settings.IsAgent)
                            {
                                // On an agent update guard archives first!
                                _downloader.SetDownloadData(requireUpdate.Archives, UpdateType.ServiceGuard);
                                _updater.SetUpdateData(UpdateType.ServiceGuard);
                            }
                            else
                            {
                                // When updating the Guard in console mode, we need to use the Services requireupdate setting
                                _downloader.SetDownloadData(requireUpdate.Archives, UpdateType.Service);
                                _updater.SetUpdateData(UpdateType.Service);
                            }
                        }
                        else if (requireUpdate.RequireDownload)
                        {
                            // Download packages from server into the temp folder and update
                            _downloader.SetDownloadData(requireUpdate.Archives, UpdateType.Service);
                            _updater.SetUpdateData(UpdateType.Service);
                            _skipDownload = false;
                        }
                        else
                        {
                            _downloader.SetDownloadData(requireUpdate.Archives, UpdateType.ServiceGuard);
                            _updater.SetUpdateData(UpdateType.ServiceGuard);
                            // Skip package upgrade, only update from temp
                            _skipDownload = true;
                        }
                        break;
                    case PipeMessage.PipeMessage.MessageType.UpdateResult:
                        // Forward to upstream in Guard instance
                        if (_settings.IsAgent)
                        {
                            // skip any update title setting updates
                            break;
                        }

                        var updateResult = Newtonsoft.Json.JsonConvert.DeserializeObject<PipeMessageDataUpdateResult>(message.Data)!;
                        // Every result, success or not, is forwarded upstream with the same
                        // message builder. AU_OK also refreshes the registered application info.
                        _pipe.SendMessage(_messageHandler.CreateUpdateFailedMessageString(updateResult!.ErrorMessage, updateResult.ErrorType));
                        
                        // Make sure the control panel sets it title to the correct version
                        if (updateResult.ErrorType == AgentUpdateResult.AU_OK)
                        {
                            RegistryHelper.CheckAppInfo("Garbedor Service Guard");
                        }
                        
                        break;
                    case PipeMessage.PipeMessage.MessageType.CollectorCom:
                        // Setting on when last contact was
                        _lastCollectorComDateTime = DateTime.UtcNow;
                        break;
                }
            }
        }

        /// <summary>
        /// Checks if the service is running. This is the service that is controlled by this statemanager.
        /// When running it checks for the alive signals.
        /// When no signals are received, it will pass this information to the statemanager.
        /// </summary>
        private void CheckAlive()
        {
            // Skip when not enabled or not active
            if (!_settings.DoAliveCheck || _isConsoleMode.Get() || !_service.IsRunning || _settings.IsAgent)
            {
                // Timestamps are reset while checking is off. Turning checking on, or the service
                // starting, therefore does not count the idle time as a hang.
                _lastAliveDateTime = DateTime.UtcNow;
                _lastCollectorComDateTime = DateTime.UtcNow;
                _serviceHangs = false;
                return;
            }

            // Check if agent has not responded for a maximum time
            var aliveDifference = DateTime.UtcNow - _lastAliveDateTime;
            // Alive is checked before collector communication. Either one going silent past its
            // timeout marks a hang, which UpdateState acts on in Starting or Running.
            if (aliveDifference.TotalSeconds > _settings.AliveTimeout)
            {
                _logger.LogWarning($"Did not receive alive message from other service for {aliveDifference.TotalSeconds} seconds. " +
                                  $"Restarting monitored service.");
                // Set it to hang and requires restart
                _serviceHangs = true;
                return;
            }

            // Check if agent has not responded for a maximum time
            var collectorComDifference = DateTime.UtcNow - _lastCollectorComDateTime;
            if (collectorComDifference.TotalSeconds > _settings.CollectorComTimeout)
            {
                _logger.LogWarning($"Did not receive collector communication message from other service for {collectorComDifference.TotalSeconds} seconds. " +
                                  $"Restarting monitored service.");
                // Set it to hang and requires restart
                _serviceHangs = true;
                return;
            }
            
            // Agent is alive
            _serviceHangs = false;
        }
        
        /// <summary>
        /// OnLoadData process hotwired for starting procedure
        /// </summary>
        /// <param name="message"></param>
        private void OnLoadData(PipeMessage.PipeMessage message)
        {
            // Called on the pipe thread for every message. Only a LoadData message that arrives
            // while no reply is held is handled.
            if (!_newRequiredLoadData.Get() && message.Type == PipeMessage.PipeMessage.MessageType.LoadData)
            {
                PipeMessageDataLoadData loadData = Newtonsoft.Json.JsonConvert.DeserializeObject<PipeMessageDataLoadData>(message.Data)!;
                _requireLoadData.Set(loadData.RequireLoad);
                _logger.LogInformation($"Required load data message with load data setting {_requireLoadData.Get()}");
                // Signals for mainloop that we have a valid answer
                // This is the critical path for exitting procedure, the _requireLoadData is still unsure 
                _newRequiredLoadData.Set(true);
                // Check server has send a update, that for some reason was not followed up by the service receiving it
                if (loadData.CheckUpdate)
                {
                    // Only this path handles CheckUpdate. The queued copy of the same message is
                    // then skipped because the flag is already set.
                    CheckUpdateVersion(loadData.Version!);
                }
            }
        }
        
        /// <summary>
        /// OnStateChanged process calling function by 'State' variable
        /// </summary>
        /// <param name="state">variable of type ControlState contains state representation</param>
        private void OnStateChanged(ControlState state)
        {
            // Check if changed
            if (_stateValue != state)
            {
                _logger.LogInformation($"State changed from {_stateValue} to {state}");
                _lastStateChange = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Check update version and report back update status to server
        /// </summary>
        /// <param name="newVersion"></param>
        private void CheckUpdateVersion(Version newVersion)
        {
            // Check if update was successful and report back
            Assembly? asm = Assembly.GetEntryAssembly();
            // With no entry assembly the current version is null, so a non-null expected version
            // is reported as a failure.
            Version? currVersion = asm != null ? VersionInfo.GetVersion(asm) : null;
            // Version's operators compare by value. Success is also sent through
            // CreateUpdateFailedMessageString, carrying AU_OK.
            if (currVersion != newVersion)
            {
                // Update failed
                _pipe.SendMessage(_messageHandler.CreateUpdateFailedMessageString(
                    $"Updated failed, expected version {newVersion}, but got {currVersion}", AgentUpdateResult.AU_ERROR_UNEXPECTED));
            }
            else
            {
                // Passed
                _pipe.SendMessage(_messageHandler.CreateUpdateFailedMessageString("Update succeeded", AgentUpdateResult.AU_OK));
            }
        }
    }
}
