/*
 * Adds nothing to StateBase<Sample>; Sensor reads its Samples.
 */
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.Sql
{
    [DataContract]
    public class SensorState : StateBase<Sample>
    {
    }
}
