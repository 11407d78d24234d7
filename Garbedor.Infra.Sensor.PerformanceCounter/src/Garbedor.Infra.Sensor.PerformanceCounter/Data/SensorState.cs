/*
 * Persisted sensor state over Sample items that records the last status, result code, error code,
 * error message and the log lines gathered in a period.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;

namespace Garbedor.Infra.Sensor.PerformanceCounter
{
    [DataContract]
    public class SensorState : StateBase<Sample>
    {
        [DataMember]
        public string LastSensorStatus { get; set; }

        [DataMember]
        public short LastSensorResultCode { get; set; }

        [DataMember]
        public int LastSensorErrorCode { get; set; }

        [DataMember]
        public string LastSensorErrorMessage { get; set; }

        [DataMember]
        public List<string> LogLines { get; set; }

        /// <summary>
        /// Runs the base cleanup first. It creates LogLines when it is null, which can happen after
        /// DataContract deserialization because that skips constructors, and then empties it.
        /// </summary>
        public override void CleanPeriodInfo()
        {
            base.CleanPeriodInfo();
            if (LogLines == null)
            {
                LogLines = new List<string>();
            }
            LogLines.Clear();
        }

        /// <summary>
        /// After the base reset, the status becomes "UNKNOWN" and the codes and message are
        /// cleared. LogLines is left as it is here.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            LastSensorStatus = "UNKNOWN";
            LastSensorResultCode = 0;
            LastSensorErrorCode = 0;
            LastSensorErrorMessage = string.Empty;
        }
    }
}
