/*
 * Keeps per-sensor state over Sample readings and resets its last status to an OK, error-free
 * baseline when initialized.
 */
using System.Runtime.Serialization;
using Garbedor.Infra.SensorHelper.Linux;

namespace Garbedor.Infra.Sensor.Linux.DiskSpace
{
    public class SensorState : LinuxStateBase<Sample>
    {
        [DataMember]
        public int LastSensorErrorCode { get; set; }

        public override void Initialize()
        {
            // Runs first so the resets below take precedence for these fields.
            base.Initialize();
            base.LastSensorStatus = "OK";
            base.LastSensorResultCode = (short)ResultCode.OK;
            LastSensorErrorCode = 0;
            base.LastSensorErrorMessage = string.Empty;
        }
    }
}
