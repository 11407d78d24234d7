using System.Runtime.Serialization;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.Sensor.HTTP
{
    /// <summary>
    /// Stores the average analysis of what happened inside a specific storage period of the sensor
    /// </summary>
    [DataContract]
    public class StoragePeriodResult
    {
        /// <summary>
        /// Short Name values are the serialized keys. Averages are stored as ints, so any
        /// fractional part is not kept.
        /// </summary>
        [DataMember(Name = "TT")]
        public int TotalTimeAvg { get; set; }

        [DataMember(Name = "DT")]
        public int DownloadTimeAvg { get; set; }

        [DataMember(Name = "CT")]
        public int ConnectionTimeAvg { get; set; }

        [DataMember(Name = "RT")]
        public int ResolveTimeAvg { get; set; }

        [DataMember(Name = "TB")]
        public int TotalBytesAvg { get; set; }
    }
}
