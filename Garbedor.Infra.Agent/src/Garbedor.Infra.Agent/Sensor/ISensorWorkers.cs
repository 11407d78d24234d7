/*
 * Declares the states of an item worker and the contract for the agent's sensor worker registry.
 * The contract covers adding or updating sensor type, sensor, device and adhoc action definitions,
 * and refreshing, storing, restoring and starting workers. It also covers looking up definitions
 * and workers by id. DefsListener calls same-named members on SensorWorkers: ResetAll first, then
 * the AddOrUpdate methods, then RefreshSensorWorkers once with the credential keys the message
 * changed.
 */
using System;
using System.Collections.Generic;
using Garbedor.Infra.Agent.Lib;
using Garbedor.Infra.Shared.Messaging;
using Garbedor.ServiceGuard.Lib.StateManagement;

namespace Garbedor.Infra.Agent.Sensor
{
    /// <summary>
    /// Four states: one running state and three stopped states distinguished by cause.
    /// </summary>
    public enum ItemWorkerState
    {
        StoppedForFirstLoad,
        Started,
        StoppedForMaintenance,
        StoppedForDelete
    }

    public interface ISensorWorkers
        {
            void ResetAll();
            void ClearAll();
            void AddOrUpdateSensorType(SensorTypeDef sensorTypeDef);
            void AddOrUpdateSensor(SensorDef sensorDef);
            void AddOrUpdateAdhocActionType(AdhocActionTypeDef adhocActionTypeDef);
            void AddOrUpdateAdhocAction(AdhocActionDef adhocActionDef);
            void AddOrUpdateDevice(DeviceDef deviceDef);
            void RefreshSensorWorkers(List<string> dirtyCredentialInfos);
            void StoreWorkers(List<string> dirtyCredentialInfos);
            void RestoreWorkers();
            void StartWorkers();
            /// <summary>
            /// Type lookups take both an id and a hash, while device, sensor and adhoc action
            /// lookups take only an id.
            /// </summary>
            SensorTypeDef GetSensorTypeDef(Guid sensorTypeId, string sensorTypeHash);
            List<SensorTypeDef> GetAllSensorTypeDefs();
            AdhocActionTypeDef GetAdhocActionTypeDef(Guid adhocActionTypeId, string adhocActionTypeHash);
            DeviceDef GetDeviceDef(Guid deviceId);
            List<DeviceDef> GetAllDeviceDefs();
            SensorDef GetSensorDef(Guid sensorId);
            List<SensorDef> GetAllSensorDefs();
            AdhocActionDef GetAdhocActionDef(Guid adhocActionId);
            SensorWorker GetSensorWorker(Guid sensorId);
            List<SensorWorker> GetAllSensorWorkers();
            List<DeviceWorker> GetAllDeviceWorkers();
            List<AdhocActionWorker> GetAllAdhocActionWorkers();
            List<SensorWorker> GetDeviceSensorWorkers(Guid deviceId);
            Dictionary<Guid, StatusInfo> GetCurrentDeviceStatusInfos(Guid deviceId);
            void DeleteAdhocAction(Guid adhocActionId);
            void RequireImmediateCommunication();
            AgentServiceTime GetServiceTime();
        }
}
