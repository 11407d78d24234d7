/*
 * Drives the agent's exchange with the collector service. Each ExecuteSync call first processes a
 * dropped user settings file, which registers the agent. It then communicates when the queue asks
 * for immediate contact, or when the stopwatch passes the interval the server last requested.
 * ExecuteCommunication loads credentials, bundles queued message parts into a Request, sends it
 * through CollectorClient, calibrates service time, schedules the next call and applies the parts
 * the server returns; a failure raises the error count and backs off. Start, Stop, the pipe
 * handler and console commands only flip shared flags or fill the queue, and this loop reads them.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Diagnostics;
using Garbedor.Infra.Agent.Lib;
using Garbedor.Infra.Agent.Lib.Security.Credential;
using Garbedor.Infra.Agent.Queue;
using Garbedor.Infra.Agent.Sensor;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.Infra.SensorHelper;
using Garbedor.ServiceGuard.Lib;
using Garbedor.ServiceGuard.ConsoleCommands;
using Garbedor.Shared.Messaging;
using Garbedor.ServiceGuard.Lib.PipeCommunication;
using Garbedor.ServiceGuard.Lib.PipeMessage;
using Garbedor.ServiceGuard.Lib.Service;
using Garbedor.ServiceGuard.Lib.StateManagement;
using Garbedor.ServiceGuard.Lib.System;
using Newtonsoft.Json;

namespace Garbedor.Infra.Agent.Collector;

public interface ICollectorHandler
{
    public bool Start();
    public Task<bool> Stop(bool isRestart);
    public Task ExecuteSync();
    public Task ClearBacklog();
    public CollectorSettings GetSettings();
    public bool IsRunning();
    public void SetInvalidateAccountFlag(bool flag);
    public void ResetErrorCount();
    public void Initialize();
}

public class CollectorHandler : ICollectorHandler
{
    private readonly ILogger<CollectorHandler> _logger;
    private readonly CollectorSettings _settings;
    private readonly SensorWorkers _sensors;
    private readonly MessagePartQueue _messagePartQueue;
    private readonly AgentCredentials _agentCredentials;
    private readonly CredentialStore _credentials;
    private readonly AgentServiceTime _serviceTime;
    private readonly VersionInfo _versionInfo;
    private readonly StateManager _state;
    private readonly IPipe _pipe;
    private readonly IServiceControl _service;
    /// <summary>
    /// Timer-driven communication happens only while this is set; an immediate-communication
    /// request from the queue bypasses it.
    /// </summary>
    private readonly Lock<bool> _isRunning = new(false);
    /// <summary>
    /// Set after a re-registration and consumed by the next LoadCredentialsIfNeeded, which resets
    /// credentials before reloading them.
    /// </summary>
    private readonly Lock<bool> _invalidateAccountFlag = new(false);
    /// <summary>
    /// Together with _nextRequestTimeSpan this forms the schedule: communication is due once
    /// Elapsed exceeds the timespan. Initially both are zero, and 0 &gt; 0 is false, so Start
    /// relies on the immediate flag instead.
    /// </summary>
    private readonly Stopwatch _nextRequestStopwatch = new();
    private readonly CollectorClient _collectorClient;

    private FileSystemWatcher? _userWatcher;
    /// <summary>
    /// Null until Initialize runs; set from the FileSystemWatcher thread and cleared by
    /// ExecuteSync.
    /// </summary>
    private Lock<bool>? _userFileMustBeHandled;

    private TimeSpan _nextRequestTimeSpan;
    /// <summary>
    /// Null means check-defs has not run yet, so the first communication asks for it.
    /// </summary>
    private DateTime? _lastCheckDefsExecuted = null;
    /// <summary>
    /// Zeroed on success; drives the retry delay, and ClearBacklog does nothing while it is
    /// nonzero.
    /// </summary>
    private int _numberOfConsecutiveErrors;
    /// <summary>
    /// Makes the elapsed and timespan debug lines appear once per scheduled interval instead of on
    /// every poll.
    /// </summary>
    private bool _logged;

    public CollectorHandler(AgentCredentials agentCredentials, CredentialStore credentials, SensorWorkers sensors, AgentServiceTime serviceTime,
        VersionInfo versionInfo, MessagePartQueue queue, IOptions<CollectorSettings> settings, StateManager state, CollectorClient collectorClient, IPipe pipe, IServiceControl service, ILogger<CollectorHandler> logger)
    {
        _logger = logger;
        _settings = settings.Value;
        _sensors = sensors;
        _agentCredentials = agentCredentials;
        _credentials = credentials;
        _serviceTime = serviceTime;
        _versionInfo = versionInfo;
        _messagePartQueue = queue;
        _state = state;
        _pipe = pipe;
        _service = service;
        _collectorClient = collectorClient;

        // Every pipe message is routed to OnMessageReceived for as long as this instance exists.
        _pipe.MessageReceivedEvent += (object? sender, MessageReceivedEventArgs args) =>
        {
            OnMessageReceived(args.Message);
        };
    }

    /// <summary>
    /// Must run before ExecuteSync, because HandleUserSettingsFile reads _userFileMustBeHandled,
    /// which stays null until the watcher is set up.
    /// </summary>
    public void Initialize()
    {
        InitializeUserWatcher();
    }

    /// <summary>
    /// Starts collector communication
    /// </summary>
    public bool Start()
    {
        // Forces the next ExecuteSync to communicate at once, whatever the stopwatch shows.
        _messagePartQueue.RequireImmediateCommunication(true);
        ResetErrorCount();
        _isRunning.Set(true);
        _logger.LogInformation("Started the collector communication");
        return true;
    }

    /// <summary>
    /// Clears the running flag first, so timer-driven calls stop, then flushes the backlog; on a
    /// real stop (not a restart) it also sends a final Stop status. Returns false if any of this
    /// throws, and true when it was already stopped.
    /// </summary>
    public async Task<bool> Stop(bool isRestart)
    {
        if (_isRunning.Get())
        {
            try
            {
                _isRunning.Set(false);
                await ClearBacklog();
                if (!isRestart)
                {
                    await ExecuteCommunication(StatusToCommunicate.Stop);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Unable to gracefully stop collector communication");
                return false;
            }
        }
        _logger.LogInformation("Stopped the collector communication");
        return true;
    }

    public async Task ExecuteSync()
    {
        _logger.LogTrace($"_isRunning: {_isRunning.Get()}");

        // Handling the user file first lets a fresh registration, which sets the immediate flag,
        // be used in this same pass.
        HandleUserSettingsFile();
        if (IsCommunicationNecessary())
        {
            _logger.LogInformation($"Communicating with collector services. Number of messages: {_messagePartQueue.Count} ");
            await ExecuteCommunication(StatusToCommunicate.Normal);
        }
    }

    /// <summary>
    /// Runs only after a successful last exchange. A success clears the queue and so usually ends
    /// the loop; the credentials check matters because without credentials ExecuteCommunication
    /// returns without clearing, and the loop would otherwise spin.
    /// </summary>
    public async Task ClearBacklog()
    {
        if (_numberOfConsecutiveErrors == 0)
        {
            _logger.LogDebug($"Clearing backlog: {_messagePartQueue.Count}");
            while (!_messagePartQueue.IsEmpty())
            {
                try
                {
                    await ExecuteCommunication(StatusToCommunicate.Normal);
                    if (!_agentCredentials.IsAvailable)
                    {
                        _logger.LogDebug("Unable to clear backlog (no credentials present)");
                        return;
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Unable to clear backlog.");
                    return;
                }
            }
        }
        _logger.LogDebug("Backlog is empty");
    }

    private async Task ExecuteCommunication(StatusToCommunicate status)
    {
        using (_logger.BeginScope("Communicate with Collector service"))
        {
            try
            {
                LoadCredentialsIfNeeded();
                // Reset before the send, so an immediate request raised while the call is in
                // flight is not wiped by this reset.
                _messagePartQueue.RequireImmediateCommunication(false);

                // Snapshot taken before the exchange decides whether the credential store info is
                // appended to this request.
                bool firstTimeForThisAccount = _agentCredentials.FirstTimeCallForThisAccount;

                // With no credentials nothing is sent, no error is counted and the queued parts
                // stay.
                if (!_agentCredentials.IsAvailable)
                {
                    _messagePartQueue.RequireImmediateCommunication(false);
                    _logger.LogDebug("Go to dormant state (no credentials present)");
                    return;
                }

                var request = CreateRequestMessage();
                // Decided before the send but recorded only after success, so a failed call asks
                // for check-defs again next time.
                bool executeCheckDefs = NeedsCheckDefs();
                request.MessageParts = _messagePartQueue.GetMessagePartsToBeTransmitted(status, _sensors, MessagingDateTime.Now, _agentCredentials.FirstTimeCallForThisAccount, executeCheckDefs, _logger);

                if (firstTimeForThisAccount)
                {
                    var credentialInfo = _credentials.GetCredentialStoreInfo();
                    request.MessageParts.Add(new SerializedMessagePart(credentialInfo));
                }

                var stopwatchSinceStartOfServiceCall = new Stopwatch();
                stopwatchSinceStartOfServiceCall.Start();

                Response response;
                try
                {
                    response = await _collectorClient.Call<Response>(CollectorClient.Location.Message, _agentCredentials.AgentName, _agentCredentials.AgentPassword, request);
                }
                catch (AggregateException e)
                {
                    // Unwrapping lets a wrapped UserUnknownConsoleException reach the type check
                    // in the outer catch as itself.
                    throw e.InnerExceptions.First();
                }

                _numberOfConsecutiveErrors = 0;
                _pipe.SendMessage(new PipeMessageHandler().CreateCollectorComMessageString());

                // Example: if the server asks for the next request at 12:05:00 and calibrated
                // service time is 12:04:30, the next call is due after 30 seconds.
                lock (this)
                {
                    // Determine next time for communication
                    _serviceTime.Calibrate(response.CurrentTime.ToDateTime(), stopwatchSinceStartOfServiceCall);
                    var nextRequestDateTime = response.NextRequest.ToDateTime();
                    var currentDateTime = _serviceTime.GetCurrentTimeAtService();
                    var timeSpan = nextRequestDateTime.Subtract(currentDateTime);
                    _logger.LogDebug($"NextRequestDateTime: {nextRequestDateTime}");
                    _logger.LogDebug($"CurrentDateTime: {currentDateTime}");
                    _logger.LogDebug($"TimeSpan: {timeSpan}");
                    SetNextRequestTimeSpan(timeSpan);
                }
                if (executeCheckDefs)
                {
                    SetLastCheckDefsExecuted();
                }

                // Cleared only after a successful send; when the call throws, the parts stay
                // queued for the retry.
                _messagePartQueue.Clear();

                var handler = new MessagePartHandler(_sensors, _credentials, _state, _pipe, _logger);
                handler.HandleMessageParts(response.MessageParts);

                // Sensor workers start after the first successful exchange for an account, and the
                // flag is then cleared so they start once.
                if (_agentCredentials.FirstTimeCallForThisAccount)
                {
                    _sensors.StartWorkers();
                }

                _agentCredentials.FirstTimeCallForThisAccount = false;
            }
            catch (Exception e)
            {
                // An unknown-user error resets credentials so the next pass reloads them, and
                // every error schedules a retry with a growing delay.
                _numberOfConsecutiveErrors++;

                _logger.LogError(e, "Error in communication with collector services");

                if (e is UserUnknownConsoleException)
                {
                    _agentCredentials.ResetCredentials();
                }

                SetNextRequestTimeSpan(GetRetryTimespanAfterError());

                // Callers see an InvalidOperationException with the original error as its inner
                // exception.
                throw new InvalidOperationException("Exception in ExecuteSync", e);
            }
        }
    }

    /// <summary>
    /// Example: after the 1st consecutive error the delay is 5 s, after the 2nd to 11th 30 s, after
    /// the 12th to 35th 300 s, and from the 36th on 1800 s.
    /// </summary>
    private TimeSpan GetRetryTimespanAfterError() =>
        _numberOfConsecutiveErrors switch
        {
            <= 1 => TimeSpan.FromSeconds(5),
            <= 11 => TimeSpan.FromSeconds(30),
            <= 35 => TimeSpan.FromSeconds(300),
            _ => TimeSpan.FromSeconds(1800)
        };

    /// <summary>
    /// Restarts the stopwatch from zero so the new interval is measured from now, and re-arms the
    /// one-time debug logging.
    /// </summary>
    private void SetNextRequestTimeSpan(TimeSpan retryTimespan)
    {
        lock (this)
        {
            _nextRequestStopwatch.Stop();
            _nextRequestStopwatch.Reset();
            _nextRequestStopwatch.Start();
            _nextRequestTimeSpan = retryTimespan;
            _logged = false;
        }
    }

    /// <summary>
    /// Fills only version, OS and description metadata; the caller adds the message parts.
    /// </summary>
    private Request CreateRequestMessage()
    {
        var request = new Request();
        request.Version = _versionInfo.GetMessageVersion();
        request.OperatingSystem = _versionInfo.GetOperatingSystem();
        request.AgentVersion = _versionInfo.GetAgentVersion();
        request.AgentGuardVersion = new ComposedVersion(_service.ServiceVersion.Major, _service.ServiceVersion.Minor, _service.ServiceVersion.Build, _service.ServiceVersion.Revision);
        request.ProductVersion = _versionInfo.GetProductVersion();
        request.ProductGuardVersion = _service.ServiceProductVersion;
        request.Descriptions = _versionInfo.GetDescriptions();
        return request;
    }

    /// <summary>
    /// The immediate flag wins even when not running; otherwise both an elapsed interval and the
    /// running flag are needed.
    /// </summary>
    private bool IsCommunicationNecessary()
    {
        lock (this)
        {
            // check for high prio
            if (_messagePartQueue.RequiresImmediateCommunication())
            {
                return true;
            }

            var elapsed = _nextRequestStopwatch.Elapsed;
            if (!_logged)
            {
                _logger.LogDebug($"Elapsed: {elapsed}");
                _logger.LogDebug($"NextRequestTimespan: {_nextRequestTimeSpan}");
                _logged = true;
            }
            // if enough time has passed, and the worker is running
            if (elapsed > _nextRequestTimeSpan && _isRunning.Get())
            {
                _logger.LogDebug("CWAW.TasksIsAvailable -> true");
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// The invalidation flag is consumed once: credentials are reset, then Valid decides whether
    /// Load reads them anew.
    /// </summary>
    private void LoadCredentialsIfNeeded()
    {
        if (_invalidateAccountFlag.Get())
        {
            _agentCredentials.ResetCredentials();
            _invalidateAccountFlag.Set(false);
        }

        if (!_agentCredentials.Valid)
        {
            _agentCredentials.Load();
        }
    }

    /// <summary>
    /// Example: if check-defs last ran at 10:00, the comparison is strict, so at 11:00 exactly it
    /// is not due and just after it is.
    /// </summary>
    internal bool NeedsCheckDefs()
    {
        // we execute check defs tasks every hour (or on start)
        if (!_lastCheckDefsExecuted.HasValue)
        {
            return true;
        }
        if (_lastCheckDefsExecuted.Value.AddHours(1) < _serviceTime.GetCurrentTimeAtService())
        {
            return true;
        }
        return false;
    }

    private void SetLastCheckDefsExecuted()
    {
        _lastCheckDefsExecuted = _serviceTime.GetCurrentTimeAtService();
    }

    public void ResetErrorCount()
    {
        _numberOfConsecutiveErrors = 0;
    }

    public void SetInvalidateAccountFlag(bool flag)
    {
        _invalidateAccountFlag.Set(flag);
    }
    public CollectorSettings GetSettings()
    {
        return _settings;
    }
    public bool IsRunning()
    {
        return _isRunning.Get();
    }

    /// <summary>
    /// The flag starts true when the user file already exists; after that the watcher flags later
    /// creations, and only Created events are observed.
    /// </summary>
    private void InitializeUserWatcher()
    {
        _userFileMustBeHandled = new Lock<bool>(false);

        var folder = SettingsEngine.GetSettingsFileDirectory();
        var filename = SettingsEngine.GetUserFileName();
        if (File.Exists(Path.Combine(folder, filename)))
        {
            _userFileMustBeHandled.Set(true);
        }

        _userWatcher = new FileSystemWatcher(folder)
        {
            EnableRaisingEvents = true
        };

        _userWatcher.Created += UserWatcher_Created;
    }

    private void UserWatcher_Created(object sender, FileSystemEventArgs e)
    {
        // The file name is compared case-insensitively.
        if (string.Compare(e.Name, SettingsEngine.GetUserFileName(), StringComparison.OrdinalIgnoreCase) == 0)
        {
            _userFileMustBeHandled.Set(true);
        }
    }

    /// <summary>
    /// The flag is cleared before processing, so a creation event during processing sets it again
    /// for the next pass.
    /// </summary>
    private void HandleUserSettingsFile()
    {
        if (_userFileMustBeHandled.Get())
        {
            _userFileMustBeHandled.Set(false);

            var folder = SettingsEngine.GetSettingsFileDirectory();
            var filename = SettingsEngine.GetUserFileName();
            string userPath = Path.Combine(folder, filename);
            if (File.Exists(userPath))
            {
                // Username and account name are read with EnvironmentFirst, while the password is
                // read with SettingsFirst.
                string username = SettingsEngine.GetStringValue(filename, SettingsEngine.key.Username, SettingsEngine.Mode.EnvironmentFirst);
                string password = SettingsEngine.GetStringValue(filename, SettingsEngine.key.Password, SettingsEngine.Mode.SettingsFirst);
                string accountName = SettingsEngine.GetStringValue(filename, SettingsEngine.key.AccountName, SettingsEngine.Mode.EnvironmentFirst);

                // The invalidate and immediate flags set after this make the
                // IsCommunicationNecessary call that follows in ExecuteSync talk with the new
                // credentials right away.
                RegisterAgent.RegisterAgentAndSaveCredentials(_collectorClient, username, password, accountName, _versionInfo, _settings, _credentials);
                SetInvalidateAccountFlag(true);
                _messagePartQueue.RequireImmediateCommunication(true);

                File.Delete(userPath);
            }
        }
    }

    /// <summary>
    /// Only UpdateResult and ServiceGuardLogMessage are queued; every other message type is
    /// ignored.
    /// </summary>
    private void OnMessageReceived(PipeMessage message)
    {
        if (message.Type == PipeMessage.MessageType.UpdateResult)
        {
            var updateResultMessage = JsonConvert.DeserializeObject<PipeMessageDataUpdateResult>(message.Data);
            _messagePartQueue.AppendAgentUpdate(new AgentUpdateMessage()
                                        {
                                            TimestampUtc = MessagingDateTime.Now,
                                            Result = updateResultMessage.ErrorType.ToString(),
                                            ExceptionText = updateResultMessage.ErrorMessage
                                        });
        }
        else if (message.Type == PipeMessage.MessageType.ServiceGuardLogMessage)
        {
            var logEntry = JsonConvert.DeserializeObject<LogEntry>(message.Data);
            _messagePartQueue.AppendLogMessage(logEntry);
        }


    }

    /// <summary>
    /// Passed to the queue when parts are gathered: Normal for regular exchanges, and Stop for the
    /// final message of a Stop that is not a restart.
    /// </summary>
    public enum StatusToCommunicate
    {
        Normal,
        Stop,
        Pause
    }
}
