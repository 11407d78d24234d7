/*
 * Serializable snapshot of the agent's runtime state: credentials, sensor types, devices, sensor
 * data and the service clock. The parameterless constructor stamps the agent name and the creation
 * time. The second constructor captures state from a CredentialStore and SensorWorkers, and the
 * Restore methods push a snapshot back into live objects. IsValid accepts a snapshot only if it is
 * under 30 minutes old and was taken for the same agent name.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Garbedor.Infra.Agent.Lib;
using Garbedor.Infra.Agent.Lib.Security.Credential;
using Garbedor.Infra.Agent.Sensor;
using Garbedor.Infra.Shared.Messaging;

#endregion

namespace Garbedor.Infra.Agent.DataStorage;

public class AgentMemoryData
{
    /// <summary>
    /// Leaves Credentials and SensorTypes null, and the restore methods enumerate them, so they
    /// must be filled first.
    /// </summary>
    public AgentMemoryData()
    {
        AgentName = AgentMemoryStorageEngine.GetAgentName();
        CreatedOn = DateTime.UtcNow;
        SensorData = new List<AgentMemorySensorData>();
        Devices = new List<AgentMemoryDeviceData>();
    }

    public AgentMemoryData(CredentialStore credentials, SensorWorkers sensorWorkers)
        : this()
    {
        StoreCredentials(credentials);
        StoreSensorWorker(sensorWorkers);
    }

    public string AgentName { get; set; }

    public DateTime CreatedOn { get; set; }

    public List<SensorTypeDef> SensorTypes { get; set; }

    public List<AgentMemoryDeviceData> Devices { get; set; }

    public Dictionary<string, CredentialInfoDef> Credentials { get; set; }

    public List<AgentMemorySensorData> SensorData { get; set; }

    public DateTime ServiceTime { get; set; }

    public DateTime ServiceTimeSet { get; set; }

    public void StoreCredentials(CredentialStore credentials)
    {
        if (credentials != null)
        {
            Credentials = credentials.GetSetOfCredentialsForMemoryStorage();
        }
    }

    /// <summary>
    /// Appends to SensorData and Devices without clearing them, so calling this twice duplicates
    /// entries.
    /// </summary>
    public void StoreSensorWorker(SensorWorkers sensorWorkers)
    {
        foreach (SensorDef myCollectorSensorDef in sensorWorkers.GetAllSensorDefs())
        {
            SensorWorker worker = sensorWorkers.GetSensorWorker(myCollectorSensorDef.SensorId);

            if (worker != null)
            {
                // Workers stopped for deletion are left out, so those sensors are not brought back
                // on restore.
                if (!worker.IsStoppedForDelete)
                {
                    SensorData.Add(worker.GetPersistentData());
                }
            }
            else
            {
                // Temporarily solution since sometimes we don't have the worker

                AgentMemorySensorData data = new AgentMemorySensorData { Definition = myCollectorSensorDef };
                SensorData.Add(data);
            }
        }

        // Sensor types are taken as a whole list, not per worker.
        SensorTypes = sensorWorkers.GetAllSensorTypeDefs();

        foreach (DeviceDef deviceDef in sensorWorkers.GetAllDeviceDefs())
        {
            DeviceWorker worker = sensorWorkers.GetDeviceWorker(deviceDef.DeviceId);
            if (worker != null)
            {
                Devices.Add(worker.GetPersistentData());
            }
            else
            {
                // When no worker exists for a device, only its definition is kept and Period stays
                // unset.
                AgentMemoryDeviceData data = new AgentMemoryDeviceData
                {
                    Definition = deviceDef
                };

                Devices.Add(data);
            }
        }

        try
        {
            // If the service clock cannot be read, local UTC now is used instead.
            ServiceTime = sensorWorkers.GetServiceTime().GetCurrentTimeAtService();
        }
        catch
        {
            ServiceTime = DateTime.UtcNow;
        }

        // Records when the service time was captured, so a restore can add the time that passed
        // since then.
        ServiceTimeSet = DateTime.UtcNow;
    }

    public void RestoreSensorWorker(SensorWorkers sensorWorkers, ILogger logger)
    {
        logger.LogInformation("Restoring sensor type");

        // Types are restored before devices and sensors, in the same order the store captured
        // them.
        foreach (SensorTypeDef myCollectorSensorTypeDef in SensorTypes)
        {
            sensorWorkers.AddOrUpdateSensorType(myCollectorSensorTypeDef);
        }

        logger.LogInformation("Restoring devices");
        foreach (AgentMemoryDeviceData data in Devices)
        {
            sensorWorkers.AddOrUpdateDevice(data.Definition);
        }

        logger.LogInformation("Restoring sensor data");
        foreach (AgentMemorySensorData sensor in SensorData)
        {
            sensorWorkers.AddOrUpdateSensor(sensor.Definition);

            // SingleOrDefault throws if two workers share a SensorId; if none matches, the
            // persistent data is skipped.
            SensorWorker? worker = sensorWorkers.GetAllSensorWorkers().SingleOrDefault(sw => sw.SensorId == sensor.Definition.SensorId);
            worker?.SetPersistentData(sensor);
        }

        ISensorServiceTime serviceTime = sensorWorkers.GetServiceTime();

        // For example, a snapshot whose ServiceTimeSet is 10:00 UTC, restored at 10:05 UTC,
        // calibrates with the stored ServiceTime and a 5-minute difference.
        TimeSpan difference = DateTime.UtcNow - ServiceTimeSet;

        serviceTime.Calibrate(ServiceTime, difference);

        logger.LogInformation($"Set calibration time to {serviceTime.GetCurrentTimeAtService()}");
    }

    public void RestoreCredentials(CredentialStore credentials, ILogger logger)
    {
        // A null store skips the restore silently.
        if (credentials != null)
        {
            logger.LogInformation("Restoring credentials");

            foreach (KeyValuePair<string, CredentialInfoDef> keyValue in Credentials)
            {
                logger.LogDebug("Restoring credential " + keyValue.Key);
                credentials.AddOrUpdateServerCredentialInfo(keyValue);
            }
        }
    }

    public bool IsValid()
    {
        // For example, a snapshot created 29 minutes ago for the same agent name is valid, but one
        // created 30 minutes ago is not.
        return (DateTime.UtcNow - CreatedOn).TotalMinutes < 30 &&
               AgentName.Equals(AgentMemoryStorageEngine.GetAgentName());
    }

    public AgentMemorySensorData GetSensorData(Guid sensorId)
    {
        // Returns null when the id is absent and throws if it appears more than once.
        return SensorData.SingleOrDefault(s => s.Definition.SensorId == sensorId);
    }

    public AgentMemoryDeviceData GetDeviceData(Guid deviceId)
    {
        return Devices.SingleOrDefault(d => d.Definition.DeviceId == deviceId);
    }
}
