/*
 * Adds no members to its base result and is marked for data-contract serialization.
 */
namespace Garbedor.Infra.Sensor.External.Http
{
    using System.Runtime.Serialization;
    using Garbedor.Infra.Shared;

    [DataContract]
    public class SensorResult : HeartbeatSensorExternalHttpResult
    {
    }
}
