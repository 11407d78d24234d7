using System.Net;
using System.Runtime.Serialization;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.HTTP
{
    /// <summary>
    /// Holds all sensor state you want to maintain in between runs
    /// </summary>
    [DataContract]
    public class SensorState : StateBase<Sample>
    {
        /// <summary>
        /// Stores the result as received in the last run
        /// </summary>
        [DataMember]
        public short LastHttpSensorResult { get; set; }

        /// <summary>
        /// Stores the HTTP statuscode as received in the last run
        /// </summary>
        [DataMember]
        public HttpStatusCode LastHttpStatusCode { get; set; }

        /// <summary>
        /// Stores the UTC timestamp as received in the last run
        /// </summary>
        [DataMember]
        public string _LastTimsestampUtc
        {
            get
            {
                // Must round-trip through NullableDateTime.Parse below, or saved state cannot be
                // reloaded.
                return this.LastTimestampUtc.ToString();
            }
            set
            {
                this.LastTimestampUtc = NullableDateTime.Parse(value);
            }
        }
        /// <summary>
        /// Persisted only through the string property above.
        /// </summary>
        public NullableDateTime LastTimestampUtc { get; set; }

        /// <summary>
        /// Members without a Name serialize under their property names, so renaming a property
        /// changes its stored key.
        /// </summary>
        [DataMember]
        public string LastResultMessage { get; set; }

        [DataMember]
        public string LastResponseHeaders { get; set; }

        [DataMember]
        public string LastResponseBody { get; set; }

        [DataMember]
        public int LastResponseContentLength { get; set; }
    }
}
