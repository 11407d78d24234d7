/*
 * Runs one sensor's lifecycle. StartIfPossible gathers the sensor, device and sensor-type
 * definitions and the credentials, queues requests for any that are missing, and then loads a
 * SensorWrapper, either fresh or from serialized state. Execute takes a sample each time the
 * schedule in _nextSampleTime comes due, and pushes status changes to the service. StopForUpdate
 * serializes the wrapper so it can resume later, and StopForDelete unloads it. CloseSamplePeriod
 * writes the period result and status into a SensorWorkerCloseSamplePeriodService shared by many
 * sensors. _lockObject serializes sampling, starting, stopping and period closing against each
 * other.
 */
using Microsoft.Extensions.Logging;
using Garbedor.Infra.Agent.DataStorage;
using Garbedor.Infra.Agent.Lib;
using Garbedor.Infra.Agent.Lib.Security.Credential;
using Garbedor.Infra.Agent.Queue;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.ServiceGuard.Lib;
using Garbedor.Shared.Messaging;

namespace Garbedor.Infra.Agent.Sensor
{
    public class SensorWorker : ItemWorker
    {
        internal Guid SensorId { get; private set; }
        internal Guid DeviceId { get; private set; }
        private SensorDef? _sensorDef;
        private SensorTypeDef? _sensorTypeDef;
        private DeviceDef? _deviceDef;
        private readonly DeviceWorker _deviceWorker;
        private SensorWrapper? _sensorWrapper;
        /// <summary>
        /// Holds the wrapper state serialized by StopForUpdate. LoadSensor passes it to Deserialize
        /// and then clears it.
        /// </summary>
        private string _persistedState;
        /// <summary>
        /// Holds the result returned by Serialize or Unload. In the maintenance state,
        /// CloseSamplePeriod reports this value in place of a live result.
        /// </summary>
        private string _persistedResult = string.Empty;
        private bool _persistedHasSamples;
        /// <summary>
        /// Null means no sample is scheduled, so TaskIsAvailable returns false.
        /// </summary>
        private readonly Lock<DateTime?> _nextSampleTime = new Lock<DateTime?>(null);
        /// <summary>
        /// Accumulates status changes for the current period. CloseSamplePeriod cuts it at the
        /// period end time.
        /// </summary>
        private StatusInPeriod _statusInPeriod;
        /// <summary>
        /// Wrapped in Lock so GetCurrentStatus can read it without taking _lockObject.
        /// </summary>
        private readonly Lock<StatusInfo> _lastStatusInfo;
        /// <summary>
        /// Service time of the last period close. Execute compares it with the device worker's next
        /// period to decide whether to defer a sample.
        /// </summary>
        private DateTime _lastStoragePeriodTime;
        private readonly object _lockObject = new object();

        internal SensorWorker(
            Guid sensorId,
            Guid deviceId,
            DeviceWorker deviceWorker,
            ISensorWorkers sensors,
            Lib.Security.Credential.CredentialStore credentials,
            Queue.IMessageQueue queue,
            ILogger<SensorWorker> logger) : base(sensors, queue, credentials, logger)
        {
            SensorId = sensorId;
            DeviceId = deviceId;
            _deviceWorker = deviceWorker;
            // Both status holders start with empty status and snapshot, so nothing is null before
            // the first sample.
            _statusInPeriod = StatusInPeriodFactory.Create(new StatusInfo { Status = string.Empty, Snapshot = string.Empty });
            _lastStatusInfo = new Lock<StatusInfo>(new StatusInfo { Status = string.Empty, Snapshot = string.Empty });
        }

