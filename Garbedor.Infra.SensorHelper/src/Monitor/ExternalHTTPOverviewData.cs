/*
 * Serializable record of one external HTTP check: timestamp, missing-data flag, timing figures,
 * byte total and checkpoint name.
 */
using System.Runtime.Serialization;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.SensorHelper
{
    [DataContract]
    public class ExternalHTTPOverviewData
    {
        /// <summary>
        /// Serialized as text under the name TimestampUtc, converting through NullableDateTime's
        /// ToString and Parse.
        /// </summary>
        [DataMember(Name = "TimestampUtc")]
        public string _TimestampUtc { get => TimestampUtc.ToString(); set => TimestampUtc = NullableDateTime.Parse(value); }
        /// <summary>
        /// Has no DataMember attribute, so it is serialized only through the string property above.
        /// </summary>
        public NullableDateTime TimestampUtc { get; set; }

        [DataMember]
        public bool DataIsMissing { get; set; }

        [DataMember]
        public int TotalTime { get; set; }

        [DataMember]
        public int ConnectionTime { get; set; }

        [DataMember]
        public int DownloadTime { get; set; }

        [DataMember]
        public int ResolveTime { get; set; }

        [DataMember]
        public long TotalBytes { get; set; }

        [DataMember]
        public string CheckpointName { get; set; }
    }
}
