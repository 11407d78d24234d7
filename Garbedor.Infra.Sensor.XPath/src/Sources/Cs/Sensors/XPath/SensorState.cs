/*
 * Agent-side state kept between sample runs: the samples held by the base class plus the status,
 * result code, error code and message of the latest run. XPathSensor writes these fields only
 * through its SetResult method, and LastSampleTime is serialized as text through _LastSampleTime.
 */
using System.Runtime.Serialization;
using Garbedor.Infra.Shared;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.XPath
{
    [DataContract]
    public class SensorState : StateBase<Sample>
    {
        [DataMember(Name = "LastSampleTime")]
        public string _LastSampleTime
        {
            get
            {
                return LastSampleTime.ToString();
            }
            set
            {
                LastSampleTime = NullableDateTime.Parse(value);
            }
        }
        public NullableDateTime LastSampleTime { get; set; }
        [DataMember]
        public string LastSensorStatus { get; set; }
        /// <summary>
        /// Holds a ResultCode value cast to short; the largest defined code, 10723, fits well
        /// within the short range.
        /// </summary>
        [DataMember]
        public short LastSensorResultCode { get; set; }
        [DataMember]
        public int LastSensorErrorCode { get; set; }
        [DataMember]
        public string LastSensorErrorMessage { get; set; }

        /// <summary>
        /// Base initialization runs first, then the run fields are reset to no sample time, status
        /// UNKNOWN, zero codes and an empty message.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            LastSampleTime = NullableDateTime.Create(null);
            LastSensorStatus = "UNKNOWN";
            LastSensorResultCode = 0;
            LastSensorErrorCode = 0;
            LastSensorErrorMessage = string.Empty;
        }
    }
}
