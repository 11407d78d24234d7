using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Garbedor.ServiceGuard.Lib;

namespace Garbedor.Infra.Agent.Lib.TaskManagement;
/// <summary>
/// Defines methods for handling a collection of IAsyncTask objects
/// </summary>
public interface ITaskHandler
{
    /// <summary>
    /// Executes scheduling of all tasks (Synchronous operation)
    /// </summary>
    void ExecuteSync();

    /// <summary>
    /// Starts the task scheduler
    /// </summary>
    bool Start();

    /// <summary>
    /// Stops the task scheduler
    /// </summary>
    bool Stop();

    /// <summary>
    /// Whether or not the task scheduler is running
    /// </summary>
    bool IsRunning();

    /// <summary>
    /// Add a task to the scheduler
    /// </summary>
    void AddTask(IAsyncTask task);

    /// <summary>
    /// Remove a task to the scheduler
    /// </summary>
    void RemoveTask(Guid taskGuid);

    /// <summary>
    /// Returns a TaskHandler settings object, usually to get the interval timings
    /// </summary>
    TaskSettings GetSettings();

    void SetMinimumThreads(int requestedWorkers);

    int GetAvailableThreads();
}

/// <summary>
/// Polling scheduler. Each ExecuteSync queues idle, available tasks on the ThreadPool and watches
/// running ones for hangs. Tasks are keyed by TaskGuid, so adding a duplicate GUID throws
/// ArgumentException.
/// </summary>
public class TaskHandler : ITaskHandler
{
    private readonly ILogger<TaskHandler> _logger;
    private readonly TaskSettings _settings;

    private readonly Lock<bool> _isRunning = new(false);
    private readonly Dictionary<Guid, IAsyncTask> _tasks = new();

    private readonly TimeSpan SLEEP_TIME = TimeSpan.FromMilliseconds(100);

    // These are the min ThreadPool worker/completion threadcounts at service startup
    private readonly int _minWorkerThreadCount;
    private readonly int _minCompletionThreadCount;

    // Tracks hanging workers
    // Key: Task GUID, Value: Last reported time
    private readonly Dictionary<Guid, DateTime> _hangingWorkers = new();

    public TaskHandler(IOptions<TaskSettings> settings, ILogger<TaskHandler> logger)
    {
        _settings = settings.Value;
        _logger = logger;
            
        // The startup minimums are kept so that SetMinimumThreads never sets values below them.
        ThreadPool.GetMinThreads(out _minWorkerThreadCount, out _minCompletionThreadCount);
    }

