/*
 * Stores total and free disk space for a storage period and works out the free percentage on read,
 * rounded to two decimals. The percentage is 0 when the total is not positive.
 */
using System;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Sensor.Linux.DiskSpace
{
    [DataContract]
    public class StoragePeriodResult
    {
        [DataMember]
        public long TotalDiskSpace { get; set; }

        [DataMember]
        public long FreeDiskSpace { get; set; }

        public float FreeDiskSpacePercent
        {
            get 
            {
                var ret = 0.0F;
                if (TotalDiskSpace > 0)
                    ret = (float)Math.Round((double)FreeDiskSpace / (double)TotalDiskSpace * 100, 2);
                return ret;
            }
        }
    }
}
