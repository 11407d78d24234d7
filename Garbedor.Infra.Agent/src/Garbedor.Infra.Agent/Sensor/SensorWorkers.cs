/*
 * Keeps the agent's sensor, device, sensor-type and adhoc-action definitions in Guid-keyed
 * dictionaries and reconciles a set of device, sensor and adhoc-action workers against them.
 * Definitions arrive first through the AddOrUpdate methods. A refresh, store or restore pass then
 * stops workers whose definitions changed or disappeared, drops those stopped for delete, creates
 * workers for new definitions and starts whatever is stopped. Device workers must be created
 * before sensor workers, because each sensor worker is built around the device worker for its
 * DeviceId. Workers receive this instance and read their definitions, service time and
 * immediate-communication requests back through it.
 */
using Microsoft.Extensions.Logging;
using Garbedor.Infra.Agent.Lib;
using Garbedor.Infra.Agent.Lib.Security.Credential;
using Garbedor.Infra.Agent.Lib.TaskManagement;
using Garbedor.Infra.Agent.Queue;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.ServiceGuard.Lib;
using Garbedor.Infra.Agent.DataStorage;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.Agent.Sensor
{
    public class SensorWorkers : ISensorWorkers
    {
        /// <summary>
        /// Sensor type definitions keyed by SensorTypeId; unlike sensors and devices they have no
        /// delete path apart from ResetAll.
        /// </summary>
        private readonly Dictionary<Guid, SensorTypeDef> _sensorTypeDefs = new();
        /// <summary>
        /// Device definitions keyed by DeviceId; a device worker survives a stop pass only while
        /// its id is here and at least one sensor definition refers to it.
        /// </summary>
        private readonly Dictionary<Guid, DeviceDef> _deviceDefs = new();
        /// <summary>
        /// Sensor definitions keyed by SensorId; together with _deviceDefs their count sets the
        /// task handler's minimum thread count.
        /// </summary>
        private readonly Dictionary<Guid, SensorDef> _sensorDefs = new();
        private readonly Dictionary<Guid, AdhocActionTypeDef> _adhocActionTypeDefs = new();
        /// <summary>
        /// Adhoc action definitions; every access in this class, including clear, lookup, hashing
        /// and delete, locks this dictionary.
        /// </summary>
        private readonly Dictionary<Guid, AdhocActionDef> _adhocActionDefs = new();
        /// <summary>
        /// Live device workers; worker lists are locked and copied by the GetAll methods, so loops
        /// here iterate snapshots rather than the shared list.
        /// </summary>
        private readonly List<DeviceWorker> _deviceWorkers = new();
        private readonly List<SensorWorker> _sensorWorkers = new();
        private readonly List<AdhocActionWorker> _adhocActionWorkers = new();
        private readonly ILogger<SensorWorkers> _logger;
        private readonly IMessageQueue _messageQueue;
        private readonly ITaskHandler _taskHandler;
        private readonly CredentialStore _credentials;
        private readonly AgentServiceTime _serviceTime;
        private readonly ILoggerFactory _loggerFactory;

        /// <summary>
        /// Only stores the injected services; no definitions or workers exist until the AddOrUpdate
        /// methods and a refresh or restore pass run.
        /// </summary>
        public SensorWorkers(ITaskHandler taskHandler,
                      IMessageQueue queue,
                      CredentialStore credentials,
                      AgentServiceTime serviceTime,
                      ILogger<SensorWorkers> logger,
                      ILoggerFactory loggerFactory)
        {
            _logger = logger;
            _messageQueue = queue;
            _taskHandler = taskHandler;
            _credentials = credentials;
            _serviceTime = serviceTime;
            _loggerFactory = loggerFactory;
        }

        /// <summary>
        /// Clears every definition dictionary but leaves workers and their tasks alone, so the next
        /// stop pass treats all existing workers as deleted.
        /// </summary>
        public void ResetAll()
        {
            _sensorDefs.Clear();
            _sensorTypeDefs.Clear();
            _deviceDefs.Clear();
            _adhocActionTypeDefs.Clear();
            lock (_adhocActionDefs)
            {
                _adhocActionDefs.Clear();
            }
        }

        /// <summary>
        /// Besides the definitions, removes the task of each device and sensor worker from the task
        /// handler and empties those two lists; the adhoc action worker list is left as it is.
        /// </summary>
        public void ClearAll()
        {
            ResetAll();
            foreach (var dw in _deviceWorkers)
            {
                _taskHandler.RemoveTask(dw.TaskGuid);
            }
            _deviceWorkers.Clear();
            foreach (var sw in _sensorWorkers)
            {
                _taskHandler.RemoveTask(sw.TaskGuid);
            }
            _sensorWorkers.Clear();
        }

        public void AddOrUpdateSensorType(SensorTypeDef sensorTypeDef)
        {
            // Insert or overwrite by SensorTypeId; a later definition with the same id replaces
            // the earlier one.
            if (_sensorTypeDefs.ContainsKey(sensorTypeDef.SensorTypeId))
            {
                _sensorTypeDefs[sensorTypeDef.SensorTypeId] = sensorTypeDef;
            }
            else
            {
                _sensorTypeDefs.Add(sensorTypeDef.SensorTypeId, sensorTypeDef);
            }
        }

        public void AddOrUpdateSensor(SensorDef sensorDef)
        {
            // A definition flagged IsDeleted removes the existing entry, and a deleted definition
            // for an unknown id is ignored, so deleting twice is harmless.
            if (_sensorDefs.ContainsKey(sensorDef.SensorId))
            {
                if (sensorDef.IsDeleted)
                {
                    _sensorDefs.Remove(sensorDef.SensorId);
                }
                else
                {
                    _sensorDefs[sensorDef.SensorId] = sensorDef;
                }
            }
            else
            {
                if (!sensorDef.IsDeleted)
                {
                    _sensorDefs.Add(sensorDef.SensorId, sensorDef);
                }
            }
        }

        public void AddOrUpdateAdhocActionType(AdhocActionTypeDef adhocActionTypeDef)
        {
            // Same insert-or-overwrite rule as sensor types, with no delete handling.
            if (_adhocActionTypeDefs.ContainsKey(adhocActionTypeDef.AdhocActionTypeId))
            {
                _adhocActionTypeDefs[adhocActionTypeDef.AdhocActionTypeId] = adhocActionTypeDef;
            }
            else
            {
                _adhocActionTypeDefs.Add(adhocActionTypeDef.AdhocActionTypeId, adhocActionTypeDef);
            }
        }

        public void AddOrUpdateAdhocAction(AdhocActionDef adhocActionDef)
        {
            // Same add, replace or remove rules as sensors, done under the definitions lock
            // because adhoc definitions are also read and deleted from other callers.
            lock (_adhocActionDefs)
            {
                if (_adhocActionDefs.ContainsKey(adhocActionDef.AdhocActionId))
                {
                    if (adhocActionDef.IsDeleted)
                    {
                        _adhocActionDefs.Remove(adhocActionDef.AdhocActionId);
                    }
                    else
                    {
                        _adhocActionDefs[adhocActionDef.AdhocActionId] = adhocActionDef;
                    }
                }
                else
                {
                    if (!adhocActionDef.IsDeleted)
                    {
                        _adhocActionDefs.Add(adhocActionDef.AdhocActionId, adhocActionDef);
                    }
                }
            }
        }

        /// <summary>
        /// Same add, replace or remove rules as sensors; removing a device here makes its workers
        /// and the workers of its sensors stop for delete on the next stop pass.
        /// </summary>
        public void AddOrUpdateDevice(DeviceDef deviceDef)
        {
            if (_deviceDefs.ContainsKey(deviceDef.DeviceId))
            {
                if (deviceDef.IsDeleted)
                {
                    _deviceDefs.Remove(deviceDef.DeviceId);
                }
                else
                {
                    _deviceDefs[deviceDef.DeviceId] = deviceDef;
                }
            }
            else
            {
                if (!deviceDef.IsDeleted)
                {
                    _deviceDefs.Add(deviceDef.DeviceId, deviceDef);
                }
            }
        }

        /// <summary>
        /// Counts device and sensor definitions only; adhoc actions are not counted, so they add
        /// nothing to the minimum thread count or to the busy-task figure used for staggering.
        /// </summary>
        private int GetWorkerCount()
        {
            return _deviceDefs.Count + _sensorDefs.Count;
        }

        /// <summary>
        /// Definitions must already be updated before this runs, since the stop pass compares
        /// workers against them. The order matters: stop, remove workers stopped for delete, resize
        /// threads, create device workers, then sensor workers, which throw if their device worker
        /// is missing, then adhoc workers, then start.
        /// </summary>
        public void RefreshSensorWorkers(List<string> dirtyCredentialInfos)
        {
            using (_logger.BeginScope("Refresh Sensor Workers"))
            {
                StopWorkers(false, dirtyCredentialInfos);
                _logger.LogDebug("Removing sensors marked for delete");
                RemoveSensorWorkersThatMustBeDeleted();
                _logger.LogDebug("Removing devices marked for delete");
                RemoveDeviceWorkersThatMustBeDeleted();
                _logger.LogDebug("Removing adhoc actions marked for delete");
                RemoveAdhocActionWorkersThatMustBeDeleted();
                _taskHandler.SetMinimumThreads(GetWorkerCount());
                _logger.LogDebug("Creating new required device workers");
                // New workers here get a freshly constructed AgentMemoryData rather than data read
                // from the state file.
                CreateNewDeviceWorkersIfApplicable(new AgentMemoryData());
                _logger.LogDebug("Creating new required sensor workers ");
                CreateNewSensorWorkersIfApplicable(new AgentMemoryData());
                _logger.LogDebug("Creating new adhoc action workers");
                CreateNewAdhocActionWorkersIfApplicable();
                StartWorkers();
                _logger.LogDebug("Done with worker update");
            }
        }

        /// <summary>
        /// Stops with restartAgent true, so every started worker whose definitions still exist gets
        /// StopForUpdate whether or not anything changed. Workers are not restarted afterwards.
        /// </summary>
        public void StoreWorkers(List<string> dirtyCredentialInfos)
        {
            using (_logger.BeginScope("Stop workers") )
            {
                StopWorkers(true, dirtyCredentialInfos);
            }
            _logger.LogDebug("Removing sensors marked for delete");
            RemoveSensorWorkersThatMustBeDeleted();
            _logger.LogDebug("Removing devices marked for delete");
            RemoveDeviceWorkersThatMustBeDeleted();
            _logger.LogDebug("Removing adhoc actions marked for delete");
            RemoveAdhocActionWorkersThatMustBeDeleted();
            _logger.LogDebug("Store all internal data in file");
            // The snapshot is built from the credential store and this instance after deleted
            // workers are gone, so only surviving workers reach the file.
            var memoryData = new AgentMemoryData(_credentials, this);
            AgentMemoryStorageEngine.StoreStateInFile(memoryData);
        }

        public void RestoreWorkers()
        {
            _logger.LogDebug("Read memory file");
            // When no state is returned, the null-conditional calls skip restoring credentials and
            // definitions, and the create methods pass null persistent data to each new worker.
            var memoryData = AgentMemoryStorageEngine.RestoreStateFromFile(_logger);
            _logger.LogDebug("Restore system internal configuration");
            
            // Credentials are restored before definitions and workers so that workers started
            // below can use them.
            memoryData?.RestoreCredentials(_credentials, _logger);
            memoryData?.RestoreSensorWorker(this, _logger);
            _logger.LogDebug("Creating new required device workers");
            CreateNewDeviceWorkersIfApplicable(memoryData);
            _logger.LogDebug("Creating new required sensor workers ");
            CreateNewSensorWorkersIfApplicable(memoryData);
            _logger.LogDebug("Creating new adhoc action workers");
            CreateNewAdhocActionWorkersIfApplicable();
            StartWorkers();
        }

        /// <summary>
        /// One flag is shared by reference across the three start passes; if any worker sets it,
        /// the message queue is told once to communicate immediately.
        /// </summary>
        public void StartWorkers()
        {
            bool requireImmediateCommunicationToService = false;
            _logger.LogDebug("Starting all device workers");
            // Device workers are started first; StartDeviceWorkers never sets the shared flag.
            StartDeviceWorkers(ref requireImmediateCommunicationToService);
            _logger.LogDebug("Starting all sensor workers");
            StartSensorWorkers(ref requireImmediateCommunicationToService);
            _logger.LogDebug("Starting all adhoc aciton workers");
            StartAdhocActionWorkers(ref requireImmediateCommunicationToService);
            if (requireImmediateCommunicationToService)
            {
                _logger.LogDebug("Immediately communicate results to server");
                _messageQueue.RequireImmediateCommunication(true);
            }
            _logger.LogDebug("Done with worker update");
        }

        /// <summary>
        /// Queues every stop on a TrackingThreadPoolWrapper so stops run side by side, then blocks
        /// until the queue is empty, so callers can rely on all stops having finished. restartAgent
        /// forces StopForUpdate on every started worker that is kept.
        /// </summary>
        private void StopWorkers(bool restartAgent, List<string> dirtyCredentialInfos)
        {
            using (_logger.BeginScope("Stop workers"))
            {
                var taskThreadPool = new TrackingThreadPoolWrapper();
                _logger.LogDebug("R1");
                foreach (var worker in GetAllSensorWorkers())
                {
                    _logger.LogDebug("R2-" + worker.SensorId);

                    // A sensor worker is kept only if both its sensor and its device definition
                    // still exist; otherwise it stops for delete even if it is not started.
                    if (_sensorDefs.ContainsKey(worker.SensorId) && _deviceDefs.ContainsKey(worker.DeviceId))
                    {
                        // The dictionary lookups inside this helper are safe only because the
                        // ContainsKey check above passed.
                        var anyCredentialSetDirty = AtLeastOneCredentialSetDirty(dirtyCredentialInfos, worker);
                        if ((worker.AnyDefIsChanged() || restartAgent || anyCredentialSetDirty) && worker.IsStarted)
                        {
                            taskThreadPool.QueueWorkItem(worker.StopForUpdate);
                        }
                    }
                    else
                    {
                        taskThreadPool.QueueWorkItem(worker.StopForDelete);
                    }
                    _logger.LogDebug("R2-finish");
                }
                foreach (var deviceWorker in GetAllDeviceWorkers().ToList())
                {
                    _logger.LogDebug("R3-" + deviceWorker.DeviceId);
                    // A device worker is kept only while its definition exists and some sensor
                    // definition still points at it, so a device with no sensors left stops for
                    // delete. Device updates do not depend on IsStarted or on dirty credentials.
                    if (_sensorDefs.Any(sd => sd.Value.DeviceId == deviceWorker.DeviceId)
                        && _deviceDefs.ContainsKey(deviceWorker.DeviceId))
                    {
                        if (deviceWorker.AnyDefIsChanged() || restartAgent)
                        {
                            taskThreadPool.QueueWorkItem(deviceWorker.StopForUpdate);
                        }
                    }
                    else
                    {
                        taskThreadPool.QueueWorkItem(deviceWorker.StopForDelete);
                    }
                    _logger.LogDebug("R3-finish");
                }
                foreach (var adhocActionWorker in GetAllAdhocActionWorkers())
                {
                    _logger.LogDebug("R4-" + adhocActionWorker.AdhocActionId);
                    // The definition check and the credential lookup run under one hold of the
                    // lock; the helper takes the same lock again, which the same thread is allowed
                    // to do.
                    lock (_adhocActionDefs)
                    {
                        if (_adhocActionDefs.ContainsKey(adhocActionWorker.AdhocActionId))
                        {
                            var anyCredentialSetDirty = AtLeastOneCredentialSetDirty(dirtyCredentialInfos, adhocActionWorker);
                            if ((adhocActionWorker.AnyDefIsChanged() || restartAgent || anyCredentialSetDirty) && adhocActionWorker.IsStarted)
                            {
                                taskThreadPool.QueueWorkItem(adhocActionWorker.StopForUpdate);
                            }
                        }
                        else
                        {
                            taskThreadPool.QueueWorkItem(adhocActionWorker.StopForDelete);
                        }
                    }
                    _logger.LogDebug("R4-finish");
                }

                _logger.LogDebug("T1");
                taskThreadPool.WaitUntilQueueEmpty();
                _logger.LogDebug("T2");
            }
        }

        /// <summary>
        /// Looks up the adhoc action definition by the worker's id without a ContainsKey check, so
        /// callers must first confirm the definition exists.
        /// </summary>
        private bool AtLeastOneCredentialSetDirty(List<string> dirtyCredentialInfos, AdhocActionWorker adhocActionWorker)
        {
            bool anyCredentialSetDirty;
            lock (_adhocActionDefs)
            {
                var adhocActionDef = _adhocActionDefs[adhocActionWorker.AdhocActionId];
                anyCredentialSetDirty = AtLeastOneCredentialSetDirty(dirtyCredentialInfos, adhocActionDef.NeededCredentialKeys);
            }
            return anyCredentialSetDirty;
        }

        /// <summary>
        /// Like the adhoc overload, indexes _sensorDefs directly, so the sensor definition must
        /// exist.
        /// </summary>
        private bool AtLeastOneCredentialSetDirty(List<string> dirtyCredentialInfos, SensorWorker sensorWorker)
        {
            var sensorDef = _sensorDefs[sensorWorker.SensorId];
            return AtLeastOneCredentialSetDirty(dirtyCredentialInfos, sensorDef.NeededCredentialKeys);
        }

        /// <summary>
        /// True when any needed key appears in the dirty list, ignoring case. Example: needed
        /// ["DbUser", "Api"] and dirty ["dbuser"] give true; a null needed list gives false.
        /// </summary>
        private static bool AtLeastOneCredentialSetDirty(List<string> dirtyCredentialInfos, List<string>? neededCredentialKeys)
        {
            bool anyCredentialSetDirty;
            if (neededCredentialKeys == null)
            {
                anyCredentialSetDirty = false;
            }
            else
            {
                anyCredentialSetDirty = neededCredentialKeys.Intersect(dirtyCredentialInfos, StringComparer.InvariantCultureIgnoreCase).Any();
            }
            return anyCredentialSetDirty;
        }

        /// <summary>
        /// Spreads sensor start times so that workers beyond the free thread count do not all start
        /// at once; the computed offset is passed to StartIfPossible.
        /// </summary>
        private void StartSensorWorkers(ref bool requireImmediateCommunicationToService)
        {

            int availableTasks = _taskHandler.GetAvailableThreads();
            int workersCount = GetWorkerCount();
            // Busy tasks is the number of device and sensor definitions minus the threads the task
            // handler reports as available; zero or less means no staggering.
            var busyTasks = workersCount - availableTasks;
            // The settings value is divided by 1000.0, so for example 500 becomes 0.5.
            double schedulingCycleTime = _taskHandler.GetSettings().SchedulingCycleTime / 1000.0;
            double addedDelay;
            if (busyTasks <= 0)
            {
                addedDelay = 0;
            }
            else
            {
                // The rest of TaskSchedulePeriod after one scheduling cycle is shared out per busy
                // task, floored at zero. Example: 1 device and 5 sensors with 2 available threads
                // give 4 busy tasks; with a cycle of 1000 giving 1.0 and a period of 9, addedDelay
                // is (9 - 1) / 4 = 2.
                addedDelay = Math.Max(0, (_taskHandler.GetSettings().TaskSchedulePeriod - schedulingCycleTime) / busyTasks);
            }

            int counter = 0;
            foreach (var worker in GetAllSensorWorkers())
            {
                if (worker.IsStoppedForFirstLoadOrMaintenance)
                {
                    // Continuing that example, counters 0 to 2 get offset 0, counter 3 gets 2 * 1
                    // + 1 = 3, counter 4 gets 5 and counter 5 gets 7. The counter also advances
                    // for workers that are not started, so their positions still count.
                    double additionalOffset = counter > availableTasks ? (addedDelay * (counter - availableTasks)) + schedulingCycleTime : 0;
                    worker.StartIfPossible(ref requireImmediateCommunicationToService, additionalOffset);
                }
                counter++;
            }
        }

        private void StartDeviceWorkers(ref bool requireImmediateCommunicationToService)
        {
            foreach (var deviceWorker in GetAllDeviceWorkers())
            {
                if (deviceWorker.IsStoppedForFirstLoadOrMaintenance)
                {
                    deviceWorker.StartIfPossible();
                }
            }
        }

        private void StartAdhocActionWorkers(ref bool requireImmediateCommunicationToService)
        {
            foreach (var adhocActionWorker in GetAllAdhocActionWorkers())
            {
                if (adhocActionWorker.IsStoppedForFirstLoadOrMaintenance)
                {
                    adhocActionWorker.StartIfPossible(ref requireImmediateCommunicationToService);
                }
            }
        }

        private void CreateNewAdhocActionWorkersIfApplicable()
        {
            List<AdhocActionDef> adhocActionDefs;
            // Definitions are copied under their own lock and released before the worker list is
            // locked, so the two locks are never held together here.
            lock (_adhocActionDefs)
            {
                adhocActionDefs = _adhocActionDefs.Values.ToList();
            }
            lock (_adhocActionWorkers)
            {
                foreach (var adhocActionDef in adhocActionDefs)
                {
                    // Creates at most one worker per AdhocActionId and registers it with the task
                    // handler; existing workers are left for the stop pass to update.
                    if (!_adhocActionWorkers.Any(w => w.AdhocActionId == adhocActionDef.AdhocActionId))
                    {
                        var worker = new AdhocActionWorker(adhocActionDef.AdhocActionId, this, _messageQueue, _credentials,
                            _loggerFactory.CreateLogger<AdhocActionWorker>());
                        _adhocActionWorkers.Add(worker);
                        _taskHandler.AddTask(worker);
                    }
                }
            }
        }

        private void CreateNewSensorWorkersIfApplicable(AgentMemoryData data)
        {
            // The whole pass holds the sensor worker lock, so no concurrent add or remove can
            // create a second worker for the same SensorId.
            lock (_sensorWorkers)
            {
                foreach (var sensorDef in _sensorDefs.Values)
                {
                    if (!_sensorWorkers.Any(sw => sw.SensorId == sensorDef.SensorId))
                    {
                        // SingleOrDefault also throws if two device workers share a DeviceId. If a
                        // device worker is missing, the exception ends the loop, and workers
                        // already added in this pass stay registered.
                        DeviceWorker deviceWorker = GetAllDeviceWorkers().SingleOrDefault(dw => dw.DeviceId == sensorDef.DeviceId)
                            ?? throw new InvalidOperationException($"Deviceworker {sensorDef.DeviceId} not found.");

                        var worker = new SensorWorker(sensorDef.SensorId, sensorDef.DeviceId, deviceWorker,
                            this, _credentials, _messageQueue, _loggerFactory.CreateLogger<SensorWorker>());

                        // Persistent data is looked up by SensorId; with null memory data, null is
                        // passed on.
                        worker.SetPersistentData(data?.GetSensorData(sensorDef.SensorId));
                        _sensorWorkers.Add(worker);
                        _taskHandler.AddTask(worker);
                    }
                }
            }
        }

        private void CreateNewDeviceWorkersIfApplicable(AgentMemoryData data)
        {
            foreach (var deviceDef in _deviceDefs.Values)
            {
                // Checks a fresh snapshot on each iteration, so a worker added earlier in this
                // loop is seen by later checks.
                if (!GetAllDeviceWorkers().Any(dw => dw.DeviceId == deviceDef.DeviceId))
                {
                    var worker = new DeviceWorker(deviceDef.DeviceId, this, _messageQueue, _credentials, _loggerFactory.CreateLogger<DeviceWorker>());
                    worker.SetPersistentData(data?.GetDeviceData(deviceDef.DeviceId));

                    // Only the list add takes the lock; the worker is built beforehand and
                    // registered with the task handler after the lock is released.
                    lock (_deviceWorkers)
                    {
                        _deviceWorkers.Add(worker);
                    }
                    _taskHandler.AddTask(worker);
                }
            }
        }

        private void RemoveDeviceWorkersThatMustBeDeleted()
        {
            // Only workers that a stop pass has already put into the stopped-for-delete state are
            // removed; other workers stay.
            var stoppedDeviceWorkers = GetAllDeviceWorkers().Where(dw=> dw.IsStoppedForDelete).ToList();
            foreach (var deviceWorker in stoppedDeviceWorkers)
            {
                _taskHandler.RemoveTask(deviceWorker.TaskGuid);
                lock (_deviceWorkers)
                {
                    // Removal matches on TaskGuid, the same key used to remove the task from the
                    // task handler.
                    _deviceWorkers.RemoveAll(dw => dw.TaskGuid == deviceWorker.TaskGuid);
                }
            }
        }

        private void RemoveSensorWorkersThatMustBeDeleted()
        {
            var stoppedSensorWorkers = GetAllSensorWorkers().Where(sw => sw.IsStoppedForDelete).ToList();
            foreach (var sensorWorker in stoppedSensorWorkers)
            {
                _taskHandler.RemoveTask(sensorWorker.TaskGuid);
                lock (_sensorWorkers)
                {
                    _sensorWorkers.RemoveAll(sw => sw.TaskGuid == sensorWorker.TaskGuid);
                }
            }
        }

        private void RemoveAdhocActionWorkersThatMustBeDeleted()
        {
            var stoppedAdhocActionWorkers = GetAllAdhocActionWorkers().Where(w => w.IsStoppedForDelete).ToList();
            foreach (var worker in stoppedAdhocActionWorkers)
            {
                _taskHandler.RemoveTask(worker.TaskGuid);
                lock (_adhocActionWorkers)
                {
                    _adhocActionWorkers.RemoveAll(w => w.TaskGuid == worker.TaskGuid);
                }
            }
        }

        /// <summary>
        /// Folds the sensor, sensor-type and device hashes of every sensor definition, then the
        /// hashes of every adhoc action definition, into one value starting from
        /// HashEngine.EmptyHash, and returns it as Base64. The adhoc action type dictionary itself
        /// is not read.
        /// </summary>
        public string SensorHashTotal
        {
            get
            {
                var hashTotal = HashEngine.EmptyHash;
                foreach (var sensorDef in _sensorDefs.Values)
                {
                    hashTotal = HashEngine.AddHashToTotal(hashTotal, sensorDef.SensorHash);
                    hashTotal = HashEngine.AddHashToTotal(hashTotal, sensorDef.SensorTypeHash);
                    hashTotal = HashEngine.AddHashToTotal(hashTotal, sensorDef.DeviceHash);
                }

                lock (_adhocActionDefs)
                {
                    foreach (var adhocActionDef in _adhocActionDefs.Values)
                    {
                        hashTotal = HashEngine.AddHashToTotal(hashTotal, adhocActionDef.AdhocActionHash);
                        hashTotal = HashEngine.AddHashToTotal(hashTotal, adhocActionDef.AdhocActionTypeHash);
                    }
                }
                return Convert.ToBase64String(hashTotal);
            }
        }

        public SensorTypeDef? GetSensorTypeDef(Guid sensorTypeId, string? sensorTypeHash)
        {
            // Returns a definition only when both the id and the stored Hash equal the requested
            // values; string == compares case-sensitively, and a null request hash matches only a
            // null Hash.
            return _sensorTypeDefs.Where(st => st.Key == sensorTypeId && ((AgentObjectTypeDefBase)st.Value).Hash == sensorTypeHash).Select(st => st.Value).SingleOrDefault();
        }

        public List<SensorTypeDef> GetAllSensorTypeDefs()
        {
            return _sensorTypeDefs.Select(std => std.Value).ToList();
        }

        public AdhocActionTypeDef? GetAdhocActionTypeDef(Guid adhocActionTypeId, string? adhocActionTypeHash)
        {
            // Same id-and-hash match as for sensor types, applied to adhoc action types.
            return _adhocActionTypeDefs.Where(t => t.Key == adhocActionTypeId && ((AgentObjectTypeDefBase)t.Value).Hash == adhocActionTypeHash).Select(st => st.Value).SingleOrDefault();
        }

        public DeviceDef? GetDeviceDef(Guid deviceId)
        {
            // Linear scan by key; returns null when the device is unknown.
            return _deviceDefs.Where(d => d.Key == deviceId).Select(d => d.Value).SingleOrDefault();
        }

        public List<DeviceDef> GetAllDeviceDefs()
        {
            return _deviceDefs.Select(dd => dd.Value).ToList();
        }

        public SensorDef? GetSensorDef(Guid sensorId)
        {
            // Returns null when no sensor definition has this id.
            return _sensorDefs.Where(s => s.Key == sensorId).Select(s => s.Value).SingleOrDefault();
        }

        public List<SensorDef> GetAllSensorDefs()
        {
            return _sensorDefs.Select(sd => sd.Value).ToList();
        }

        public AdhocActionDef? GetAdhocActionDef(Guid adhocActionId)
        {
            lock (_adhocActionDefs)
            {
                // Read under the definitions lock; returns null when the action is unknown or
                // already deleted.
                return _adhocActionDefs.Where(a => a.Key == adhocActionId).Select(a => a.Value).SingleOrDefault();
            }
        }

        public SensorWorker? GetSensorWorker(Guid sensorId)
        {
            // Returns null when no worker matches; SingleOrDefault throws if two workers share the
            // SensorId.
            return _sensorWorkers.SingleOrDefault(sw => sw.SensorId == sensorId);
        }

        public DeviceWorker? GetDeviceWorker(Guid deviceId)
        {
            // Same lookup rules as GetSensorWorker, by DeviceId.
            return _deviceWorkers.SingleOrDefault(dw => dw.DeviceId == deviceId);
        }

        /// <summary>
        /// Returns a copy made under the lock, so callers can enumerate it while workers are being
        /// added or removed.
        /// </summary>
        public List<SensorWorker> GetAllSensorWorkers()
        {
            lock (_sensorWorkers)
            {
                return _sensorWorkers.ToList();
            }
        }

        public List<DeviceWorker> GetAllDeviceWorkers()
        {
            lock (_deviceWorkers)
            {
                return _deviceWorkers.ToList();
            }
        }

        public List<AdhocActionWorker> GetAllAdhocActionWorkers()
        {
            lock (_adhocActionWorkers)
            {
                return _adhocActionWorkers.ToList();
            }
        }

        /// <summary>
        /// Filters a snapshot by DeviceId; this can be empty while a device worker exists.
        /// </summary>
        public List<SensorWorker> GetDeviceSensorWorkers(Guid deviceId)
        {
            return GetAllSensorWorkers().Where(sw => sw.DeviceId == deviceId).ToList();
        }

        public Dictionary<Guid, StatusInfo?> GetCurrentDeviceStatusInfos(Guid deviceId)
        {
            // Keyed by each sensor worker's TaskGuid, not by SensorId; Add throws if two workers
            // report the same TaskGuid.
            var statusInfos = new Dictionary<Guid, StatusInfo?>();
            foreach (var sensorWorker in GetDeviceSensorWorkers(deviceId))
            {
                statusInfos.Add(sensorWorker.TaskGuid, sensorWorker.GetCurrentStatus());
            }
            return statusInfos;
        }

        /// <summary>
        /// Removes only the definition; the worker keeps running until the next stop pass sees the
        /// missing definition and stops it for delete.
        /// </summary>
        public void DeleteAdhocAction(Guid adhocActionId)
        {
            lock (_adhocActionDefs)
            {
                if (_adhocActionDefs.ContainsKey(adhocActionId))
                {
                    _adhocActionDefs.Remove(adhocActionId);
                }
            }
        }

        /// <summary>
        /// Lets workers, which hold this instance, ask the message queue for immediate
        /// communication outside a start pass.
        /// </summary>
        public void RequireImmediateCommunication()
        {
            _messageQueue.RequireImmediateCommunication(true);
        }

        /// <summary>
        /// Gives workers the agent service time instance that was injected into the constructor.
        /// </summary>
        public AgentServiceTime GetServiceTime()
        {
            return _serviceTime;
        }
    }
}