        /// <summary>
        /// Stops a started sensor but keeps its state so it can resume. The wait for the lock lasts
        /// one sample period (a SamplePeriod of 5000 waits up to 5 seconds). If the lock is not
        /// taken in time, the update is skipped and only logged.
        /// </summary>
        internal void StopForUpdate(object? data)
        {
            try
            {
                var isTaken = Monitor.TryEnter(_lockObject, TimeSpan.FromMilliseconds(_sensorDef!.SamplePeriod));
                if (isTaken)
                {
                    try
                    {
                        // If this throws, the finally block still releases the monitor and the
                        // outer catch logs the exception.
                        DemandValidState(ItemWorkerState.Started);
                        // Passing true serializes the wrapper instead of unloading it. This lets a
                        // later StartIfPossible call Deserialize and continue where sampling
                        // stopped.
                        UnloadSensor(true);
                        // In this state, CloseSamplePeriod reports the persisted result, and
                        // StartIfPossible reloads the sensor from the persisted state.
                        _state = ItemWorkerState.StoppedForMaintenance;
                    }
                    finally
                    {
                        Monitor.Exit(_lockObject);
                    }
                }
                else
                {
                    _logger.LogError($"Unable to stop sensor {SensorId} for update, skipping sensor update");
                }
            }
            catch (Exception fault)
            {
                _logger.LogError(fault, $"Error in stopping sensor {SensorId} for update");
            }

            _logger.LogInformation($"SensorWorker-StopForUpdate-Finish-{SensorId}");
        }

        /// <summary>
        /// Like StopForUpdate, except the wrapper is unloaded rather than serialized. The final
        /// state makes both StartIfPossible and CloseSamplePeriod do nothing for this sensor.
        /// </summary>
        internal void StopForDelete(object? data)
        {
            try
            {
                var isTaken = Monitor.TryEnter(_lockObject, TimeSpan.FromMilliseconds(_sensorDef!.SamplePeriod));
                if (isTaken)
                {
                    try
                    {
                        DemandValidState(ItemWorkerState.Started);
                        // Unload's return value is kept in _persistedResult, where
                        // GetPersistentData can still expose it.
                        UnloadSensor(false);
                        _state = ItemWorkerState.StoppedForDelete;
                    }
                    finally
                    {
                        Monitor.Exit(_lockObject);
                    }
                }
                else
                {
                    _logger.LogError($"Unable to stop sensor {SensorId} for update, skipping sensor delete");
                }
                _logger.LogInformation($"SensorWorker-StopForDelete-Finish-{SensorId}");
            }
            catch (Exception fault)
            {
                _logger.LogError(fault, $"Error in stopping sensor {SensorId} for delete");
            }
        }

        /// <summary>
        /// data must be the SensorWorkerCloseSamplePeriodService shared for this close. The cast
        /// throws otherwise, and the outer catch logs that.
        /// </summary>
        internal void CloseSamplePeriod(object? data)
        {
            try
            {
                var closeSamplePeriodService =
                    (SensorWorkerCloseSamplePeriodService)data!;

                //Do not close the sample period while a sample is being taken
                //but do not wait forever, give preference to sending a complete device data message
                var isTaken = Monitor.TryEnter(_lockObject, TimeSpan.FromMilliseconds(_sensorDef!.SamplePeriod));
                if (isTaken)
                {
                    // The Started and maintenance cases jump with goto into the
                    // StoppedForFirstLoad case, which is where the monitor is released, so each
                    // handled state leaves through that single exit.
                    switch (_state)
                    {
                        case ItemWorkerState.Started:
                            var result = string.Empty;
                            try
                            {
                                using (new ActionTracker(_sensorDef.SensorId, "CloseSamplePeriod"))
                                {
                                    // If the wrapper throws here, result stays an empty string and
                                    // is still enqueued together with the status.
                                    result = _sensorWrapper!.CloseSamplePeriod();
                                }
                            }
                            catch (Exception fault)
                            {
                                _logger.LogError(fault, $"Error in closing sample period for sensor {SensorId}");
                            }
                            var statusInPeriod = StatusInPeriodFactory.CutStatusForPeriod(_statusInPeriod, closeSamplePeriodService.EndTime);
                            // The service adds with Dictionary.Add, so enqueuing the same sensor
                            // twice into one service instance throws.
                            closeSamplePeriodService.EnqueueSensorResult(_sensorDef.SensorId, result, statusInPeriod);
                            goto case ItemWorkerState.StoppedForFirstLoad;
                        case ItemWorkerState.StoppedForMaintenance:
                            // A sensor stopped for update has no wrapper, so the result serialized
                            // at stop time is reported for this period.
                            var maintenanceResult = _persistedResult;
                            var maintenanceStatusInPeriod = StatusInPeriodFactory.CutStatusForPeriod(_statusInPeriod, closeSamplePeriodService.EndTime);
                            closeSamplePeriodService.EnqueueSensorResult(_sensorDef!.SensorId, maintenanceResult, maintenanceStatusInPeriod);
                            // Once its result has been reported, the persisted state is dropped
                            // and the state becomes StoppedForFirstLoad. The next StartIfPossible
                            // therefore calls Load, not Deserialize.
                            _state = ItemWorkerState.StoppedForFirstLoad;
                            _persistedResult = string.Empty;
                            _persistedState = string.Empty;
                            goto case ItemWorkerState.StoppedForFirstLoad;
                        case ItemWorkerState.StoppedForFirstLoad:
                        case ItemWorkerState.StoppedForDelete:
                            // Records the close time. Execute uses it to avoid sampling into a
                            // period the device worker has not yet closed.
                            _lastStoragePeriodTime = _sensors!.GetServiceTime().GetCurrentTimeAtService();
                            Monitor.Exit(_lockObject);
                            break;
                        default:
                            throw new InvalidOperationException($"Unknown state {_state}.");
                    }
                }
                else
                {
                    _logger.LogError($"Wait for sensor {SensorId} to complete device period took too long, skipping sensor");
                }
            }
            catch (Exception fault)
            {
                _logger.LogError(fault, $"Error in Closing sample period for sensor {SensorId}");
            }
        }

