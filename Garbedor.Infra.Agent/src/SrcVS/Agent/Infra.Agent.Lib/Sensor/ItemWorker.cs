/*
 * Base class for scheduled workers. It holds the queue, the sensor workers, the credentials, the
 * lifecycle state and one load context per worker. ExecuteWorker wraps the subclass's Execute: it
 * records the start and stop times, logs how long the run took and always clears the running and
 * scheduled flags. Subclasses supply TaskGuid, TaskIsAvailable and Execute, change _state
 * themselves and use DemandValidState to guard a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garbedor.Infra.Agent.Lib.Security.Credential;
using Garbedor.Infra.Agent.Lib.TaskManagement;
using Garbedor.Infra.Agent.Queue;
using Garbedor.Infra.Shared;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.ServiceGuard.Lib;
using Microsoft.Extensions.Logging;

namespace Garbedor.Infra.Agent.Sensor;

public abstract class ItemWorker : IAsyncTask
{
    public abstract Guid TaskGuid { get; }

    public abstract bool TaskIsAvailable { get; }
    protected abstract void Execute(object o);

    /// <summary>
    /// One collectible context per worker instance, all named "Sensor Context".
    /// </summary>
    protected readonly AssemblyContextWrapper _context = new("Sensor Context");

    private Lock<bool> _taskIsRunning = new(false);
    private Lock<bool> _taskIsScheduled = new(false);
    private readonly Lock<DateTime?> _startTime = new(null);
    private readonly Lock<DateTime?> _stopTime = new(null);

    protected readonly ILogger _logger;
    protected readonly IMessageQueue _queue;
    protected readonly ISensorWorkers _sensors;
    protected readonly CredentialStore _credentials;

    /// <summary>
    /// Changed only by subclasses; the properties below read it.
    /// </summary>
    protected ItemWorkerState _state;

    protected ItemWorker(ISensorWorkers sensors, IMessageQueue queue, CredentialStore credentials, ILogger<ItemWorker> logger)
    {
        _logger = logger;

        _sensors = sensors;
        _queue = queue;
        _credentials = credentials;
    }

    public void ExecuteWorker(object o)
    {
        try
        {
            TaskIsRunning = true;
            _startTime.Set(DateTime.UtcNow);
            // Clearing the stop time keeps TaskCompletionTime null while a run is in progress, and
            // also when the run throws.
            _stopTime.Set(null);

            Execute(o);
            _stopTime.Set(DateTime.UtcNow);
            if (_stopTime.Get() != null && _startTime.Get() != null)
            {
                // For example, a start at 10:00:00.0 and a stop at 10:00:02.5 log 2.5 seconds.
                var timeSpan = (DateTime)_stopTime.Get() - (DateTime)_startTime.Get();
                _logger.LogDebug($"Item {TaskGuid} took {timeSpan.TotalSeconds} seconds to complete");
            }

            return;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Exception while executing worker");
        }
        finally
        {
            // Runs on both success and failure, so the worker can be scheduled again.
            TaskIsRunning = false;
            TaskIsScheduled = false;
        }
    }

    public bool TaskIsRunning
    {
        get => _taskIsRunning.Get();
        private set => _taskIsRunning.Set(value);
    }

    public DateTime? TaskStartTime => _startTime.Get();

    public DateTime? TaskCompletionTime => _stopTime.Get();

    public bool TaskIsScheduled
    {
        get => _taskIsScheduled.Get();
        set => _taskIsScheduled.Set(value);
    }

    public bool IsStoppedForDelete => _state == ItemWorkerState.StoppedForDelete;
    public bool IsStarted => _state == ItemWorkerState.Started;
    public bool IsStoppedForFirstLoadOrMaintenance =>
        _state == ItemWorkerState.StoppedForFirstLoad || _state == ItemWorkerState.StoppedForMaintenance;

    protected void DemandValidState(ItemWorkerState state)
    {
        if (_state != state)
        {
            throw new InvalidOperationException(
                $"Invalid state {_state}. Should have been {state}");
        }
    }

    /// <summary>
    /// Returns (name, hash) pairs with the main binary first and its dependencies after it, in
    /// order; when Dependencies is null the list has a single entry.
    /// </summary>
    protected static List<Tuple<string, string>> GetListOfAssemblies(AgentObjectTypeDefBase agentObjectTypeDef)
    {
        var assemblyNameHashPair = new List<Tuple<string, string>>
                {
                    new(agentObjectTypeDef.Binary.Name, agentObjectTypeDef.Binary.Hash)
                };

        if (agentObjectTypeDef.Dependencies != null)
        {
            assemblyNameHashPair.AddRange(agentObjectTypeDef.Dependencies.Select(d =>
                new Tuple<string, string>(d.Name, d.Hash)));
        }

        return assemblyNameHashPair;
    }
}
