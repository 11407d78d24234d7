/*
 * Returned by MakeSample alongside the status; Values holds one string per field in field order,
 * or is null when no row was read.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.Sql
{
    [DataContract]
    public class SensorSnapshot : SensorSnapshotBase
    {
        [DataMember(Name = "V")]
        public List<string> Values
        {
            get;
            set;
        }
    }
}