        /// <summary>
        /// Requires _sensorDef, _sensorTypeDef and _deviceDef, which StartIfPossible sets before
        /// calling this. A fresh wrapper is created, initialized with the sensor-type binary, the
        /// class, the definition and the credentials, and given the device address, before its
        /// state is loaded.
        /// </summary>
        private void LoadSensor()
        {
            var credentialInfos = _credentials.GetSetOfCredentialInfosForSensor(_sensorDef!.NeededCredentialKeys);

            _sensorWrapper = new SensorWrapper(_sensorDef.SensorId);

            string errorMessage;
            using (new ActionTracker(_sensorDef.SensorId, "Initialize"))
            {
                _sensorWrapper.Initialize(_context!,
                    _sensorTypeDef!.Binary!.Name!,
                    _sensorTypeDef.Class!,
                    _sensorDef.Definition!,
                    credentialInfos,
                    _logger,
                    out errorMessage);
            }
            // A non-empty error message becomes a SensorException, which StartIfPossible handles
            // separately from other exceptions.
            if (!String.IsNullOrEmpty(errorMessage))
            {
                throw new SensorException(SensorException.ObjectTypeEnum.Sensor, _sensorDef.SensorId, "Initialize", errorMessage);
            }
            using (new ActionTracker(_sensorDef.SensorId, "SetDeviceAddress"))
            {
                _sensorWrapper.SetDeviceAddress(_deviceDef!.Address!);
            }
            // A first load starts the sensor fresh, while maintenance restores the serialized
            // state. The persisted fields are then cleared so the same state is not restored a
            // second time.
            switch (_state)
            {
                case ItemWorkerState.StoppedForFirstLoad:
                    using (new ActionTracker(_sensorDef.SensorId, "Load"))
                    {
                        _sensorWrapper.Load();
                    }
                    break;
                case ItemWorkerState.StoppedForMaintenance:
                    using (new ActionTracker(_sensorDef.SensorId, "Deserialize"))
                    {
                        _sensorWrapper.Deserialize(_persistedState, _persistedHasSamples);
                    }
                    _persistedResult = string.Empty;
                    _persistedState = string.Empty;
                    _persistedHasSamples = false;
                    break;
                default:
                    throw new InvalidOperationException($"State {_state} is invalid.");
            }
        }

