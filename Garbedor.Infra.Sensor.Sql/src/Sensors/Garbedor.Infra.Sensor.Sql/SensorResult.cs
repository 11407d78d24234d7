/*
 * Carries the samples gathered over a device period; SensorServer averages them per field and
 * reads the last one for the latest value.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.Sensor.Sql
{
    [DataContract]
    public class SensorResult : SensorResultBase<StoragePeriodResult>
    {
        [DataMember(Name = "S")]
        public List<Sample> Samples
        {
            get;
            set;
        }
    }
}
