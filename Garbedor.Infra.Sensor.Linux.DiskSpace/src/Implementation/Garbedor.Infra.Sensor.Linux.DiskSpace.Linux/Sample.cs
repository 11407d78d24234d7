/*
 * Holds one disk space reading for a Linux host: the total and free space, the resolved IP and a
 * timestamp. These are serialized by data contract under short member names, and the free
 * percentage is worked out on read rather than stored.
 */
using System;
using System.Runtime.Serialization;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.Linux.DiskSpace
{
    [DataContract]
    public class Sample : SampleBase
    {
        public float FreeDiskSpacePercent
        {
            get
            {
                // Stays 0 when the total is zero or negative, so no division happens. For example,
                // 2500 free of 10000 total gives 25.
                var ret = 0.0F;
                if (TotalDiskSpace > 0)
                    ret = (float)Math.Round((double)FreeDiskSpace / (double)TotalDiskSpace * 100, 2);
                return ret;
            }
        }

        [DataMember(Name = "T")]
        public long TotalDiskSpace { get; set; }

        [DataMember(Name = "F")]
        public long FreeDiskSpace { get; set; }

        [DataMember(Name = "IP")]
        public string IPAddressResolved { get; set; }

        /// <summary>
        /// The timestamp is serialized only through this string under TS, and the setter parses it
        /// back into TimestampUtc on load.
        /// </summary>
        [DataMember(Name = "TS")]
        public string _TimestampUtc
        {
            get
            {
                return TimestampUtc.ToString();
            }
            set
            {
                TimestampUtc = NullableDateTime.Parse(value);
            }
        }
        public NullableDateTime TimestampUtc { get; set; }
    }
}