        /// <summary>
        /// Does nothing when no wrapper is loaded. Either way, the wrapper reference is dropped
        /// afterwards.
        /// </summary>
        private void UnloadSensor(bool persistData)
        {
            if (_sensorWrapper != null)
            {
                if (persistData)
                {
                    using (new ActionTracker(_sensorDef!.SensorId, "Serialize"))
                    {
                        _sensorWrapper.Serialize(out var result, out var state, out var hasSamples);

                        _persistedResult = result;
                        _persistedState = state;
                        _persistedHasSamples = hasSamples;
                    }
                }
                else
                {
                    using (new ActionTracker(_sensorDef!.SensorId, "Unload"))
                    {
                        _persistedResult = _sensorWrapper.Unload();
                    }
                }

                _sensorWrapper = null;
            }
        }

        public override Guid TaskGuid { get { return SensorId; } }

        /// <summary>
        /// True only when a sample is scheduled and service time has passed it strictly. With next
        /// 12:00:05, the property is false at 12:00:05 and true at 12:00:06.
        /// </summary>
        public override bool TaskIsAvailable
        {
            get
            {
                if (_nextSampleTime.Get().HasValue)
                {
                    return _sensors!.GetServiceTime().GetCurrentTimeAtService() > _nextSampleTime.Get()!.Value;
                }
                else
                {
                    return false;
                }
            }
        }

        protected override void Execute(object? o)
        {
            try
            {
                lock (_lockObject)
                {
                    // Clearing the schedule makes TaskIsAvailable false until StartIfPossible sets
                    // a start time again.
                    if (_state != ItemWorkerState.Started)
                    {
                        _logger.LogWarning($"Sensor {TaskGuid} was executed but not in state running");
                        _nextSampleTime.Set(null);
                        return;
                    }


                    // When the device worker is due and its next device period lies after the last
                    // close, the sample is skipped without being rescheduled. The task stays
                    // available and is retried once CloseSamplePeriod has updated
                    // _lastStoragePeriodTime.
                    if (_deviceWorker!.TaskIsAvailable)
                    {
                        if (_lastStoragePeriodTime < _deviceWorker.NextDevicePeriodDateTime)
                        {
                            _logger.LogInformation($"Skipping measurement cycle for sensor {TaskGuid} due to device worker {_deviceWorker.TaskGuid} task availability");
                            return;
                        }
                    }

                    // The device worker maps the current service time and the sensor's
                    // StoragePeriod to the period number passed to MakeSample.
                    var storagePeriodNumber = _deviceWorker.GetStoragePeriodNumber(_sensorDef!.StoragePeriod, _sensors!.GetServiceTime().GetCurrentTimeAtService());

                    try
                    {
                        string status, snapshot;
                        // An inactive sensor takes no sample and records an empty status and
                        // snapshot.
                        if (_sensorDef.IsActive)
                        {
                            using (new ActionTracker(_sensorDef.SensorId, "MakeSample"))
                            {
                                _sensorWrapper!.MakeSample(storagePeriodNumber, out status, out snapshot, _sensors.GetServiceTime().LocalTimeOffset);
                            }
                        }
                        else
                        {
                            status = String.Empty;
                            snapshot = String.Empty;
                        }

                        // Time is read after sampling, so the status timestamp reflects when the
                        // sample finished.
                        var currentTimeAtService = _sensors.GetServiceTime().GetCurrentTimeAtService();
                        var statusInfo = new StatusInfo { Status = status, Snapshot = snapshot };
                        _lastStatusInfo.Set(statusInfo);
                        // A status change message is sent only when AddStatus returns true.
                        if (StatusInPeriodFactory.AddStatus(_statusInPeriod, currentTimeAtService, statusInfo))
                        {
                            SendStatusChangeMessageToService(_sensorDef.SensorId, currentTimeAtService, _sensors.GetCurrentDeviceStatusInfos(_deviceDef!.DeviceId));
                        }
                    }
                    catch (Exception fault)
                    {
                        _logger.LogError(fault, "Error while making sensor sample");
                    }

                    // Rescheduling happens even when sampling failed, so a failing sensor keeps
                    // being attempted once per sample period.
                    _nextSampleTime.Set(TimeCalc.CalculateNextSampleTime(_sensors.GetServiceTime().GetCurrentTimeAtService(), _nextSampleTime.Get(), _sensorDef.SamplePeriod));
                }
            }
            catch (Exception fault)
            {
                _logger.LogError(fault, "Error while making executing sensor");
            }
        }

