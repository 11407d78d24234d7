using System.Net;
using System.Runtime.Serialization;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.HTTP
{
    /// <summary>
    /// This class holds all the output that is generated when the sensor has finished its job.
    /// </summary>
    [DataContract]
    public class SensorSnapshot : SensorSnapshotBase
    {
        /// <summary>
        /// Stores the HTTP status code as returned by the server.
        /// </summary>
        [DataMember(Name = "HSC")]
        public HttpStatusCode HttpStatusCode { get; set; }

        /// <summary>
        /// Stores the result message of the current run.
        /// </summary>
        [DataMember(Name = "HSM")]
        public string ResultMessage { get; set; }

        /// <summary>
        /// Stores the total round-trip time of the last run.
        /// </summary>
        [DataMember(Name = "LTT")]
        public int? LastTotalTime { set; get; }

        /// <summary>
        /// Stores the download time of the last run.
        /// </summary>
        [DataMember(Name = "LDT")]
        public int? LastDownloadTime { set; get; }

        /// <summary>
        /// Stores the connection time of the last run.
        /// </summary>
        [DataMember(Name = "LCT")]
        public int? LastConnectionTime { set; get; }

        /// <summary>
        /// Stores the resolve time (= DNS lookup time) of the last run.
        /// </summary>
        [DataMember(Name = "LRT")]
        public int? LastResolveTime { set; get; }

        /// <summary>
        /// Stores the total downloaded size in bytes of the last run.
        /// </summary>
        [DataMember(Name = "LTB")]
        public int? LastTotalBytes { set; get; }

        /// <summary>
        /// Holds the timestamp of the last run.
        /// </summary>
        [DataMember(Name = "LT")]
        public string _LastTimestamp
        {
            get
            {
                // ToString output must stay parseable by NullableDateTime.Parse in the setter, or
                // stored timestamps will not load back.
                return this.LastTimestamp.ToString();
            }
            set
            {
                this.LastTimestamp = NullableDateTime.Parse(value);
            }
        }
        /// <summary>
        /// Not a DataMember: it is persisted only through the LT string form above.
        /// </summary>
        public NullableDateTime LastTimestamp { get; set; }

        /// <summary>
        /// The short Name values are the serialized keys; renaming one stops existing data reading
        /// back into that property.
        /// </summary>
        [DataMember(Name = "RH")]
        [Blob]
        public string ResponseHeaders { get; set; }

        [DataMember(Name = "RB")]
        [Blob]
        public string ResponseBody { get; set; }

        [DataMember(Name = "RL")]
        public int ResponseContentLength { get; set; }        
    }
}
