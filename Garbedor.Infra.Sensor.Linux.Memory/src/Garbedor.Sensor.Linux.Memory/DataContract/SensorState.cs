/*
 * Memory sensor state built on LinuxStateBase typed by Sample, adding the last error code;
 * Initialize sets status, result code, message and error code back to OK values.
 */
using System;
using Garbedor.Infra.SensorHelper;
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper.Linux;

namespace Garbedor.Infra.Sensor.Linux.Memory
{
	/// <summary>
	/// SensorState.
	/// </summary>
	public class SensorState : LinuxStateBase<Sample>
	{
        /// <summary>
        /// Last sensor error code
        /// </summary>
        [DataMember]        
        public Int32 LastSensorErrorCode { get; set; }        

        /// <summary>
        /// Initialize.
        /// </summary>
        public override void Initialize()
        {
            // The base reset runs first, so the OK values below win over anything it assigns.
            base.Initialize();

            this.LastSensorStatus = "OK";
            this.LastSensorResultCode = (short)ResultCode.OK;
            this.LastSensorErrorMessage = String.Empty;
            this.LastSensorErrorCode = 0;
        }
    }
}