        /// <summary>
        /// The message carries the current status of every sensor on the device, not only this one.
        /// Immediate communication is then requested so the change reaches the service quickly.
        /// </summary>
        private void SendStatusChangeMessageToService(Guid sensorId, DateTime timestamp, Dictionary<Guid, StatusInfo> statusInfos)
        {
            _queue!.AppendSensorStatusChange(new SensorStatusChange
            {
                SensorId = sensorId,
                TimestampUtc = new MessagingDateTime(timestamp),
                StatusInfos = statusInfos
            });

            _sensors!.RequireImmediateCommunication();
        }

        internal StatusInfo GetCurrentStatus()
        {
            return _lastStatusInfo.Get();
        }

        /// <summary>
        /// Acts only in the two stopped-for-load states. requireImmediateCommunicationToService is
        /// only ever set to true here, never reset, so a caller can accumulate it across many
        /// sensors.
        /// </summary>
        internal void StartIfPossible(ref bool requireImmediateCommunicationToService, double startOffset)
        {
            lock (_lockObject)
            {
                try
                {
                    switch (_state)
                    {
                        case ItemWorkerState.StoppedForFirstLoad:
                        case ItemWorkerState.StoppedForMaintenance:
                            var isReady = true;
                            _sensorDef = _sensors!.GetSensorDef(SensorId);
                            // A definition that no longer exists means the sensor was removed, so
                            // the worker goes straight to the delete state.
                            if (_sensorDef == null)
                            {
                                isReady = false;
                                _state = ItemWorkerState.StoppedForDelete;
                                break;
                            }
                            _deviceDef = _sensors.GetDeviceDef(_sensorDef!.DeviceId);
                            // A missing device definition, or one whose hash does not match the
                            // sensor's recorded DeviceHash, is requested from the service.
                            if (_deviceDef == null || _deviceDef.Hash != _sensorDef.DeviceHash)
                            {
                                _queue!.AppendRequestDef(new RequestDef { Type = RequestDef.RequestDefPartType.Device, Id = _sensorDef.DeviceId, Hash = _sensorDef.DeviceHash });
                                isReady = false;
                                requireImmediateCommunicationToService = true;
                            }
                            _sensorTypeDef = _sensors!.GetSensorTypeDef(_sensorDef.SensorTypeId, _sensorDef.SensorTypeHash);
                            if (_sensorTypeDef == null)
                            {
                                _queue!.AppendRequestDef(new RequestDef { Type = RequestDef.RequestDefPartType.SensorType, Id = _sensorDef.SensorTypeId, Hash = _sensorDef.SensorTypeHash });
                                isReady = false;
                                requireImmediateCommunicationToService = true;
                            }
                            // Every missing piece is requested in one pass, rather than stopping
                            // at the first, so all of them can arrive in a single exchange.
                            if (_sensorDef?.NeededCredentialKeys != null)
                            {
                                foreach (var neededCredentialKey in _sensorDef.NeededCredentialKeys)
                                {
                                    if (!_credentials!.CredentialInfoIsPresent(neededCredentialKey))
                                    {
                                        _queue!.AppendRequestDef(new RequestDef
                                        {
                                            Type = RequestDef.RequestDefPartType.Credentials,
                                            Name = neededCredentialKey
                                        });
                                        isReady = false;
                                        requireImmediateCommunicationToService = true;
                                    }
                                }
                            }

                            // When not ready, the state is left unchanged, so a later call retries
                            // once the requested definitions have arrived.
                            if (!isReady) goto case ItemWorkerState.Started;

                            LoadSensor();
                            // startOffset is passed to the start-time calculation along with the
                            // previous schedule and the sample period.
                            _nextSampleTime.Set(TimeCalc.CalculateStartSampleTime(_sensors.GetServiceTime().GetCurrentTimeAtService(), _nextSampleTime.Get(), _sensorDef!.SamplePeriod, startOffset));
                            _state = ItemWorkerState.Started;
                            _logger.LogInformation($"Started sensor {SensorId}");
                            goto case ItemWorkerState.Started;
                        case ItemWorkerState.Started:
                        case ItemWorkerState.StoppedForDelete:
                            break;
                        default:
                            throw new InvalidOperationException($"Unknown state {_state}.");
                    }
                }
                catch(SensorException fault)
                {
                    // A sensor that fails Initialize is still marked Started, so later calls stop
                    // retrying the load. Other exceptions leave the state as it was, so the next
                    // call retries.
                    _state = ItemWorkerState.Started;
                    _logger.LogError(fault, $"Unable to load sensor {SensorId}");
                }
                catch (Exception fault)
                {
                    _logger.LogError(fault, $"Unable to load sensor {SensorId}");
                }
            }
        }

