/*
 * Runs the agent's background loop on a thread-pool thread started by the constructor. Every 100
 * ms the loop does four things. It processes a newly appeared user settings file and takes one
 * command from the LocalCommandQueue. While active, it starts each registered task that is
 * available and not running. It also performs a restart if a collector asked for one. Commands
 * switch the active flag and each gets an answer put back on the queue; after quit the loop ends
 * and marks the background worker finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garbedor.Infra.Shared;
using System.Threading;
using log4net;
using Garbedor.Infra.Shared.Messaging;
using System.IO;

namespace Garbedor.Infra.Agent;

internal class Worker
{
    private TimeSpan SLEEP_TIME = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Decides whether the loop starts tasks; only HandleLocalCommand changes it, on start, stop
    /// and pause.
    /// </summary>
    private Lock<bool> _active = new Lock<bool>(false);
    private CommunicationWithAgentWorker _communicationWorker;
    private bool _finished = false;
    /// <summary>
    /// Registered tasks keyed by TaskGuid. AddTask, RemoveTask and GetSnapshot lock on this
    /// dictionary, and a duplicate guid makes Add throw.
    /// </summary>
    private Dictionary<Guid, IAsyncTask> _tasks = new Dictionary<Guid, IAsyncTask>();
    private DateTime? _lastCheckDefsExecuted = null;

    internal AppDomainWrapper AppDomainWrapper;

    internal SensorWorkers SensorWorkers { get; private set; }

    internal LocalCommandQueue LocalCommandQueue { get; private set; }

    internal AgentServiceTime ServiceTime { get; private set; }

    internal CollectorQueue<DeviceResultPart> DeviceResultQueue { get; private set; }

    internal CollectorQueue<AdhocActionResult> AdhocActionResultQueue { get; private set; }

    internal SensorStatusChangeQueue SensorStatusChangeQueue { get; private set; }

    internal RequestDefQueue RequestDefQueue { get; private set; }

    internal CredentialStore CredentialStore { get; private set; }

    private FileSystemWatcher _userWatcher;

    /// <summary>
    /// Set by the watcher event, or at startup when the user file already exists; cleared by
    /// HandleUserSettingsFile on the loop thread.
    /// </summary>
    private Lock<bool> _userFileMustBeHandled;

    private Lock<bool> _collectorRequestedRestart;

    private bool _isService;

    internal Worker(LocalCommandQueue localCommandQueue, bool isService)
    {
        AppDomainWrapper = new AppDomainWrapper();
        ServiceTime = new AgentServiceTime();
        LocalCommandQueue = localCommandQueue;
        _communicationWorker = new CommunicationWithAgentWorker(this);
        // The communication worker is registered as an ordinary task, so the main loop starts it
        // like any other once the worker is active.
        AddTask(_communicationWorker);
        SensorWorkers = new SensorWorkers(this);
        DeviceResultQueue = new CollectorQueue<DeviceResultPart>();
        AdhocActionResultQueue = new CollectorQueue<AdhocActionResult>();
        SensorStatusChangeQueue = new SensorStatusChangeQueue();
        RequestDefQueue = new RequestDefQueue();

        _lastCheckDefsExecuted = null;
        InitializeUserWatcher();
        _collectorRequestedRestart = new Lock<bool>(false);
        _isService = isService;

        // The loop is queued last, after every queue, flag and the watcher exist, because its
        // first pass reads them.
        ThreadPool.QueueUserWorkItem(MainLoop);
    }

    private static ILog Log = LogManager.GetLogger(typeof(Worker));

    private void InitializeUserWatcher()
    {
        _userFileMustBeHandled = new Lock<bool>(false);
        var settingsFileDirectory = SettingsEngine.GetSettingsFileDirectory();
        var userFileName = SettingsEngine.GetUserFileName();
        // A file left in place before startup raises no Created event, so its presence is checked
        // here.
        if (File.Exists(Path.Combine(settingsFileDirectory, userFileName)))
        {
            _userFileMustBeHandled.Set(true);
        }
        _userWatcher = new FileSystemWatcher(settingsFileDirectory);
        _userWatcher.EnableRaisingEvents = true;
        _userWatcher.Created += new FileSystemEventHandler(_userWatcher_Created);
    }

    private void _userWatcher_Created(object sender, FileSystemEventArgs e)
    {
        // Names compare case-insensitively; other files created in the settings directory are
        // ignored.
        if (string.Compare(e.Name, SettingsEngine.GetUserFileName(), true) == 0)
        {
            _userFileMustBeHandled.Set(true);
        }
    }

    private void HandleUserSettingsFile()
    {
        if (_userFileMustBeHandled.Get())
        {
            // The flag is cleared before processing, so a failure below is logged by MainLoop and
            // not retried until the file is created again.
            _userFileMustBeHandled.Set(false);

            var settingsFileDirectory = SettingsEngine.GetSettingsFileDirectory();
            var userFileName = SettingsEngine.GetUserFileName();
            var filePath = Path.Combine(settingsFileDirectory, userFileName);
            if (File.Exists(filePath))
            {
                var username = SettingsEngine.GetStringValue(userFileName, SettingsEngine.key.UserName, SettingsEngine.Mode.PlainText);
                var password = SettingsEngine.GetStringValue(userFileName, SettingsEngine.key.UserPassword, SettingsEngine.Mode.Encrypted);
                var instance = SettingsEngine.GetStringValue(userFileName, SettingsEngine.key.Instance, SettingsEngine.Mode.PlainText);

                // After registration the account is flagged invalid and communication is requested
                // at once; the file is deleted only when all of this succeeded.
                RegisterAgent.RegisterAgentAndSaveCredentials(username, password, instance);

                LocalCommandQueue.SetInvalidateAccountFlag(true);
                _communicationWorker.RequireImmediateCommunication();

                File.Delete(filePath);
            }
        }
    }

    internal void AddTask(IAsyncTask task)
    {
        lock (_tasks)
        {
            _tasks.Add(task.TaskGuid, task);
        }
    }

    internal void RemoveTask(Guid taskGuid)
    {
        lock (_tasks)
        {
            _tasks.Remove(taskGuid);
        }
    }

    internal bool NeedsCheckDefs()
    {
        // Checking definitions is due when it never ran, or when more than one hour of service
        // time has passed: a last run at 10:00 makes it due after 11:00.
        if (!_lastCheckDefsExecuted.HasValue) return true;

        if (_lastCheckDefsExecuted.Value.AddHours(1) < ServiceTime.GetCurrentTimeAtService()) return true;

        return false;
    }

    internal void SetLastCheckDefsExecuted()
    {
        _lastCheckDefsExecuted = ServiceTime.GetCurrentTimeAtService();
    }

    private void MainLoop(object data)
    {
        try
        {
            Log.Info("Worker started.");
            while (!_finished)
            {
                try
                {
                    // Its own try keeps a bad user file from ending the loop.
                    HandleUserSettingsFile();
                }
                catch (Exception userSettingsException)
                {
                    Log.Error(string.Empty, userSettingsException);
                }

                HandleLocalCommand();

                if (_active.Get())
                {
                    // Tasks are copied under the lock so AddTask and RemoveTask on other threads
                    // cannot change the dictionary during enumeration.
                    var snapshot = GetSnapshot(_tasks.Values);
                    foreach (var task in snapshot)
                    {
                        // StartTask marks the task running before queuing it, so the next pass 100
                        // ms later does not queue it again.
                        if (!task.TaskIsRunning && task.TaskIsAvailable)
                        {
                            StartTask(task);
                        }
                    }
                }

                if (_collectorRequestedRestart.Get())
                {
                    RestartAgent.Execute(_isService);
                    _collectorRequestedRestart.Set(false);
                }

                Thread.Sleep(SLEEP_TIME);
            }
            LocalCommandQueue.MarkBackgroundWorkerIsFinished();
        }
        catch (Exception ex)
        {
            Log.Error(string.Empty, ex);
            // Normal exit and an unexpected exception both mark the worker finished, which
            // WorkerWrapper.Dispose waits for.
            LocalCommandQueue.MarkBackgroundWorkerIsFinished();
        }
    }

    private List<IAsyncTask> GetSnapshot(IEnumerable<IAsyncTask> tasks)
    {
        var snapshot = new List<IAsyncTask>();
        lock (_tasks)
        {
            foreach (var task in tasks)
            {
                snapshot.Add(task);
            }
        }
        return snapshot;
    }

    private void StartTask(IAsyncTask task)
    {
        task.TaskIsRunning = true;
        Log.Debug("ThreadPool pre = " + ThreadPoolDebugInfo());
        ThreadPool.QueueUserWorkItem(task.Execute);
        Log.Debug("ThreadPool post = " + ThreadPoolDebugInfo());
    }

    private string ThreadPoolDebugInfo()
    {
        int workerThreads, completionPortThreads;
        ThreadPool.GetAvailableThreads(out workerThreads, out completionPortThreads);

        int maxThreads, completionPorts;
        ThreadPool.GetMaxThreads(out maxThreads, out completionPorts);

        int minThreads, completionPortsMin;
        ThreadPool.GetMinThreads(out minThreads, out completionPortsMin);

        // Active threads are estimated as maximum minus available worker threads: 100 maximum and
        // 93 available gives 7.
        int activeThreads = maxThreads - workerThreads;
        var result = "ActiveThreads: {0}; MaxThreads: {1}; MinThreads: {2}";
        return string.Format(result, activeThreads, maxThreads, minThreads);
    }

    private void HandleLocalCommand()
    {
        try
        {
            // One command is handled per pass. Any exception, including the state checks below, is
            // sent back as an exception answer so the waiting caller rethrows it.
            WorkerCommand localCommand = LocalCommandQueue.FetchWorkerCommand();
            switch (localCommand)
            {
                case WorkerCommand.start:
                    if (_active.Get()) throw new InvalidOperationException("Start command received while active.");
                    // The credential store is loaded on every start, including a Continue after
                    // pause, and the communication error count is reset.
                    CredentialStore = CredentialStore.LoadOrCreate();
                    _communicationWorker.RequireImmediateCommunication();
                    _communicationWorker.ResetErrorCount();
                    _active.Set(true);
                    LocalCommandQueue.AddWorkerAnswer(WorkerAnswer.type.ok, null);
                    break;
                case WorkerCommand.stop:
                case WorkerCommand.pause:
                    // Stop is accepted while inactive, as after a pause, but pause requires the
                    // active state. Tasks are drained and sample periods closed before the stop or
                    // pause status is sent synchronously.
                    if (!_active.Get() && localCommand == WorkerCommand.pause) throw new InvalidOperationException(string.Format("{0} command received while inactive.", localCommand));
                    _active.Set(false);
                    WaitUntilAllTasksStopped();
                    CloseSamplePeriodOfAllDevices();
                    _communicationWorker.ExecuteSync(GetStatusToCommunicate(localCommand));
                    LocalCommandQueue.AddWorkerAnswer(WorkerAnswer.type.ok, null);
                    break;
                case WorkerCommand.quit:
                    // Quit is refused while active; setting _finished ends the loop after this
                    // pass.
                    if (_active.Get()) throw new InvalidOperationException("Quit command received while active.");
                    _finished = true;
                    LocalCommandQueue.AddWorkerAnswer(WorkerAnswer.type.ok, null);
                    break;
                case WorkerCommand.no_command:
                    break;
                default:
                    throw new InvalidOperationException(string.Format("Unknown WorkerCommand {0}.", localCommand));
            }
        }
        catch (Exception e)
        {
            LocalCommandQueue.AddWorkerAnswer(WorkerAnswer.type.exception, e);
        }
    }

    private CommunicationWithAgentWorker.StatusToCommunicate GetStatusToCommunicate(WorkerCommand command)
    {
        switch (command)
        {
            case WorkerCommand.stop: return CommunicationWithAgentWorker.StatusToCommunicate.stop;
            case WorkerCommand.pause: return CommunicationWithAgentWorker.StatusToCommunicate.pause;
            default: throw new InvalidOperationException(string.Format("Unexpected command {0}.", command));
        }
    }

    private void CloseSamplePeriodOfAllDevices()
    {
        foreach (var agentWorker in SensorWorkers.GetAllDeviceWorkers())
        {
            agentWorker.CloseSamplePeriodOfAllSensors();
        }
    }

    private void WaitUntilAllTasksStopped()
    {
        // The variable is true while any task still runs; polling repeats every 100 ms with no
        // timeout.
        var allTasksStopped = _tasks.Values.Any(t => t.TaskIsRunning);
        while (allTasksStopped)
        {
            Thread.Sleep(SLEEP_TIME);
            allTasksStopped = _tasks.Values.Any(t => t.TaskIsRunning);
        }
    }

    internal void RequireImmediateCommunication()
    {
        _communicationWorker.RequireImmediateCommunication();
    }

    internal void SetCollectorRequestedRestart()
    {
        // Only sets a flag; the restart itself runs on the main loop thread on its next pass.
        _collectorRequestedRestart.Set(true);
    }
}
