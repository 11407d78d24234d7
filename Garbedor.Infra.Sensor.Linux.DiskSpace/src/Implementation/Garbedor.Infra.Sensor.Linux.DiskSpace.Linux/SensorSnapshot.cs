/*
 * Holds a point-in-time disk space snapshot with nullable total and free space and the resolved
 * IP. The free percentage is worked out on read: null if either value is missing, and 0 if the
 * total is not positive.
 */
using System;
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.Linux.DiskSpace
{
    [DataContract]
    public class SensorSnapshot : SensorSnapshotBase
    {
        public float? FreeDiskSpacePercent
        {
            get
            {
                if (!TotalDiskSpace.HasValue || !FreeDiskSpace.HasValue)
                    return null;
                var ret = 0.0F;
                if (TotalDiskSpace.Value > 0)
                    ret = (float)Math.Round((double)FreeDiskSpace.Value / (double)TotalDiskSpace.Value * 100, 2);
                return ret;
            }
        }

        [DataMember(Name = "T")]
        public long? TotalDiskSpace { get; set; }

        [DataMember(Name = "F")]
        public long? FreeDiskSpace { get; set; }

        [DataMember(Name = "IP")]
        public string IPAddressResolved { get; set; }
    }
}
