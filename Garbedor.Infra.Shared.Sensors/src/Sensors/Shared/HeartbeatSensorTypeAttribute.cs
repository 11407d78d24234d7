/*
 * Marks a sensor type as heartbeat, always with measure location 0, and forwards the name and
 * identifier.
 */
namespace Garbedor.Infra.Shared
{
    public class HeartbeatSensorTypeAttribute : SensorTypeAttribute
    {
        public HeartbeatSensorTypeAttribute(string name, string sensorTypeGuid)
            : base(name, sensorTypeGuid, isHeartbeatType: true, measureLocation: 0)
        {
        }
    }
}