        /// <summary>
        /// Returns true when the definition has been removed, when none is loaded yet, or when any
        /// of the sensor, device or sensor-type hashes differs from the loaded definition.
        /// </summary>
        internal bool AnyDefIsChanged()
        {
            var sensorDef = _sensors!.GetSensorDef(SensorId);
            if (sensorDef == null)
            {
                return true;
            }
            if (_sensorDef == null)
            {
                return true;
            }
            if (sensorDef.SensorHash != _sensorDef.SensorHash)
            {
                return true;
            }
            if (sensorDef.DeviceHash != _sensorDef.DeviceHash)
            {
                return true;
            }
            if (sensorDef.SensorTypeHash != _sensorDef.SensorTypeHash)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Captures what a restart needs. IsMaintenance records whether serialized state is waiting
        /// to be restored.
        /// </summary>
        public AgentMemorySensorData GetPersistentData()
        {
            return new AgentMemorySensorData
            {
                IsMaintenance = _state == ItemWorkerState.StoppedForMaintenance,
                Definition = _sensorDef,
                State = _persistedState,
                Result = _persistedResult,
                HasSamples = _persistedHasSamples,
                NextSampleTime = _nextSampleTime.Get(),
                StatusInPeriod = _statusInPeriod,
                LastStatusInfo = _lastStatusInfo.Get()
            };
        }

        /// <summary>
        /// A null argument is ignored. Otherwise the state is set so that StartIfPossible either
        /// deserializes the maintenance state or loads the sensor fresh.
        /// </summary>
        public void SetPersistentData(AgentMemorySensorData data)
        {
            if (data != null)
            {
                _state = data.IsMaintenance ? ItemWorkerState.StoppedForMaintenance : ItemWorkerState.StoppedForFirstLoad;
                _persistedState = data.State;
                _persistedResult = data.Result;
                _persistedHasSamples = data.HasSamples;
                _nextSampleTime.Set(data.NextSampleTime);
                _lastStatusInfo.Set(data.LastStatusInfo!);
                // Without a stored value, the empty status created in the constructor is kept.
                if (data.StatusInPeriod != null)
                {
                    _statusInPeriod = data.StatusInPeriod;
                }
            }
        }
    }

    /// <summary>
    /// Collects per-sensor results and period statuses for one period close. EndTime must be set
    /// before sensors call CloseSamplePeriod, because each sensor uses it to cut its status.
    /// </summary>
    internal class SensorWorkerCloseSamplePeriodService
    {
        private readonly Dictionary<Guid, string> _sensorResults = new Dictionary<Guid, string>();
        private readonly Dictionary<Guid, StatusInPeriod> _sensorStatusesInPeriod = new Dictionary<Guid, StatusInPeriod>();

        public DateTime EndTime { get; set; }

        /// <summary>
        /// Returns the live dictionary, not a copy, and takes no lock.
        /// </summary>
        internal Dictionary<Guid, string> GetSensorResults()
        {
            return _sensorResults;
        }

        internal Dictionary<Guid, StatusInPeriod> GetSensorStatusesInPeriod()
        {
            return _sensorStatusesInPeriod;
        }

        internal void EnqueueSensorResult(Guid sensorId, string data, StatusInPeriod statusInPeriod)
        {
            // The lock on _sensorResults guards both dictionaries, so concurrent sensors cannot
            // interleave their two adds.
            lock (_sensorResults)
            {
                _sensorResults.Add(sensorId, data);
                _sensorStatusesInPeriod.Add(sensorId, statusInPeriod);
            }
        }
    }
}
