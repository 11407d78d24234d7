/*
 * Drives periodic sampling for one device. StartIfPossible loads the device definition and
 * computes the current device period, unless SetPersistentData has just restored one.
 * TaskIsAvailable turns true once the service time passes the end of the period; Execute then
 * closes that sample period on all of the device's sensor workers in parallel, queues one
 * DeviceResultPart and moves on to the next period. GetPersistentData and SetPersistentData carry
 * the definition and the period across a restart, and AnyDefIsChanged compares definition hashes
 * so the caller can stop the worker and start it again.
 */
using System;
using Garbedor.Infra.Agent.DataStorage;
using Garbedor.Infra.Agent.Lib;
using Garbedor.Infra.Agent.Lib.Security.Credential;
using Garbedor.Infra.Agent.Queue;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.ServiceGuard.Lib;
using Microsoft.Extensions.Logging;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Agent.Sensor;

public class DeviceWorker : ItemWorker
{
    private DeviceDef _deviceDef;

    private readonly Lock<bool> _taskIsRunning;
    /// <summary>
    /// Replaced with a new wrapper by StartIfPossible; a null period means there is nothing to run.
    /// </summary>
    private Lock<DevicePeriod> _currentDevicePeriod;
    /// <summary>
    /// Set by SetPersistentData and cleared by the next start, so a restored period is kept exactly
    /// once.
    /// </summary>
    private readonly Lock<bool> _reloadedDevicePeriod;

    internal Guid DeviceId { get; private set; }

    internal DeviceWorker(Guid deviceId, ISensorWorkers sensors, IMessageQueue queue, CredentialStore credentials, ILogger<DeviceWorker> logger) : base(sensors, queue, credentials, logger)
    {
        DeviceId = deviceId;

        _taskIsRunning = new Lock<bool>(false);
        _currentDevicePeriod = new Lock<DevicePeriod>(null);

        _reloadedDevicePeriod = new Lock<bool>(false);
    }

    public override Guid TaskGuid => DeviceId;

    private readonly object _lockObject = new();

