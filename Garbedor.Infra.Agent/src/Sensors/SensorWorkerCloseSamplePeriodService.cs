/*
 * Collects, per sensor, the result data and status-in-period recorded when a sample period closes
 * at EndTime. Adds lock on the result dictionary and throw on a duplicate sensor id. The getters
 * return the live dictionaries.
 */
using Garbedor.Infra.Shared.Messaging;
using System.Collections.Generic;
using System;

namespace Garbedor.Infra.Agent;

internal class SensorWorkerCloseSamplePeriodService
{
    public DateTime EndTime { get; set; }

    private Dictionary<Guid, string> _sensorResults = new Dictionary<Guid, string>();
    private Dictionary<Guid, StatusInPeriod> _sensorStatusesInPeriod = new Dictionary<Guid, StatusInPeriod>();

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
        lock (_sensorResults)
        {
            _sensorResults.Add(sensorId, data);
            _sensorStatusesInPeriod.Add(sensorId, statusInPeriod);
        }
    }
}