    public void ExecuteSync()
    {
        if (_isRunning.Get())
        {
            _logger.LogTrace(ThreadPoolDebugInfo());

            // Iterates over a copy so that AddTask and RemoveTask on other threads cannot disturb
            // the loop.
            var tasks = GetSnapshot();
            foreach (var task in tasks)
            {
                try
                {
                    // TaskIsScheduled covers the gap between queueing and the worker reporting
                    // itself running, so a queued task that has not started yet is not queued
                    // again.
                    if (!task.TaskIsRunning && !task.TaskIsScheduled && task.TaskIsAvailable)
                    {
                        StartTask(task);
                    } 
                    else if (task.TaskIsRunning && task.TaskStartTime != null) 
                    {
                        // TaskStartTime is compared with UtcNow, so it must be UTC.
                        var runningTime = (DateTime.UtcNow - (DateTime)task.TaskStartTime).TotalSeconds;       
                            
                        // Check if the running time exceeds the maximum allowed time
                        if (runningTime > _settings.WorkerTimeout)
                        {
                            // Check if we've already reported this task as hanging
                            if (_hangingWorkers.TryGetValue(task.TaskGuid, out var lastReportTime))
                            {
                                // Only report if it's been more than the minimum interval
                                var timeSinceLastReport = (DateTime.UtcNow - lastReportTime).TotalSeconds;
                                // Hang errors repeat at most every 300 s per task. With a 60 s
                                // WorkerTimeout, the first error comes after about 60 s and the
                                // next around 360 s.
                                if (timeSinceLastReport > 300) // Only log again after 5 minutes
                                {
                                    _logger.LogError($"Task {task.TaskGuid} exceeded maximum allowed running time. Task is running for {runningTime} seconds");
                                    _hangingWorkers[task.TaskGuid] = DateTime.UtcNow;
                                }
                            }
                            else
                            {
                                // First time reporting this task
                                _logger.LogError($"Task {task.TaskGuid} exceeded maximum allowed running time. Task is running for {runningTime} seconds");
                                _hangingWorkers.Add(task.TaskGuid, DateTime.UtcNow);
                            }
                        }
                        else
                        {
                            // Task is running normally
                            if (_hangingWorkers.ContainsKey(task.TaskGuid))
                            {
                                // A task back under the timeout is forgotten, so a later hang is
                                // reported at once.
                                _hangingWorkers.Remove(task.TaskGuid);
                            }
                            _logger.LogDebug($"Task {task.TaskGuid} is running for {runningTime} seconds");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one task is logged, and the loop goes on with the rest.
                    _logger.LogError(ex, $"Starting task {task.TaskGuid} failed");
                }

            }
        }
    }

    public bool Start()
    {
        _isRunning.Set(true);
        return true;
    }

    /// <summary>
    /// Clearing the flag only stops new starts. Running and queued tasks are waited for up to
    /// TaskStopTimeout, and a timeout returns false without cancelling anything.
    /// </summary>
    public bool Stop()
    {
        _isRunning.Set(false);
        try
        {
            WaitUntilAllTasksStopped(_settings.TaskStopTimeout);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while trying to stop all tasks");
            return false;
        }
        
        return true;
    }

    public bool IsRunning() => _isRunning.Get();

    // these functions run on a background thread - so need to lock
    public void AddTask(IAsyncTask task)
    {
        lock (_tasks)
        {
            _tasks.Add(task.TaskGuid, task);
        }
    }

    public void RemoveTask(Guid taskGuid)
    {
        lock (_tasks)
        {
            _tasks.Remove(taskGuid);
        }
    }

    private void StartTask(IAsyncTask task)
    {
        task.TaskIsScheduled = true;
        _logger.LogDebug("ThreadPool pre = " + ThreadPoolDebugInfo());
        ThreadPool.QueueUserWorkItem(task.ExecuteWorker);
        _logger.LogDebug("ThreadPool post = " + ThreadPoolDebugInfo());
    }

    /// <summary>
    /// timeout is in seconds and is checked every 100 ms. The TimeoutException is turned into false
    /// by Stop.
    /// </summary>
    private void WaitUntilAllTasksStopped(int timeout)
    {
        bool anyTasksRunning;
        lock (_tasks)
            anyTasksRunning = _tasks.Values.Any(t => t.TaskIsRunning || t.TaskIsScheduled);

        var startTime = DateTime.UtcNow;
        while (anyTasksRunning)
        {
            Thread.Sleep(SLEEP_TIME);
            lock (_tasks)
                anyTasksRunning = _tasks.Values.Any(t => t.TaskIsRunning || t.TaskIsScheduled);

            if (anyTasksRunning)
            {
                if ((DateTime.UtcNow - startTime).TotalSeconds > timeout)
                    throw new TimeoutException("System took too long to stop");
            }
        }
    }

    private List<IAsyncTask> GetSnapshot()
    {
        var snapShot = new List<IAsyncTask>();
        lock (_tasks)
        {
            snapShot.AddRange(_tasks.Values);
        }

        return snapShot;
    }

    private string ThreadPoolDebugInfo()
    {
        ThreadPool.GetAvailableThreads(out var av_worker, out var av_io);
        ThreadPool.GetMaxThreads(out var max_worker, out var max_io);
        ThreadPool.GetMinThreads(out var min_worker, out var min_io);

            
        // Active threads are max minus available. For example, max 32767 with 32760 available
        // gives 7.
        var activeThreads = max_worker - av_worker;
        return
                $"ActiveThreads: {activeThreads}; MaxThreads: {max_worker}; MinThreads: {min_worker}";

    }
    /// <summary>
    /// Returns task scheduler settings
    /// </summary>
    public TaskSettings GetSettings() => _settings;

    /// <summary>
    /// The main idea of this function is that if the Gatherers are going to increase in amount, which could lead to many threads,
    /// Make sure we initialize enough necessary workers early on, to speed up thread creation.
    ///
    /// This method takes into account there is a small multiplying factor which is accounted for to compute the optimal min thread count  
    /// </summary>
    public void SetMinimumThreads(int requestedWorkers)
    {  
        // If the factor is fractional, the int cast truncates: a factor of 1.5 with 3 workers
        // gives 4.5, which becomes 4. Completion threads get the same minimum.
        var minWorkers = _settings.WorkerThreadCalcFactor * requestedWorkers;
            
        var newMinimumWorkers = Math.Max(_minWorkerThreadCount, (int)minWorkers);
        var newMinimumCompletion = Math.Max(_minCompletionThreadCount, (int)minWorkers);  

        ThreadPool.SetMinThreads(newMinimumWorkers, newMinimumCompletion);
    }
        
    /// <summary>
    /// Returns the amount of threads that are available at the moment.
    /// This function takes into account amount of threads in the SetMinThreads function 
    /// </summary>
    public int GetAvailableThreads()
    {
        ThreadPool.GetAvailableThreads(out var av_worker, out _);
        ThreadPool.GetMaxThreads(out var max_worker, out _);
        ThreadPool.GetMinThreads(out var min_worker, out _);

        var activeThreads = max_worker - av_worker;
        // Headroom below the pool minimum, never negative. For example, a minimum of 20 with 7
        // active gives 13.
        return Math.Max(0,min_worker - activeThreads);
    }
}
