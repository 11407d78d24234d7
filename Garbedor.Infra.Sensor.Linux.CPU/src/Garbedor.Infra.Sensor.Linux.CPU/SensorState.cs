/*
 * Persisted CPU sensor state: the last error code, the last resolved IP, and the previous total
 * and work jiffy counts, all reset by Initialize except the IP.
 */
using Garbedor.Infra.SensorHelper.Linux;
using System;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Sensor.Linux.CPU
{
    public class SensorState : LinuxStateBase<Sample>
    {
        [DataMember]
        public int LastSensorErrorCode { get; set; }

        [DataMember]
        public Int64? LastTotalJiffCount { get; set; }

        [DataMember]
        public Int64? LastTotalWorkJiffCount { get; set; }
        
        [DataMember]
        public string LastIpAddressResolved { get; set; }

        override public void Initialize()
        {
            base.Initialize();
            LastSensorStatus = "UNKNOWN";            
            LastSensorResultCode = (short)ResultCode.OK;
            LastSensorErrorCode = 0;
            LastSensorErrorMessage = string.Empty;
            // Null rather than zero keeps "no previous count" apart from a real count of zero.
            LastTotalJiffCount = null;
            LastTotalWorkJiffCount = null;
        }        
    }
}
