/*
 * Keeps per-device state between runs: the last error code, the last cumulative byte and packet
 * totals, their timestamp and the resolved IP address, each marked DataMember, on top of
 * LinuxStateBase with Sample as its sample type.
 */
using System;
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper;
using Garbedor.Infra.SensorHelper.Linux;

namespace Garbedor.Infra.Sensor.Linux.Network
{
    public class SensorState : LinuxStateBase<Sample>
    {
        [DataMember]
        public int LastSensorErrorCode
        {
            get;
            set;
        }
        [DataMember]
        public long? LastTotalBytesReceived
        {
            get;
            set;
        }
        [DataMember]
        public long? LastTotalBytesSent
        {
            get;
            set;
        }
        [DataMember]
        public long? LastTotalPacketsReceived
        {
            get;
            set;
        }
        [DataMember]
        public long? LastTotalPacketsSent
        {
            get;
            set;
        }
        [DataMember]
        public DateTime? LastTimestampUtc
        {
            get;
            set;
        }
        [DataMember]
        public string LastIPAddressResolved
        {
            get;
            set;
        }
        /// <summary>
        /// Runs the base reset first so these status values override anything it sets; the Last
        /// totals, timestamp and IP address are not reset by this override.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            this.LastSensorStatus = null;
            this.LastSensorResultCode = (short)ResultCode.OK;
            this.LastSensorErrorCode = 0;
            this.LastSensorErrorMessage = string.Empty;
        }
    }
}
