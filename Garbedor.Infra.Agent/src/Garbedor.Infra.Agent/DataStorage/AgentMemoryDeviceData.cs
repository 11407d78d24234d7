/*
 * Persisted state for one device: its definition and its period.
 */
#region Using

using Garbedor.Infra.Shared.Messaging;

#endregion

namespace Garbedor.Infra.Agent.DataStorage;

public class AgentMemoryDeviceData
{
    public DeviceDef Definition { get; set; }

    public DevicePeriod Period { get; set; }
}
