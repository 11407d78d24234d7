/*
 * Marks a sensor type as non-heartbeat and forwards the name, type identifier and measure location
 * (default 0) to SensorTypeAttribute.
 */
namespace Garbedor.Infra.Shared
{
    public class AgentSensorTypeAttribute : SensorTypeAttribute
    {
        public AgentSensorTypeAttribute(string name, string sensorTypeGuid, short measureLocation = 0)
            : base(name, sensorTypeGuid, isHeartbeatType: false, measureLocation: measureLocation)
        {
        }
    }
}
