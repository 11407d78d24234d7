/*
 * Runs one sensor's life cycle in the agent. A SensorWorker loads the sensor into a SensorWrapper
 * created in a separate app domain. It takes a sample each time its scheduled time passes, and it
 * reports status changes and per-period results to the service. StartIfPossible moves the worker
 * from stopped_for_first_load or stopped_for_maintenance to started, but only once every device,
 * sensor type, binary and credential it needs is present; missing ones are requested first.
 * StopForUpdate serializes the sensor so a later start can deserialize it, while StopForDelete
 * unloads it. Every write to _state happens under lock(this), and wrapper failures returned as
 * text are raised or logged as SensorException.
 */
using System;
using System.Collections.Generic;

using log4net;

using Garbedor.Infra.Shared;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent
{

    public class SensorException : ApplicationException
    {
        public enum ObjectTypeEnum
        {
            Sensor,
            AdhocAction
        }

        /// <summary>
        /// Wraps a thrown exception; the message puts the object type before the id, e.g.
        /// methodName "Load" for a Sensor gives "Method 'Load' in Sensor '&lt;id&gt;' failed.", and
        /// Data carries the same three values for log filtering.
        /// </summary>
        internal SensorException(ObjectTypeEnum objectType, Guid sensorId, string methodName, Exception ex)
            : base(String.Format("Method '{0}' in {2} '{1}' failed.", methodName, sensorId, objectType), ex)
        {
            Data.Add("ObjectType", objectType);
            Data.Add("SensorID", sensorId);
            Data.Add("MethodName", methodName);
        }

        /// <summary>
        /// Used when the wrapper reports failure as a returned text instead of throwing, so there
        /// is no inner exception and the text is appended to the message.
        /// </summary>
        internal SensorException(ObjectTypeEnum objectType, Guid sensorId, string methodName, string exceptionText)
            : base(String.Format("Method '{0}' in {2} '{1}' failed. Exception Text: {3}", methodName, sensorId, objectType, exceptionText))
        {
            Data.Add("ObjectType", objectType);
            Data.Add("SensorID", sensorId);
            Data.Add("MethodName", methodName);
        }
    }

    internal class SensorWorker : ItemWorker
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SensorWorker));

        internal Guid SensorId { get; private set; }

        internal Guid DeviceId { get; private set; }
        /// <summary>
        /// Reloaded from the definition store each time StartIfPossible runs in a stopped state,
        /// and the baseline that AnyDefIsChanged compares hashes against.
        /// </summary>
        private SensorDef _sensorDef;
        private readonly object _sensorDefLock = new object();
        private SensorTypeDef _sensorTypeDef;
        private DeviceDef _deviceDef;
        private readonly DeviceWorker _deviceWorker;

        /// <summary>
        /// Non-null only between LoadSensor and UnloadSensor; every sensor call goes through it.
        /// </summary>
        private SensorWrapper _sensorWrapper;

        /// <summary>
        /// Holds the result from Serialize (stop for update) or Unload (stop for delete);
        /// CloseSamplePeriod sends it while the sensor is stopped for maintenance.
        /// </summary>
        private string _persistedResult = String.Empty;
        /// <summary>
        /// Saved by Serialize and handed back to Deserialize when a maintenance stop restarts,
        /// together with _persistedHasSamples.
        /// </summary>
        private string _persistedState;
        private bool _persistedHasSamples;
        /// <summary>
        /// Collects timestamped statuses from Execute; CloseSamplePeriod cuts them at each period's
        /// end time.
        /// </summary>
        private readonly StatusInPeriod _statusInPeriod;
        /// <summary>
        /// Read by GetCurrentStatus without taking lock(this).
        /// </summary>
        private readonly Lock<StatusInfo> _lastStatusInfo;
        /// <summary>
        /// Null means no sample is scheduled, which makes TaskIsAvailable false.
        /// </summary>
        private readonly Lock<DateTime?> _nextSampleTime = new Lock<DateTime?>(null);

        internal SensorWorker(Guid sensorId, Guid deviceId, Worker worker, DeviceWorker deviceWorker)
        {
            SensorId = sensorId;
            DeviceId = deviceId;
            _worker = worker;
            _deviceWorker = deviceWorker;
            // Both start with empty status and snapshot, so GetCurrentStatus returns empty values
            // until the first successful sample.
            _statusInPeriod = StatusInPeriodFactory.Create(new StatusInfo() { Status = String.Empty, Snapshot = String.Empty });
            _lastStatusInfo = new Lock<StatusInfo>(new StatusInfo() { Status = String.Empty, Snapshot = String.Empty });
        }

        internal void StopForUpdate(object data)
        {
            try
            {
                lock (this) // ensure no other thread is changing the state simultaniously
                {
                    // Only a started sensor can be stopped; if this check or serialization throws,
                    // the catch logs it and _state keeps its old value.
                    DemandValidState(ItemWorkerState.started);

                    // Serializing fills the persisted fields that CloseSamplePeriod and the next
                    // LoadSensor (via Deserialize) consume.
                    UnloadSensor(true);

                    _state = ItemWorkerState.stopped_for_maintenance;
                }
            }
            catch (Exception ex)
            {
                Log.Error(String.Empty, ex);
            }

            // Outside the try, so the finish message is logged even when the stop failed, unlike
            // StopForDelete.
            Log.Info(String.Format("SensorWorker-StopForUpdate-Finish-{0}", SensorId));
        }

        internal void StopForDelete(object data)
        {
            try
            {
                lock (this) // ensure no other thread is changing the state simultaniously
                {
                    DemandValidState(ItemWorkerState.started);

                    // Unloads without serializing; once the state becomes stopped_for_delete,
                    // CloseSamplePeriod enqueues nothing for this sensor.
                    UnloadSensor(false);

                    _state = ItemWorkerState.stopped_for_delete;
                }

                // Logged only when the stop succeeded.
                Log.Info(String.Format("SensorWorker-StopForDelete-Finish-{0}", SensorId));
            }
            catch (Exception ex)
            {
                Log.Error(String.Empty, ex);
            }
        }

        internal void CloseSamplePeriod(object data)
        {
            try
            {
                // A wrong argument type fails here and is logged by the catch like any other
                // error.
                var closeSamplePeriodService = (SensorWorkerCloseSamplePeriodService)data;

                lock (this) // ensure no other thread is changing the state simultaniously
                {
                    switch (_state)
                    {
                        case ItemWorkerState.started:
                            string exceptionText;
                            string result;
                            using (new ActionTracker(_sensorDef.SensorId, "CloseSamplePeriod"))
                            {
                                result = _sensorWrapper.CloseSamplePeriod(out exceptionText); 
                            }
                            // A reported failure is logged, but the returned result is still
                            // enqueued below.
                            if (!String.IsNullOrEmpty(exceptionText))
                            {
                                Log.Error(String.Empty,  new SensorException(SensorException.ObjectTypeEnum.Sensor, _sensorDef.SensorId, "CloseSamplePeriod", exceptionText));
                            }

                            // Statuses recorded by Execute up to EndTime form this period's status
                            // history.
                            var statusInPeriod = StatusInPeriodFactory.CutStatusForPeriod(_statusInPeriod, closeSamplePeriodService.EndTime);

                            closeSamplePeriodService.EnqueueSensorResult(_sensorDef.SensorId, result, statusInPeriod);

                            // Jumps to the empty first-load case, so this acts as a break.
                            goto case ItemWorkerState.stopped_for_first_load;

                        case ItemWorkerState.stopped_for_maintenance:
                            // use persistedData
                            var persistedResult = _persistedResult;
                            // A sensor stopped for update still reports a result, taken from what
                            // Serialize returned at the stop.
                            var statusInPeriodTemp = StatusInPeriodFactory.CutStatusForPeriod(_statusInPeriod, closeSamplePeriodService.EndTime);
                            closeSamplePeriodService.EnqueueSensorResult(_sensorDef.SensorId, persistedResult, statusInPeriodTemp);
                            // Moving to first-load makes the next LoadSensor call Load with the
                            // new definition instead of Deserialize, and the cleared fields keep
                            // the old state from being reused.
                            _state = ItemWorkerState.stopped_for_first_load;
                            // we need to create new persisted data, so we'll get a result with the new sensor definition as base
                            _persistedResult = String.Empty;
                            _persistedState = String.Empty;

                            goto case ItemWorkerState.stopped_for_first_load;

                        case ItemWorkerState.stopped_for_first_load:
                            // no data available for these states
                            break;

                        case ItemWorkerState.stopped_for_delete:
                            break;

                        default:
                            throw new InvalidOperationException(String.Format("Unknown state {0}.", _state));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(String.Empty, ex);
            }
        }

        private void LoadSensor()
        {
            // Gathers only the credentials this sensor's definition names; StartIfPossible has
            // already requested any that were missing.
            var neededCredentialInfos = _worker.CredentialStore.GetSetOfCredentialInfosForSensor(_sensorDef.NeededCredentialKeys);

            var directory = GetAssemblyFolder();
            var path = WrapperBase.GetSensorWrapperAssemblyPath();
            // The wrapper lives in another app domain; _sensorWrapper is set before Initialize, so
            // it is non-null even if Initialize reports an error.
            _sensorWrapper = _worker.AppDomainWrapper.CreateInstanceInAppDomain<SensorWrapper>(directory, path);

            var sensorTypeAssemblyInfos = GetListOfAssemblies(_sensorTypeDef);
            string exceptionText;
            using (new ActionTracker(_sensorDef.SensorId, "Initialize"))
            {
                // Passes the type's assemblies, class name, sensor definition and credentials;
                // errors come back as text and are raised as SensorException.
                _sensorWrapper.Initialize(directory, sensorTypeAssemblyInfos, _sensorTypeDef.Class, _sensorDef.Definition, neededCredentialInfos, out exceptionText);
            }
            if (!String.IsNullOrEmpty(exceptionText))
            {
                throw new SensorException(SensorException.ObjectTypeEnum.Sensor, _sensorDef.SensorId, "Initialize", exceptionText);
            }

            using (new ActionTracker(_sensorDef.SensorId, "SetDeviceAddress"))
            {
                _sensorWrapper.SetDeviceAddress(_deviceDef.Address);
            }

            // _state is still the stopped state here because StartIfPossible sets started only
            // after this method returns.
            switch (_state)
            {
                case ItemWorkerState.stopped_for_first_load:
                    // execute 'Load' operation (and load nothing before that)
                    using (new ActionTracker(_sensorDef.SensorId, "Load"))
                    {
                        // First load runs the sensor's own Load with no restored state.
                        _sensorWrapper.Load(out exceptionText);
                    }
                    if (!String.IsNullOrEmpty(exceptionText))
                    {
                        throw new SensorException(SensorException.ObjectTypeEnum.Sensor, _sensorDef.SensorId, "Load", exceptionText);
                    }
                    break;
                
                case ItemWorkerState.stopped_for_maintenance:
                    using (new ActionTracker(_sensorDef.SensorId, "Deserialize"))
                    {
                        // Restores the state and sample flag that UnloadSensor(true) saved at the
                        // stop for update.
                        _sensorWrapper.Deserialize(_persistedState, _persistedHasSamples, out exceptionText);
                    }
                    if (!String.IsNullOrEmpty(exceptionText))
                    {
                        throw new SensorException(SensorException.ObjectTypeEnum.Sensor, _sensorDef.SensorId, "Deserialize", exceptionText);
                    }

                    // Cleared once consumed, so a later period close or restart cannot reuse stale
                    // data.
                    _persistedResult = String.Empty;
                    _persistedState = String.Empty;
                    _persistedHasSamples = false;
                    break;

                default:
                    throw new InvalidOperationException(String.Format("State {0} is invalid.", _state));
            }
        }

        /// <summary>
        /// Does nothing when no wrapper is loaded, leaving the persisted fields untouched; if a
        /// wrapper call reports an error, the throw happens before _sensorWrapper is cleared.
        /// </summary>
        private void UnloadSensor(bool persistData)
        {
            // 'persistData' means unload for maintanance, otherwise for delete - delete even samples

            if (_sensorWrapper != null)
            {
                if (persistData)
                {
                    string persistedResult;
                    string persistedState;
                    bool persistedHasSamples;
                    string exceptionText;
                    using (new ActionTracker(_sensorDef.SensorId, "Serialize"))
                    {
                        // Result, state and sample flag are kept in fields only after a successful
                        // call.
                        _sensorWrapper.Serialize(out persistedResult, out persistedState, out persistedHasSamples, out exceptionText);
                    }
                    if (!String.IsNullOrEmpty(exceptionText))
                    {
                        throw new SensorException(SensorException.ObjectTypeEnum.Sensor, _sensorDef.SensorId, "Serialize", exceptionText);
                    }

                    _persistedResult = persistedResult;
                    _persistedState = persistedState;
                    _persistedHasSamples = persistedHasSamples;
                }
                else
                {
                    string exceptionText;
                    using (new ActionTracker(_sensorDef.SensorId, "Unload"))
                    {
                        // Unload's return value is kept as the persisted result even on the delete
                        // path.
                        _persistedResult = _sensorWrapper.Unload(out exceptionText);
                    }
                    if (!String.IsNullOrEmpty(exceptionText))
                    {
                        throw new SensorException(SensorException.ObjectTypeEnum.Sensor, _sensorDef.SensorId, "Unload", exceptionText);
                    }
                }

                // release the instance, so that the SensorWrapper object may be disposed after the appDomain is unloaded
                // which happens after the SensorWorker has 'unloaded'
                _sensorWrapper = null;
            }
        }

        public override Guid TaskGuid
        {
            get { return SensorId; }
        }

        /// <summary>
        /// True only once the current service time is strictly later than the scheduled sample
        /// time: scheduled at 60 s, a check at 60 s gives false and one at 61 s gives true.
        /// </summary>
        public override bool TaskIsAvailable
        {
            get
            {
                var nextSampleTime = _nextSampleTime.Get();
                if (nextSampleTime == null)
                {
                    return false;
                }

                var curTime = _worker.ServiceTime.GetCurrentTimeAtService();
                return curTime > nextSampleTime.Value;
            }
        }

        /// <summary>
        /// Takes one sample if the worker is started and its device worker has nothing pending,
        /// records the status, then schedules the next sample.
        /// </summary>
        public override void Execute(object o)
        {
            try
            {
                lock (this) // ensure no other thread is changing the state simultaniously
                {
                    if (_state != ItemWorkerState.started)
                    {
                        // Clearing the schedule keeps a worker that is not started from being
                        // offered as available again.
                        _nextSampleTime.Set(null);
                        return;
                    }

                    // Returns without rescheduling, so the old sample time stays in the past and
                    // this sensor is offered again on a later check.
                    if (_deviceWorker.TaskIsAvailable)
                    {
                        return;
                    }

                    // The storage period number comes from the device worker for the current
                    // service time and is passed to MakeSample.
                    var storagePeriodNumber = _deviceWorker.GetStoragePeriodNumber(_sensorDef.StoragePeriod,
                                                                                   _worker.ServiceTime.GetCurrentTimeAtService());

                    string status;
                    string snapshot;
                    string exceptionText;
                    if (_sensorDef.IsActive)
                    {
                        using (new ActionTracker(_sensorDef.SensorId, "MakeSample"))
                        {
                            _sensorWrapper.MakeSample(storagePeriodNumber, out status, out snapshot,
                                                      _worker.ServiceTime.LocalTimeOffset, out exceptionText);
                        }
                    }
                    else
                    {
                        // An inactive sensor still records an empty status on each run, so a
                        // switch from active to inactive can appear as a status change.
                        status = String.Empty;
                        snapshot = String.Empty;
                        exceptionText = String.Empty;
                    }

                    // Empty or whitespace-only exception text counts as success.
                    if (String.IsNullOrWhiteSpace(exceptionText))
                    {
                        var statusTimestamp = _worker.ServiceTime.GetCurrentTimeAtService();
                        var statusInfo = new StatusInfo() { Status = status, Snapshot = snapshot };
                        _lastStatusInfo.Set(statusInfo);
                        // AddStatus reports whether the status changed; only then is a message
                        // sent to the service.
                        var statusChanged = StatusInPeriodFactory.AddStatus(_statusInPeriod, statusTimestamp, statusInfo);

                        // If status has changed, call 'EnqueueStatusUpdate' for sensor.
                        if (statusChanged)
                        {
                            // The message carries the current status of every sensor on the same
                            // device, not just this one.
                            SendStatusChangeMessageToService(_sensorDef.SensorId, statusTimestamp, _worker.SensorWorkers.GetCurrentDeviceStatusInfos(_deviceDef.DeviceId));
                        }
                    }
                    else
                    {
                        // A failed sample leaves the last status and the status history unchanged.
                        Log.Error(String.Empty, new SensorException(SensorException.ObjectTypeEnum.Sensor, _sensorDef.SensorId, "MakeSample", exceptionText));
                    }

                    // Rescheduled after both successful and failed samples, using the previous
                    // scheduled time and the sample period.
                    _nextSampleTime.Set(TimeCalc.CalculateNextSampleTime(_worker.ServiceTime.GetCurrentTimeAtService(), _nextSampleTime.Get(), _sensorDef.SamplePeriod));
                }
            }
            catch (Exception ex)
            {
                Log.Error(String.Empty, ex);
            }
            finally
            {
                // The finally runs on the early returns too, so the running flag is always reset.
                TaskIsRunning = false;
            }
        }

        private void SendStatusChangeMessageToService(Guid sensorId, DateTime timestamp, Dictionary<Guid, StatusInfo> statusInfos)
        {
            var status = new SensorStatusChange()
            {
                SensorId = sensorId,
                TimestampUtc = new MessagingDateTime(timestamp),
                StatusInfos = statusInfos,
            };
            // Queues the change and asks the worker to talk to the service at once instead of
            // waiting for its normal cycle.
            _worker.SensorStatusChangeQueue.Append(status);
            _worker.RequireImmediateCommunication();
        }

        internal StatusInfo GetCurrentStatus()
        {
            return _lastStatusInfo.Get();
        }

        /// <summary>
        /// Acts only in the two stopped-but-restartable states, and the flag is only ever set to
        /// true, never reset, so a caller can pass one flag through several sensors.
        /// </summary>
        internal void StartIfPossible(RequestDefQueue requestDefQueue, ref bool requireImmediateCommunicationToService)
        {
            lock (this) // ensure no other thread is changing the state simultaniously
            {
                switch (_state)
                {
                    case ItemWorkerState.stopped_for_first_load:
                    case ItemWorkerState.stopped_for_maintenance:
                        bool readyToStart = true;

                        // A sensor whose definition is gone is marked for delete and never loaded.
                        _sensorDef = _worker.SensorWorkers.GetSensorDef(SensorId);
                        if (_sensorDef == null)
                        {
                            readyToStart = false;
                            _state = ItemWorkerState.stopped_for_delete;
                            break;
                        }

                        _deviceDef = _worker.SensorWorkers.GetDeviceDef(_sensorDef.DeviceId);
                        // The device definition must exist and match the hash the sensor
                        // definition expects; otherwise it is requested by id and hash.
                        if (_deviceDef == null || _deviceDef.Hash != _sensorDef.DeviceHash)
                        {
                            requestDefQueue.Append(new RequestDef() {Type = RequestDef.RequestDefPartType.device, Id = _sensorDef.DeviceId, Hash = _sensorDef.DeviceHash});
                            readyToStart = false;
                            requireImmediateCommunicationToService = true;
                        }

                        // The sensor type is looked up by id and hash together, so a stale version
                        // counts as missing.
                        _sensorTypeDef = _worker.SensorWorkers.GetSensorTypeDef(_sensorDef.SensorTypeId, _sensorDef.SensorTypeHash);
                        if (_sensorTypeDef == null)
                        {
                            requestDefQueue.Append(new RequestDef() {Type = RequestDef.RequestDefPartType.sensorType, Id = _sensorDef.SensorTypeId, Hash = _sensorDef.SensorTypeHash});
                            readyToStart = false;
                            requireImmediateCommunicationToService = true;
                        }
                        else
                        {
                            // check if all dependable assembly files are there
                            RequestBinariesIfNotPresent(_sensorTypeDef, ref readyToStart, ref requireImmediateCommunicationToService);
                        }

                        // The checks do not stop at the first gap, so every missing device, type,
                        // binary and credential is requested in one pass.
                        if (_sensorDef.NeededCredentialKeys != null)
                        {
                            foreach (var credentialKey in _sensorDef.NeededCredentialKeys)
                            {
                                if (!_worker.CredentialStore.CredentialInfoIsPresent(credentialKey))
                                {
                                    requestDefQueue.Append(new RequestDef() {Type = RequestDef.RequestDefPartType.credential, Name = credentialKey});
                                    readyToStart = false;
                                    requireImmediateCommunicationToService = true;
                                }
                            }
                        }

                        // The goto lands on an empty case, leaving the state unchanged until a
                        // later call finds everything present.
                        if (!readyToStart) // don't start device for now

                            goto case ItemWorkerState.started;

                        // No catch here: if loading throws, the exception reaches the caller, the
                        // state stays stopped and no sample time is set.
                        LoadSensor();

                        // The first sample is scheduled before the state becomes started, so
                        // Execute finds a time as soon as it sees started.
                        _nextSampleTime.Set(TimeCalc.CalculateNextSampleTime(_worker.ServiceTime.GetCurrentTimeAtService(), _nextSampleTime.Get(), _sensorDef.SamplePeriod));

                        _state = ItemWorkerState.started;
                        break;

                    case ItemWorkerState.started:
                    case ItemWorkerState.stopped_for_delete:
                        // nothing to do
                        break;

                    default:
                        throw new InvalidOperationException(String.Format("Unknown state {0}.", _state));
                }
            }
        }

        /// <summary>
        /// Returns true when the stored sensor definition is gone or any of its sensor, device or
        /// sensor type hashes differ from the definition loaded at start.
        /// </summary>
        internal bool AnyDefIsChanged()
        {
            try
            {
                var sensorDef = _worker.SensorWorkers.GetSensorDef(SensorId);
                if (sensorDef == null)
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
            catch (Exception)
            {
                throw;
            }
        }
    }
}
