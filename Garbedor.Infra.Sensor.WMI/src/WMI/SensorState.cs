/*
 * Persisted sensor state: the base class samples plus the status, result code, error code and
 * message of the last run, and the time of the last stored sample.
 */
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;
using Garbedor.Infra.Shared;

namespace Garbedor.Infra.Sensor.WMI
{
    [DataContract]
    public class SensorState : StateBase<Sample>
    {
        /// <summary>
        /// LastSampleTime is stored as a string and parsed back with NullableDateTime.Parse when
        /// the state is loaded.
        /// </summary>
        [DataMember(Name = "LastSampleTime")]
        public string _LastSampleTime { get { return this.LastSampleTime.ToString(); } set { this.LastSampleTime = NullableDateTime.Parse(value); } }
        public NullableDateTime LastSampleTime { get; set; }
        [DataMember]
        public string LastSensorStatus { get; set; }
        [DataMember]
        public short LastSensorResultCode { get; set; }
        [DataMember]
        public int LastSensorErrorCode { get; set; }
        [DataMember]
        public string LastSensorErrorMessage { get; set; }

        /// <summary>
        /// After the base reset, the state has no sample time, status UNKNOWN, zero result and
        /// error codes, and an empty message.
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
