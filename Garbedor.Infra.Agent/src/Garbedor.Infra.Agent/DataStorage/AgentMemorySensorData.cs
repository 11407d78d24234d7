/*
 * Persisted state for one sensor, holding its definition, maintenance flag, state, result, sample
 * schedule and latest status.
 */
#region Using

using System;
using Garbedor.Infra.Shared.Messaging;

#endregion

namespace Garbedor.Infra.Agent.DataStorage;

public class AgentMemorySensorData
{
    public bool IsMaintenance { get; set; }

    public SensorDef Definition { get; set; }

    public string State { get; set; }

    public string Result { get; set; }

    public bool HasSamples { get; set; }

    public DateTime? NextSampleTime { get; set; }

    public StatusInPeriod StatusInPeriod { get; set; }

    public StatusInfo LastStatusInfo { get; set; }
}