    internal void StartIfPossible()
    {
        lock (_lockObject)
        {
            try
            {
                switch (_state)
                {
                    case ItemWorkerState.StoppedForFirstLoad:
                    case ItemWorkerState.StoppedForMaintenance:
                        _deviceDef = _sensors.GetDeviceDef(DeviceId);
                        if (_deviceDef == null)
                        {
                            // The state stays unchanged, so the start is attempted again on the
                            // next call.
                            return;
                        }

                        // After a restore the stored period is kept; otherwise, for example on a
                        // restart after maintenance, the period is recomputed from the service
                        // time, the sample frequency and the sample offset.
                        if (!_reloadedDevicePeriod.Get())
                        {
                            _currentDevicePeriod = new Lock<DevicePeriod>(
                                TimeCalc.GetCurrentDevicePeriod(_sensors.GetServiceTime(),
                                    _deviceDef.SampleFrequency, _deviceDef.SampleOffset));
                        }
                        else
                        {
                            _reloadedDevicePeriod.Set(false);
                        }

                        _state = ItemWorkerState.Started;
                        _logger.LogInformation($"Started device {DeviceId}");
                        break;
                    default:
                        throw new InvalidOperationException($"Unknown state {_state}.");
                    case ItemWorkerState.Started:
                    case ItemWorkerState.StoppedForDelete:
                        // start not applicable on these states
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Unable to start device {DeviceId}");
            }
        }
    }

    internal void StopForUpdate(object data)
    {
        try
        {
            lock (_lockObject)
            {
                // Requires Started; otherwise the error is logged and the state is left unchanged.
                DemandValidState(ItemWorkerState.Started);

                _state = ItemWorkerState.StoppedForMaintenance;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error in stopping device {DeviceId} for update");
        }

        // Logged whether or not the stop succeeded.
        _logger.LogInformation($"DeviceWorker-StopForUpdate-Finish-{DeviceId}");
    }

    internal void StopForDelete(object data)
    {
        try
        {
            lock (_lockObject)
            {
                // As with StopForUpdate, a worker that is not Started stays in its current state.
                DemandValidState(ItemWorkerState.Started);

                _state = ItemWorkerState.StoppedForDelete;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error in stopping device {DeviceId} for delete");
        }

        _logger.LogInformation($"DeviceWorker-StopForDelete-Finish-{DeviceId}");
    }

    protected override void Execute(object data)
    {
        try
        {
            lock (_lockObject)
            {

                if (_state != ItemWorkerState.Started)
                {
                    // Clearing the period makes TaskIsAvailable false until a later start sets a
                    // new period.
                    _currentDevicePeriod.Set(null);
                    return;
                }

                _logger.LogInformation("Closing sample period");
                // The period only advances after closing succeeds. If closing throws, the catch
                // logs it, the period stays the same and is still past its end, so the task stays
                // available and the same period is closed on the next run.
                CloseSamplePeriodOfAllSensors();

                // final moves
                _currentDevicePeriod.Set(_currentDevicePeriod.Get().Next);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error in executing device {DeviceId}");
        }
    }

    /// <summary>
    /// All sensor workers fill one shared parameters object. WaitUntilQueueEmpty must finish before
    /// the results and statuses are read, so the result holds every sensor's data for the period
    /// that has not yet been advanced.
    /// </summary>
    internal void CloseSamplePeriodOfAllSensors()
    {
        DateTime end = _currentDevicePeriod.Get().GetEndTimeUtc();

        var parameters = new SensorWorkerCloseSamplePeriodService { EndTime = end };

        var pool = new TrackingThreadPoolWrapper();
        foreach (var workers in _sensors.GetDeviceSensorWorkers(_deviceDef.DeviceId))
        {
            pool.QueueWorkItem(workers.CloseSamplePeriod, parameters);
        }

        pool.WaitUntilQueueEmpty();

        var result = new DeviceResultPart
        {
            DeviceId = _deviceDef.DeviceId,
            Period = _currentDevicePeriod.Get(),
            Results = parameters.GetSensorResults(),
            Statuses = parameters.GetSensorStatusesInPeriod()
        };
        _queue.AppendDeviceResult(result);
    }

    public override bool TaskIsAvailable
    {
        get
        {
            // No period means nothing to close.
            if (_currentDevicePeriod.Get() == null)
            {
                return false;
            }

            // Strictly later than the end: for a period ending at 12:05:00 UTC, a service time of
            // 12:05:00 gives false and 12:05:01 gives true.
            return (_sensors.GetServiceTime().GetCurrentTimeAtService() > _currentDevicePeriod.Get().GetEndTimeUtc());
        }
    }

    public DateTime NextDevicePeriodDateTime
    {
        // Reads the end of the current period, so a period must be set.
        get { return _currentDevicePeriod.Get().GetEndTimeUtc(); }
    }

    /// <summary>
    /// True when no definition has been loaded yet, when the device has been deleted, or when its
    /// hash has changed.
    /// </summary>
    internal bool AnyDefIsChanged()
    {
        if (_deviceDef == null)
        {
            return true;
        }

        var deviceDef = _sensors.GetDeviceDef(_deviceDef.DeviceId);

        if (deviceDef == null)
        {
            return true; // deleted
        }

        if (deviceDef.Hash != _deviceDef.Hash)
        {
            return true; // changed
        }

        return false;
    }

    internal int GetStoragePeriodNumber(int storageFrequency, DateTime nowUtc)
    {
        var currentStoragePeriod = _currentDevicePeriod.Get();
        // Delegates to the current period, which must be set.
        return currentStoragePeriod.GetStoragePeriod(storageFrequency, nowUtc);
    }

    //persistentdatastore: keep in mind that this data is in the store;
    public AgentMemoryDeviceData GetPersistentData()
    {
        var deviceData = new AgentMemoryDeviceData
        {
            Definition = _deviceDef,
            Period = _currentDevicePeriod.Get(),
        };

        return deviceData;
    }

    public void SetPersistentData(AgentMemoryDeviceData data)
    {
        // Incomplete data is ignored, so StartIfPossible computes a fresh period instead.
        if (data?.Period == null)
        {
            return;
        }

        _deviceDef = data.Definition;
        _currentDevicePeriod.Set(data.Period);
        // Tells the next StartIfPossible to keep the restored period instead of recomputing it.
        _reloadedDevicePeriod.Set(true);
    }
}
