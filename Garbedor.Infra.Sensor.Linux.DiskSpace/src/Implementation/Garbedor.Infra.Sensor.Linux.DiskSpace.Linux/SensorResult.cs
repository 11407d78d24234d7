/*
 * Carries the aggregated disk space result for a device period, plus the resolved IP and the last
 * reading time. The totals are nullable so a missing reading can be told apart from zero, and the
 * time is serialized as a string under TS and parsed back on load.
 */
using System;
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.Sensor.Linux.DiskSpace
{
    [DataContract]
    public class SensorResult : SensorResultBase<StoragePeriodResult>
    {
        public float? FreeDiskSpacePercent
        {
            get
            {
                // Returns null when either reading is missing. A zero total gives 0, and 1 free of
                // 3 total rounds to 33.33.
                if (!TotalDiskSpace.HasValue || !FreeDiskSpace.HasValue)
                    return null;
                var diskSpacePercent = 0.0F;
                if (TotalDiskSpace.Value > 0)
                    diskSpacePercent = (float)Math.Round((double)FreeDiskSpace.Value / (double)TotalDiskSpace.Value * 100, 2);
                return diskSpacePercent;
            }
        }

        [DataMember(Name = "T")]
        public long? TotalDiskSpace { get; set; }

        [DataMember(Name = "F")]
        public long? FreeDiskSpace { get; set; }

        [DataMember(Name = "IP")]
        public string IPAddressResolved { get; set; }

        [DataMember(Name = "TS")]
        public string _LastTime
        {
            get
            {
                return LastTime.ToString();
            }
            set
            {
                LastTime = NullableDateTime.Parse(value);
            }
        }
        public NullableDateTime LastTime { get; set; }
    }
}
