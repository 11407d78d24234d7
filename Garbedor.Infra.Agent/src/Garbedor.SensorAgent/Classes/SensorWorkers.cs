/*
 * Keeps the agent's current definitions of sensor types, devices, sensors, ad hoc action types and
 * ad hoc actions, each in a dictionary keyed by its Guid, and brings the running DeviceWorker,
 * SensorWorker and AdhocActionWorker objects into line with them. Callers feed in definitions
 * through the AddOrUpdate methods and then call RefreshSensorWorkers. That call stops changed or
 * orphaned workers, drops those stopped for delete, can unload the app domain and save new
 * assemblies, creates workers for new definitions and starts any worker that is waiting. Each
 * worker is registered with the owning Worker by its TaskGuid and is removed from it the same way.
 * Only the ad hoc action definitions and the three worker lists are guarded by locks; the other
 * dictionaries are accessed without locking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garbedor.Infra.Shared;
using Garbedor.Infra.Shared.Log;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent
{
  internal class SensorWorkers
  {
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(SensorWorkers));
    /// <summary>
    /// The owning Worker, used here to register and remove tasks, to unload the app domain and to
    /// request immediate communication.
    /// </summary>
    private readonly Worker _worker;
    /// <summary>
    /// Keyed by SensorTypeId. Entries are overwritten on update and are only removed by ResetAll,
    /// because sensor types have no delete handling here.
    /// </summary>
    private readonly Dictionary<Guid, SensorTypeDef> _sensorTypeDefs;
    private readonly Dictionary<Guid, DeviceDef> _deviceDefs;
    private readonly Dictionary<Guid, SensorDef> _sensorDefs;
    private readonly Dictionary<Guid, AdhocActionTypeDef> _adhocActionTypeDefs;
    /// <summary>
    /// The only definition dictionary accessed under a lock, and it serves as its own lock object;
    /// every read or write of it below takes that lock.
    /// </summary>
    private readonly Dictionary<Guid, AdhocActionDef> _adhocActionDefs;
    /// <summary>
    /// Each worker list is also its own lock object. Readers go through the GetAll methods, which
    /// hand out copies.
    /// </summary>
    private readonly List<DeviceWorker> _deviceWorkers;
    private readonly List<SensorWorker> _sensorWorkers;
    private readonly List<AdhocActionWorker> _adhocActionWorkers;

    internal SensorWorkers(Worker worker)
    {
      _sensorTypeDefs = new Dictionary<Guid, SensorTypeDef>();
      _deviceDefs = new Dictionary<Guid, DeviceDef>();
      _worker = worker;
      _sensorDefs = new Dictionary<Guid, SensorDef>();
      _adhocActionTypeDefs = new Dictionary<Guid, AdhocActionTypeDef>();
      _adhocActionDefs = new Dictionary<Guid, AdhocActionDef>();
      _deviceWorkers = new List<DeviceWorker>();
      _sensorWorkers = new List<SensorWorker>();
      _adhocActionWorkers = new List<AdhocActionWorker>();
    }

    /// <summary>
    /// Clears definitions but not workers. If no definitions are added back first, the next
    /// RefreshSensorWorkers finds no definition for each existing worker and queues StopForDelete
    /// for it.
    /// </summary>
    internal void ResetAll()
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
    /// A plain upsert with no IsDeleted check: a type definition is replaced or added but never
    /// removed here, and AddOrUpdateAdhocActionType behaves the same way.
    /// </summary>
    internal void AddOrUpdateSensorType(SensorTypeDef sensorTypeDef)
    {
      if (_sensorTypeDefs.ContainsKey(sensorTypeDef.SensorTypeId))
      {
        _sensorTypeDefs[sensorTypeDef.SensorTypeId] = sensorTypeDef;
      }
      else
      {
        _sensorTypeDefs.Add(sensorTypeDef.SensorTypeId, sensorTypeDef);
      }
    }

    /// <summary>
    /// Applies a sensor definition according to its IsDeleted flag. A known id is removed when the
    /// flag is set and replaced otherwise. A deleted definition for an unknown id is ignored.
    /// AddOrUpdateDevice follows the same rules.
    /// </summary>
    internal void AddOrUpdateSensor(SensorDef sensorDef)
    {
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

    internal void AddOrUpdateAdhocActionType(AdhocActionTypeDef adhocActionTypeDef)
    {
      if (_adhocActionTypeDefs.ContainsKey(adhocActionTypeDef.AdhocActionTypeId))
      {
        _adhocActionTypeDefs[adhocActionTypeDef.AdhocActionTypeId] = adhocActionTypeDef;
      }
      else
      {
        _adhocActionTypeDefs.Add(adhocActionTypeDef.AdhocActionTypeId, adhocActionTypeDef);
      }
    }

    /// <summary>
    /// Same rules as AddOrUpdateSensor, but run under the dictionary lock because
    /// DeleteAdhocAction, GetAdhocActionDef and the refresh also read or remove these definitions.
    /// </summary>
    internal void AddOrUpdateAdhocAction(AdhocActionDef adhocActionDef)
    {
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

    internal void AddOrUpdateDevice(DeviceDef deviceDef)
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
    /// The order of steps matters. Stops are queued and awaited before the removal passes, which
    /// pick workers whose IsStoppedForDelete is set. The app domain is unloaded before new
    /// assemblies are written. Device workers are created before sensor workers, because creating a
    /// sensor worker throws when its device worker is missing.
    /// </summary>
    internal void RefreshSensorWorkers(bool reloadAppDomain, List<string> dirtyCredentialInfos,
      Dictionary<string, string> newBinaries, IndentedDebugLogger parentLog)
    {
      using (var workerLog = parentLog.Indent("RefreshSensorWorkers"))
      {
        StopWorkers(reloadAppDomain, dirtyCredentialInfos, workerLog);

        workerLog.Debug("R5");
        RemoveSensorWorkersThatMustBeDeleted();

        workerLog.Debug("R6");
        RemoveDeviceWorkersThatMustBeDeleted();

        workerLog.Debug("R7");
        RemoveAdhocActionWorkersThatMustBeDeleted();

        workerLog.Debug("R8");
        if (reloadAppDomain)
        {
          // Open actions are only logged as an error; the unload still goes ahead.
          List<string> openActions = ActionTracker.GetActions();
          if (openActions.Any())
          {
            Log.Error(String.Empty,
              new InvalidOperationException(String.Format("Open actions during AppDomainReload: {0}", String.Join(", ", openActions.ToArray()))));
          }

          _worker.AppDomainWrapper.UnloadAppDomain();
        }

        // Each entry is passed to AssemblyFactory.SaveAssembly together with the assembly folder,
        // key first and value second, after any unload above.
        foreach (var newBinary in newBinaries)
        {
          AssemblyFactory.SaveAssembly(ItemWorker.GetAssemblyFolder(), newBinary.Key, newBinary.Value);
        }

        workerLog.Debug("R9");
        CreateNewDeviceWorkersIfApplicable();

        workerLog.Debug("R10");
        CreateNewSensorWorkersIfApplicable();

        workerLog.Debug("R11");
        CreateNewAdhocActionWorkersIfApplicable();

        // Passed by ref through the start passes, which may set it, so
        // RequireImmediateCommunication is called at most once for the whole refresh.
        var requireImmediateCommunicationToPService = false;

        workerLog.Debug("R12");
        StartDeviceWorkers(ref requireImmediateCommunicationToPService);

        workerLog.Debug("R13");
        StartSensorWorkers(ref requireImmediateCommunicationToPService);

        workerLog.Debug("R14");
        StartAdhocActionWorkers(ref requireImmediateCommunicationToPService);

        workerLog.Debug("R15");
        if (requireImmediateCommunicationToPService)
        {
          _worker.RequireImmediateCommunication();
        }

        workerLog.Debug("R16");
      }
    }

    /// <summary>
    /// Decides for each worker whether to stop it for update, stop it for delete or leave it
    /// running. Each stop is queued on a TrackingThreadPoolWrapper, and the method returns only
    /// after waiting for that queue to empty.
    /// </summary>
    private void StopWorkers(bool reloadAppDomain, List<string> dirtyCredentialInfos, IndentedDebugLogger parentLog)
    {
      using (var stopWorkersLog = parentLog.Indent("StopWorkers"))
      {
        var threadPoolWrapper = new TrackingThreadPoolWrapper();

        stopWorkersLog.Debug("R1");
        foreach (var sensorWorker in GetAllSensorWorkers())
        {
          stopWorkersLog.Debug("R2-" + sensorWorker.SensorId);
          // A sensor worker survives only while both its sensor definition and its device
          // definition exist; otherwise it is stopped for delete, whether or not it is started. A
          // surviving worker is stopped for update only if it is started and one of three things
          // holds: its definitions changed, the app domain is being reloaded, or a credential it
          // needs is dirty.
          if (_sensorDefs.ContainsKey(sensorWorker.SensorId) && _deviceDefs.ContainsKey(sensorWorker.DeviceId))
          {
            // Called only inside this branch, because the overload looks up the sensor definition
            // with the indexer and would throw for a missing id.
            var atLeastOneCredentialSetDirty = AtLeastOneCredentialSetDirty(dirtyCredentialInfos, sensorWorker);
            if ((sensorWorker.AnyDefIsChanged() || reloadAppDomain || atLeastOneCredentialSetDirty) && sensorWorker.IsStarted)
            {
              threadPoolWrapper.QueueWorkItem(sensorWorker.StopForUpdate, null);
            }
          }
          else
          {
            threadPoolWrapper.QueueWorkItem(sensorWorker.StopForDelete, null);
          }
          stopWorkersLog.Debug("R2-finish");
        }

        foreach (var deviceWorker in GetAllDeviceWorkers())
        {
          stopWorkersLog.Debug("R3-" + deviceWorker.DeviceId);
          // A device worker is kept only while its device definition exists and at least one
          // sensor definition refers to that device, so a device with no sensors left is stopped
          // for delete. Device updates do not look at credentials or IsStarted.
          if (_sensorDefs.Any(sd => sd.Value.DeviceId == deviceWorker.DeviceId)
            && _deviceDefs.ContainsKey(deviceWorker.DeviceId))
          {
            if (deviceWorker.AnyDefIsChanged() || reloadAppDomain)
            {
              threadPoolWrapper.QueueWorkItem(deviceWorker.StopForUpdate, null);
            }
          }
          else
          {
            threadPoolWrapper.QueueWorkItem(deviceWorker.StopForDelete, null);
          }
          stopWorkersLog.Debug("R3-finish");
        }

        foreach (var adhocActionWorker in GetAllAdhocActionWorkers())
        {
          stopWorkersLog.Debug("R4-" + adhocActionWorker.AdhocActionId);
          // The lock covers both the existence check and the credential lookup, so no other thread
          // can remove the definition between them.
          lock (_adhocActionDefs)
          {
            if (_adhocActionDefs.ContainsKey(adhocActionWorker.AdhocActionId))
            {
              var atLeastOneCredentialSetDirty = AtLeastOneCredentialSetDirty(dirtyCredentialInfos, adhocActionWorker);
              if ((adhocActionWorker.AnyDefIsChanged() || reloadAppDomain || atLeastOneCredentialSetDirty)
                && adhocActionWorker.IsStarted)
              {
                threadPoolWrapper.QueueWorkItem(adhocActionWorker.StopForUpdate, null);
              }
            }
            else
            {
              threadPoolWrapper.QueueWorkItem(adhocActionWorker.StopForDelete, null);
            }
          }
          stopWorkersLog.Debug("R4-finish");
        }

        stopWorkersLog.Debug("T1");
        // Blocks until the wrapper reports its queue empty, before control returns to
        // RefreshSensorWorkers.
        threadPoolWrapper.WaitUntilQueueEmpty();

        stopWorkersLog.Debug("T2");
      }
    }

    /// <summary>
    /// Precondition: the ad hoc action definition must exist, since the indexer throws
    /// KeyNotFoundException otherwise. StopWorkers calls this only after ContainsKey under the same
    /// lock, and taking that lock again is re-entrant for the same thread.
    /// </summary>
    private bool AtLeastOneCredentialSetDirty(List<string> dirtyCredentialInfos, AdhocActionWorker adhocActionWorker)
    {
      lock (_adhocActionDefs)
      {
        var adhocActionDef = _adhocActionDefs[adhocActionWorker.AdhocActionId];
        return AtLeastOneCredentialSetDirty(dirtyCredentialInfos, adhocActionDef.NeededCredentialKeys);
      }
    }

    private bool AtLeastOneCredentialSetDirty(List<string> dirtyCredentialInfos, SensorWorker sensorWorker)
    {
      var sensorDef = _sensorDefs[sensorWorker.SensorId];
      return AtLeastOneCredentialSetDirty(dirtyCredentialInfos, sensorDef.NeededCredentialKeys);
    }

    /// <summary>
    /// True when any needed key appears in the dirty list, compared case-insensitively; a null key
    /// list means no credentials are needed and gives false. Example: needed keys "Db" and "Mail"
    /// with dirty "DB" give true, while needed key "Mail" with dirty "DB" gives false.
    /// </summary>
    private static bool AtLeastOneCredentialSetDirty(List<string> dirtyCredentialInfos, List<string> neededCredentialKeys)
    {
      var atLeastOneCredentialSetDirty =
        neededCredentialKeys != null &&
        neededCredentialKeys.Intersect(dirtyCredentialInfos, StringComparer.InvariantCultureIgnoreCase).Any();
      return atLeastOneCredentialSetDirty;
    }

    /// <summary>
    /// Only workers in the IsStoppedForFirstLoadOrMaintenance state are offered a start.
    /// StartIfPossible receives the definition request queue and may set the
    /// immediate-communication flag; the ad hoc action pass below works the same way.
    /// </summary>
    private void StartSensorWorkers(ref bool requireImmediateCommunicationToService)
    {
      foreach (var sensorWorker in GetAllSensorWorkers().Where(w => w.IsStoppedForFirstLoadOrMaintenance))
      {
        sensorWorker.StartIfPossible(_worker.RequestDefQueue, ref requireImmediateCommunicationToService);
      }
    }

    private void StartDeviceWorkers(ref bool requireImmediateCommunicationToService)
    {
      foreach (var deviceWorker in GetAllDeviceWorkers().Where(w => w.IsStoppedForFirstLoadOrMaintenance))
      {
        deviceWorker.StartIfPossible();
      }
    }

    private void StartAdhocActionWorkers(ref bool requireImmediateCommunicationToService)
    {
      foreach (var adhocActionWorker in GetAllAdhocActionWorkers().Where(w => w.IsStoppedForFirstLoadOrMaintenance))
      {
        adhocActionWorker.StartIfPossible(_worker.RequestDefQueue, ref requireImmediateCommunicationToService);
      }
    }

    /// <summary>
    /// Copies the definitions under their lock and releases it before taking the worker-list lock,
    /// so this method never holds both locks at once. A worker is created for each definition that
    /// has no worker with its id, added to the list and registered as a task on the Worker.
    /// </summary>
    private void CreateNewAdhocActionWorkersIfApplicable()
    {
      List<AdhocActionDef> adhocActionDefs;
      lock (_adhocActionDefs)
      {
        adhocActionDefs = _adhocActionDefs.Values.ToList();
      }
      lock (_adhocActionWorkers)
      {
        foreach (var adhocActionDef in adhocActionDefs)
        {
          if (!_adhocActionWorkers.Any(w => w.AdhocActionId == adhocActionDef.AdhocActionId))
          {
            var adhocActionWorker = new AdhocActionWorker(adhocActionDef.AdhocActionId, _worker);
            _adhocActionWorkers.Add(adhocActionWorker);
            _worker.AddTask(adhocActionWorker);
          }
        }
      }
    }

    /// <summary>
    /// Runs while holding the sensor-worker lock, and GetAllDeviceWorkers takes the device-worker
    /// lock inside it. Throws InvalidOperationException when no device worker has the definition's
    /// DeviceId, which is why device workers are created first. SingleOrDefault also throws if two
    /// device workers share that id.
    /// </summary>
    private void CreateNewSensorWorkersIfApplicable()
    {
      lock (_sensorWorkers)
      {
        foreach (var sensorDef in _sensorDefs.Values)
        {
          if (!_sensorWorkers.Any(sw => sw.SensorId == sensorDef.SensorId))
          {
            var deviceWorker = GetAllDeviceWorkers().Where(dw => dw.DeviceId == sensorDef.DeviceId).SingleOrDefault();
            if (deviceWorker == null)
            {
              throw new InvalidOperationException(String.Format("Deviceworker {0} not found.", sensorDef.DeviceId));
            }

            var sensorWorker = new SensorWorker(sensorDef.SensorId, sensorDef.DeviceId, _worker, deviceWorker);
            _sensorWorkers.Add(sensorWorker);
            _worker.AddTask(sensorWorker);
          }
        }
      }
    }

    /// <summary>
    /// Takes a fresh snapshot for each definition, so a worker added earlier in this loop is
    /// counted. Only the list insertion is locked; the task is registered with the Worker after the
    /// lock is released.
    /// </summary>
    private void CreateNewDeviceWorkersIfApplicable()
    {
      foreach (var deviceDef in _deviceDefs.Values)
      {
        if (!GetAllDeviceWorkers().Any(dw => dw.DeviceId == deviceDef.DeviceId))
        {
          var deviceWorker = new DeviceWorker(_worker, deviceDef.DeviceId);
          lock (_deviceWorkers)
          {
            _deviceWorkers.Add(deviceWorker);
          }
          _worker.AddTask(deviceWorker);
        }
      }
    }

    /// <summary>
    /// Unregisters the task by TaskGuid, then drops every list entry with that TaskGuid. Iterating
    /// over a snapshot lets the list change during the loop. The sensor and ad hoc action versions
    /// below work the same way.
    /// </summary>
    private void RemoveDeviceWorkersThatMustBeDeleted()
    {
      foreach (var deviceWorker in GetAllDeviceWorkers().Where(dw => dw.IsStoppedForDelete))
      {
        _worker.RemoveTask(deviceWorker.TaskGuid);
        lock (_deviceWorkers)
        {
          _deviceWorkers.RemoveAll(dw => dw.TaskGuid == deviceWorker.TaskGuid);
        }
      }
    }

    private void RemoveSensorWorkersThatMustBeDeleted()
    {
      foreach (var sensorWorker in GetAllSensorWorkers().Where(sw => sw.IsStoppedForDelete))
      {
        _worker.RemoveTask(sensorWorker.TaskGuid);
        lock (_sensorWorkers)
        {
          _sensorWorkers.RemoveAll(sw => sw.TaskGuid == sensorWorker.TaskGuid);
        }
      }
    }

    private void RemoveAdhocActionWorkersThatMustBeDeleted()
    {
      foreach (var worker in GetAllAdhocActionWorkers().Where(w => w.IsStoppedForDelete))
      {
        _worker.RemoveTask(worker.TaskGuid);
        lock (_adhocActionWorkers)
        {
          _adhocActionWorkers.RemoveAll(w => w.TaskGuid == worker.TaskGuid);
        }
      }
    }

    /// <summary>
    /// Starts from HashEngine.EmptyHash and folds three hashes per sensor definition and two per ad
    /// hoc action definition into one running total, which it returns as Base64. Sensor types and
    /// devices enter the total only through the hashes stored on each sensor definition.
    /// </summary>
    internal String SensorHashTotal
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

    /// <summary>
    /// Returns null unless an entry has this id and its Hash equals the requested hash, so a stored
    /// type with a different hash is not returned; GetAdhocActionTypeDef below works the same way.
    /// </summary>
    internal SensorTypeDef GetSensorTypeDef(Guid sensorTypeId, String sensorTypeHash)
    {
      return
        _sensorTypeDefs.Where(st => st.Key == sensorTypeId && st.Value.Hash == sensorTypeHash).Select(st => st.Value).SingleOrDefault();
    }

    internal AdhocActionTypeDef GetAdhocActionTypeDef(Guid adhocActionTypeId, String adhocActionTypeHash)
    {
      return _adhocActionTypeDefs.Where(t => t.Key == adhocActionTypeId && t.Value.Hash == adhocActionTypeHash).Select(st => st.Value).SingleOrDefault();
    }

    /// <summary>
    /// Returns null when the id is absent. The dictionary holds one entry per key, so
    /// SingleOrDefault cannot find two matches.
    /// </summary>
    internal DeviceDef GetDeviceDef(Guid deviceId)
    {
      return _deviceDefs.Where(d => d.Key == deviceId).Select(d => d.Value).SingleOrDefault();
    }

    internal SensorDef GetSensorDef(Guid sensorId)
    {
      return _sensorDefs.Where(s => s.Key == sensorId).Select(s => s.Value).SingleOrDefault();
    }

    internal AdhocActionDef GetAdhocActionDef(Guid adhocActionId)
    {
      lock (_adhocActionDefs)
      {
        return _adhocActionDefs.Where(a => a.Key == adhocActionId).Select(a => a.Value).SingleOrDefault();
      }
    }

    /// <summary>
    /// Returns a copy made under the lock, so callers can iterate while the list itself is changed,
    /// as the removal methods do.
    /// </summary>
    internal List<SensorWorker> GetAllSensorWorkers()
    {
      lock (_sensorWorkers)
      {
        return _sensorWorkers.ToList();
      }
    }

    internal List<DeviceWorker> GetAllDeviceWorkers()
    {
      lock (_deviceWorkers)
      {
        return _deviceWorkers.ToList();
      }
    }

    internal List<AdhocActionWorker> GetAllAdhocActionWorkers()
    {
      lock (_adhocActionWorkers)
      {
        return _adhocActionWorkers.ToList();
      }
    }

    internal List<SensorWorker> GetDeviceSensorWorkers(Guid deviceId)
    {
      return GetAllSensorWorkers().Where(sw => sw.DeviceId == deviceId).ToList();
    }

    /// <summary>
    /// Maps each of the device's sensor workers, by TaskGuid, to its current status. Dictionary.Add
    /// throws if two workers share a TaskGuid.
    /// </summary>
    internal Dictionary<Guid, StatusInfo> GetCurrentDeviceStatusInfos(Guid deviceId)
    {
      var statusInfos = new Dictionary<Guid, StatusInfo>();
      foreach (var sensorWorker in _worker.SensorWorkers.GetDeviceSensorWorkers(deviceId))
      {
        statusInfos.Add(sensorWorker.TaskGuid, sensorWorker.GetCurrentStatus());
      }
      return statusInfos;
    }

    /// <summary>
    /// Removes only the definition, and a missing id is ignored. The worker is left in place until
    /// the next RefreshSensorWorkers stops it for delete.
    /// </summary>
    internal void DeleteAdhocAction(Guid adhocActionId)
    {
      lock (_adhocActionDefs)
      {
        if (_adhocActionDefs.ContainsKey(adhocActionId))
        {
          _adhocActionDefs.Remove(adhocActionId);
        }
      }
    }
  }
}
