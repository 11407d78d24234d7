/*
 * Sample state for Linux sensors. It adds the last status string, result code and error message
 * that LinuxSensorBase reads after each cycle.
 */
using System;
using System.Runtime.Serialization;

namespace Garbedor.Infra.SensorHelper.Linux
{
    [DataContract]
    public class LinuxStateBase<TSample> : StateBase<TSample>
    {
        [DataMember]
        public string LastSensorStatus { get; set; }

        [DataMember]
        public Int16 LastSensorResultCode { get; set; }

        [DataMember]
        public string LastSensorErrorMessage { get; set; }
    }
}
